/*
 * Loads the assembly named by the last argument, creates each exported Installer subclass marked
 * RunInstaller(true) and gives them all one InstallContext that logs to the console. With "/u"
 * first, it reads the saved state from the file beside the assembly, uninstalls each installer
 * with it and deletes the file. Otherwise it installs each installer into one shared Hashtable,
 * rolls every installer back if any step throws, or commits and then saves that state with
 * BinaryFormatter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;

namespace HP.tm2.QuickLaunch.InstallHost
{
   // Example host doing InstallUtil's part, which this Mono's installutil.exe does not do: it runs an
   // assembly's [RunInstaller(true)] installers and keeps their state in <assembly>.InstallState.
   class Program
   {
      static int Main(string[] args)
      {
         // The path is taken from the last argument so that a leading "/u" switch can come before
         // it.
         string assemblyPath = Path.GetFullPath(args[args.Length - 1]);
         string statePath = Path.ChangeExtension(assemblyPath, ".InstallState");
         var context = new InstallContext(null, new[] { "LogToConsole=true" });
         List<Installer> installers = Assembly.LoadFrom(assemblyPath).GetExportedTypes()
            .Where(type => type.IsSubclassOf(typeof(Installer))
               && (Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute)) as RunInstallerAttribute)?.RunInstaller == true)
            .Select(type => (Installer)Activator.CreateInstance(type))
            .ToList();
         installers.ForEach(installer => installer.Context = context);
         var formatter = new BinaryFormatter();
         // Only an exact "/u" selects uninstall; any other first argument installs, including the
         // path itself when it is the only argument.
         if (args[0] == "/u")
         {
            using (FileStream stream = File.OpenRead(statePath))
            {
               var savedState = (IDictionary)formatter.Deserialize(stream);
               installers.ForEach(installer => installer.Uninstall(savedState));
            }
            File.Delete(statePath);
            return 0;
         }
         var state = new Hashtable();
         try
         {
            installers.ForEach(installer => installer.Install(state));
         }
         catch (Exception ex)
         {
            // Rollback runs on every installer, including those whose Install never ran, each
            // seeing the same partly filled state.
            installers.ForEach(installer => installer.Rollback(state));
            Console.WriteLine("Install failed and was rolled back: " + ex.Message);
            return 1;
         }
         // The state file is written only after every Commit returns, so a failed commit leaves no
         // file for a later "/u" run.
         installers.ForEach(installer => installer.Commit(state));
         using (FileStream stream = File.Create(statePath))
         {
            formatter.Serialize(stream, state);
         }
         return 0;
      }
   }
}
