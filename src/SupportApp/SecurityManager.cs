/*
 * Shows a small modal password prompt and grants admin access only when the typed text matches the
 * AdminPassword entry of the application's configuration.
 */
using System.Configuration;
using System.Drawing;
using System.Windows.Forms;

namespace SupportApp
{
    public static class SecurityManager
    {
        /// <summary>
        /// Asks for the admin password in a modal prompt. True only when it equals the AdminPassword
        /// setting; a wrong password is said so, and it and Cancel give false.
        /// </summary>
        public static bool RequestAdminAccess()
        {
            using (Form prompt = new Form())
            {
                prompt.Text = "Доступ администратора";
                prompt.Size = new Size(300, 140);
                prompt.StartPosition = FormStartPosition.CenterScreen;
                prompt.FormBorderStyle = FormBorderStyle.FixedDialog;
                prompt.MaximizeBox = false;
                prompt.MinimizeBox = false;

                var lblPassword = new System.Windows.Forms.Label { Text = "Пароль администратора:", Left = 15, Top = 15, Width = 250 };
                var txtPassword = new System.Windows.Forms.TextBox { Left = 15, Top = 35, Width = 250, UseSystemPasswordChar = true };
                // Each button's DialogResult closes the prompt and becomes what ShowDialog
                // returns; closing with the X gives Cancel too.
                var btnOk = new System.Windows.Forms.Button { Text = "OK", Left = 80, Top = 70, Width = 90, DialogResult = DialogResult.OK };
                var btnCancel = new System.Windows.Forms.Button { Text = "Отмена", Left = 175, Top = 70, Width = 90, DialogResult = DialogResult.Cancel };

                prompt.Controls.AddRange(new Control[] { lblPassword, txtPassword, btnOk, btnCancel });
                // Enter presses OK and Esc presses Cancel.
                prompt.AcceptButton = btnOk;
                prompt.CancelButton = btnCancel;

                if (prompt.ShowDialog() != DialogResult.OK)
                {
                    return false;
                }
                // The text is read before the using block disposes the form. If AdminPassword is
                // missing, AppSettings gives null, which the text box's string never equals, so
                // every password is refused.
                if (txtPassword.Text == ConfigurationManager.AppSettings["AdminPassword"])
                {
                    return true;
                }
                MessageBox.Show("Неверный пароль.", "Доступ запрещен", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }
    }
}
