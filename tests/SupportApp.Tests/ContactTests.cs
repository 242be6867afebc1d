/*
 * Tests the contact editor's save rule, and that contacts changed in one main window are read back
 * by the next. The second test clicks real buttons and answers modal dialogs through
 * Dialogs.Answering.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SupportApp.Tests
{
    public class ContactTests
    {
        [Fact]
        public void SaveNeedsNameAndPhoneWhateverTheSchedule()
        {
            using (var editor = new ContactEditorForm())
            {
                var save = (Button)editor.AcceptButton;
                // Save stays off while name or phone is blank or whitespace; the schedule never
                // matters.
                Assert.False(save.Enabled);
                editor.ContactName = "Бухгалтерия";
                editor.ContactPhone = "   ";
                Assert.False(save.Enabled);
                editor.ContactPhone = "123-45";
                Assert.True(save.Enabled);
                editor.ContactSchedule = "Пн-Пт 9-18";
                editor.ContactName = " ";
                Assert.False(save.Enabled);
            }
        }

        [Fact]
        public void ContactsChangedInOneWindowAreThereInTheNext()
        {
            // The window loads its lists from the server; the user's application-data folder is a
            // fresh one for this test.
            Assert.NotNull(Stand.Server);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
            using (var window = new MainForm(null))
            {
                // PerformClick raises Click only on a control that can be selected, hence showing
                // the window and bringing the contacts tab to front.
                window.Show();
                ListView list = Dialogs.Descendants(window).OfType<ListView>().Single();
                ((TabControl)list.Parent.Parent).SelectedTab = (TabPage)list.Parent;
                // Traced: add two rows, delete row 1 (Бухгалтерия), then set row 0's phone to 101,
                // leaving one contact [ИТ-отдел, 101, 9-18] in the file.
                Click(window, "Добавить", "ИТ-отдел", "100", "9-18");
                Click(window, "Добавить", "Бухгалтерия", "200", "");
                list.Items[1].Selected = true;
                Click(window, "Удалить", null, null, null);
                list.Items[0].Selected = true;
                Click(window, "Изменить", null, "101", null);
            }
            using (var window = new MainForm(null))
            {
                // Never shown; the constructor alone reads the file.
                ListViewItem contact = Dialogs.Descendants(window).OfType<ListView>().Single().Items.Cast<ListViewItem>().Single();
                Assert.Equal(new[] { "ИТ-отдел", "101", "9-18" }, contact.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));
            }
        }

        /// <summary>
        /// Clicks the window's button and fills the contact dialog it opens, leaving a null field as the
        /// dialog shows it.
        /// </summary>
        private static void Click(Form window, string button, string name, string phone, string schedule)
        {
            // The button's handler opens a modal dialog whose loop keeps this timer ticking; the
            // tick fills and accepts it, letting PerformClick return.
            Dialogs.Answering(dialog =>
            {
                var editor = (ContactEditorForm)dialog;
                editor.ContactName = name ?? editor.ContactName;
                editor.ContactPhone = phone ?? editor.ContactPhone;
                editor.ContactSchedule = schedule ?? editor.ContactSchedule;
                ((Button)editor.AcceptButton).PerformClick();
            }, () =>
            {
                Dialogs.Descendants(window).OfType<Button>().Single(b => b.Text == button).PerformClick();
                return 0;
            });
        }
    }
}
