/*
 * What the tests share: one window at a time (the controller's pipe has one name), events pumped
 * on the test's thread as the program's message loop would, controls found by their text as a
 * user finds them, and the install folder and log folder that the window itself uses.
 */
using System.IO.Pipes; using System.Reflection;
[assembly: CollectionBehavior(DisableTestParallelization=true)]
namespace Drariren.Desktop.Tests;
static class Ui
{
 internal static string Root=>Program.InstallRoot;
 internal static string LogDir=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Drariren Installer Logs");
 /// <summary>Pumps events until the condition holds; false when the seconds run out first.</summary>
 internal static bool Until(Func<bool> condition,double seconds=20){var end=DateTime.UtcNow.AddSeconds(seconds);while(!condition()){if(DateTime.UtcNow>end)return false;Application.DoEvents();Thread.Sleep(20);}return true;}
 /// <summary>A shown window whose Shown work (pipe, info, update timer) has started.
 /// Mono does not end a pending WaitForConnectionAsync when its token is cancelled, so the pipes of
 /// the disposed windows of earlier tests are first woken by a client: their loops then end and free the name.</summary>
 internal static MainWindow Open(bool background=false){for(var stale=0;stale<5;stale++)try{using var client=new NamedPipeClientStream(".",Program.PipeName);client.Connect(200);Until(()=>false,0.3);}catch(TimeoutException){break;}catch(IOException){}
  // As under Application.Run, the window's async work resumes on this thread (xunit has put its own context here).
  SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());var window=new MainWindow(background);window.Show();Until(()=>false,1.5);return window;}
 internal static T Find<T>(Control root,string text) where T:Control=>All(root).OfType<T>().First(control=>control.Text==text);
 static IEnumerable<Control> All(Control root)=>root.Controls.Cast<Control>().SelectMany(child=>All(child).Prepend(child));
 /// <summary>The status line: the first label below the header.</summary>
 internal static string Status(MainWindow window)=>Field<Label>(window,"status").Text;
 internal static string Detail(MainWindow window)=>Field<Label>(window,"detail").Text;
 internal static ToolStripItem Menu(MainWindow window,string text)=>Field<NotifyIcon>(window,"tray").ContextMenuStrip.Items.Cast<ToolStripItem>().First(item=>item.Text==text);
 internal static T Field<T>(object owner,string name)=>(T)owner.GetType().GetField(name,BindingFlags.NonPublic|BindingFlags.Instance)!.GetValue(owner)!;
 /// <summary>Writes a file of the install folder that steers the agent stand-in; null removes it.</summary>
 internal static void Control(string file,string? text){var path=Path.Combine(Root,file);if(text is null)File.Delete(path);else File.WriteAllText(path,text);}
 internal static string Log(string file){var path=Path.Combine(LogDir,file);return File.Exists(path)?File.ReadAllText(path):"";}
 /// <summary>A process that has not ended (a zombie has ended).</summary>
 internal static bool Alive(int pid){try{return File.ReadAllText($"/proc/{pid}/stat").Split(')')[1].Trim()[0]!='Z';}catch(IOException){return false;}}
}
