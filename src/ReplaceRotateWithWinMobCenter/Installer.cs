/*
 * Points every bezel-button action whose ActionName is "Screen Rotate" at this assembly's own
 * executable, and undoes that on rollback or uninstall. Install saves each key's previous
 * ApplicationPath in the installer state, keyed by full registry key name, so
 * RemoveRegistryChanges can write it back. Where no path was saved, it uses a fixed screen-rotate
 * program, but only if the current path still ends with this executable's name. Both passes rescan
 * the registry for matching subkeys rather than sharing a stored list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace HP.tm2.QuickLaunch.ReplaceRotateWithWinMobCenter
{
   [RunInstaller(true)]
   public class Installer : System.Configuration.Install.Installer
   {
      /// <summary>
      /// Opened under HKEY_CURRENT_USER; each subkey is one button action with ActionName and
      /// ApplicationPath values.
      /// </summary>
      private const string QlRegistryPath = @"Software\Hewlett-Packard\HP Quick Launch\Event\Bezel Button";
      public const string OriginalAppPathStoreKey = "OriginalAppPath";

      private IContainer components;

      protected override void Dispose(bool disposing)
      {
         if (disposing && (components != null))
         {
            components.Dispose();
         }
         base.Dispose(disposing);
      }

      private void InitializeComponent()
      {
         components = new Container();
      }

      public Installer()
      {
         InitializeComponent();
      }

      public string ApplicationExecutableName
      {
         // File name of the module running this code; it is the last part of the new path and is
         // used to recognise paths this installer wrote.
         get { return System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name; }
      }

      public override void Install(IDictionary stateSaver)
      {
         base.Install(stateSaver);
         #region Checking for required QuickLaunch registry keys
         RegistryKey eventKey = Registry.CurrentUser.OpenSubKey(QlRegistryPath, true);
         if (eventKey == null)
         {
            throw new InstallException("QuickLaunch registry key not found!");
         }
         // Each subkey is opened read-only just long enough to read ActionName, then matches are
         // reopened writable; ToList runs this before eventKey is closed.
         List<RegistryKey> screenRotateKeys = eventKey.GetSubKeyNames()
            .Select(subkeyName => new { subkeyName, subkey = eventKey.OpenSubKey(subkeyName) })
            .Select(entry => { using (entry.subkey) { return new { entry, actionName = entry.subkey.GetValue("ActionName") as string }; } })
            .Where(action => action.actionName == "Screen Rotate")
            .Select(action => eventKey.OpenSubKey(action.entry.subkeyName, true))
            .ToList();
         eventKey.Close();
         // Throwing InstallException aborts the install, so a missing action stops setup instead
         // of being skipped.
         if (!screenRotateKeys.Any())
         {
            throw new InstallException("QuickLaunch 'Screen Rotate' action not found!");
         }
         var origAppPaths = new Dictionary<string, string>();
         foreach (RegistryKey screenRotateKey in screenRotateKeys)
         {
            #region Replacing QuickLaunch app with window mobile center app
            string origApp = screenRotateKey.GetValue("ApplicationPath") as string;
            // Keyed by RegistryKey.Name, the full path starting with HKEY_CURRENT_USER, which
            // RemoveRegistryChanges looks up to restore this exact action.
            origAppPaths[screenRotateKey.Name] = origApp;
            screenRotateKey.SetValue("ApplicationPath", Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles"),
               "Hewlett-Packard\\HP Quick Launch", ApplicationExecutableName));
            #endregion
            screenRotateKey.Close();
         }
         // The dictionary is stored in stateSaver so it comes back as savedState in Rollback and
         // Uninstall.
         stateSaver[OriginalAppPathStoreKey] = origAppPaths;
         #endregion
      }

      public override void Rollback(IDictionary savedState)
      {
         base.Rollback(savedState);
         RemoveRegistryChanges(savedState);
      }

      public override void Uninstall(IDictionary savedState)
      {
         base.Uninstall(savedState);
         RemoveRegistryChanges(savedState);
      }
      
      protected void RemoveRegistryChanges(IDictionary savedState)
      {
         // A missing or differently typed entry gives an empty map, so every action then depends
         // on the fallback below.
         var origAppPaths = (savedState[OriginalAppPathStoreKey] as Dictionary<string, string>) ?? new Dictionary<string, string>();
         RegistryKey eventKey = Registry.CurrentUser.OpenSubKey(QlRegistryPath, true);
         if (eventKey == null)
         {
            Context.LogMessage("Rollback: QuickLaunch registry key not found, skipping.");
            return;
         }
         List<RegistryKey> screenRotateKeys = eventKey.GetSubKeyNames()
            .Select(subkeyName => new { subkeyName, subkey = eventKey.OpenSubKey(subkeyName) })
            .Select(entry => { using (entry.subkey) { return new { entry, actionName = entry.subkey.GetValue("ActionName") as string }; } })
            .Where(action => action.actionName == "Screen Rotate")
            .Select(action => eventKey.OpenSubKey(action.entry.subkeyName, true))
            .ToList();
         eventKey.Close();
         // Only logs; the loop below then runs zero times.
         if (!screenRotateKeys.Any())
         {
            Context.LogMessage("Rollback: No any QuickLaunch 'Screen Rotate' actions found, skipping.");
         }
         foreach (RegistryKey screenRotateKey in screenRotateKeys)
         {
            string currentPath = screenRotateKey.GetValue("ApplicationPath") as string ?? String.Empty;
            // Case-insensitive suffix test, so "...\Tool.exe" matches a module named "tool.exe".
            bool isChangedByUs = currentPath.EndsWith(ApplicationExecutableName, StringComparison.InvariantCultureIgnoreCase);
            // if there is a saved path for this action id, we'll use it for rollback; otherwise -- rotate app path
            string origAppPath;
            origAppPaths.TryGetValue(screenRotateKey.Name, out origAppPath);
            // Saved path present: it is restored as is. None saved but the path ends with this
            // executable: the fixed default is used. None saved and the path belongs to something
            // else: the value is left untouched.
            if (String.IsNullOrWhiteSpace(origAppPath))
            {
               if (isChangedByUs)
               {
                  origAppPath = @"%ProgramFiles%\Hewlett-Packard\HP Quick Launch\HPSCRCTL.exe";
               }
            }
            if (!String.IsNullOrWhiteSpace(origAppPath))
            {
               screenRotateKey.SetValue("ApplicationPath", origAppPath);
            }
            screenRotateKey.Close();
         }
      }
   }
}
