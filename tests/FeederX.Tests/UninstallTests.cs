using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace FeederX.Tests
{
    /// <summary>
    /// Uninstall.exe started with ./start, which lays out what the installer leaves, beside a running
    /// native process named FeederX; the dialog's buttons are clicked.
    /// </summary>
    public class UninstallTests : IDisposable
    {
        private readonly string home = Path.Combine(Path.GetTempPath(), "feederx-test-" + Guid.NewGuid().ToString("N"));
        private readonly Process feederX;
        private readonly Process uninstall;

        public UninstallTests()
        {
            Directory.CreateDirectory(Path.Combine(home, "bin"));
            Desktop.Sh("cp /bin/sleep '" + home + "/bin/FeederX'");
            feederX = Process.Start(new ProcessStartInfo(Path.Combine(home, "bin", "FeederX"), "600") { UseShellExecute = false });
            uninstall = Desktop.Start("uninstall", home);
        }

        public void Dispose()
        {
            if (!uninstall.HasExited) uninstall.Kill();
            if (!feederX.HasExited) feederX.Kill();
            Desktop.Sh("rm -rf '" + home + "'");
        }

        /// <summary>The shortcut, the Start-menu folder, the uninstall key and the install folder, where they still are.</summary>
        private string[] Installed()
        {
            return new[]
            {
                "Desktop/FeederX.lnk", "FeederX", ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/feederx",
                "AppData/Local/FeederX"
            }.Where(p => File.Exists(Path.Combine(home, p)) || Directory.Exists(Path.Combine(home, p))).ToArray();
        }

        /// <summary>Clicks Yes or No, the buttons left and right of the box's middle.</summary>
        private void Answer(bool yes)
        {
            int[] box = null;
            Assert.True(Desktop.WaitFor(() => (box = Desktop.Window("Konfirmasi Hapus FeederX")) != null, 30));
            Desktop.Click(box[0] + box[2] / 2 + (yes ? -44 : 48), box[1] + box[3] - 22);
        }

        /// <summary>Waits for the message box with this caption and clicks its OK button.</summary>
        private void Close(string caption)
        {
            int[] box = null;
            Assert.True(Desktop.WaitFor(() => (box = Desktop.Window(caption)) != null));
            Desktop.Click(box[0] + box[2] / 2, box[1] + box[3] - 22);
        }

        [Fact]
        public void AnsweredNo_RemovesNothing()
        {
            Answer(false);
            Assert.True(uninstall.WaitForExit(10000));
            Assert.Equal(4, Installed().Length);
            Assert.False(feederX.HasExited);
        }

        [Fact]
        public void AnsweredYes_RemovesFeederX_AndSaysItIsDone()
        {
            Answer(true);
            Assert.True(Desktop.WaitFor(() => Desktop.Window("Uninstall Selesai") != null));
            // The install folder holds the running Uninstall.exe, so it stays while the box is read.
            Thread.Sleep(3000);
            Assert.Equal(new[] { "AppData/Local/FeederX" }, Installed());
            Assert.True(feederX.HasExited);
            Close("Uninstall Selesai");
            Assert.True(uninstall.WaitForExit(10000));
            Assert.True(Desktop.WaitFor(() => Installed().Length == 0, 10), "left: " + string.Join(", ", Installed()));
        }

        [Fact]
        public void AnsweredYes_WithoutCmd_ShowsTheErrorBox()
        {
            Answer(false);
            Assert.True(uninstall.WaitForExit(10000));
            // Run again from the same install, but without stubs/ on PATH, so cmd.exe cannot start.
            var psi = new ProcessStartInfo("mono", Path.Combine(home, "AppData", "Local", "FeederX", "Uninstall.exe"))
            {
                UseShellExecute = false, WorkingDirectory = home
            };
            psi.EnvironmentVariables["HOME"] = home;
            using (Process again = Process.Start(psi))
            {
                Answer(true);
                Close("Uninstall Selesai");
                Assert.True(Desktop.WaitFor(() => Desktop.Window("Error") != null));
                again.Kill();
            }
            Assert.Equal(new[] { "AppData/Local/FeederX" }, Installed());
        }
    }
}
