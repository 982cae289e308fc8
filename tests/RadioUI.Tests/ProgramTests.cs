using System.Diagnostics;
using System.IO;
using Xunit;

public class ProgramTests
{
  static int RunProgram(string arguments)
  {
    string program = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "RadioUI.exe");
    using (Process process = Process.Start(new ProcessStartInfo("mono", "\"" + program + "\" " + arguments) { UseShellExecute = false }))
    {
      Assert.True(process.WaitForExit(60000));
      return process.ExitCode;
    }
  }

  [Fact]
  public void SelfTestPasses()
  {
    Assert.Equal(0, RunProgram("--self-test"));
  }
}
