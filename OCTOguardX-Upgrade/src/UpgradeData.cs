/*
 * Copies a fixed list of files from the running program's own folder into a target folder,
 * replacing copies already there and leaving every other file in the target untouched. The target
 * comes from "--target" or, when that is missing or blank, from a folder picker, and "--quiet"
 * hides the message boxes. Exit codes are 0 on success, 1 when the picker is cancelled and 2 when
 * any exception is thrown during copying.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace OCTOguardX.Native
{
    /// <summary>
    /// Native Windows "Upgrade OCTOguardX" utility.
    /// Upgrades an existing OCTOguardX installation in place by replacing its core files,
    /// leaving the user's license file and custom firewall configuration untouched.
    /// </summary>
    internal static class UpgradeData
    {
        /// <summary>Program entry point.</summary>
        [STAThread]
        private static int Main(string[] args)
        {
            string sourceDir = AppDomain.CurrentDomain.BaseDirectory;
            string targetDir = null;
            bool quiet = false;

            for (int i = 0; i < args.Length; i++)
            {
                // A "--target" with no value after it is ignored, unknown arguments are skipped,
                // and a later "--target" replaces an earlier one.
                if (string.Equals(args[i], "--target", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    // Pre-incrementing consumes the value, so "--target C:\X --quiet" sets
                    // targetDir to C:\X and still reads "--quiet" as a flag.
                    targetDir = args[++i];
                }
                else if (string.Equals(args[i], "--quiet", StringComparison.OrdinalIgnoreCase))
                {
                    quiet = true;
                }
            }

            // A whitespace-only target counts as absent, so the picker appears even when "--quiet"
            // is given.
            if (string.IsNullOrWhiteSpace(targetDir))
            {
                using (var dialog = new FolderBrowserDialog())
                {
                    dialog.Description = "Select your existing OCTOguardX installation folder to upgrade while preserving your license and firewall configuration:";
                    if (dialog.ShowDialog() != DialogResult.OK)
                    {
                        return 1; // user canceled
                    }
                    targetDir = dialog.SelectedPath;
                }
            }

            // Core files to upgrade cleanly
            string[] coreFiles = new string[]
            {
                "octoguardx.exe",
                "OCTOguardX-Studio.exe",
                "octoguardx_dashboard.html",
                "ecosystem_feed_default.json",
                "EULA.txt",
                "README_QUICKSTART.txt",
                "Start_OCTOguardX.bat",
                ".octoguardx-install.json",
                ".agents\\skills\\octoguardx\\SKILL.md"
            };

            try
            {
                // Creates the target if it does not exist, so an upgrade into a new folder works
                // and still ends with the folder present if nothing is copied.
                Directory.CreateDirectory(targetDir);
                int copied = 0;

                foreach (string rel in coreFiles)
                {
                    string src = Path.Combine(sourceDir, rel);
                    // Listed files missing from the source are skipped silently and not counted.
                    if (File.Exists(src))
                    {
                        string dst = Path.Combine(targetDir, rel);
                        // Nested entries such as the one under ".agents" need their parent folders
                        // created first, or File.Copy would throw.
                        string dstParent = Path.GetDirectoryName(dst);
                        if (!string.IsNullOrEmpty(dstParent))
                        {
                            Directory.CreateDirectory(dstParent);
                        }
                        // Files not in the list are never touched, which is how other files in the
                        // target survive. When running from inside the target, each file is already in place.
                        if (!string.Equals(Path.GetFullPath(src), Path.GetFullPath(dst), StringComparison.OrdinalIgnoreCase))
                        {
                            // Overwrite is enabled; if a later copy throws, files already copied
                            // stay replaced and the run returns 2.
                            File.Copy(src, dst, true);
                            copied++;
                        }
                    }
                }

                // Copy this updater into the target installation for subsequent upgrades
                string thisUpgradeSrc = Path.Combine(sourceDir, "OCTOguardX-Upgrade.exe");
                // The updater is copied separately and is not included in the reported count.
                if (File.Exists(thisUpgradeSrc))
                {
                    string thisUpgradeDst = Path.Combine(targetDir, "OCTOguardX-Upgrade.exe");
                    if (!string.Equals(Path.GetFullPath(thisUpgradeSrc), Path.GetFullPath(thisUpgradeDst), StringComparison.OrdinalIgnoreCase))
                    {
                        File.Copy(thisUpgradeSrc, thisUpgradeDst, true);
                    }
                }

                if (!quiet)
                {
                    // The count covers only list files actually copied, so running from inside the
                    // target reports 0.
                    MessageBox.Show("OCTOguardX upgraded " + copied + " core files cleanly in:\n" + targetDir +
                        "\n\nYour license (~/.octoguardx_license.json) and custom firewall configuration were 100% preserved.",
                        "OCTOguardX Upgrade Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return 0;
            }
            catch (Exception ex)
            {
                if (!quiet)
                {
                    MessageBox.Show("OCTOguardX Upgrade failed:\n" + ex.Message, "OCTOguardX Upgrade Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                // In quiet mode this exit code is the only sign of failure.
                return 2;
            }
        }
    }
}
