/*
 * Starts a Windows tray launcher that brings up a local Node.js server and opens its web page in
 * an app-style browser window. Main runs the steps in a fixed order. LocateDirectories sets
 * baseDir, serverScriptPath and backendModulesPath, which EnsureServerRunning and SetupTrayIcon
 * then read. An external runner-win.exe is started when it is found and port 8100 is closed, and
 * the Node server is started only when port 5000 does not answer. The tray menu reopens pages or
 * calls ExitApplication, which stops the server process this launcher started.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading;
using System.Net;
using System.Net.Sockets;

namespace FeederXStandalone
{
    static class Program
    {
        private static NotifyIcon trayIcon;
        /// <summary>
        /// Stays null when the server was already responding at startup, so exiting then leaves
        /// that server running.
        /// </summary>
        private static Process serverProcess;
        private static string baseDir;
        private static string serverScriptPath;
        private static string backendModulesPath;

        /// <summary>
        /// Windows Forms components such as NotifyIcon and ContextMenuStrip need a single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Must run first, because every later step reads the paths it sets.
            LocateDirectories();
            CheckAndLaunchNeoFeeder();
            EnsureServerRunning();
            SetupTrayIcon();
            LaunchAppWindow();

            // Runs the message loop with no main form, so the process lives on in the tray until
            // ExitApplication calls Application.Exit.
            Application.Run();
        }

        /// <summary>
        /// Host and port must match the PORT value set in EnsureServerRunning and the probe in
        /// IsServerResponding, so changing one means changing all three.
        /// </summary>
        private static string appUrl = "http://localhost:5000/operator-feeder-bridge?mode=feeder";

        private static void LocateDirectories()
        {
            baseDir = AppDomain.CurrentDomain.BaseDirectory;
            
            // Candidates are checked in order and the first existing file wins, so a script placed
            // beside the executable takes priority.
            string[] possiblePaths = {
                Path.Combine(baseDir, "standalone-server.cjs"),
                Path.Combine(baseDir, "siakad-modular", "desktop", "standalone-server.cjs"),
                Path.Combine(baseDir, "..", "desktop", "standalone-server.cjs"),
                Path.Combine(baseDir, "..", "siakad-modular", "desktop", "standalone-server.cjs")
            };

            foreach (string p in possiblePaths)
            {
                if (File.Exists(p))
                {
                    serverScriptPath = Path.GetFullPath(p);
                    break;
                }
            }

            // When no candidate exists, the first path is still used even though it is missing,
            // and the failure shows up only when Node runs it.
            if (string.IsNullOrEmpty(serverScriptPath))
            {
                serverScriptPath = Path.Combine(baseDir, "standalone-server.cjs");
            }

            // The script's folder anchors both the module search and the icon lookup in
            // SetupTrayIcon.
            string desktopDir = Path.GetDirectoryName(serverScriptPath);
            string[] modulesPaths = {
                Path.Combine(desktopDir, "node_modules"),
                Path.Combine(desktopDir, "..", "backend", "node_modules"),
                Path.Combine(baseDir, "node_modules"),
                Path.Combine(baseDir, "siakad-modular", "backend", "node_modules")
            };

            foreach (string p in modulesPaths)
            {
                if (Directory.Exists(p))
                {
                    backendModulesPath = Path.GetFullPath(p);
                    break;
                }
            }
            
            if (string.IsNullOrEmpty(backendModulesPath))
            {
                // This fallback path may not exist; it only keeps NODE_PATH non-empty.
                backendModulesPath = Path.GetFullPath(Path.Combine(desktopDir, "..", "backend", "node_modules"));
            }
        }

        private static void CheckAndLaunchNeoFeeder()
        {
            try
            {
                // Fixed drive roots, checked in order, and the first one holding runner-win.exe is
                // used.
                string[] neoPaths = { @"C:\NEO FEEDER", @"D:\NEO FEEDER" };
                string neoBase = null;
                foreach (string p in neoPaths)
                {
                    if (File.Exists(Path.Combine(p, "runner-win.exe")))
                    {
                        neoBase = p;
                        break;
                    }
                }

                if (neoBase != null && !IsPortOpen("127.0.0.1", 8100, 400))
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.FileName = Path.Combine(neoBase, "runner-win.exe");
                    startInfo.WorkingDirectory = neoBase;
                    startInfo.WindowStyle = ProcessWindowStyle.Minimized;
                    startInfo.UseShellExecute = true;
                    Process.Start(startInfo);
                    // A fixed two-second pause before continuing; the port is not checked again
                    // afterwards.
                    Thread.Sleep(2000);
                }
            }
            catch { }
        }

        private static void EnsureServerRunning()
        {
            // Skipping here leaves serverProcess null, so ExitApplication will not kill a server
            // it did not start.
            if (IsServerResponding()) return;

            try
            {
                string desktopDir = Path.GetDirectoryName(serverScriptPath);
                string localModules = Path.Combine(desktopDir, "node_modules");
                // Windows uses semicolons in NODE_PATH; for example
                // "C:\app\backend\node_modules;C:\app\desktop\node_modules".
                string combinedNodePath = backendModulesPath + ";" + localModules;

                // A node.exe beside the launcher is preferred, then one in the script folder, and
                // otherwise plain "node" resolved from PATH.
                string nodeExePath = Path.Combine(baseDir, "node.exe");
                if (!File.Exists(nodeExePath))
                {
                    nodeExePath = Path.Combine(desktopDir, "node.exe");
                }

                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = File.Exists(nodeExePath) ? nodeExePath : "node";
                startInfo.Arguments = "\"" + serverScriptPath + "\"";
                startInfo.WorkingDirectory = desktopDir;
                startInfo.CreateNoWindow = true;
                // EnvironmentVariables only take effect when UseShellExecute is false.
                startInfo.UseShellExecute = false;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;

                // Any existing NODE_PATH is kept but placed after the bundled paths, so the
                // bundled modules resolve first.
                if (startInfo.EnvironmentVariables.ContainsKey("NODE_PATH"))
                {
                    startInfo.EnvironmentVariables["NODE_PATH"] = combinedNodePath + ";" + startInfo.EnvironmentVariables["NODE_PATH"];
                }
                else
                {
                    startInfo.EnvironmentVariables.Add("NODE_PATH", combinedNodePath);
                }
                
                startInfo.EnvironmentVariables["PORT"] = "5000";

                serverProcess = Process.Start(startInfo);
                
                // Polls up to 24 times at 350 ms, roughly 8.4 s plus probe timeouts; if the server
                // never answers, the code continues without any message.
                for (int i = 0; i < 24; i++)
                {
                    Thread.Sleep(350);
                    if (IsServerResponding()) break;
                }
            }
            catch (Exception ex)
            {
                // Shown only when starting the process throws, for example when no node executable
                // can be found.
                MessageBox.Show("Gagal menyalakan MicroServer FeederX.\nPastikan Node.js terpasang di komputer Anda.\n\nDetail: " + ex.Message, "FeederX Launcher Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Treats the server as ready only when GET /api/feeder/config returns 200 within 800 ms; a
        /// timeout, refused connection or error status that GetResponse throws all yield false.
        /// </summary>
        private static bool IsServerResponding()
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://localhost:5000/api/feeder/config");
                request.Timeout = 800;
                request.Method = "GET";
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    return (response.StatusCode == HttpStatusCode.OK);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// BeginConnect plus WaitOne gives the connect a timeout; on timeout the method returns
        /// false, and disposing the client abandons the pending attempt. A refused connection makes
        /// EndConnect throw, which also yields false.
        /// </summary>
        private static bool IsPortOpen(string host, int port, int timeoutMs)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    IAsyncResult result = client.BeginConnect(host, port, null, null);
                    bool success = result.AsyncWaitHandle.WaitOne(timeoutMs);
                    if (!success) return false;
                    client.EndConnect(result);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Edge is preferred over Chrome, and --app opens a window without browser chrome at
        /// 1280x840; with neither installed, the URL goes to the system's default handler.
        /// </summary>
        private static void LaunchAppWindow()
        {
            try
            {
                string edgePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft\\Edge\\Application\\msedge.exe");
                if (!File.Exists(edgePath))
                {
                    edgePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft\\Edge\\Application\\msedge.exe");
                }

                string chromePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google\\Chrome\\Application\\chrome.exe");
                if (!File.Exists(chromePath))
                {
                    chromePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Google\\Chrome\\Application\\chrome.exe");
                }

                string args = "--app=\"" + appUrl + "\" --window-size=1280,840";

                if (File.Exists(edgePath))
                {
                    Process.Start(edgePath, args);
                }
                else if (File.Exists(chromePath))
                {
                    Process.Start(chromePath, args);
                }
                else
                {
                    Process.Start(appUrl);
                }
            }
            catch
            {
                // Any failure in the browser launch falls back to the default handler, and a
                // second failure is ignored.
                try { Process.Start(appUrl); }
                catch { }
            }
        }

        private static void SetupTrayIcon()
        {
            // The menu items reopen the main window, open dashboard pages through OpenUrl, or shut
            // everything down.
            ContextMenuStrip menu = new ContextMenuStrip();

            ToolStripMenuItem openMenuItem = new ToolStripMenuItem("Buka Jembatan FeederX (Utama)");
            // Bold marks the default action, which matches the double-click handler added below.
            openMenuItem.Font = new System.Drawing.Font(openMenuItem.Font, System.Drawing.FontStyle.Bold);
            openMenuItem.Click += (s, e) => LaunchAppWindow();
            
            ToolStripMenuItem dashboardMenuItem = new ToolStripMenuItem("Buka Dasbor FeederX");
            dashboardMenuItem.Click += (s, e) => OpenUrl("http://localhost:5000/dashboard-operator?mode=feeder");
            
            ToolStripMenuItem webserviceMenuItem = new ToolStripMenuItem("Pengaturan Web Service Neo Feeder");
            webserviceMenuItem.Click += (s, e) => OpenUrl("http://localhost:5000/dashboard-operator?tab=webservice&mode=feeder");
            
            ToolStripMenuItem updateMenuItem = new ToolStripMenuItem("Periksa Pembaruan FeederX...");
            updateMenuItem.Click += (s, e) => OpenUrl("http://localhost:5000/dashboard-operator?tab=log_versi&mode=feeder");

            ToolStripMenuItem telegramMenuItem = new ToolStripMenuItem("Gabung Forum Telegram FeederX");
            telegramMenuItem.Click += (s, e) => {
                try { Process.Start("https://t.me/+ExampleInviteCode"); }
                catch { }
            };
            
            ToolStripMenuItem exitMenuItem = new ToolStripMenuItem("Keluar & Tutup Engine");
            exitMenuItem.Click += (s, e) => ExitApplication();

            menu.Items.Add(openMenuItem);
            menu.Items.Add(dashboardMenuItem);
            menu.Items.Add(webserviceMenuItem);
            menu.Items.Add(updateMenuItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(telegramMenuItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(exitMenuItem);

            trayIcon = new NotifyIcon();
            trayIcon.Text = "PDDIKTI FeederX Engine (Port 5000)";
            trayIcon.ContextMenuStrip = menu;
            // The icon is made visible before its image is assigned.
            trayIcon.Visible = true;

            // Looked for next to the server script; if it is missing or cannot be loaded, the
            // generic application icon is used instead.
            string icoPath = Path.Combine(Path.GetDirectoryName(serverScriptPath), "feederx.ico");
            if (File.Exists(icoPath))
            {
                try
                {
                    trayIcon.Icon = new System.Drawing.Icon(icoPath);
                }
                catch
                {
                    trayIcon.Icon = System.Drawing.SystemIcons.Application;
                }
            }
            else
            {
                trayIcon.Icon = System.Drawing.SystemIcons.Application;
            }

            trayIcon.DoubleClick += (s, e) => LaunchAppWindow();

            trayIcon.ShowBalloonTip(2000, "FeederX Engine Aktif", "Jembatan PDDIKTI FeederX berjalan pada port 5000. Klik dua kali ikon tray ini untuk membuka jendela.", ToolTipIcon.Info);
        }

        /// <summary>
        /// Only the ProgramFilesX86 Edge path is checked, and no window size is passed; otherwise
        /// the URL goes to the default handler.
        /// </summary>
        private static void OpenUrl(string url)
        {
            try
            {
                string edgePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft\\Edge\\Application\\msedge.exe");
                if (File.Exists(edgePath))
                {
                    Process.Start(edgePath, "--app=\"" + url + "\"");
                }
                else
                {
                    Process.Start(url);
                }
            }
            catch
            {
                try { Process.Start(url); }
                catch { }
            }
        }

        /// <summary>
        /// Disposing the tray icon first removes it from the notification area right away.
        /// </summary>
        private static void ExitApplication()
        {
            try
            {
                if (trayIcon != null)
                {
                    trayIcon.Visible = false;
                    trayIcon.Dispose();
                }
                // Only the Node process started by this launcher is killed; the runner-win.exe
                // started earlier is not tracked.
                if (serverProcess != null && !serverProcess.HasExited)
                {
                    serverProcess.Kill();
                }
            }
            catch { }
            // Runs even if disposing or killing throws, so the message loop always ends here.
            Application.Exit();
        }
    }
}
