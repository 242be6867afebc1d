/*
 * A fixed-size modal dialog that edits a contact's name, phone and work schedule through three
 * text boxes. The three string properties read and write those boxes directly, so a caller can
 * preset them before showing the dialog and read them after it closes with OK. Save stays disabled
 * until both name and phone hold non-whitespace text, while the schedule may stay empty.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SupportApp
{
    public class ContactEditorForm : Form
    {
        private System.Windows.Forms.TextBox txtName;

        private System.Windows.Forms.TextBox txtPhone;

        private System.Windows.Forms.TextBox txtSchedule;

        private System.Windows.Forms.Button btnOk;

        public string ContactName { get => txtName.Text; set => txtName.Text = value; }

        public string ContactPhone { get => txtPhone.Text; set => txtPhone.Text = value; }

        public string ContactSchedule { get => txtSchedule.Text; set => txtSchedule.Text = value; }

        /// <summary>
        /// The title defaults to the Russian word for contact, so one dialog can serve both adding
        /// and editing.
        /// </summary>
        public ContactEditorForm(string title = "Контакт")
        {
            Text = title;
            Size = new Size(350, 235);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            var lblName = new System.Windows.Forms.Label { Text = "Название отдела / Имя:", Left = 15, Top = 15, Width = 300 };
            txtName = new System.Windows.Forms.TextBox { Left = 15, Top = 35, Width = 300 };

            var lblPhone = new System.Windows.Forms.Label { Text = "Телефон:", Left = 15, Top = 70, Width = 300 };
            txtPhone = new System.Windows.Forms.TextBox { Left = 15, Top = 90, Width = 300 };

            var lblSchedule = new System.Windows.Forms.Label { Text = "График работы:", Left = 15, Top = 125, Width = 300 };
            txtSchedule = new System.Windows.Forms.TextBox { Left = 15, Top = 145, Width = 300 };

            // Because DialogResult is set on each button, a click closes the dialog with OK or
            // Cancel without any Click handler.
            btnOk = new System.Windows.Forms.Button { Text = "Сохранить", Left = 130, Top = 180, Width = 90, DialogResult = DialogResult.OK };
            var btnCancel = new System.Windows.Forms.Button { Text = "Отмена", Left = 225, Top = 180, Width = 90, DialogResult = DialogResult.Cancel };

            // Runs once up front so Save starts disabled on empty fields. The TextChanged handlers
            // then re-check on each edit, and setting ContactName or ContactPhone from code also
            // raises TextChanged.
            ValidateForm();
            txtName.TextChanged += (s, e) => ValidateForm();
            txtPhone.TextChanged += (s, e) => ValidateForm();

            Controls.AddRange(new Control[] { lblName, txtName, lblPhone, txtPhone, lblSchedule, txtSchedule, btnOk, btnCancel });
            // Enter maps to Save and Escape maps to Cancel.
            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }

        private void ValidateForm()
        {
            bool isValid = !string.IsNullOrWhiteSpace(txtName.Text) && !string.IsNullOrWhiteSpace(txtPhone.Text);
            btnOk.Enabled = isValid;
        }
    }
}
