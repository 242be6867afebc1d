/*
 * Gathers diagnostic facts about the local Windows machine as display strings, shows a
 * notification-area icon with a context menu, and replaces the running executable with a newer
 * downloaded one. The SystemInfoProvider methods are independent of each other, except that
 * GetExtraTechInfo calls GetMacAddress, and they return the fallback "Не определен" or drop a
 * report line instead of throwing. TrayIcon only raises events, so the host decides what opening
 * the window or exiting means; exit is gated on SecurityManager.RequestAdminAccess. UpdateManager
 * compares a server-reported version with the product version, downloads a newer build, renames
 * the running file to ".old", moves the download into its place and restarts. CleanupOldVersions
 * deletes that leftover ".old" file when called.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Management;
using System.Net.Http;
using System.Threading.Tasks;

namespace SupportApp
{
    public static class SystemInfoProvider
    {
        /// <summary>
        /// Returns milliseconds since system start as a 64-bit count, so the uptime does not wrap
        /// the way a 32-bit tick count does.
        /// </summary>
        [DllImport("kernel32")]
        private static extern ulong GetTickCount64();

        /// <summary>
        /// Resolves the machine's own host name and returns the first IPv4 address in the order the
        /// resolver lists them, so with several adapters the choice follows that order. IPv6-only
        /// results or any exception give the fallback.
        /// </summary>
        public static string GetLocalIpAddress()
        {
            try
            {
                var host = Dns.GetHostEntry(Dns.GetHostName());
                foreach (var ip in host.AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                        return ip.ToString();
                }
            }
            catch { }
            return "Не определен";
        }

        public static string GetDnsAddresses()
        {
            try
            {
                List<string> dnsList = new List<string>();
                var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (var ni in networkInterfaces)
                {
                    if (ni.OperationalStatus == OperationalStatus.Up &&
                        (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet || ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211))
                    {
                        foreach (var dns in ni.GetIPProperties().DnsAddresses)
                        {
                            if (dns.AddressFamily == AddressFamily.InterNetwork)
                            {
                                string dnsStr = dns.ToString();
                                if (!dnsList.Contains(dnsStr))
                                    dnsList.Add(dnsStr);
                            }
                        }
                    }
                }
                return dnsList.Count > 0 ? string.Join(", ", dnsList) : "Не определен";
            }
            catch { return "Не определен"; }
        }

        /// <summary>
        /// Each section has its own try block, so a failed WMI query or drive read leaves out just
        /// that line and the remaining lines still appear.
        /// </summary>
        public static string GetExtraTechInfo()
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.AppendLine("Пользователь: " + Environment.UserName);

                // ОС и разрядность
                try
                {
                    // WMI returns at most one operating system row here, and the break takes only
                    // the first row in any case.
                    using (var searcher = new System.Management.ManagementObjectSearcher("SELECT Caption, OSArchitecture FROM Win32_OperatingSystem"))
                    {
                        foreach (System.Management.ManagementObject os in searcher.Get())
                        {
                            sb.AppendLine($"ОС: {os["Caption"]} {os["OSArchitecture"]}");
                            break;
                        }
                    }
                }
                catch { }

                // Процессор
                try
                {
                    using (var searcher = new System.Management.ManagementObjectSearcher("SELECT Name FROM Win32_Processor"))
                    {
                        foreach (System.Management.ManagementObject cpu in searcher.Get())
                        {
                            // When Name is null the ?. yields null, and the line reads "CPU: "
                            // with nothing after it.
                            sb.AppendLine("CPU: " + cpu["Name"]?.ToString().Trim());
                            break;
                        }
                    }
                }
                catch { }

                // Оперативная память (ОЗУ)
                try
                {
                    // Stays 0 if the query returns no rows, which prints "ОЗУ: 0 ГБ".
                    long totalMemoryBytes = 0;
                    using (var searcher = new System.Management.ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem"))
                    {
                        foreach (System.Management.ManagementObject mem in searcher.Get())
                        {
                            totalMemoryBytes = Convert.ToInt64(mem["TotalPhysicalMemory"]);
                            break;
                        }
                    }

                    string ramType = "";
                    try
                    {
                        using (var typeSearcher = new System.Management.ManagementObjectSearcher("SELECT SMBIOSMemoryType, MemoryType FROM Win32_PhysicalMemory"))
                        {
                            foreach (System.Management.ManagementObject stick in typeSearcher.Get())
                            {
                                // A missing property value is treated as 0 through ??, so Convert
                                // does not receive null.
                                uint smbiosType = Convert.ToUInt32(stick["SMBIOSMemoryType"] ?? 0);
                                uint memType = Convert.ToUInt32(stick["MemoryType"] ?? 0);

                                // The SMBIOS code is preferred, and MemoryType is used only when
                                // the SMBIOS value is 0.
                                uint typeToUse = smbiosType > 0 ? smbiosType : memType;
                                if (typeToUse == 20) { ramType = " DDR"; break; }
                                else if (typeToUse == 21) { ramType = " DDR2"; break; }
                                else if (typeToUse == 24) { ramType = " DDR3"; break; }
                                else if (typeToUse == 26) { ramType = " DDR4"; break; }
                                else if (typeToUse == 34) { ramType = " DDR5"; break; }
                                // This unconditional break means only the first module reported is
                                // examined. A code outside the chain above leaves ramType empty,
                                // so no type suffix is printed.
                                break;
                            }
                        }
                    }
                    catch { }

                    // Rounds to whole gigabytes. For example, 17,037,209,600 bytes / 1024³ ≈
                    // 15.87, which prints "ОЗУ: 16 ГБ DDR4" when the module code is 26.
                    sb.AppendLine(string.Format("ОЗУ: {0} ГБ{1}", Math.Round(totalMemoryBytes / 1024.0 / 1024.0 / 1024.0), ramType));
                }
                catch { }

                // Аптайм (время работы с последнего включения компьютера)
                try
                {
                    // Seconds are dropped in the output. For example, 90,061,000 ms becomes 1 day,
                    // 1 hour, 1 minute and 1 second, printed as "1 дн. 1 ч. 1 мин.".
                    TimeSpan uptime = TimeSpan.FromMilliseconds(GetTickCount64());
                    sb.AppendLine(string.Format("Аптайм: {0} дн. {1} ч. {2} мин.", uptime.Days, uptime.Hours, uptime.Minutes));
                }
                catch { }

                // Свободное место на диске C:
                try
                {
                    foreach (DriveInfo d in DriveInfo.GetDrives())
                    {
                        // Takes the first ready drive whose root name begins with C. Integer
                        // division truncates, so 50.9 GB free shows as 50.
                        if (d.IsReady && d.Name.StartsWith("C", StringComparison.OrdinalIgnoreCase))
                        {
                            sb.AppendLine(string.Format("Диск C: свободно {0} ГБ из {1} ГБ", d.AvailableFreeSpace / (1024 * 1024 * 1024), d.TotalSize / (1024 * 1024 * 1024)));
                            break;
                        }
                    }
                }
                catch { }

                // MAC адрес
                sb.AppendLine("MAC: " + GetMacAddress());

                // Топ-5 процессов по ОЗУ
                try
                {
                    // The leading newline leaves a blank line between the hardware lines and the
                    // process list.
                    sb.AppendLine("\nТоп-5 процессов (ОЗУ):");
                    var topProcesses = Process.GetProcesses()
                                              .OrderByDescending(p => p.WorkingSet64)
                                              .Take(5);
                    foreach (var proc in topProcesses)
                    {
                        // Bytes are converted to whole megabytes by truncating integer division.
                        sb.AppendLine($" - {proc.ProcessName}: {proc.WorkingSet64 / 1024 / 1024} МБ");
                    }
                }
                catch { }
            }
            catch { }

            // Trim removes the trailing newline left by the last AppendLine.
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Applies the same up-and-Ethernet-or-Wi-Fi filter as GetDnsAddresses and returns the
        /// first adapter with a non-empty hardware address. Six bytes 00-1A-2B-3C-4D-5E become
        /// "00:1A:2B:3C:4D:5E".
        /// </summary>
        public static string GetMacAddress()
        {
            try
            {
                var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (var ni in networkInterfaces)
                {
                    if (ni.OperationalStatus == OperationalStatus.Up &&
                        (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet || ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211))
                    {
                        byte[] bytes = ni.GetPhysicalAddress().GetAddressBytes();
                        if (bytes.Length > 0)
                        {
                            return BitConverter.ToString(bytes).Replace("-", ":");
                        }
                    }
                }
            }
            catch { }
            return "Не определен";
        }
    }

    /// <summary>
    /// Owns the NotifyIcon and its menu and disposes both. The icon is visible from construction
    /// until Dispose.
    /// </summary>
    public class TrayIcon : IDisposable
    {
        private readonly NotifyIcon _notifyIcon;
        private readonly ContextMenuStrip _contextMenu;

        /// <summary>
        /// Raised both by the "Открыть" menu item and by double-clicking the icon. ?.Invoke makes a
        /// raise with no subscribers do nothing.
        /// </summary>
        public event Action ShowFormRequested;
        public event Action ExitRequested;

        public TrayIcon()
        {
            _contextMenu = new ContextMenuStrip();
            _contextMenu.Items.Add("Открыть", null, (s, e) => ShowFormRequested?.Invoke());
            // A "-" text makes the menu strip insert a separator line.
            _contextMenu.Items.Add("-");
            _contextMenu.Items.Add("Выход", null, (s, e) => {
                // ExitRequested is raised only when the admin check returns true; otherwise the
                // click does nothing.
                if (SecurityManager.RequestAdminAccess()) ExitRequested?.Invoke();
            });

            // Icon precedence runs from highest to lowest: logo.ico beside the executable, then
            // the icon embedded in the executable, then the generic system application icon.
            System.Drawing.Icon appIcon = null;

            // Извлекаем иконку из самого EXE файла
            try
            {
                appIcon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch { }

            if (appIcon == null)
            {
                appIcon = System.Drawing.SystemIcons.Application;
            }

            // Если рядом с EXE лежит файл logo.ico, используем его как приоритетную иконку
            try
            {
                string customDir = AppDomain.CurrentDomain.BaseDirectory;
                string customIcoPath = Path.Combine(customDir, "logo.ico");
                if (File.Exists(customIcoPath))
                {
                    // If loading logo.ico throws, the catch keeps the icon chosen earlier.
                    appIcon = new System.Drawing.Icon(customIcoPath);
                }
            }
            catch { }

            // Setting Visible here shows the icon in the notification area as soon as the object
            // is constructed.
            _notifyIcon = new NotifyIcon()
            {
                Icon = appIcon,
                Text = "Приложение поддержки",
                Visible = true,
                ContextMenuStrip = _contextMenu
            };

            _notifyIcon.DoubleClick += (s, e) => ShowFormRequested?.Invoke();
        }

        public void ShowBalloon(string title, string text, ToolTipIcon icon = ToolTipIcon.Info)
        {
            // The first argument asks for a display time of 3000 ms.
            _notifyIcon.ShowBalloonTip(3000, title, text, icon);
        }

        public void Dispose()
        {
            // Disposing the NotifyIcon removes it from the notification area.
            _notifyIcon?.Dispose();
            _contextMenu?.Dispose();
        }
    }

    public static class UpdateManager
    {
        /// <summary>
        /// Removes the "&lt;exe&gt;.old" file that ApplyUpdate leaves after renaming the running
        /// executable. Delete errors, such as the file still being in use, are ignored, so the file
        /// stays until a later call succeeds.
        /// </summary>
        public static void CleanupOldVersions()
        {
            try
            {
                string oldExe = Application.ExecutablePath + ".old";
                if (File.Exists(oldExe))
                {
                    File.Delete(oldExe);
                }
            }
            catch { }
        }

        /// <summary>
        /// Every outcome is turned into a user-facing message, including network, JSON and file
        /// exceptions through the outer catch.
        /// </summary>
        public static async Task<string> CheckAndApplyUpdateAsync()
        {
            try
            {
                // This token is sent as the X-API-Key header on the version request.
                string apiToken = @"YOUR_API_KEY";
                // Добавляем случайный параметр ?t= (timestamp), чтобы гарантированно обойти локальный браузерный кэш при запросе API
                string url = $"{ConfigurationManager.AppSettings["UpdateUrl"]}?t={DateTime.Now.Ticks}";

                using (HttpClient client = new HttpClient())
                {
                    // A server slower than 5 seconds cancels the request, and the outer catch
                    // turns that into the error message.
                    client.Timeout = TimeSpan.FromSeconds(5);
                    client.DefaultRequestHeaders.Add("X-API-Key", apiToken);
                    client.DefaultRequestHeaders.Add("User-Agent", "SupportApp/1.0");

                    // Указываем жесткое требование к серверу игнорировать свой кэш при скачивании (NoCache/NoStore)
                    client.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
                    {
                        NoCache = true
                    };

                    string jsonResponse = await client.GetStringAsync(url);
                    var serializer = new JavaScriptSerializer();
                    // Expects a JSON object whose "value" holds the version and whose
                    // "description" holds the download link. Any non-object response leaves data
                    // null and reaches the "field empty" message.
                    var data = serializer.DeserializeObject(jsonResponse) as Dictionary<string, object>;
                    if (data != null && data.ContainsKey("value") && data["value"] != null)
                    {
                        string apiVersionStr = data["value"].ToString();
                        string currentVersionStr = Application.ProductVersion;

                        // Both strings must parse as a Version of two to four numeric parts;
                        // otherwise control falls through to the format-error message.
                        if (Version.TryParse(apiVersionStr, out Version apiVersion) && Version.TryParse(currentVersionStr, out Version currentVersion))
                        {
                            // Нормализация чисел до 4 разрядов
                            apiVersion = NormalizeVersion(apiVersion);
                            currentVersion = NormalizeVersion(currentVersion);

                            // Only a strictly newer server version starts a download; an equal or
                            // older one reports that the installed version is current.
                            if (apiVersion > currentVersion)
                            {
                                string downloadUrl = data.ContainsKey("description") && data["description"] != null ? data["description"].ToString().Trim() : "";

                                // A link must start with "http" in any letter case.
                                if (downloadUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                                {
                                    await ApplyUpdate(downloadUrl);
                                    return "Обновление успешно установлено!";
                                }
                                else
                                {
                                    return $"Доступна новая версия {apiVersion}, но в API не указана прямая ссылка на скачивание (должна начинаться с http:// или https://).";
                                }
                            }
                            else
                            {
                                return $"У вас установлена самая актуальная версия.\n\nТекущая версия (в приложении): {currentVersion}\nДоступная на сервере (в API): {apiVersion}";
                            }
                        }
                        return "Ошибка сравнения: версия в API имеет неверный формат (ожидается числовой, например 1.0.2.0).";
                    }
                    return "В API не задана версия обновления (поле value пустое).";
                }
            }
            catch (Exception ex)
            {
                return "Ошибка при проверке обновлений: " + ex.Message;
            }
        }

        /// <summary>
        /// The update runs in order: download to "&lt;exe&gt;.tmp", check that its file version is
        /// newer, swap the files by renaming, start the new copy and exit. A running executable can
        /// be renamed on Windows, which is why it is moved aside rather than overwritten.
        /// </summary>
        private static async Task ApplyUpdate(string downloadUrl)
        {
            string currentExe = Application.ExecutablePath;
            string oldExe = currentExe + ".old";
            string tempExe = currentExe + ".tmp";

            using (HttpClient downloadClient = new HttpClient())
            {
                downloadClient.Timeout = TimeSpan.FromMinutes(2);
                // Добавляем случайную метку к ссылке скачивания, чтобы исключить кэширование из CDN или прокси DigitalOcean Spaces
                string nocacheUrl = downloadUrl + (downloadUrl.Contains("?") ? "&" : "?") + "nocache=" + DateTime.Now.Ticks.ToString();
                // The whole file is held in memory before it is written, and the download has a
                // 2-minute limit.
                byte[] fileBytes = await downloadClient.GetByteArrayAsync(nocacheUrl);
                File.WriteAllBytes(tempExe, fileBytes);
            }

            try
            {
                var downloadedVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(tempExe);
                // The version comes from the downloaded file's version resource. A file whose
                // version parts are all zero compares as not newer and is rejected.
                Version downloadedVersion = new Version(
                    downloadedVersionInfo.FileMajorPart,
                    downloadedVersionInfo.FileMinorPart,
                    downloadedVersionInfo.FileBuildPart,
                    downloadedVersionInfo.FilePrivatePart
                );
                // If the product version does not parse, the check is skipped and the swap
                // continues.
                if (Version.TryParse(Application.ProductVersion, out Version currentVersion))
                {
                    downloadedVersion = NormalizeVersion(downloadedVersion);
                    currentVersion = NormalizeVersion(currentVersion);
                    if (downloadedVersion <= currentVersion)
                    {
                        File.Delete(tempExe);
                        throw new Exception($"Скачанный файл имеет версию {downloadedVersion}, что не новее вашей текущей ({currentVersion}). Сервер отдает старый файл. Обновление отменено.");
                    }
                }
            }
            catch (Exception ex)
            {
                // The rejection is recognized only by this message substring, so the text thrown
                // above must keep it. Any other error while reading the version is swallowed, and
                // the update still proceeds.
                if (ex.Message.Contains("Сервер отдает старый файл"))
                    throw;
            }

            // File.Move fails when the destination exists, so an earlier ".old" file must go
            // first.
            if (File.Exists(oldExe))
            {
                File.Delete(oldExe);
            }

            // The running file must leave its name before the download can take it. If the second
            // move fails, the program remains only under the ".old" name.
            File.Move(currentExe, oldExe);
            File.Move(tempExe, currentExe);

            Process.Start(currentExe);
            // The process ends here, so a caller's await on this update never resumes.
            Environment.Exit(0);
        }

        private static Version NormalizeVersion(Version v)
        {
            return new Version(
                v.Major,
                v.Minor,
                v.Build >= 0 ? v.Build : 0,
                v.Revision >= 0 ? v.Revision : 0
            );
        }
    }
}
