using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace HP.tm2.QuickLaunch.OpenWMC.Tests
{
   public class LauncherTests
   {
      [Fact]
      public void OpensMobilityCenterUnderSystemRoot()
      {
         // Five levels up from the test output directory is the repository root that holds the
         // stubs folder.
         string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
         var psi = new ProcessStartInfo("mono", typeof(ReplaceRotateWithWinMobCenter.Installer).Assembly.Location)
            {
               UseShellExecute = false,
               RedirectStandardOutput = true
            };
         psi.EnvironmentVariables["SYSTEMROOT"] = Path.Combine(root, "stubs", "Windows");
         using (Process launcher = Process.Start(psi))
         {
            // Standard output is read to its end before WaitForExit, so a full pipe cannot block
            // the child process.
            string output = launcher.StandardOutput.ReadToEnd();
            launcher.WaitForExit();
            Assert.Equal(0, launcher.ExitCode);
            Assert.Contains("Windows Mobility Center stand-in started with: /open", output);
         }
      }
   }
}
