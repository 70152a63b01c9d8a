/*
 * A Windows Forms window and tray icon launch the agent as a hidden node.exe child process running
 * cli.js remote, read its standard output for state lines, and relaunch it with a growing delay
 * after unexpected exits. The same node.exe and cli.js also run as a short-lived helper with
 * update subcommands. The helper's JSON output drives update checks, installation, progress
 * polling and the auto-update setting. A named pipe server answers one-line requests from other
 * processes. Process events reach the UI through OnUi, and the async methods started on the UI
 * thread resume there after each await.
 */
using System.Diagnostics; using System.IO.Pipes; using System.Text; using System.Text.Json; using System.Text.RegularExpressions;
namespace Drariren.Desktop;
internal sealed class MainWindow:Form
{
 private readonly NotifyIcon tray;
 private readonly Label status=new(){AutoSize=true,Text="Остановлен",Font=new("Segoe UI",14,FontStyle.Bold)};
 private readonly Label detail=new(){AutoSize=true,MaximumSize=new(510,0)};
 private readonly Label folders=new(){AutoSize=true,MaximumSize=new(510,0)};
 private readonly CheckBox autostart=new(){AutoSize=true,Text="Запускать при входе в Windows"};
 private readonly Icon iconRunning,iconConnecting,iconStopped;
 private readonly Button start=new(){Text="Запустить агента",AutoSize=true},stop=new(){Text="Остановить агента",AutoSize=true},restart=new(){Text="Перезапустить агента",AutoSize=true};
 private readonly Button updateButton=new(){Text="Доступно обновление",AutoSize=true,Visible=false};
 private readonly ToolStripMenuItem menuStartAgent,menuStopAgent,menuRestartAgent;
 private readonly ToolStripMenuItem menuCheckUpdates,menuInstallUpdate;
 private readonly CheckBox autoUpdate=new(){AutoSize=true,Text="Обновлять автоматически (когда нет активных задач)"};
 /// <summary>
 /// Version from the latest check that reported an update. While it is null there is nothing to
 /// install, and InstallUpdateWithConfirmation returns at once.
 /// </summary>
 private string? availableUpdateVersion;
 private string availableReleaseNotes="";
 /// <summary>
 /// checkingUpdates stops update checks from overlapping. changingAutoUpdate stops the checkbox
 /// handler from sending back a value that LoadAutoUpdate has just read.
 /// </summary>
 private bool checkingUpdates,changingAutoUpdate;
 /// <summary>
 /// ExitController and Dispose cancel this token. The pipe loop, the update timer, progress
 /// polling, delayed restarts and helper timeouts all depend on it.
 /// </summary>
 private readonly CancellationTokenSource lifetime=new();
 /// <summary>
 /// agent is the live child process or null, and handlers compare against it to ignore a process
 /// that has already been replaced. shouldRun records whether the agent should keep running and is
 /// what the pipe STATUS reply reports. restarts counts automatic relaunches since the last
 /// StartAgent.
 /// </summary>
 private Process? agent; private ProcessGroup? group; private bool exiting,shouldRun,changingAutostart; private int restarts;
 private readonly string logDir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Drariren Installer Logs");
 /// <summary>
 /// Serialises log writes, because output lines and error lines arrive on separate threads.
 /// </summary>
 private readonly object logLock=new();
 private readonly bool background;
 public MainWindow(bool background)
 {
  this.background=background;
  // A background start makes the window fully transparent so it does not flash when first shown.
  // The Shown handler then hides it and restores opacity.
  if(background) { Opacity=0; ShowInTaskbar=false; }
  // ToString(3) gives major.minor.build; without a version a fixed text is shown.
  var version=typeof(MainWindow).Assembly.GetName().Version?.ToString(3)??"неизвестна";
  Text="Drariren Commander — v"+version;
  var area=Screen.PrimaryScreen?.WorkingArea??new(0,0,1024,768);
  // Height fits the work area with 80 pixels to spare. On a 768-pixel area, 688 is capped to 640;
  // on a 700-pixel area it becomes 620.
  ClientSize=new(600,Math.Min(640,area.Height-80));
  MinimumSize=new(600,Math.Min(520,area.Height-80)); Font=new("Segoe UI",10); StartPosition=FormStartPosition.CenterScreen;
  Icon=new(Path.Combine(AppContext.BaseDirectory,"Drariren.ico"));
  iconRunning=new(Path.Combine(AppContext.BaseDirectory,"drariren-running.ico"));
  iconConnecting=new(Path.Combine(AppContext.BaseDirectory,"drariren-connecting.ico"));
  iconStopped=new(Path.Combine(AppContext.BaseDirectory,"drariren-stopped.ico"));
  BackColor=Color.FromArgb(20,20,27); ForeColor=Color.FromArgb(244,240,245);
  status.ForeColor=Color.FromArgb(163,173,189);
  status.Margin=new(0,10,0,1);
  detail.ForeColor=Color.FromArgb(198,198,209);
  detail.Margin=new(0,0,0,4);
  folders.ForeColor=Color.FromArgb(190,190,201);
  folders.Margin=new(0,7,0,10);
  autostart.ForeColor=Color.FromArgb(227,227,237);
  autostart.Margin=new(0,8,0,7);
  autoUpdate.ForeColor=Color.FromArgb(227,227,237);
  autoUpdate.Margin=new(0,0,0,7);
  var root=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new(24)};
  var header=new FlowLayoutPanel{AutoSize=true,WrapContents=false};
  header.Controls.Add(new PictureBox{Image=Icon.ToBitmap(),Size=new(52,52),SizeMode=PictureBoxSizeMode.StretchImage});
  header.Controls.Add(new Label{AutoSize=true,Text="DRARIREN COMMANDER",ForeColor=Color.FromArgb(255,71,92),Font=new("Segoe UI",17,FontStyle.Bold),Margin=new(14,10,0,0)});
  header.Controls.Add(new Label{AutoSize=true,Text="v"+version,ForeColor=Color.FromArgb(161,165,182),Font=new("Segoe UI",9),Margin=new(10,20,0,0)});
  root.Controls.Add(header); root.Controls.Add(status); root.Controls.Add(detail);
  var buttons=new FlowLayoutPanel{AutoSize=true};
  buttons.Margin=new(0,10,0,7);
  StyleButton(start,Color.FromArgb(27,123,78)); StyleButton(stop,Color.FromArgb(49,50,64)); StyleButton(restart,Color.FromArgb(49,50,64));
  buttons.Controls.AddRange(new Control[]{start,stop,restart}); root.Controls.Add(buttons);
  StyleButton(updateButton,Color.FromArgb(27,123,78)); updateButton.Margin=new(0,3,0,6); root.Controls.Add(updateButton);
  root.Controls.Add(autostart); root.Controls.Add(autoUpdate); root.Controls.Add(folders);
  var setup=new Button{Text="Подключение и настройка",AutoSize=true};
  var logs=new Button{Text="Открыть журнал",AutoSize=true};
  StyleButton(setup,Color.FromArgb(41,42,54)); StyleButton(logs,Color.FromArgb(41,42,54));
  setup.Margin=new(0,0,0,7); logs.Margin=new(0,0,0,12);
  root.Controls.Add(setup); root.Controls.Add(logs);
  root.Controls.Add(new Label{AutoSize=true,MaximumSize=new(510,0),Text="Закрытие окна оставляет агент в трее. Остановка отключает удалённый доступ и завершает его процессы."});
  Controls.Add(root);
  start.Click+=(_,_)=>StartAgent(); stop.Click+=(_,_)=>StopAgent();
  // StopAgent clears agent synchronously, so the StartAgent that follows passes its agent check
  // and launches a fresh process.
  restart.Click+=(_,_)=>{StopAgent();StartAgent();};
  autostart.CheckedChanged+=(_,_)=>ChangeAutostart();
  autoUpdate.CheckedChanged+=(_,_)=>ChangeAutoUpdate();
  setup.Click+=(_,_)=>Setup();
  // The task is discarded; the method catches its own failures and shows them.
  updateButton.Click+=(_,_)=>_=InstallUpdateWithConfirmation();
  logs.Click+=(_,_)=>{Directory.CreateDirectory(logDir);Process.Start(new ProcessStartInfo(logDir){UseShellExecute=true});};
  var menu=new ContextMenuStrip();
  menu.Items.Add("Открыть",null,(_,_)=>Reveal());
  menu.Items.Add("Запустить Drariren Commander",null,(_,_)=>Reveal());
  menu.Items.Add("Скрыть окно",null,(_,_)=>Hide());
  menu.Items.Add(new ToolStripSeparator());
  menuStartAgent=(ToolStripMenuItem)menu.Items.Add("Запустить агента",null,(_,_)=>StartAgent());
  menuStopAgent=(ToolStripMenuItem)menu.Items.Add("Остановить агента",null,(_,_)=>StopAgent());
  menuRestartAgent=(ToolStripMenuItem)menu.Items.Add("Перезапустить агента",null,(_,_)=>{StopAgent();StartAgent();});
  menu.Items.Add(new ToolStripSeparator());
  menuCheckUpdates=(ToolStripMenuItem)menu.Items.Add("Проверить обновления",null,(_,_)=>CheckUpdates(true));
  // Stays disabled until a check finds a version.
  menuInstallUpdate=(ToolStripMenuItem)menu.Items.Add("Обновление не найдено",null,(_,_)=>_=InstallUpdateWithConfirmation());
  menuInstallUpdate.Enabled=false;
  menu.Items.Add(new ToolStripSeparator());
  menu.Items.Add("Остановить Drariren Commander (и агента)",null,(_,_)=>ExitController());
  tray=new(){Icon=iconStopped,Text="Drariren Commander: остановлен",ContextMenuStrip=menu,Visible=true};
  tray.DoubleClick+=(_,_)=>Reveal();
  // The download balloon is clicked too: once an install is scheduled its controls stay disabled,
  // and the click then must not ask again.
  tray.BalloonTipClicked+=(_,_)=>{if(updateButton.Enabled)_=InstallUpdateWithConfirmation();};
  // A user close only hides the window to the tray. ExitController sets exiting first so its Close
  // goes through, and other close reasons are never blocked.
  FormClosing+=(_,e)=>{if(!exiting&&e.CloseReason==CloseReason.UserClosing){e.Cancel=true;Hide();}};
  // Starting these in Shown means the window handle that OnUi requires already exists. In
  // background mode the window is hidden before opacity returns, so a later Reveal shows it
  // normally.
  Shown+=(_,_)=>{RefreshInfo();Listen();_=WatchUpdates();if(background){Hide();Opacity=1;ShowInTaskbar=true;StartAgent();}};
  State("Остановлен","Удалённый доступ выключен.");
 }
 /// <summary>
 /// The hover colour lifts each channel by 17, capped at 255: the green (27,123,78) becomes
 /// (44,140,95).
 /// </summary>
 private static void StyleButton(Button button,Color background){button.FlatStyle=FlatStyle.Flat;button.FlatAppearance.BorderSize=0;button.FlatAppearance.MouseOverBackColor=Color.FromArgb(Math.Min(255,background.R+17),Math.Min(255,background.G+17),Math.Min(255,background.B+17));button.FlatAppearance.MouseDownBackColor=background;button.BackColor=background;button.ForeColor=Color.FromArgb(248,248,251);button.Padding=new(8,5,8,5);button.Margin=new(0,0,7,0);button.UseVisualStyleBackColor=false;}
 /// <summary>
 /// Queues action on the UI thread without waiting. It is dropped when the form is disposed or has
 /// no handle, and the exception from a handle torn down between the check and the call is ignored.
 /// </summary>
 private void OnUi(Action action){if(!IsDisposed&&IsHandleCreated)try{BeginInvoke(action);}catch(InvalidOperationException) { }}
 /// <summary>
 /// Keeps the status labels, buttons, tray menu and tray icon in step. Colour is chosen by exact
 /// status text, so any other text falls back to grey. Button and menu enablement depends only on
 /// whether agent is null, so callers must set or clear agent before calling.
 /// </summary>
 private void State(string text,string explanation){
  status.Text=text;detail.Text=explanation;
  status.ForeColor=text=="Подключён"?Color.FromArgb(66,208,130):text=="Подключается"?Color.FromArgb(244,186,75):text.Contains("Ошибка",StringComparison.Ordinal)||text=="Нет соединения"||text=="Не подключён"?Color.FromArgb(249,108,120):Color.FromArgb(163,173,189);
  start.Enabled=agent is null;
  stop.Enabled=agent is not null;
  restart.Enabled=agent is not null;
  start.BackColor=start.Enabled?Color.FromArgb(27,123,78):Color.FromArgb(39,44,47);
  stop.BackColor=stop.Enabled?Color.FromArgb(49,50,64):Color.FromArgb(35,36,45);
  restart.BackColor=restart.Enabled?Color.FromArgb(49,50,64):Color.FromArgb(35,36,45);
  // The running icon needs both a live process and the connected text. Exited clears agent before
  // reporting an error, so error states show the stopped icon.
  tray.Icon=agent is null?iconStopped:(text=="Подключён"?iconRunning:iconConnecting);
  menuStartAgent.Enabled=agent is null;
  menuStopAgent.Enabled=agent is not null;
  menuRestartAgent.Enabled=agent is not null;
  tray.Text=("Drariren Commander: "+text)[..Math.Min(63,20+text.Length)];}

 /// <summary>
 /// The first check runs 10 seconds after the window is shown, then every 6 hours until the
 /// lifetime token is cancelled. CheckUpdates(false) swallows its own errors, so a failed check
 /// does not end the loop.
 /// </summary>
 private async Task WatchUpdates()
 {
  try
  {
   await Task.Delay(TimeSpan.FromSeconds(10),lifetime.Token);
   while(!lifetime.IsCancellationRequested)
   {
    await CheckUpdates(false);
    await Task.Delay(TimeSpan.FromHours(6),lifetime.Token);
   }
  }
  catch(OperationCanceledException)
  {
  }
 }
 /// <summary>
 /// Runs the bundled node.exe with cli.js update, the action and any extra arguments, and returns
 /// its standard output. Both streams are read while the method waits for exit, so neither pipe can
 /// fill and stall the child. A non-zero exit code throws an IOException carrying at most 300
 /// characters of standard error.
 /// </summary>
 private async Task<string> UpdateCommand(string action,params string[] extra)
 {
  var psi=new ProcessStartInfo(Path.Combine(Program.InstallRoot,"runtime","node.exe"))
  {
   UseShellExecute=false,
   CreateNoWindow=true,
   RedirectStandardOutput=true,
   RedirectStandardError=true,
   StandardOutputEncoding=Encoding.UTF8,
   StandardErrorEncoding=Encoding.UTF8,
   WorkingDirectory=Program.InstallRoot
  };
  psi.ArgumentList.Add(Path.Combine(Program.InstallRoot,"app","dist","drariren-agent","cli.js"));
  psi.ArgumentList.Add("update");
  psi.ArgumentList.Add(action);
  foreach(var item in extra) psi.ArgumentList.Add(item);
  using var process=Process.Start(psi)??throw new IOException("Не удалось открыть помощник обновления.");
  using var timeout=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
  // Its own 120-second limit, which the lifetime token can also end.
  timeout.CancelAfter(TimeSpan.FromSeconds(120));
  try
  {
   var stdout=process.StandardOutput.ReadToEndAsync(timeout.Token);
   var stderr=process.StandardError.ReadToEndAsync(timeout.Token);
   await process.WaitForExitAsync(timeout.Token);
   var output=await stdout;
   var errorOutput=await stderr;
   if(process.ExitCode!=0) throw new IOException("Проверка обновления не удалась. "+errorOutput[..Math.Min(errorOutput.Length,300)]);
   return output;
  }
  catch(OperationCanceledException) when(!lifetime.IsCancellationRequested)
  {
   // The filter lets lifetime cancellation pass through unchanged, so only the timeout reaches
   // here. The whole process tree is killed before TimeoutException is thrown.
   try{process.Kill(true);}catch(InvalidOperationException){}
   throw new TimeoutException("Превышено время проверки обновлений.");
  }
 }
 /// <summary>
 /// manual marks a check started from the tray menu. Only such a check shows results and errors in
 /// message boxes and takes a found update straight to the install prompt. The helper's JSON needs
 /// kind, plus version and releaseNotes when an update is available; a missing property throws and
 /// is handled like any other failure.
 /// </summary>
 private async Task CheckUpdates(bool manual)
 {
  // Continuations resume on the UI thread, so this flag alone keeps a timed check and a menu check
  // from overlapping.
  if(checkingUpdates||exiting) return;
  checkingUpdates=true;
  menuCheckUpdates.Enabled=false;
  try
  {
   using var document=JsonDocument.Parse(await UpdateCommand("check"));
   var root=document.RootElement;
   var kind=root.GetProperty("kind").GetString();
   if(kind=="available")
   {
    var version=root.GetProperty("version").GetString()??"";
    // Only digits.digits.digits passes: 1.4.0 is accepted and 1.4 ignored. The return still runs
    // the finally block.
    if(!Regex.IsMatch(version,@"^\d+\.\d+\.\d+$")) return;
    availableReleaseNotes=root.GetProperty("releaseNotes").GetString()??"";
    // For automatic checks the balloon appears only the first time a version is seen, so 1.4.0
    // found on two checks in a row notifies once.
    var news=availableUpdateVersion!=version;
    availableUpdateVersion=version;
    menuInstallUpdate.Text="Обновить Drariren до "+version;
    menuInstallUpdate.Enabled=true;
    updateButton.Text="Доступно обновление "+version+" — установить";
    updateButton.Visible=true;
    if(manual||news) tray.ShowBalloonTip(6000,"Доступен Drariren "+version,"Откройте Drariren Commander, чтобы обновиться. Установка только после подтверждения.",ToolTipIcon.Info);
    if(manual) await InstallUpdateWithConfirmation();
   }
   else if(kind=="up_to_date")
   {
    availableUpdateVersion=null;
    menuInstallUpdate.Text="Обновлений нет";
    menuInstallUpdate.Enabled=false;
    updateButton.Visible=false;
    if(manual) MessageBox.Show(this,"Установлена актуальная версия Drariren Commander.","Обновления");
   }
   else if(manual) MessageBox.Show(this,"Не удалось проверить обновления. Проверьте интернет и подключение компьютера.","Обновления");
  }
  catch(OperationCanceledException) when(lifetime.IsCancellationRequested)
  {
  }
  catch(Exception ex)
  {
   // Failures of automatic checks stay silent.
   if(manual&&!exiting) MessageBox.Show(this,ex.Message,"Ошибка проверки обновлений");
  }
  finally
  {
   checkingUpdates=false;
   if(!exiting) menuCheckUpdates.Enabled=true;
  }
 }
 /// <summary>
 /// Asks the user to confirm, then asks the helper to schedule the update and expects kind
 /// scheduled in the reply. On success the install controls stay disabled and a progress window
 /// starts without being awaited. On any failure the controls are enabled again.
 /// </summary>
 private async Task InstallUpdateWithConfirmation()
 {
  if(availableUpdateVersion is null||exiting) return;
  // Copied before the dialog opens, because a background check may replace the field while the
  // user decides.
  var version=availableUpdateVersion;
  // Release notes longer than 950 characters are cut to 950 and followed by an ellipsis.
  var notes=availableReleaseNotes.Length>950?availableReleaseNotes[..950]+"…":availableReleaseNotes;
  if(MessageBox.Show(this,"Доступен Drariren Commander "+version+".\n\n"+notes+"\n\nСкачать обновление и установить? Агент ненадолго перезапустится; настройки сохранятся.","Обновление Drariren Commander",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes) return;
  menuInstallUpdate.Enabled=false;
  updateButton.Enabled=false;
  try
  {
   using var document=JsonDocument.Parse(await UpdateCommand("now","--json"));
   if(document.RootElement.GetProperty("kind").GetString()!="scheduled") throw new IOException("Не удалось запустить обновление.");
   tray.ShowBalloonTip(7000,"Drariren загружает обновление","Обновление начнётся, когда не будет активных задач Drariren, затем агент переподключится.",ToolTipIcon.Info);
   _=ShowUpdateProgress(version);
  }
  catch(Exception ex)
  {
   if(!exiting) MessageBox.Show(this,ex.Message,"Ошибка обновления");
   menuInstallUpdate.Enabled=true;
   updateButton.Enabled=true;
  }
 }
 private void Reveal(){Show();WindowState=FormWindowState.Normal;Activate();RefreshInfo();}
 /// <summary>
 /// Reloads the auto-update setting in the background. It also reloads the autostart checkbox and
 /// the allowed folder list from policy.json in the user profile.
 /// </summary>
 private void RefreshInfo()
 {
  _=LoadAutoUpdate();
  // The flag stops ChangeAutostart from writing back the value just read. If reading fails, the
  // checkbox is disabled and the detail text is replaced.
  changingAutostart=true;
  try{autostart.Checked=Autostart.Enabled();autostart.Enabled=true;}catch{autostart.Enabled=false;detail.Text="Автозагрузка не зарегистрирована. Выполните подключение через установщик.";}
  finally{changingAutostart=false;}
  try
  {
   using var document=JsonDocument.Parse(File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),".drariren-commander","policy.json")));var root=document.RootElement;
   // Folders are joined with commas. A file without allowedDirectories shows that none are set. A
   // missing file, bad JSON or a non-string entry falls to the catch.
   folders.Text="Папки: "+(root.TryGetProperty("allowedDirectories",out var directories)?string.Join(", ",directories.EnumerateArray().Select(x=>x.GetString()!)):"не заданы");
  }catch{folders.Text="Доступ ещё не настроен.";}
 }
 /// <summary>
 /// Opens a window that polls helper status every 3 seconds. Polling stops when installed equals
 /// the target version, when the window is closed with its button, when the controller exits, or
 /// after 20 minutes. pending true means the update is waiting for active tasks. A failed poll
 /// other than cancellation shows the restarting message and polling goes on. Each poll can itself
 /// run up to the helper's 120-second limit.
 /// </summary>
 private async Task ShowUpdateProgress(string version)
 {
  using var window=new Form{Text="Обновление Drariren Commander",ClientSize=new(460,150),FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,ShowInTaskbar=true,TopMost=true,StartPosition=FormStartPosition.CenterScreen,BackColor=Color.FromArgb(20,20,27),ForeColor=Color.FromArgb(244,240,245),Font=new("Segoe UI",10),Icon=Icon};
  var message=new Label{Left=20,Top=18,Width=420,Height=70,Text="Подготовка обновления до "+version+"…"};
  var bar=new ProgressBar{Left=20,Top=96,Width=420,Height=18,Style=ProgressBarStyle.Marquee,MarqueeAnimationSpeed=30};
  var hide=new Button{Text="Свернуть",Left=340,Top=118,Width=100,AutoSize=false,FlatStyle=FlatStyle.Flat};
  hide.Click+=(_,_)=>window.Close();
  window.Controls.AddRange(new Control[]{message,bar,hide});
  window.Show();
  var started=DateTime.UtcNow;
  try
  {
   while(window.Visible&&!exiting&&DateTime.UtcNow-started<TimeSpan.FromMinutes(20))
   {
    await Task.Delay(3000,lifetime.Token);
    try
    {
     using var document=JsonDocument.Parse((await UpdateCommand("status","--json")).Trim());
     if(document.RootElement.GetProperty("installed").GetString()==version)
     {
      message.Text="Готово: установлена версия "+version+".";
      // On success the marquee becomes a full bar, and the window stays for 3 more seconds before
      // the finally closes it.
      bar.Style=ProgressBarStyle.Continuous;bar.Value=100;
      await Task.Delay(3000,lifetime.Token);
      return;
     }
     message.Text=document.RootElement.GetProperty("pending").GetBoolean()?"Ждём, пока завершатся активные задачи Drariren. После этого начнётся установка версии "+version+".":"Скачиваем и устанавливаем версию "+version+". Может ненадолго появиться окно PowerShell — это нормально. Drariren перезапустится сам, ничего нажимать не нужно.";
    }
    catch(Exception ex) when(ex is not OperationCanceledException)
    {
     message.Text="Устанавливаем версию "+version+". Drariren сейчас перезапускается…";
    }
   }
  }
  catch(OperationCanceledException)
  {
  }
  finally
  {
   if(window.Visible) window.Close();
  }
 }
 /// <summary>
 /// Reads autoApply from helper status. The flag is set only around the assignment, so the checkbox
 /// handler ignores it. Any failure leaves the checkbox as it was.
 /// </summary>
 private async Task LoadAutoUpdate()
 {
  try
  {
   using var document=JsonDocument.Parse((await UpdateCommand("status","--json")).Trim());
   changingAutoUpdate=true;
   autoUpdate.Checked=document.RootElement.GetProperty("autoApply").GetBoolean();
  }
  catch { } finally { changingAutoUpdate=false; }
 }
 /// <summary>
 /// Sends on or off for the new checkbox value. On failure the real setting is read back, which
 /// resets the checkbox without sending it again.
 /// </summary>
 private async Task ChangeAutoUpdate()
 {
  if(changingAutoUpdate) return;
  try
  {
   await UpdateCommand("auto",autoUpdate.Checked?"on":"off");
  }
  catch(Exception ex)
  {
   MessageBox.Show(this,ex.Message,"Не удалось изменить автообновление");
   await LoadAutoUpdate();
  }
 }
 /// <summary>
 /// On failure RefreshInfo reloads the real autostart state into the checkbox, under the
 /// changingAutostart guard.
 /// </summary>
 private void ChangeAutostart(){if(changingAutostart)return;try{Autostart.Set(autostart.Checked);}catch(Exception ex){MessageBox.Show(this,ex.Message,"Не удалось изменить автозагрузку");RefreshInfo();}}
 /// <summary>
 /// Only this method resets the retry count, so retries are counted across a whole run, not per
 /// connection.
 /// </summary>
 private void StartAgent(){if(agent is not null)return;shouldRun=true;restarts=0;Launch();}
 /// <summary>
 /// Launches node.exe with cli.js remote --no-open, two environment flags and all three standard
 /// streams redirected. On any failure the partly started process is killed and disposed, the group
 /// is released, and shouldRun is cleared so no retry follows.
 /// </summary>
 private void Launch()
 {
  if(!shouldRun||exiting||agent is not null)return;
  Process? created=null;
  try
  {
   var psi=new ProcessStartInfo(Path.Combine(Program.InstallRoot,"runtime","node.exe")){WorkingDirectory=Program.InstallRoot,UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,RedirectStandardInput=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8};
   psi.ArgumentList.Add(Path.Combine(Program.InstallRoot,"app","dist","drariren-agent","cli.js"));psi.ArgumentList.Add("remote");psi.ArgumentList.Add("--no-open");
   psi.Environment["DRARIREN_DESKTOP_STATUS"]="1";
   psi.Environment["DRARIREN_DESKTOP_START_GATE"]="1";
   // owned ties the handlers to this process, so after a stop or relaunch the agent comparison
   // ignores their events.
   group=new();created=new Process{StartInfo=psi,EnableRaisingEvents=true};var owned=created;
   created.OutputDataReceived+=(_,e)=>{if(e.Data is{}line){Log("agent.log",line);OnUi(()=>Observe(owned,line));}};
   created.ErrorDataReceived+=(_,e)=>{if(e.Data is{}line)Log("agent-error.log",line);};
   // The Exited handler is attached before Start. agent is set only after the process has been
   // attached to the group.
   created.Exited+=(_,_)=>OnUi(()=>Exited(owned));created.Start();group.Attach(created);agent=created;
   created.BeginOutputReadLine();created.BeginErrorReadLine();
   created.StandardInput.WriteLine("DRARIREN_START");created.StandardInput.Flush();
   State("Подключается","Проверяем соединение с Drariren.");
  }
  catch(Exception ex){shouldRun=false;if(created is not null){try{if(!created.HasExited)created.Kill(true);}catch{}created.Dispose();}agent=null;group?.Dispose();group=null;State("Ошибка запуска",ex.Message);}
 }
 /// <summary>
 /// Only two exact output lines change the state; all other lines are only logged. Lines from a
 /// replaced process, or lines arriving after a stop, are ignored.
 /// </summary>
 private void Observe(Process owned,string line)
 {
  if(!ReferenceEquals(agent,owned)||!shouldRun)return;
  if(line=="DRARIREN_DESKTOP_STATE online"){State("Подключён","Агент готов к работе в разрешённых папках.");return;}
  if(line=="DRARIREN_DESKTOP_STATE offline"){State("Нет соединения","Агент запущен и восстанавливает связь.");return;}
 }
 /// <summary>
 /// Handles exits of the current process only. After a stop or during exit it just shows stopped;
 /// otherwise it shows the exit code and schedules a relaunch. The first three unexpected exits
 /// wait 5, 10 and 15 seconds. The fourth clears shouldRun and tells the user to check the log.
 /// </summary>
 private void Exited(Process owned){if(!ReferenceEquals(agent,owned))return;var code=owned.ExitCode;agent=null;group?.Dispose();group=null;owned.Dispose();if(!shouldRun||exiting){State("Остановлен","Удалённый доступ выключен.");return;}State("Ошибка агента",$"Процесс завершился (код {code}).");if(++restarts<=3)RestartLater();else {shouldRun=false;detail.Text+=" Автоматические попытки остановлены. Проверьте журнал.";}}
 /// <summary>
 /// Relaunches only if the agent is still wanted and no process was started in the meantime.
 /// Cancellation on exit ends the wait quietly.
 /// </summary>
 private async Task RestartLater(){try{await Task.Delay(TimeSpan.FromSeconds(5*restarts),lifetime.Token);if(shouldRun&&agent is null)Launch();}catch(OperationCanceledException){}}
 /// <summary>
 /// agent is cleared before the kill, so the resulting Exited event fails its check and triggers no
 /// restart. The method then waits up to 5 seconds for the process tree to end.
 /// </summary>
 private void StopAgent(){shouldRun=false;var process=agent;agent=null;group?.Dispose();group=null;if(process is not null){try{if(!process.HasExited)process.Kill(true);process.WaitForExit(5000);}catch(InvalidOperationException){}process.Dispose();}State("Остановлен","Удалённый доступ выключен. Автозагрузка задаётся отдельно.");}
 /// <summary>
 /// Stops the agent, starts the PowerShell setup script with -Gui, then exits the controller. If
 /// PowerShell cannot be started, an error is shown and the controller stays open with the agent
 /// stopped.
 /// </summary>
 private void Setup(){StopAgent();var psi=new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell","v1.0","powershell.exe")){UseShellExecute=false,CreateNoWindow=true};foreach(var part in new[]{"-NoProfile","-STA","-ExecutionPolicy","Bypass","-File",Path.Combine(Program.InstallRoot,"installer","setup.ps1"),"-Gui"})psi.ArgumentList.Add(part);try{Process.Start(psi);ExitController();}catch(Exception ex){MessageBox.Show(this,ex.Message,"Подключение");}}
 /// <summary>
 /// A single-instance named pipe server, created anew for each client. A client has 2 seconds to
 /// send one line. REVEAL shows the window with no reply; STATUS gets running or stopped from
 /// shouldRun; anything else gets invalid. Cancellation and I/O errors end only the current
 /// connection, and the loop stops once the lifetime token is cancelled.
 /// </summary>
 private async Task Listen()
 {
  while(!lifetime.IsCancellationRequested)
  {
   NamedPipeServerStream? server=null;
   try
   {
    server=new(Program.PipeName,PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous);
    await server.WaitForConnectionAsync(lifetime.Token);
    using var cancellation=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
    cancellation.CancelAfter(TimeSpan.FromSeconds(2));
    using var reader=new StreamReader(server,Encoding.UTF8);
    var message=await reader.ReadLineAsync(cancellation.Token);
    using var writer=new StreamWriter(server,new UTF8Encoding(false),1024,leaveOpen:true){AutoFlush=true,NewLine="\n"};
    if(message=="REVEAL")OnUi(()=>Reveal());else await writer.WriteLineAsync(message=="STATUS"?shouldRun?"running":"stopped":"invalid");
   }
   catch(OperationCanceledException){}
   catch(IOException){}
   finally{try{server?.Disconnect();}catch{}server?.Dispose();}
  }
 }
 /// <summary>
 /// Appends one line cut to 4096 characters. A file over 1,048,576 bytes is first renamed to
 /// .previous, replacing the older copy, so each log keeps at most two files. I/O and access errors
 /// drop the line.
 /// </summary>
 private void Log(string file,string line){try{lock(logLock){Directory.CreateDirectory(logDir);var path=Path.Combine(logDir,file);if(File.Exists(path)&&new FileInfo(path).Length>1_048_576)File.Move(path,path+".previous",true);File.AppendAllText(path,line[..Math.Min(line.Length,4096)]+Environment.NewLine);}}catch(IOException){}catch(UnauthorizedAccessException){}}
 /// <summary>
 /// Clears shouldRun so no relaunch follows, and cancels the lifetime token before releasing
 /// resources so the background loops end.
 /// </summary>
 protected override void Dispose(bool disposing){if(disposing){shouldRun=false;lifetime.Cancel();group?.Dispose();agent?.Dispose();tray.Dispose();iconRunning.Dispose();iconConnecting.Dispose();iconStopped.Dispose();lifetime.Dispose();}base.Dispose(disposing);}
 /// <summary>
 /// exiting is set first, so FormClosing lets Close through and the update code shows no more
 /// dialogs. The tray icon is hidden before the form closes.
 /// </summary>
 private void ExitController(){exiting=true;StopAgent();lifetime.Cancel();tray.Visible=false;Close();}
}
