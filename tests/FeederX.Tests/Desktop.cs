using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Both programs use the same display, and the launcher tests use ports 5000 and 8100.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FeederX.Tests
{
    /// <summary>
    /// Starts the programs with ./start, as the README does, and works the X display with xdotool,
    /// as a user would with the mouse.
    /// </summary>
    static class Desktop
    {
        public static readonly string Root = FindRoot();

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "FeederX.slnx"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>Runs a bash script and returns what it prints.</summary>
        public static string Sh(string script)
        {
            var psi = new ProcessStartInfo("bash", "-s")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            using (Process p = Process.Start(psi))
            {
                p.StandardInput.Write(script);
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output.Trim();
            }
        }

        /// <summary>Runs "./start program" with its own HOME and, when given, a folder put first on PATH.</summary>
        public static Process Start(string program, string home, string pathFirst = null)
        {
            var psi = new ProcessStartInfo(Path.Combine(Root, "start"), program) { UseShellExecute = false };
            psi.EnvironmentVariables["HOME"] = home;
            if (pathFirst != null) psi.EnvironmentVariables["PATH"] = pathFirst + ":" + psi.EnvironmentVariables["PATH"];
            return Process.Start(psi);
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200))
            {
                if (condition()) return true;
            }
            return condition();
        }

        /// <summary>X, Y, width and height of the shown window with exactly this name, or null.</summary>
        public static int[] Window(string name)
        {
            string shell = Sh("for w in $(xdotool search --onlyvisible --name .); do " +
                "[ \"$(xdotool getwindowname $w)\" = '" + name + "' ] && xdotool getwindowgeometry --shell $w && break; done");
            if (shell == "") return null;
            return new[] { "X=", "Y=", "WIDTH=", "HEIGHT=" }
                .Select(key => int.Parse(shell.Split('\n').First(l => l.StartsWith(key)).Substring(key.Length)))
                .ToArray();
        }

        public static void Click(int x, int y, int button = 1, int times = 1)
        {
            Sh("xdotool mousemove " + x + " " + y + " click --repeat " + times + " --delay 120 " + button);
        }

        /// <summary>Where the tray icon sits: trayer's panel, bottom left, holds only FeederX's icon.</summary>
        public static int[] TrayIcon()
        {
            return new[] { 13, int.Parse(Sh("xdotool getdisplaygeometry").Split(' ')[1]) - 13 };
        }

        public static bool Listening(int port)
        {
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }

        /// <summary>The body of a GET that answers 200, or null.</summary>
        public static string Get(string url)
        {
            try { using (var client = new WebClient()) return client.DownloadString(url); }
            catch (WebException) { return null; }
        }
    }
}
