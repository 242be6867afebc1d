/*
 * Builds the support window in code with three tabs: facts about this computer with autostart,
 * connection and update tools; a ticket form with organization and object lists and device
 * registration; and a contacts list kept as JSON in the user's application-data folder.
 * Organizations and objects are fetched from HelpdeskApiService when the window first loads.
 * Choosing an organization filters the objects, and that filtered list backs the object box by
 * index. The device id is shared state: registration and the five-minute heartbeat both write it,
 * and each ticket sends it along with the chosen object.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SupportApp
{
    /// <summary>
    /// The main window. Closing it with its X hides it to the tray; the device is reported online at
    /// start and every 5 minutes, whether the window shows or not.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Used only for the balloon shown after a ticket is sent.
        /// </summary>
        private readonly TrayIcon _trayIcon;

        private System.Windows.Forms.ListView lvContacts;

        private System.Windows.Forms.ComboBox cmbOrganization;

        private System.Windows.Forms.ComboBox cmbObject;

        private System.Windows.Forms.TextBox txtTitle;

        private System.Windows.Forms.TextBox txtDescription;

        private System.Windows.Forms.TextBox txtFloor;

        private System.Windows.Forms.TextBox txtRoom;

        private System.Windows.Forms.Label lblInternet;

        private System.Windows.Forms.Label lblDeviceStatus;

        /// <summary>
        /// Organization records from the server; the organization box lists their names in this
        /// same order, so an index in the box is an index here.
        /// </summary>
        private List<Dictionary<string, object>> _organizations;

        private List<Dictionary<string, object>> _objects;

        /// <summary>
        /// The objects of the chosen organization; cmbObject's items are their names in this order,
        /// so SelectedObjectId reads the id at cmbObject.SelectedIndex.
        /// </summary>
        private List<Dictionary<string, object>> _shownObjects;

        /// <summary>
        /// Null until registration or a heartbeat returns an id; sent with every ticket, and a
        /// heartbeat that returns null clears it again.
        /// </summary>
        private int? _deviceId;

        /// <summary>
        /// The contacts file, in the user's application-data folder.
        /// </summary>
        private static string ContactsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SupportApp", "contacts.json");

        /// <summary>
        /// Fills the contacts list from the file and starts the heartbeat here; the server lists
        /// are left to OnLoad.
        /// </summary>
        public MainForm(TrayIcon trayIcon)
        {
            _trayIcon = trayIcon;
            Text = "Приложение поддержки";
            Size = new Size(620, 560);
            StartPosition = FormStartPosition.CenterScreen;

            var tabs = new TabControl { Left = 10, Top = 10, Width = 585, Height = 470 };
            var tabInfo = new TabPage("Компьютер");
            var tabTicket = new TabPage("Заявка");
            var tabContacts = new TabPage("Контакты");
            tabs.TabPages.AddRange(new[] { tabInfo, tabTicket, tabContacts });
            lblDeviceStatus = new System.Windows.Forms.Label { Left = 15, Top = 490, Width = 570 };
            Controls.AddRange(new Control[] { tabs, lblDeviceStatus });

            // Компьютер
            string[] details =
            {
                "Имя компьютера: " + Environment.MachineName,
                "Пользователь: " + Environment.UserName,
                "IP-адрес: " + SystemInfoProvider.GetLocalIpAddress(),
                "DNS: " + SystemInfoProvider.GetDnsAddresses(),
                "MAC: " + SystemInfoProvider.GetMacAddress()
            };
            // Stacks the five labels 22 pixels apart: the last, i = 4, sits at Top 98, above the
            // text box at 125.
            for (int i = 0; i < details.Length; i++)
            {
                tabInfo.Controls.Add(new System.Windows.Forms.Label { Text = details[i], Left = 15, Top = 10 + i * 22, Width = 540 });
            }
            // Splitting on both "\r\n" and "\n" gives one entry per line whichever ending the tech
            // info uses.
            var txtTechInfo = new System.Windows.Forms.TextBox { Left = 15, Top = 125, Width = 545, Height = 180, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Lines = SystemInfoProvider.GetExtraTechInfo().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None) };
            // Checked is set in the initializer, before the handler below is attached, so showing
            // the current state doesn't enable or disable autostart again.
            var chkAutoStart = new System.Windows.Forms.CheckBox { Text = "Автозапуск", Left = 15, Top = 315, Width = 200, Checked = AutoStartManager.IsAutoStartEnabled() };
            chkAutoStart.CheckedChanged += (s, e) =>
            {
                if (chkAutoStart.Checked) AutoStartManager.EnableAutoStart();
                else AutoStartManager.DisableAutoStart();
            };
            var btnInternet = new System.Windows.Forms.Button { Text = "Проверить интернет", Left = 15, Top = 345, Width = 180 };
            btnInternet.Click += BtnInternet_Click;
            lblInternet = new System.Windows.Forms.Label { Left = 205, Top = 345, Width = 355, Height = 40 };
            var btnUpdate = new System.Windows.Forms.Button { Text = "Проверить обновления", Left = 15, Top = 390, Width = 180 };
            btnUpdate.Click += async (s, e) => MessageBox.Show(await UpdateManager.CheckAndApplyUpdateAsync(), "Обновление");
            tabInfo.Controls.AddRange(new Control[] { txtTechInfo, chkAutoStart, btnInternet, lblInternet, btnUpdate });

            // Заявка
            var lblOrganization = new System.Windows.Forms.Label { Text = "Организация:", Left = 15, Top = 15, Width = 100 };
            cmbOrganization = new System.Windows.Forms.ComboBox { Left = 120, Top = 12, Width = 440, DropDownStyle = ComboBoxStyle.DropDownList };
            // Each change of organization refills the object box; DropDownList lets the user pick
            // only listed items.
            cmbOrganization.SelectedIndexChanged += (s, e) => ShowObjects();
            var lblObject = new System.Windows.Forms.Label { Text = "Объект:", Left = 15, Top = 45, Width = 100 };
            cmbObject = new System.Windows.Forms.ComboBox { Left = 120, Top = 42, Width = 440, DropDownStyle = ComboBoxStyle.DropDownList };
            var lblTitle = new System.Windows.Forms.Label { Text = "Тема:", Left = 15, Top = 85, Width = 100 };
            txtTitle = new System.Windows.Forms.TextBox { Left = 120, Top = 82, Width = 440 };
            var lblDescription = new System.Windows.Forms.Label { Text = "Описание:", Left = 15, Top = 115, Width = 100 };
            txtDescription = new System.Windows.Forms.TextBox { Left = 120, Top = 112, Width = 440, Height = 150, Multiline = true, ScrollBars = ScrollBars.Vertical };
            var btnSend = new System.Windows.Forms.Button { Text = "Отправить заявку", Left = 400, Top = 270, Width = 160 };
            btnSend.Click += BtnSend_Click;
            var lblFloor = new System.Windows.Forms.Label { Text = "Этаж:", Left = 15, Top = 335, Width = 100 };
            txtFloor = new System.Windows.Forms.TextBox { Left = 120, Top = 332, Width = 100 };
            var lblRoom = new System.Windows.Forms.Label { Text = "Кабинет:", Left = 240, Top = 335, Width = 70 };
            txtRoom = new System.Windows.Forms.TextBox { Left = 310, Top = 332, Width = 100 };
            var btnRegister = new System.Windows.Forms.Button { Text = "Зарегистрировать", Left = 420, Top = 330, Width = 140 };
            btnRegister.Click += BtnRegister_Click;
            tabTicket.Controls.AddRange(new Control[] { lblOrganization, cmbOrganization, lblObject, cmbObject, lblTitle, txtTitle, lblDescription, txtDescription, btnSend, lblFloor, txtFloor, lblRoom, txtRoom, btnRegister });

            // Контакты
            lvContacts = new System.Windows.Forms.ListView { Left = 15, Top = 15, Width = 545, Height = 370, View = View.Details, FullRowSelect = true, MultiSelect = false };
            lvContacts.Columns.Add("Название отдела / Имя", 220);
            lvContacts.Columns.Add("Телефон", 140);
            lvContacts.Columns.Add("График работы", 180);
            var btnAdd = new System.Windows.Forms.Button { Text = "Добавить", Left = 15, Top = 395, Width = 100 };
            // A null item tells EditContact to add a new contact.
            btnAdd.Click += (s, e) => EditContact(null);
            var btnEdit = new System.Windows.Forms.Button { Text = "Изменить", Left = 120, Top = 395, Width = 100 };
            btnEdit.Click += (s, e) =>
            {
                // Edit does nothing when no row is selected.
                if (lvContacts.SelectedItems.Count > 0) EditContact(lvContacts.SelectedItems[0]);
            };
            var btnDelete = new System.Windows.Forms.Button { Text = "Удалить", Left = 225, Top = 395, Width = 100 };
            btnDelete.Click += (s, e) =>
            {
                // MultiSelect is off, so at most one row goes; the file is rewritten even when
                // none was selected.
                foreach (ListViewItem item in lvContacts.SelectedItems) lvContacts.Items.Remove(item);
                SaveContacts();
            };
            tabContacts.Controls.AddRange(new Control[] { lvContacts, btnAdd, btnEdit, btnDelete });
            // The file holds a JSON array of string arrays, one [name, phone, schedule] per row;
            // with no file the list starts empty, and text that doesn't parse throws out of the
            // constructor.
            if (File.Exists(ContactsPath))
            {
                foreach (string[] contact in new JavaScriptSerializer().Deserialize<List<string[]>>(File.ReadAllText(ContactsPath)))
                {
                    lvContacts.Items.Add(new ListViewItem(contact));
                }
            }

            // 5 * 60 * 1000 = 300000 ms, five minutes; a Windows Forms timer ticks on the UI
            // thread, so the heartbeat can set the status label directly.
            var heartbeatTimer = new Timer { Interval = 5 * 60 * 1000 };
            heartbeatTimer.Tick += async (s, e) => await SendHeartbeatAsync();
            heartbeatTimer.Start();
            // The first report goes out at once rather than after the first interval;
            // SendHeartbeatAsync catches its own errors, so the discarded task doesn't fault.
            _ = SendHeartbeatAsync();
        }

        /// <summary>
        /// Load comes the first time the window is shown, so a program started with /minimized
        /// fetches the lists only when the tray first asks for the window.
        /// </summary>
        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try
            {
                // A null answer counts as an empty list, and OfType drops any element that isn't a
                // Dictionary<string, object>.
                _organizations = (await HelpdeskApiService.GetOrganizationsAsync() ?? new object[0]).OfType<Dictionary<string, object>>().ToList();
                _objects = (await HelpdeskApiService.GetObjectsAsync() ?? new object[0]).OfType<Dictionary<string, object>>().ToList();
                // If either request throws, the organization box stays empty and the error is
                // shown.
                cmbOrganization.Items.AddRange(_organizations.Select(o => o["name"]).ToArray());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The X hides the window to the tray; the program ends through the tray's Выход.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // Other reasons, such as Application.Exit or a Windows shutdown, aren't cancelled,
                // so those still close the window.
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }

        private void ShowObjects()
        {
            object organizationId = _organizations[cmbOrganization.SelectedIndex]["id"];
            // Equals compares the boxed values by type and value: an organization id of 1 matches
            // an object whose organization is 1, but not one where it is the string "1".
            _shownObjects = _objects.Where(o => Equals(o["organization"], organizationId)).ToList();
            // Clearing leaves no object selected, so SelectedObjectId is null until the user picks
            // again.
            cmbObject.Items.Clear();
            cmbObject.Items.AddRange(_shownObjects.Select(o => o["name"]).ToArray());
        }

        private int? SelectedObjectId => cmbObject.SelectedIndex >= 0 ? Convert.ToInt32(_shownObjects[cmbObject.SelectedIndex]["id"]) : (int?)null;

        private async void BtnSend_Click(object sender, EventArgs e)
        {
            // The user's text, a blank line, then IP, DNS and the extra tech info, so every ticket
            // carries the computer's state.
            string description = txtDescription.Text + Environment.NewLine + Environment.NewLine
                + "IP: " + SystemInfoProvider.GetLocalIpAddress() + Environment.NewLine
                + "DNS: " + SystemInfoProvider.GetDnsAddresses() + Environment.NewLine
                + SystemInfoProvider.GetExtraTechInfo();
            try
            {
                await HelpdeskApiService.SendTicketAsync(txtTitle.Text, description, SelectedObjectId, _deviceId);
                // The fields are cleared only after the send succeeds, so on an error the user's
                // text stays for another try.
                txtTitle.Clear();
                txtDescription.Clear();
                _trayIcon.ShowBalloon("Приложение поддержки", "Заявка отправлена");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async void BtnRegister_Click(object sender, EventArgs e)
        {
            try
            {
                // The machine name goes in as both of the first two arguments; heartbeats send the
                // same name, which is how they get this device's id back.
                _deviceId = await HelpdeskApiService.RegisterDeviceAsync(Environment.MachineName, Environment.MachineName, SelectedObjectId, txtFloor.Text, txtRoom.Text, SystemInfoProvider.GetLocalIpAddress(), SystemInfoProvider.GetMacAddress());
                lblDeviceStatus.Text = $"Устройство №{_deviceId}";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async Task SendHeartbeatAsync()
        {
            try
            {
                // Overwrites _deviceId on each tick: an id while the server knows this machine
                // name, null when it doesn't.
                _deviceId = await HelpdeskApiService.SendDeviceHeartbeatAsync(Environment.MachineName, SystemInfoProvider.GetLocalIpAddress());
                lblDeviceStatus.Text = _deviceId.HasValue ? $"Устройство №{_deviceId}" : "Устройство не зарегистрировано";
            }
            catch (Exception ex)
            {
                // On failure the previous _deviceId is kept and the label shows the error instead.
                lblDeviceStatus.Text = ex.Message;
            }
        }

        private async void BtnInternet_Click(object sender, EventArgs e)
        {
            lblInternet.Text = "Проверка...";
            InternetTest test = new InternetTest();
            // The ping test finishes before the download test starts; each result fills one of the
            // label's two lines.
            InternetTest.TestResult ping = await test.TestConnectionAsync();
            var (speedMbps, error) = await test.TestDownloadSpeedAsync();
            lblInternet.Text = (ping.IsSuccess ? $"Пинг: {ping.PingMs} мс" : $"Нет подключения: {ping.Error}") + Environment.NewLine
                + (error == null ? $"Скорость: {speedMbps:F2} Мбит/с" : $"Скорость не измерена: {error}");
        }

        /// <summary>
        /// Opens ContactEditorForm for a new contact (null) or for the given one; on OK the list takes
        /// its three values and is saved.
        /// </summary>
        private void EditContact(ListViewItem contact)
        {
            using (var editor = new ContactEditorForm(contact == null ? "Новый контакт" : "Контакт"))
            {
                if (contact != null)
                {
                    editor.ContactName = contact.SubItems[0].Text;
                    editor.ContactPhone = contact.SubItems[1].Text;
                    editor.ContactSchedule = contact.SubItems[2].Text;
                }
                // Cancel returns before the list changes and before saving.
                if (editor.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                var edited = new ListViewItem(new[] { editor.ContactName, editor.ContactPhone, editor.ContactSchedule });
                // A new contact goes to the end; an edited one replaces the old item at its own
                // index, keeping its place.
                if (contact == null) lvContacts.Items.Add(edited);
                else lvContacts.Items[contact.Index] = edited;
            }
            SaveContacts();
        }

        private void SaveContacts()
        {
            // CreateDirectory does nothing when the folder exists and makes it on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(ContactsPath));
            // Rows are written in display order, three texts each, the shape the constructor reads
            // back.
            var contacts = lvContacts.Items.Cast<ListViewItem>().Select(i => new[] { i.SubItems[0].Text, i.SubItems[1].Text, i.SubItems[2].Text });
            File.WriteAllText(ContactsPath, new JavaScriptSerializer().Serialize(contacts));
        }
    }
}
