/*
 * Tests the installer against the current user's registry. Each test builds Bezel Button action
 * subkeys, runs Install, Uninstall or Rollback with a Hashtable as saved state, and then checks
 * the ApplicationPath values. The constructor and Dispose remove the vendor tree, so each test
 * starts and ends without it. The constructor also fixes ProgramFiles so that the expected
 * launcher path is the same on every machine.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using Microsoft.Win32;
using Xunit;
using QuickLaunchInstaller = HP.tm2.QuickLaunch.ReplaceRotateWithWinMobCenter.Installer;

namespace HP.tm2.QuickLaunch.OpenWMC.Tests
{
   // One class: every test here works on the same current-user registry key.
   public class InstallerTests : IDisposable
   {
      private const string VendorKey = @"Software\Hewlett-Packard";
      private const string BezelButtonKey = VendorKey + @"\HP Quick Launch\Event\Bezel Button";
      /// <summary>
      /// The exact string the tests expect Install to write; it begins with the ProgramFiles value
      /// set in the constructor.
      /// </summary>
      private const string LauncherPath = @"C:\Program Files/Hewlett-Packard\HP Quick Launch/OpenWMC.exe";

      /// <summary>
      /// xUnit creates a new class instance for each test, so each test gets a fresh installer with
      /// an empty InstallContext attached.
      /// </summary>
      private readonly QuickLaunchInstaller installer = new QuickLaunchInstaller { Context = new InstallContext() };

      public InstallerTests()
      {
         // Passing false means no exception is thrown when the key is absent, as on a first run.
         Registry.CurrentUser.DeleteSubKeyTree(VendorKey, false);
         Environment.SetEnvironmentVariable("ProgramFiles", @"C:\Program Files");
      }

      public void Dispose()
      {
         Registry.CurrentUser.DeleteSubKeyTree(VendorKey, false);
      }

      /// <summary>
      /// A null applicationPath leaves the value out entirely, which models an action with no path
      /// to restore.
      /// </summary>
      private static void AddAction(string id, string actionName, string applicationPath)
      {
         using (RegistryKey action = Registry.CurrentUser.CreateSubKey(BezelButtonKey + @"\" + id))
         {
            action.SetValue("ActionName", actionName);
            if (applicationPath != null)
            {
               action.SetValue("ApplicationPath", applicationPath);
            }
         }
      }

      /// <summary>
      /// This returns null when the value is missing or is not a string; a missing key makes
      /// OpenSubKey return null and the call then throws.
      /// </summary>
      private static string ApplicationPath(string id)
      {
         using (RegistryKey action = Registry.CurrentUser.OpenSubKey(BezelButtonKey + @"\" + id))
         {
            return action.GetValue("ApplicationPath") as string;
         }
      }

      // Mono's registry writes a key's values.xml when the key is closed.
      private static string SavedValues(string id)
      {
         // Reading the file checks that the value was persisted to disk, which the registry API
         // alone in ApplicationPath cannot show.
         return File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("HOME"),
            ".mono/registry/CurrentUser/software/hewlett-packard/hp quick launch/event/bezel button", id, "values.xml"));
      }

      [Fact]
      public void InstallRepointsScreenRotateAndUninstallRestoresIt()
      {
         // Action 1 has a path to save, action 2 is Screen Rotate with no path, and action 3 is a
         // different action that must stay untouched.
         AddAction("1", "Screen Rotate", @"C:\Rotate\rotate.exe");
         AddAction("2", "Screen Rotate", null);
         AddAction("3", "Calculator", @"C:\Windows\calc.exe");
         var state = new Hashtable();

         installer.Install(state);

         Assert.Contains(LauncherPath, SavedValues("1"));
         Assert.Equal(LauncherPath, ApplicationPath("1"));
         Assert.Equal(LauncherPath, ApplicationPath("2"));
         Assert.Equal(@"C:\Windows\calc.exe", ApplicationPath("3"));

         // Action 4 is added after Install, so it is not in the state, and Uninstall must leave
         // its path as it is.
         AddAction("4", "Screen Rotate", @"C:\Other\tool.exe");
         installer.Uninstall(state);

         Assert.Contains(@"C:\Rotate\rotate.exe", SavedValues("1"));
         Assert.Equal(@"C:\Rotate\rotate.exe", ApplicationPath("1"));
         // Action 2 had no saved path, so Uninstall writes this default instead of removing the
         // value.
         Assert.Equal(@"%ProgramFiles%\Hewlett-Packard\HP Quick Launch\HPSCRCTL.exe", ApplicationPath("2"));
         Assert.Equal(@"C:\Windows\calc.exe", ApplicationPath("3"));
         Assert.Equal(@"C:\Other\tool.exe", ApplicationPath("4"));
      }

      [Fact]
      public void RollbackRestoresSavedPath()
      {
         AddAction("1", "Screen Rotate", @"C:\Rotate\rotate.exe");
         var state = new Hashtable();
         installer.Install(state);

         installer.Rollback(state);

         Assert.Equal(@"C:\Rotate\rotate.exe", ApplicationPath("1"));
      }

      [Fact]
      public void InstallFailsWithoutQuickLaunchKeyOrScreenRotateAction()
      {
         var state = new Hashtable();
         // With no vendor key at all, Install throws, and the following Rollback on the partial
         // state must not throw either.
         Assert.Throws<InstallException>(() => installer.Install(state));
         installer.Rollback(state);

         // The lowercase "screen rotate" does not count as a match, so Install still throws and
         // the path stays unchanged.
         AddAction("1", "screen rotate", @"C:\Rotate\rotate.exe");
         Assert.Throws<InstallException>(() => installer.Install(state));
         installer.Rollback(state);
         Assert.Equal(@"C:\Rotate\rotate.exe", ApplicationPath("1"));
      }
   }
}
