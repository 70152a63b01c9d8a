/*
 * Drives the main window's agent controls end to end: it clicks start, stop and restart, then
 * waits through Ui.Until on the status label, the tray text and the log files. Pids and Starts
 * parse agent.log, so the process ids checked after a stop or restart always come from the latest
 * start line. Files in the install folder steer the agent (writing null removes them), and each
 * test resets agent-control.txt first so a setting left by an earlier test cannot carry over.
 */
using System.Text.RegularExpressions;
namespace Drariren.Desktop.Tests;
public class AgentTests
{
 /// <summary>The pids of the agent's last start, from the line it writes to agent.log.</summary>
 static (int agent,int worker) Pids(){var match=Regex.Matches(Ui.Log("agent.log"),@"agent (\d+) started, worker (\d+)").Cast<Match>().Last();return(int.Parse(match.Groups[1].Value),int.Parse(match.Groups[2].Value));}
 /// <summary>
 /// Counts every start line, so a test takes the difference before and after its own clicks.
 /// </summary>
 static int Starts()=>Regex.Matches(Ui.Log("agent.log"),"started, worker").Count;

 [Fact]
 public void StartConnectsLogsAndFollowsTheStateLines()
 {
  Ui.Control("agent-control.txt",null);
  // A log past 1 MiB is kept as .previous and a new one begun.
  Directory.CreateDirectory(Ui.LogDir);File.WriteAllText(Path.Combine(Ui.LogDir,"agent.log"),new string('x',1_048_577));
  using var window=Ui.Open();
  Ui.Find<Button>(window,"Запустить агента").PerformClick();
  Assert.True(Ui.Until(()=>Ui.Status(window)=="Подключён"));
  Assert.Equal("Drariren Commander: Подключён",Ui.Field<NotifyIcon>(window,"tray").Text);
  Assert.True(File.Exists(Path.Combine(Ui.LogDir,"agent.log.previous")));
  // The ^ anchor proves the new log begins with the start line rather than the old 'x' filler.
  Assert.Matches("^agent \\d+ started",Ui.Log("agent.log"));
  Assert.True(Ui.Until(()=>Ui.Log("agent-error.log").Contains("agent: no session yet")));
  // "offline" changes the reported state while the agent keeps running, so the status follows the
  // state lines, not the process.
  Ui.Control("agent-control.txt","offline");
  Assert.True(Ui.Until(()=>Ui.Status(window)=="Нет соединения"));
  Ui.Control("agent-control.txt",null);
 }

 [Fact]
 public void StopEndsTheAgentAndItsChildProcess()
 {
  Ui.Control("agent-control.txt",null);
  using var window=Ui.Open();
  Ui.Find<Button>(window,"Запустить агента").PerformClick();
  Assert.True(Ui.Until(()=>Ui.Status(window)=="Подключён"));
  var (agent,worker)=Pids();
  Assert.True(Ui.Alive(agent)&&Ui.Alive(worker));
  Ui.Menu(window,"Остановить агента").PerformClick();
  Assert.Equal("Остановлен",Ui.Status(window));
  // Alive counts a zombie as ended, so an exited child that is not yet reaped still passes.
  Assert.True(Ui.Until(()=>!Ui.Alive(agent)&&!Ui.Alive(worker),5));
 }

 [Fact]
 public void RestartEndsTheOldAgentAndStartsANewOne()
 {
  Ui.Control("agent-control.txt",null);
  using var window=Ui.Open();
  Ui.Find<Button>(window,"Запустить агента").PerformClick();
  Assert.True(Ui.Until(()=>Ui.Status(window)=="Подключён"));
  var old=Pids();
  Ui.Find<Button>(window,"Перезапустить агента").PerformClick();
  // Waiting on new pids as well keeps the check from passing on the old, still connected state.
  Assert.True(Ui.Until(()=>Ui.Status(window)=="Подключён"&&Pids()!=old));
  Assert.False(Ui.Alive(old.agent)||Ui.Alive(old.worker));
  Ui.Find<Button>(window,"Остановить агента").PerformClick();
 }

 /// <summary>Three relaunches after 5, 10 and 15 seconds; the fourth exit gives up.</summary>
 [Fact]
 public void UnexpectedExitsRelaunchThreeTimesThenGiveUp()
 {
  // Every start exits with code 3, as asserted below, so each relaunch fails too.
  Ui.Control("agent-control.txt","exit 3");
  try
  {
   using var window=Ui.Open();
   var before=Starts();var started=DateTime.UtcNow;
   Ui.Find<Button>(window,"Запустить агента").PerformClick();
   // 50 seconds covers the 5 + 10 + 15 = 30 seconds of relaunch delays plus the start times.
   Assert.True(Ui.Until(()=>Ui.Detail(window).EndsWith("Проверьте журнал."),50));
   Assert.Equal("Ошибка агента",Ui.Status(window));
   Assert.StartsWith("Процесс завершился (код 3).",Ui.Detail(window));
   // One first start plus three relaunches gives 4.
   Assert.Equal(4,Starts()-before);
   // The lower bound is the sum of the delays; a relaunch without its delay would fall below 30.
   Assert.InRange((DateTime.UtcNow-started).TotalSeconds,30,45);
   Assert.True(Ui.Find<Button>(window,"Запустить агента").Enabled);
  }
  finally{Ui.Control("agent-control.txt",null);}
 }
}
