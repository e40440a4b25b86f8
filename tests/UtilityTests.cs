using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The tests answer windows by title, so only one utility runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OCTOguardX.Native.Tests
{
    /// <summary>
    /// Runs the built utilities under mono in a fresh temporary folder, as a user would, and
    /// answers their windows under Xvfb with xdotool.
    /// </summary>
    public class UtilityTests : IDisposable
    {
        private static readonly string[] ReleaseFiles =
        {
            "octoguardx.exe", "OCTOguardX-Studio.exe", "EULA.txt", ".agents/skills/octoguardx/SKILL.md"
        };

        private readonly string root = Directory.CreateTempSubdirectory("octoguardx-").FullName;

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private string Put(string relative, string content)
        {
            var path = Path.Combine(root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        // Copies a built file from beside the tests into a folder under root.
        private string CopyBuilt(string name, string folder)
        {
            var path = Path.Combine(root, folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Copy(Path.Combine(AppContext.BaseDirectory, name), path, true);
            return path;
        }

        // Starts a built utility from a folder under root, with root as working folder.
        private Process Start(string name, string folder, params string[] args)
        {
            var startInfo = new ProcessStartInfo("mono") { WorkingDirectory = root };
            startInfo.Environment["MONO_IOMAP"] = "all";
            startInfo.ArgumentList.Add(CopyBuilt(name, folder));
            foreach (var arg in args)
            {
                startInfo.ArgumentList.Add(arg);
            }
            return Process.Start(startInfo);
        }

        private static int Exit(Process process)
        {
            if (!process.WaitForExit(30000))
            {
                process.Kill();
                Assert.Fail(process.StartInfo.FileName + " did not exit");
            }
            return process.ExitCode;
        }

        // Waits for a visible window with this title, focuses it and sends the key.
        private static void Answer(string title, string key)
        {
            var xdotool = Process.Start("timeout", new[]
            {
                "30", "xdotool", "search", "--sync", "--onlyvisible", "--name", title, "windowfocus", "--sync", "key", key
            });
            Assert.Equal(0, Exit(xdotool));
        }

        [Fact]
        public void QuietUpgradeReplacesOnlyListedFiles()
        {
            var install = Path.Combine(root, "install");
            var unused = Path.Combine(root, "unused");
            foreach (var file in ReleaseFiles)
            {
                Put(Path.Combine("release", file), "new " + file);
                Put(Path.Combine("install", file), "old");
            }
            var firewall = Put("install/firewall.json", "custom");
            var license = Put("install/.octoguardx_license.json", "license");

            // The last --target wins and unknown arguments are skipped.
            var upgrade = Start("OCTOguardX-Upgrade.exe", "release", "--target", unused, "--unknown", "--target", install, "--quiet");

            Assert.Equal(0, Exit(upgrade));
            foreach (var file in ReleaseFiles)
            {
                Assert.Equal("new " + file, File.ReadAllText(Path.Combine(install, file)));
            }
            Assert.Equal("custom", File.ReadAllText(firewall));
            Assert.Equal("license", File.ReadAllText(license));
            Assert.False(File.Exists(Path.Combine(install, "README_QUICKSTART.txt")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(root, "release", "OCTOguardX-Upgrade.exe")),
                File.ReadAllBytes(Path.Combine(install, "OCTOguardX-Upgrade.exe")));
            Assert.False(Directory.Exists(unused));

            // Run again from inside the installation, with that folder as the target.
            Assert.Equal(0, Exit(Start("OCTOguardX-Upgrade.exe", "install", "--target", install, "--quiet")));
            Assert.Equal("new EULA.txt", File.ReadAllText(Path.Combine(install, "EULA.txt")));
        }

        [Fact]
        public void UpgradeReportsCompletion()
        {
            var upgrade = Start("OCTOguardX-Upgrade.exe", "release", "--target", Path.Combine(root, "install"));

            Answer("OCTOguardX Upgrade Complete", "Return");
            Assert.Equal(0, Exit(upgrade));
        }

        [Fact]
        public void UpgradeIntoAFileFails()
        {
            var file = Put("install", "not a folder");

            // Quiet opens no window, so the run ends by itself.
            Assert.Equal(2, Exit(Start("OCTOguardX-Upgrade.exe", "release", "--target", file, "--quiet")));

            var upgrade = Start("OCTOguardX-Upgrade.exe", "release", "--target", file);
            Answer("OCTOguardX Upgrade Error", "Return");
            Assert.Equal(2, Exit(upgrade));
        }

        [Fact]
        public void CanceledFolderPromptCopiesNothing()
        {
            Put("release/EULA.txt", "new");

            // The prompt appears in quiet mode too, and a trailing --target without a value is ignored.
            var upgrade = Start("OCTOguardX-Upgrade.exe", "release", "--quiet", "--target");
            Answer("Browse For Folder", "Escape");

            Assert.Equal(1, Exit(upgrade));
            Assert.Equal(2, Directory.GetFiles(root, "*", SearchOption.AllDirectories).Length);
        }

        [Fact]
        public void DryRunNeedsBothFiles()
        {
            Put("app/octoguardx.exe", "");
            Assert.Equal(2, Exit(Start("OCTOguardX-Studio.exe", "app", "--dry-run")));

            Put("app/octoguardx_dashboard.html", "");
            Assert.Equal(0, Exit(Start("OCTOguardX-Studio.exe", "app", "--dry-run")));
        }

        [Fact]
        public void LauncherStartsTheServiceBesideIt()
        {
            CopyBuilt("octoguardx.exe", "app");
            Put("app/octoguardx_dashboard.html", "");

            Assert.Equal(0, Exit(Start("OCTOguardX-Studio.exe", "app")));

            // The service runs on after the launcher exits, so its record may come later.
            var log = Path.Combine(root, "app", "octoguardx-stub.log");
            for (var i = 0; i < 100 && (!File.Exists(log) || new FileInfo(log).Length == 0); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(new[] { "args: --serve --port 7866 --open-browser", "cwd: " + Path.Combine(root, "app") },
                File.ReadAllLines(log));
        }

        [Fact]
        public void LauncherWithNeitherFileSaysSo()
        {
            var launcher = Start("OCTOguardX-Studio.exe", "app");

            Answer("OCTOguardX Studio", "Return");
            Assert.Equal(1, Exit(launcher));
        }
    }
}
