/*
 * Starts the app from the launcher's own folder. A dry-run flag only checks that both files exist
 * and returns 0 or 2. Otherwise it runs the server executable with no window, falls back to
 * opening the HTML dashboard, and shows a message box with exit code 1 when neither file exists or
 * starting fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace OCTOguardX.Native
{
    internal static class LaunchHost
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // BaseDirectory is the launcher's own folder, so the files are found whatever the
            // current working directory is.
            var appDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var binary = Path.Combine(appDirectory, "octoguardx.exe");
            var dashboard = Path.Combine(appDirectory, "octoguardx_dashboard.html");
            var dryRun = false;

            // Any argument equal to "--dry-run", ignoring case, turns it on; every other argument
            // is ignored.
            foreach (var arg in args)
            {
                if (string.Equals(arg, "--dry-run", StringComparison.OrdinalIgnoreCase))
                {
                    dryRun = true;
                }
            }

            if (dryRun)
            {
                // Requires both files, although a normal launch needs only one of them.
                return File.Exists(binary) && File.Exists(dashboard) ? 0 : 2;
            }

            try
            {
                if (File.Exists(binary))
                {
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = binary,
                        Arguments = "--serve --port 7866 --open-browser",
                        WorkingDirectory = appDirectory,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    Process.Start(startInfo);
                    // Returns once the process starts without waiting for it, so the server's own
                    // exit code is never reported.
                    return 0;
                }

                if (File.Exists(dashboard))
                {
                    // Shell execution opens the HTML file with whatever program Windows associates
                    // with it.
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = dashboard,
                        UseShellExecute = true
                    };
                    Process.Start(startInfo);
                    return 0;
                }

                MessageBox.Show(
                    "OCTOguardX Studio could not locate octoguardx.exe or octoguardx_dashboard.html in:\n" + appDirectory,
                    "OCTOguardX Studio",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Exclamation);
                return 1;
            }
            catch (Exception exc)
            {
                MessageBox.Show(
                    "Failed to launch OCTOguardX Studio:\n" + exc.Message,
                    "OCTOguardX Studio",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return 1;
            }
        }
    }
}
