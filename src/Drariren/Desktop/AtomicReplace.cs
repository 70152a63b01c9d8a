/*
 * Replaces a file with a prepared temporary copy through a single Win32 ReplaceFile call after
 * validating both paths, and removes the backup only once the swap has succeeded.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
namespace Drariren.Desktop;
static class AtomicReplace{[DllImport("kernel32.dll",EntryPoint="ReplaceFileW",SetLastError=true,CharSet=CharSet.Unicode)]static extern bool ReplaceFile(string replaced,string replacement,string? backup,uint flags,nint exclude,nint reserved);
 /// <summary>
 /// Both paths are made absolute so the directory comparison works on resolved names;
 /// File.GetAttributes throws if either file does not exist.
 /// </summary>
 internal static void Execute(string destination,string temporary){destination=Path.GetFullPath(destination);temporary=Path.GetFullPath(temporary);if(!string.Equals(Path.GetDirectoryName(destination),Path.GetDirectoryName(temporary),StringComparison.OrdinalIgnoreCase)||!Path.GetFileName(temporary).StartsWith(".drariren-",StringComparison.Ordinal)||!temporary.EndsWith(".tmp",StringComparison.Ordinal)||(File.GetAttributes(destination)&FileAttributes.ReparsePoint)!=0||(File.GetAttributes(temporary)&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("Invalid atomic replacement paths");
 // A fresh GUID keeps each backup name unique; if deleting the backup fails, the file is left in
 // place and no error is raised.
 var backup=destination+".drariren-"+Guid.NewGuid().ToString("N")+".bak";if(!ReplaceFile(destination,temporary,backup,0,0,0))throw new IOException("Replacement failed; preserve temporary/backup files for recovery: "+backup,new Win32Exception(Marshal.GetLastWin32Error()));try{File.Delete(backup);}catch(IOException){}catch(UnauthorizedAccessException){}}}
