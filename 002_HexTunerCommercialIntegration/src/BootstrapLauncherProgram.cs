/*
 * Launcher entry point that checks the install, gives the bootstrap updater a short maintenance
 * pass, then starts the active HEX Tuner version with the launcher's own arguments. Any error is
 * shown in a message box and becomes exit code 3.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace HexTuner.CommercialIntegration
{
    internal static class BootstrapLauncherProgram
    {
        /// <summary>
        /// Builds a hidden, non-shell start of the bootstrap updater with the arguments
        /// maintain-active-only --root &lt;installation root&gt;.
        /// </summary>
        internal static ProcessStartInfo MaintenanceStartInfo(string bootstrap)
        {
            IntegrationPathSecurity.RequirePlainDirectory(bootstrap, "bootstrap directory");
            string updater = Path.Combine(bootstrap, "HexTuner.Updater.exe");
            IntegrationPathSecurity.RequirePlainFile(updater, "updater executable");
            string root = Directory.GetParent(Path.GetFullPath(bootstrap).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)).FullName;
            return new ProcessStartInfo(updater, WindowsCommandLine.Join(new string[] { "maintain-active-only", "--root", root }))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = bootstrap,
                WindowStyle = ProcessWindowStyle.Hidden
            };
        }

        private static void TryMaintenance(string bootstrap)
        {
            try
            {
                // Waits at most 1.5 seconds and leaves the updater running if it has not finished;
                // failures to start or wait are swallowed so they do not stop the launch.
                using (Process maintenance = Process.Start(MaintenanceStartInfo(bootstrap)))
                    if (maintenance != null) maintenance.WaitForExit(1500);
            }
            catch { }
        }

        [STAThread]
        public static int Main(string[] args)
        {
            try
            {
                string bootstrap = AppDomain.CurrentDomain.BaseDirectory;
                // The first resolve fails on a broken install before the updater is started.
                BootstrapLaunchPlan plan = BootstrapInstallResolver.Resolve(bootstrap, args);
                TryMaintenance(bootstrap);
                // Resolved again so the launch uses current.json as it stands after maintenance.
                plan = BootstrapInstallResolver.Resolve(bootstrap, args);
                ProcessStartInfo start = new ProcessStartInfo(plan.ExecutablePath, plan.Arguments) { UseShellExecute = false, WorkingDirectory = plan.WorkingDirectory };
                // The child is disposed without waiting for it, and the launcher exits right
                // after.
                using (Process child = Process.Start(start)) { if (child == null) throw new InvalidOperationException("Windows did not start HEX Tuner."); }
                return 0;
            }
            catch (Exception exception)
            {
                MessageBox.Show("HEX Tuner could not start.\n\n" + exception.Message, "HEX Tuner", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 3;
            }
        }
    }
}
