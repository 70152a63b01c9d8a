using System.IO.Pipes;
namespace Drariren.Desktop.Tests;
public class StartTests
{
 [Fact]
 public void SecondStartRevealsTheRunningWindowInsteadOfOpeningAnother()
 {
  using var window=Ui.Open();
  window.Hide();
  var second=Task.Run(()=>Program.Main(Array.Empty<string>()));
  Assert.True(Ui.Until(()=>second.IsCompleted&&window.Visible));
  Assert.Equal(0,second.Result);
 }
}
