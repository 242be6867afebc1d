/*
 * Calls a helpdesk REST API through one shared HttpClient to post tickets, read organization and
 * object lists, send device heartbeats and register devices. The static constructor sets the API
 * key, user agent and JSON Accept headers once, so every request carries them. Each URL is the
 * configured ApiBaseUrl with a relative path appended, so that setting must end with a slash.
 * Request bodies are dictionaries serialized with JavaScriptSerializer. Unsuccessful statuses
 * raise plain Exceptions, except that a heartbeat 404 returns null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SupportApp
{
    public static class HelpdeskApiService
    {
        /// <summary>
        /// A single client is reused by every method, so its default headers apply to all requests.
        /// </summary>
        private static readonly HttpClient _client;

        private const string ApiKey = "YOUR_API_KEY";

        /// <summary>
        /// Read once when the type initializes. If the setting is missing, this is null and each
        /// URL becomes only its relative path.
        /// </summary>
        private static readonly string BaseUrl = ConfigurationManager.AppSettings["ApiBaseUrl"];

        static HelpdeskApiService()
        {
            _client = new HttpClient();
            _client.DefaultRequestHeaders.Add("X-API-Key", ApiKey);
            _client.DefaultRequestHeaders.Add("User-Agent", "SupportApp/1.0");
            _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        public static async Task SendTicketAsync(string title, string description, int? objectId, int? deviceId)
        {
            // Status, priority and category are fixed, so every ticket is created as an open,
            // medium-priority task.
            Dictionary<string, object> payload = new Dictionary<string, object>
            {
                {
                    "title",
                    title
                },
                {
                    "description",
                    description
                },
                {
                    "status",
                    "open"
                },
                {
                    "priority",
                    "medium"
                },
                {
                    "category",
                    "task"
                }
            };
            // An id that is null, zero or negative is left out of the payload entirely rather than
            // sent as null.
            if (objectId.HasValue && objectId.Value > 0)
            {
                payload.Add("object_id", objectId.Value);
            }
            if (deviceId.HasValue && deviceId.Value > 0)
            {
                payload.Add("device_id", deviceId.Value);
            }
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            StringContent content = new StringContent(serializer.Serialize(payload), Encoding.UTF8, "application/json");
            HttpResponseMessage response = await _client.PostAsync(BaseUrl + "tickets/", content);
            if (!response.IsSuccessStatusCode)
            {
                // The server's error body is put into the exception message so the caller can show
                // why the ticket was rejected.
                string errorBody = await response.Content.ReadAsStringAsync();
                throw new Exception($"Код {(int)response.StatusCode}. Ответ сервера: {errorBody}");
            }
        }

        /// <summary>
        /// Accepts either a paginated object whose results key holds the list, or a bare JSON
        /// array. Any other shape returns null.
        /// </summary>
        public static async Task<IEnumerable> GetOrganizationsAsync()
        {
            // Requests up to 1000 items in one page. GetStringAsync throws on a non-success status
            // instead of returning null.
            string result = await _client.GetStringAsync(BaseUrl + "organizations/?limit=1000");
            object parsed = new JavaScriptSerializer
            {
                MaxJsonLength = 10485760
            }.DeserializeObject(result);
            // For example, a response of {"count":2,"results":[…]} returns the two-element results
            // array.
            if (parsed is Dictionary<string, object> dict && dict.ContainsKey("results"))
            {
                return dict["results"] as IEnumerable;
            }
            // A string is itself IEnumerable of characters, so it is excluded to keep a JSON
            // string from passing as a list.
            if (parsed is IEnumerable list && !(parsed is string))
            {
                return list;
            }
            return null;
        }

        /// <summary>
        /// Uses the same envelope-or-array parsing as GetOrganizationsAsync, but for the objects
        /// endpoint.
        /// </summary>
        public static async Task<IEnumerable> GetObjectsAsync()
        {
            string result = await _client.GetStringAsync(BaseUrl + "objects/?limit=1000");
            object parsed = new JavaScriptSerializer
            {
                MaxJsonLength = 10485760
            }.DeserializeObject(result);
            if (parsed is Dictionary<string, object> dict && dict.ContainsKey("results"))
            {
                return dict["results"] as IEnumerable;
            }
            if (parsed is IEnumerable list && !(parsed is string))
            {
                return list;
            }
            return null;
        }

        /// <summary>
        /// Marks a device online by its external id and records its IP. Returns the server's device
        /// id, or null when the device is unknown (404) or the reply has no id.
        /// </summary>
        public static async Task<int?> SendDeviceHeartbeatAsync(string externalId, string ip)
        {
            Dictionary<string, object> dict = new Dictionary<string, object>
            {
                {
                    "status",
                    "online"
                },
                {
                    "ip_address",
                    ip
                }
            };
            JavaScriptSerializer js = new JavaScriptSerializer();
            HttpRequestMessage request = new HttpRequestMessage(new HttpMethod("PATCH"), BaseUrl + "devices/by-external-id/" + externalId + "/status/")
            {
                Content = new StringContent(js.Serialize(dict), Encoding.UTF8, "application/json")
            };
            HttpResponseMessage response = await _client.SendAsync(request);
            // A 404 is treated as "not registered" and kept apart from other failures, which
            // throw.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return null;
            }
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Ошибка Heartbeat: {response.StatusCode}");
            }
            string responseString = await response.Content.ReadAsStringAsync();
            if (js.DeserializeObject(responseString) is Dictionary<string, object> resultDict && resultDict.ContainsKey("id"))
            {
                // Convert.ToInt32 accepts whichever numeric type the serializer produced for the
                // id.
                return Convert.ToInt32(resultDict["id"]);
            }
            return null;
        }

        /// <summary>
        /// Creates a device of type pc with status online and returns its new id. Unlike
        /// SendTicketAsync, a null objectId is sent as JSON null under the object key.
        /// </summary>
        public static async Task<int> RegisterDeviceAsync(string name, string externalId, int? objectId, string floor, string room, string ip, string mac)
        {
            Dictionary<string, object> dict = new Dictionary<string, object>
            {
                {
                    "name",
                    name
                },
                {
                    "external_id",
                    externalId
                },
                {
                    "type",
                    "pc"
                },
                {
                    "status",
                    "online"
                },
                {
                    "floor",
                    floor
                },
                {
                    "room",
                    room
                },
                {
                    "object",
                    objectId
                },
                {
                    "ip_address",
                    ip
                },
                {
                    "mac_address",
                    mac
                }
            };
            JavaScriptSerializer js = new JavaScriptSerializer();
            StringContent content = new StringContent(js.Serialize(dict), Encoding.UTF8, "application/json");
            HttpResponseMessage response = await _client.PostAsync(BaseUrl + "devices/", content);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Ошибка регистрации: {response.StatusCode}");
            }
            string responseString = await response.Content.ReadAsStringAsync();
            if (js.DeserializeObject(responseString) is Dictionary<string, object> resultDict && resultDict.ContainsKey("id"))
            {
                return Convert.ToInt32(resultDict["id"]);
            }
            // A successful reply without an id yields 0, so callers must read 0 as "no id
            // returned".
            return 0;
        }
    }
}
