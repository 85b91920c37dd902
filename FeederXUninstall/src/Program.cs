using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;

namespace FeederXUninstall
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var confirm = MessageBox.Show(
                "Apakah Anda yakin ingin menghapus FeederX Engine dari komputer Anda?",
                "Konfirmasi Hapus FeederX",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (confirm != DialogResult.Yes) return;

            try
            {
                // 1. Matikan proses FeederX.exe jika sedang berjalan
                Process[] processes = Process.GetProcessesByName("FeederX");
                foreach (Process p in processes)
                {
                    // Kill failures (process already exited or access denied) are ignored so the
                    // remaining cleanup still runs.
                    try { p.Kill(); } catch { }
                }

                // 2. Hapus shortcut ikon di Desktop
                string desktopShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "FeederX.lnk");
                if (File.Exists(desktopShortcut))
                {
                    try { File.Delete(desktopShortcut); } catch { }
                }

                // 3. Hapus folder shortcut di Start Menu
                string startMenuFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "FeederX");
                if (Directory.Exists(startMenuFolder))
                {
                    try { Directory.Delete(startMenuFolder, true); } catch { }
                }

                // 4. Hapus Registry Entry di Windows Control Panel
                try
                {
                    // Passing false means a missing key is not an error, so running the
                    // uninstaller twice still succeeds.
                    Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\FeederX", false);
                }
                catch { }

                // 5. Siapkan penghapusan folder master secara otomatis (ditunda sejenak agar Uninstall.exe bisa tertutup mulus)
                string installDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
                
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "cmd.exe";
                // ping with -n 2 sends two echoes about a second apart, giving this process time
                // to exit and release its own exe before rmdir runs. Without the delay the folder
                // holding Uninstall.exe would still be locked.
                psi.Arguments = "/C ping 127.0.0.1 -n 2 > nul & rmdir /S /Q \"" + installDir + "\"";
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.CreateNoWindow = true;

                // Success is reported before the command starts, so the open dialog does not keep
                // Uninstall.exe running past the delay; the folder is deleted after this process exits.
                MessageBox.Show("FeederX Engine telah berhasil dihapus dari komputer Anda.", "Uninstall Selesai", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Terjadi kendala saat menghapus: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
