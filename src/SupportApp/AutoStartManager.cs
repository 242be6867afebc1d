/*
 * Adds, removes and checks a Windows startup entry for the current user. The entry is a value
 * named SupportApp under the per-user Run key.
 */
using Microsoft.Win32;
using System.Windows.Forms;

namespace SupportApp
{
    public static class AutoStartManager
    {
        private const string AppName = "SupportApp";

        public static void EnableAutoStart()
        {
            string pathToExe = Application.ExecutablePath;
            // The path is quoted so a path containing spaces stays one argument, and /minimized is
            // passed on every logon start.
            string value = $"\"{pathToExe}\" /minimized";

            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
            {
                // If the Run key cannot be opened, nothing is written and no error is raised.
                if (key != null)
                {
                    key.SetValue(AppName, value);
                }
            }
        }

        public static void DisableAutoStart()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
            {
                if (key != null)
                {
                    // Passing false means a value that is already absent raises no exception.
                    key.DeleteValue(AppName, false);
                }
            }
        }

        public static bool IsAutoStartEnabled()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", false))
            {
                // A missing key and a missing value both give false.
                return key?.GetValue(AppName) != null;
            }
        }
    }
}
