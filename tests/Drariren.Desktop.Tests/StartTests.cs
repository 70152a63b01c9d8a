/*
 * Covers the program's entry and window behaviour: a second Main call handing off to the running
 * window, a background start, the tray menu, the named pipe's answers, the policy file, the setup
 * button and the --atomic-replace command line. Each test opens its window through Ui.Open and
 * reaches labels, buttons and tray items by their text or field name. Tests that start the agent
 * first reset agent-control.txt. Files written outside a temporary folder, such as policy.json,
 * are created and removed by the test that uses them.
 */
using System.Diagnostics; using System.IO.Pipes;
using System.IO.Pipes;
namespace Drariren.Desktop.Tests;
public class StartTests
{
 [Fact]
 public void SecondStartRevealsTheRunningWindowInsteadOfOpeningAnother()
 {
  using var window=Ui.Open();
  window.Hide();
  // Main runs on a worker task because the test thread has to keep pumping events through Until
  // for the hidden window to act on the reveal.
  var second=Task.Run(()=>Program.Main(Array.Empty<string>()));
  // Both must hold: the second start has returned and the first window is shown again.
  Assert.True(Ui.Until(()=>second.IsCompleted&&window.Visible));
  Assert.Equal(0,second.Result);
 }
}
public class WindowTests
{
 [Fact]
 public void BackgroundStartStaysInTheTrayAndStartsTheAgent()
 {
  Ui.Control("agent-control.txt",null);
  // With background:true the window stays hidden yet starts the agent by itself.
  using var window=Ui.Open(background:true);
  Assert.True(Ui.Until(()=>Ui.Status(window)=="Подключён"));
  Assert.False(window.Visible);
 }

 [Fact]
 public void AutostartCheckboxIsDisabledWhereTheTaskSchedulerCannotBeReached()
 {
  using var window=Ui.Open();
  Assert.False(Ui.Find<CheckBox>(window,"Запускать при входе в Windows").Enabled);
  Assert.Equal("Автозагрузка не зарегистрирована. Выполните подключение через установщик.",Ui.Detail(window));
 }

 [Fact]
 public void ClosingHidesToTheTrayWhoseMenuShowsHidesAndExits()
 {
  Ui.Control("agent-control.txt",null);
  // No using here: the tray's exit item disposes the window.
  var window=Ui.Open();
  Assert.Equal("Drariren Commander: Остановлен",Ui.Field<NotifyIcon>(window,"tray").Text);
  window.Close();
  // Closing only hides the window; IsDisposed stays false.
  Assert.True(Ui.Until(()=>!window.Visible)&&!window.IsDisposed);
  Ui.Menu(window,"Открыть").PerformClick();
  Assert.True(Ui.Until(()=>window.Visible));
  Ui.Menu(window,"Скрыть окно").PerformClick();
  Assert.True(Ui.Until(()=>!window.Visible));
  Ui.Menu(window,"Запустить агента").PerformClick();
  Assert.True(Ui.Until(()=>Ui.Status(window)=="Подключён"));
  Ui.Menu(window,"Остановить Drariren Commander (и агента)").PerformClick();
  Assert.True(Ui.Until(()=>window.IsDisposed));
  // The field is still readable after disposal; a hidden icon means none is left in the tray.
  Assert.False(Ui.Field<NotifyIcon>(window,"tray").Visible);
 }

 [Fact]
 public void PipeAnswersStatusRevealAndInvalid()
 {
  Ui.Control("agent-control.txt",null);
  using var window=Ui.Open();
  // Under Mono a client that connects while the last connection's server is torn down is reset: it asks again.
  string Ask(string line){for(var attempt=1;;attempt++){var answer=Task.Run(()=>{using var client=new NamedPipeClientStream(".",Program.PipeName,PipeDirection.InOut);client.Connect(2000);var writer=new StreamWriter(client){AutoFlush=true,NewLine="\n"};writer.WriteLine(line);return new StreamReader(client).ReadLine();});Assert.True(Ui.Until(()=>answer.IsCompleted));if(answer.Status==TaskStatus.RanToCompletion||attempt==3)return answer.Result??"";Ui.Until(()=>false,0.5);}}
  Assert.Equal("stopped",Ask("STATUS"));
  Assert.Equal("invalid",Ask("HELLO"));
  Ui.Find<Button>(window,"Запустить агента").PerformClick();
  Assert.Equal("running",Ask("STATUS"));
  window.Hide();
  // REVEAL answers with an empty line; the window then appears.
  Assert.Equal("",Ask("REVEAL"));
  Assert.True(Ui.Until(()=>window.Visible));
 }

 [Fact]
 public void AllowedFoldersComeFromThePolicyFile()
 {
  var policy=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),".drariren-commander","policy.json");
  Directory.CreateDirectory(Path.GetDirectoryName(policy)!);
  File.WriteAllText(policy,"{\"allowedDirectories\":[\"/srv/a\",\"/srv/b\"]}");
  // A new window is opened after each write so that the label shows the list read for that
  // content.
  using(var window=Ui.Open())Assert.Equal("Папки: /srv/a, /srv/b",Ui.Find<Label>(window,"Папки: /srv/a, /srv/b").Text);
  // An object with no allowedDirectories gives the "not set" label.
  File.WriteAllText(policy,"{}");
  using(var window=Ui.Open())Assert.Equal("Папки: не заданы",Ui.Find<Label>(window,"Папки: не заданы").Text);
  // Removing the file leaves later tests with no policy.
  File.Delete(policy);
 }

 [Fact]
 public void SetupStopsTheAgentRunsTheInstallerAndExits()
 {
  Ui.Control("agent-control.txt",null);Ui.Control("powershell-args.txt",null);
  Environment.CurrentDirectory=Ui.Root;
  // No using: the setup button disposes the window itself.
  var window=Ui.Open();
  Ui.Find<Button>(window,"Запустить агента").PerformClick();
  Assert.True(Ui.Until(()=>Ui.Status(window)=="Подключён"));
  Ui.Find<Button>(window,"Подключение и настройка").PerformClick();
  // The arguments file appears once the installer command has run, which happens after the window
  // is gone.
  Assert.True(Ui.Until(()=>window.IsDisposed&&File.Exists(Path.Combine(Ui.Root,"powershell-args.txt"))));
  // The exact argument list, with the script path under the install root.
  Assert.Equal(new[]{"-NoProfile","-STA","-ExecutionPolicy","Bypass","-File",Path.Combine(Ui.Root,"installer","setup.ps1"),"-Gui"},File.ReadAllLines(Path.Combine(Ui.Root,"powershell-args.txt")));
 }

 [Fact]
 public void AtomicReplaceCommandSwapsInTheTemporaryFileAndRefusesOtherNames()
 {
  // A GUID-named folder keeps each run's files apart.
  var folder=Directory.CreateDirectory(Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"))).FullName;
  var destination=Path.Combine(folder,"cli.js");var temporary=Path.Combine(folder,".drariren-1.tmp");var other=Path.Combine(folder,"other.tmp");
  File.WriteAllText(destination,"old");File.WriteAllText(temporary,"new");File.WriteAllText(other,"other");
  // The exe's own command line, as the agent's updater runs it (Mono maps ReplaceFileW through its config).
  int Replace(string with){using var process=Process.Start(new ProcessStartInfo("mono",$"\"{Path.Combine(Ui.Root,"Drariren.Desktop.exe")}\" --atomic-replace \"{destination}\" \"{with}\""){UseShellExecute=false})!;process.WaitForExit();return process.ExitCode;}
  // 0 means the temporary file took the destination's place.
  Assert.Equal(0,Replace(temporary));
  Assert.Equal("new",File.ReadAllText(destination));
  // The temporary file is gone by the rename and other.tmp is untouched.
  Assert.Equal(new[]{destination,other},Directory.GetFiles(folder).OrderBy(name=>name).ToArray());
  // other.tmp lacks the .drariren- form, so it is refused with 1 and the destination keeps "new".
  Assert.Equal(1,Replace(other));
  Assert.Equal("new",File.ReadAllText(destination));
  // A missing file of the right form is refused the same way.
  Assert.Equal(1,Replace(Path.Combine(folder,".drariren-missing.tmp")));
 }
}
