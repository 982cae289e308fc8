/*
 * Runs the built RadioUI.exe under mono as a separate process with command-line switches and
 * checks its exit code and rendered image.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

public class ProgramTests
{
  static int RunProgram(string arguments)
  {
    // The executable is expected beside the test assembly; arguments are appended as given, so
    // callers quote paths themselves.
    string program = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "RadioUI.exe");
    using (Process process = Process.Start(new ProcessStartInfo("mono", "\"" + program + "\" " + arguments) { UseShellExecute = false }))
    {
      // A run longer than 60 seconds fails the test.
      Assert.True(process.WaitForExit(60000));
      return process.ExitCode;
    }
  }

  [Fact]
  public void SelfTestPasses()
  {
    Assert.Equal(0, RunProgram("--self-test"));
  }

  [Fact]
  public void SmokeRenderWritesTheWindowImage()
  {
    string file = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString("N") + ".png");
    Assert.Equal(0, RunProgram("--smoke-render \"" + file + "\""));
    using (System.Drawing.Bitmap image = new System.Drawing.Bitmap(file))
    {
      // The rendered window must be at least 756 by 890 pixels.
      Assert.True(image.Width >= 756);
      Assert.True(image.Height >= 890);
    }
  }
}
