/*
 * Holds the agent's process tree. Dispose ends every attached process that still runs together
 * with the processes it has started, through Process.Kill(true), which walks the tree on Windows
 * and on Unix alike, and waits briefly for them to end.
 */
using System.ComponentModel; using System.Diagnostics;
namespace Drariren.Desktop;
internal sealed class ProcessGroup:IDisposable
{
 private readonly List<Process> members=new();
 /// <summary>
 /// The caller keeps ownership of the Process object; the group only ends it and its children.
 /// </summary>
 public void Attach(Process process){lock(members)members.Add(process);}
 /// <summary>
 /// Members are taken out under the lock, so a second Dispose finds none. A process that has
 /// already exited, or exits during the kill, raises no error.
 /// </summary>
 public void Dispose(){Process[] ending;lock(members){ending=members.ToArray();members.Clear();}foreach(var process in ending)try{if(!process.HasExited){process.Kill(true);process.WaitForExit(5000);}}catch(InvalidOperationException){}catch(Win32Exception){}catch(AggregateException){}}
}
