// Stand-in server: it replaces the helpdesk API, the update server and the speed-test server that
// SupportApp calls and that can't be had here. It listens on 127.0.0.1:8765 and does the real work
// of each call the program makes, and nothing else: organizations, objects and the offered update
// come from data.json beside it; the tickets and devices it takes are kept in store.json beside it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace SupportApp.Stubs
{
    public class StubServer
    {
        public const string Prefix = "http://127.0.0.1:8765/";

        private readonly HttpListener _listener = new HttpListener();

        private readonly JavaScriptSerializer _js = new JavaScriptSerializer();

        private readonly string _folder = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// The tickets and devices taken, kept in store.json.
        /// </summary>
        public Dictionary<string, List<Dictionary<string, object>>> Store { get; }

        /// <summary>
        /// The records of data.json: organizations, objects, and the version, link and file of the update.
        /// </summary>
        public Dictionary<string, object> Data { get; }

        private string StorePath => Path.Combine(_folder, "store.json");

        public StubServer()
        {
            Data = (Dictionary<string, object>)_js.DeserializeObject(File.ReadAllText(Path.Combine(_folder, "data.json")));
            Store = File.Exists(StorePath)
                ? _js.Deserialize<Dictionary<string, List<Dictionary<string, object>>>>(File.ReadAllText(StorePath))
                : new Dictionary<string, List<Dictionary<string, object>>> { { "tickets", new List<Dictionary<string, object>>() }, { "devices", new List<Dictionary<string, object>>() } };
        }

        public static void Main()
        {
            new StubServer().Start();
            Console.WriteLine("Stand-in server on " + Prefix + ", Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Prefixes.Add(Prefix);
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = _listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }) { IsBackground = true }.Start();
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} {body}");

            if (path == "/10MB")
            {
                Send(context, 200, new byte[10485760]);
                return;
            }
            if (path.StartsWith("/update/"))
            {
                Send(context, 200, File.ReadAllBytes(Path.Combine(_folder, (string)Data["file"])));
                return;
            }
            if (!path.StartsWith("/api/v1/"))
            {
                SendJson(context, 404, new { detail = "Не найдено." });
                return;
            }
            if (request.Headers["X-API-Key"] == null)
            {
                SendJson(context, 401, new { detail = "Не указан X-API-Key." });
                return;
            }

            string route = request.HttpMethod + " " + path.Substring("/api/v1/".Length);
            lock (Store)
            {
                if (route == "POST tickets/")
                {
                    var ticket = _js.Deserialize<Dictionary<string, object>>(body);
                    if (!ticket.TryGetValue("title", out object title) || string.IsNullOrWhiteSpace(title as string))
                    {
                        SendJson(context, 400, new { title = new[] { "Это поле не может быть пустым." } });
                        return;
                    }
                    SendJson(context, 201, Add("tickets", ticket));
                }
                else if (route == "GET organizations/" || route == "GET objects/")
                {
                    var records = (object[])Data[path.Split('/')[3]];
                    SendJson(context, 200, new { count = records.Length, results = records });
                }
                else if (route == "POST devices/")
                {
                    SendJson(context, 201, Add("devices", _js.Deserialize<Dictionary<string, object>>(body)));
                }
                else if (route.StartsWith("PATCH devices/by-external-id/") && route.EndsWith("/status/"))
                {
                    string externalId = Uri.UnescapeDataString(path.Split('/')[5]);
                    var device = Store["devices"].LastOrDefault(d => Equals(d["external_id"], externalId));
                    if (device == null)
                    {
                        SendJson(context, 404, new { detail = "Не найдено." });
                        return;
                    }
                    var update = _js.Deserialize<Dictionary<string, object>>(body);
                    device["status"] = update["status"];
                    device["ip_address"] = update["ip_address"];
                    File.WriteAllText(StorePath, _js.Serialize(Store));
                    SendJson(context, 200, device);
                }
                else if (route == "GET settings/windows_app_version/")
                {
                    SendJson(context, 200, new { value = Data["version"], description = Data["description"] });
                }
                else
                {
                    SendJson(context, 404, new { detail = "Не найдено." });
                }
            }
        }

        /// <summary>
        /// Gives the record the next id of its kind, keeps it in store.json and returns it.
        /// </summary>
        private Dictionary<string, object> Add(string kind, Dictionary<string, object> record)
        {
            record["id"] = Store[kind].Count + 1;
            Store[kind].Add(record);
            File.WriteAllText(StorePath, _js.Serialize(Store));
            return record;
        }

        private void SendJson(HttpListenerContext context, int status, object answer)
        {
            context.Response.ContentType = "application/json; charset=utf-8";
            Send(context, status, Encoding.UTF8.GetBytes(_js.Serialize(answer)));
        }

        private static void Send(HttpListenerContext context, int status, byte[] bytes)
        {
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
