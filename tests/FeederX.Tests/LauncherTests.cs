/*
 * Each test gets its own temporary HOME whose bin folder holds two scripts, chromium and node,
 * that append their arguments to opened.log and node.log there. The test starts the launcher with
 * that folder first on PATH, acts on the tray icon through ClickMenuItem, then checks those logs,
 * the config address and ports 5000 and 8100. Dispose ends every process the launcher may have
 * left and waits for both ports to close, so that the next test, which never runs in parallel,
 * starts from a quiet desktop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace FeederX.Tests
{
    /// <summary>
    /// FeederX.exe started with ./start, with a chromium on PATH that records the pages that the
    /// Edge stand-in is asked to open, a line a window, and a node that records what it runs.
    /// </summary>
    public class LauncherTests : IDisposable
    {
        /// <summary>
        /// Desktop.Get returns null unless this answers 200, so the tests use it both to read the
        /// config and to ask whether a server is up.
        /// </summary>
        private const string ConfigUrl = "http://localhost:5000/api/feeder/config";
        /// <summary>
        /// This is the whole line the chromium script logs: grep -o keeps everything from --app= to
        /// the end, which includes the window size.
        /// </summary>
        private const string Bridge = "--app=http://localhost:5000/operator-feeder-bridge?mode=feeder --window-size=1280,840";
        // Where the menu's items are against the right-click, which opens the menu above it: the four
        // that open pages, then exit.
        private static readonly int[] PageItems = { -137, -115, -93, -71 };
        private const int ExitItem = -13;

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder and logs.
        /// </summary>
        private readonly string home = Path.Combine(Path.GetTempPath(), "feederx-test-" + Guid.NewGuid().ToString("N"));
        private Process launcher;

        public LauncherTests()
        {
            Directory.CreateDirectory(Path.Combine(home, "bin"));
            File.WriteAllText(Path.Combine(home, "bin", "chromium"),
                "#!/bin/sh\necho \"$@\" | grep -o -- '--app=.*' >> \"$HOME/opened.log\"\n");
            // The real node is looked up before bin is on any PATH and is exec'd after logging, so
            // the server and runner still run.
            File.WriteAllText(Path.Combine(home, "bin", "node"),
                "#!/bin/sh\necho \"$@\" >> \"$HOME/node.log\"\nexec " + Desktop.Sh("command -v node") + " \"$@\"\n");
            // trayer is started only when none runs yet, and its output goes to /dev/null so the
            // background process does not hold the pipe that Sh reads to the end.
            Desktop.Sh("chmod +x '" + home + "/bin/chromium' '" + home + "/bin/node'\n" +
                "pgrep -x trayer || (trayer --edge bottom --align left --widthtype request --height 32 --transparent false >/dev/null 2>&1 &)");
        }

        public void Dispose()
        {
            if (launcher != null && !launcher.HasExited) launcher.Kill();
            // The runner and server can outlive the launcher, so they are ended by command line
            // rather than through the launcher's Process.
            Desktop.Sh("pkill -f runner-win.exe; pkill -f standalone-server.cjs; rm -rf '" + home + "'");
            // The result is ignored: after at most 5 seconds the next test starts anyway.
            Desktop.WaitFor(() => !Desktop.Listening(5000) && !Desktop.Listening(8100), 5);
        }

        private string[] Log(string name)
        {
            string log = Path.Combine(home, name);
            // Returns an empty array until the file exists, so line counts start at zero before
            // the first window.
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        /// <summary>Starts the launcher and waits until it has opened its first window.</summary>
        private void Start()
        {
            launcher = Desktop.Start("feederx", home, Path.Combine(home, "bin"));
            // The first logged line marks the first window, which is the bridge.
            Assert.True(Desktop.WaitFor(() => Log("opened.log").Length > 0, 30), "the launcher opened no window");
        }

        private void ClickMenuItem(int offset)
        {
            int[] icon = Desktop.TrayIcon();
            // Button 3 opens the menu above the icon; the pause gives it time to appear before the
            // item is clicked.
            Desktop.Click(icon[0], icon[1], 3);
            Thread.Sleep(800);
            Desktop.Click(icon[0] + 150, icon[1] + offset);
        }

        [Fact]
        public void Server_IsStartedWithPortAndNodePath()
        {
            Start();
            string modules = Path.Combine(home, "AppData", "Local", "FeederX", "node_modules");
            // For example, with HOME /tmp/feederx-test-abc, both entries are
            // /tmp/feederx-test-abc/AppData/Local/FeederX/node_modules.
            Assert.Equal("{\"port\":5000,\"nodePath\":[\"" + modules + "\",\"" + modules + "\"]}", Desktop.Get(ConfigUrl));
        }

        [Fact]
        public void Server_ThatAlreadyAnswers_IsReusedAndOutlivesExit()
        {
            var psi = new ProcessStartInfo("node", Path.Combine(Desktop.Root, "stubs", "standalone-server.cjs")) { UseShellExecute = false };
            psi.EnvironmentVariables["PORT"] = "5000";
            // Disposing the Process object leaves the server running; Dispose's pkill ends it.
            using (Process.Start(psi))
            {
                Assert.True(Desktop.WaitFor(() => Desktop.Get(ConfigUrl) != null));
                Start();
                ClickMenuItem(ExitItem);
                Assert.True(launcher.WaitForExit(10000));
                // The test started this server with the real node, not the wrapper, so the only
                // way node.log could name the server is if the launcher had started it.
                Assert.DoesNotContain(Log("node.log"), line => line.Contains("standalone-server.cjs"));
                Assert.NotNull(Desktop.Get(ConfigUrl));
            }
        }

        [Fact]
        public void Server_ThatCannotStart_ShowsTheErrorBox()
        {
            string install = Path.Combine(home, "AppData", "Local", "FeederX");
            Directory.CreateDirectory(install);
            // A text file as node.exe cannot run, so no window opens and Start() would fail.
            File.WriteAllText(Path.Combine(install, "node.exe"), "not a program");
            launcher = Desktop.Start("feederx", home, Path.Combine(home, "bin"));
            Assert.True(Desktop.WaitFor(() => Desktop.Window("FeederX Launcher Error") != null, 30));
            Assert.Null(Desktop.Get(ConfigUrl));
        }

        [Fact]
        public void Runner_IsStartedFromNeoFeeder()
        {
            Start();
            // Contains on an array compares whole lines, so node must have been given just this
            // path.
            Assert.Contains("/NEO FEEDER/runner-win.exe", Log("node.log"));
            Assert.True(Desktop.Listening(8100));
        }

        [Fact]
        public void Runner_IsNotStartedWhen8100AlreadyListens()
        {
            // Holding 8100 makes it look already in use to the launcher.
            var listener = new TcpListener(IPAddress.Loopback, 8100);
            listener.Start();
            try
            {
                Start();
                Assert.DoesNotContain("/NEO FEEDER/runner-win.exe", Log("node.log"));
            }
            finally { listener.Stop(); }
        }

        [Fact]
        public void AppWindow_OpensTheBridgePageInEdge()
        {
            Start();
            Assert.Equal(new[] { Bridge }, Log("opened.log"));
        }

        [Fact]
        public void TrayIcon_ShowsTextAndBalloon_AndDoubleClickOpensTheBridge()
        {
            Start();
            Assert.NotNull(Desktop.Window("Jembatan PDDIKTI FeederX berjalan pada port 5000. Klik dua kali ikon tray ini untuk membuka jendela."));
            int[] icon = Desktop.TrayIcon();
            // The 1-pixel nudge after the pause is what makes the tooltip appear.
            Desktop.Sh("xdotool mousemove " + icon[0] + " " + icon[1] + " sleep 0.3 mousemove_relative 1 1");
            Assert.True(Desktop.WaitFor(() => Desktop.Window("PDDIKTI FeederX Engine (Port 5000)") != null, 5));
            Desktop.Click(icon[0], icon[1], 1, 2);
            Assert.True(Desktop.WaitFor(() => Log("opened.log").Length == 2));
            Assert.Equal(Bridge, Log("opened.log")[1]);
        }

        [Fact]
        public void TrayMenu_EachItemOpensExactlyItsAddress()
        {
            string[] expected =
            {
                Bridge,
                "--app=http://localhost:5000/dashboard-operator?mode=feeder",
                "--app=http://localhost:5000/dashboard-operator?tab=webservice&mode=feeder",
                "--app=http://localhost:5000/dashboard-operator?tab=log_versi&mode=feeder"
            };
            Start();
            for (int i = 0; i < PageItems.Length; i++)
            {
                ClickMenuItem(PageItems[i]);
                Assert.True(Desktop.WaitFor(() => Log("opened.log").Length == i + 2), "nothing opened for item " + i);
                Assert.Equal(expected[i], Log("opened.log")[i + 1]);
            }
        }

        [Fact]
        public void Exit_EndsTheLauncherAndTheServerItStarted_LeavesTheRunner()
        {
            Start();
            ClickMenuItem(ExitItem);
            Assert.True(launcher.WaitForExit(10000));
            Assert.True(Desktop.WaitFor(() => Desktop.Get(ConfigUrl) == null, 5));
            // The runner keeps 8100 after the launcher and its server are gone.
            Assert.True(Desktop.Listening(8100));
        }
    }
}
