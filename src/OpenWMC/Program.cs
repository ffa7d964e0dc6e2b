/*
 * Starts Windows Mobility Center with "/open" in a hidden, windowless process and exits without
 * waiting.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace HP.tm2.QuickLaunch.OpenWMC
{
   class Program
   {
      [STAThread]
      static void Main(string[] args)
      {
         // Sysnative lets a 32-bit process reach the real 64-bit System32 folder.
         var psi = new ProcessStartInfo(
            Path.Combine(Environment.GetEnvironmentVariable("SYSTEMROOT") ?? String.Empty, "Sysnative", "mblctr.exe"), 
            "/open")
            {
               CreateNoWindow = true,
               WindowStyle = ProcessWindowStyle.Hidden,
               UseShellExecute = false
            };
         Process.Start(psi);
      }
   }
}
