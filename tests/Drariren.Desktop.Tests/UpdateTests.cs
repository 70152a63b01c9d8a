/*
 * Checks the window's update features against update-state.json and update-feed.json in the
 * install folder: the auto-update checkbox mirrors and writes autoApply, a version in the feed
 * shows on the update button and tray item, and a confirmed install polls until the state records
 * it. Each test writes or removes these files first, and the feed is removed in finally so later
 * windows find no update.
 */
namespace Drariren.Desktop.Tests;
public class UpdateTests
{
 static string State=>Path.Combine(Ui.Root,"update-state.json");

 [Fact]
 public void AutoUpdateCheckboxFollowsAndSetsTheAgentsSetting()
 {
  Ui.Control("update-state.json","{\"autoApply\":true}");
  using var window=Ui.Open();
  var box=Ui.Find<CheckBox>(window,"Обновлять автоматически (когда нет активных задач)");
  // Until, because the box is set after the window has read the state.
  Assert.True(Ui.Until(()=>box.Checked));
  box.Checked=false;
  // Unchecking writes autoApply false back into the state file.
  Assert.True(Ui.Until(()=>File.ReadAllText(State).Contains("\"autoApply\":false")));
 }

 [Fact]
 public void CheckTenSecondsAfterStartShowsTheFoundVersion()
 {
  Ui.Control("update-state.json",null);Ui.Control("update-feed.json","{\"version\":\"2.0.0\",\"releaseNotes\":\"Исправления\"}");
  try
  {
   using var window=Ui.Open();
   var button=Ui.Find<Button>(window,"Доступно обновление");
   // 20 seconds covers the check made ten seconds after the start.
   Assert.True(Ui.Until(()=>button.Visible,20));
   Assert.Equal("Доступно обновление 2.0.0 — установить",button.Text);
   Assert.True(Ui.Menu(window,"Обновить Drariren до 2.0.0").Enabled);
  }
  finally{Ui.Control("update-feed.json",null);}
 }

 /// <summary>
 /// A check from the tray menu takes the found version to the confirmation, answered yes here,
 /// then the progress window polls until the version is installed.
 /// </summary>
 [Fact]
 public void InstallAfterConfirmationPollsUntilTheVersionIsInstalled()
 {
  Ui.Control("update-state.json",null);Ui.Control("update-feed.json","{\"version\":\"2.0.0\",\"releaseNotes\":\"Исправления\"}");
  using var yes=new System.Windows.Forms.Timer{Interval=200};
  // Answers Yes to every open message box form, which is the install confirmation.
  yes.Tick+=(_,_)=>{foreach(var form in Application.OpenForms.Cast<Form>().Where(form=>form.GetType().Name=="MessageBoxForm").ToList())form.DialogResult=DialogResult.Yes;};
  try
  {
   using var window=Ui.Open();
   yes.Start();
   Ui.Menu(window,"Проверить обновления").PerformClick();
   Form? Progress()=>Application.OpenForms.Cast<Form>().FirstOrDefault(form=>form.Text=="Обновление Drariren Commander");
   Assert.True(Ui.Until(()=>Progress()?.Controls.OfType<Label>().Any(label=>label.Text=="Готово: установлена версия 2.0.0.")==true,30));
   Assert.Contains("\"installed\":\"2.0.0\"",File.ReadAllText(State));
   // The progress window then closes itself.
   Assert.True(Ui.Until(()=>Progress() is null,10));
  }
  finally{Ui.Control("update-feed.json",null);Ui.Control("update-state.json",null);}
 }
}
