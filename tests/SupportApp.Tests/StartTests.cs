/*
 * Tests start-at-logon registration, the main window's computer details and the admin password
 * gate on exit. Each test drives the program's managers and forms directly and checks the outcome
 * through registry queries, control texts or the answer to the password request.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace SupportApp.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartAtLogonTurnsOnAndOff()
        {
            // The host's part: every Windows has the Run key, Mono's registry lacks it.
            Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run").Dispose();

            AutoStartManager.EnableAutoStart();
            Assert.True(AutoStartManager.IsAutoStartEnabled());
            AutoStartManager.DisableAutoStart();
            Assert.False(AutoStartManager.IsAutoStartEnabled());
            // A second disable, with nothing left to remove, must leave start-at-logon off.
            AutoStartManager.DisableAutoStart();
            Assert.False(AutoStartManager.IsAutoStartEnabled());
        }

        [Fact]
        public void MainWindowShowsTheComputersDetails()
        {
            using (var window = new MainForm(null))
            {
                // Texts of nested controls are gathered, so labels inside containers count too.
                var texts = Dialogs.Descendants(window).Select(c => c.Text).ToList();
                Assert.Contains("Имя компьютера: " + Environment.MachineName, texts);
                Assert.Contains("IP-адрес: " + SystemInfoProvider.GetLocalIpAddress(), texts);
                Assert.Contains("DNS: " + SystemInfoProvider.GetDnsAddresses(), texts);
                Assert.Contains("MAC: " + SystemInfoProvider.GetMacAddress(), texts);
                // The user line is matched by prefix, since more text follows the newline.
                Assert.Contains(texts, t => t.StartsWith("Пользователь: " + Environment.UserName + Environment.NewLine));
            }
        }

        [Fact]
        public void ExitNeedsTheAdminPassword()
        {
            Assert.False(WithPassword("wrong"));
            Assert.True(WithPassword("admin"));
        }

        /// <summary>
        /// The lambda types the given password into the dialog that has a text box and presses its
        /// accept button; a dialog without one is closed.
        /// </summary>
        private static bool WithPassword(string password)
        {
            return Dialogs.Answering(dialog =>
            {
                TextBox box = dialog.Controls.OfType<TextBox>().FirstOrDefault();
                if (box == null)
                {
                    // The message that the password is wrong.
                    dialog.Close();
                    return;
                }
                box.Text = password;
                ((Button)dialog.AcceptButton).PerformClick();
            }, SecurityManager.RequestAdminAccess);
        }
    }
}
