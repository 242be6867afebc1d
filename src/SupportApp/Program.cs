using System;
using System.Linq;
using System.Windows.Forms;

namespace SupportApp
{
    internal static class Program
    {
        /// <summary>
        /// The program lives in the tray: closing the window hides it, and only the tray's Выход,
        /// behind the admin password, ends the program.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            UpdateManager.CleanupOldVersions();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            TrayIcon trayIcon = new TrayIcon();
            MainForm mainForm = new MainForm(trayIcon);
            trayIcon.ShowFormRequested += () =>
            {
                mainForm.Show();
                mainForm.WindowState = FormWindowState.Normal;
                mainForm.Activate();
            };
            trayIcon.ExitRequested += () =>
            {
                trayIcon.Dispose();
                Application.Exit();
            };

            // At logon AutoStartManager passes /minimized: then only the tray icon shows.
            if (!args.Contains("/minimized"))
            {
                mainForm.Show();
            }
            Application.Run();
        }
    }
}
