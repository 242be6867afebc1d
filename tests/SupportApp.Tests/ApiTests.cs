/*
 * Calls HelpdeskApiService against the stub server that Stand starts, and checks what the stub
 * stored by reading its Store lists directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace SupportApp.Tests
{
    /// <summary>
    /// HelpdeskApiService against the stand-in server.
    /// </summary>
    public class ApiTests
    {
        /// <summary>
        /// The stub's own list object, so tickets sent over HTTP show up here; tests run one at a
        /// time, so Last() is the ticket just sent.
        /// </summary>
        private readonly List<Dictionary<string, object>> _tickets = Stand.Server.Store["tickets"];

        [Fact]
        public async Task TicketReachesTheServerWithItsObjectAndDevice()
        {
            // The stored record is exactly what the service sent, so these asserts check its field
            // names and its default status, priority and category.
            await HelpdeskApiService.SendTicketAsync("Не печатает принтер", "Замятие бумаги", 12, 3);

            Dictionary<string, object> ticket = _tickets.Last();
            Assert.Equal("Не печатает принтер", ticket["title"]);
            Assert.Equal("Замятие бумаги", ticket["description"]);
            Assert.Equal("open", ticket["status"]);
            Assert.Equal("medium", ticket["priority"]);
            Assert.Equal("task", ticket["category"]);
            Assert.Equal(12, ticket["object_id"]);
            Assert.Equal(3, ticket["device_id"]);
        }

        [Fact]
        public async Task TicketWithoutObjectOrDeviceLeavesThemOut()
        {
            // Object id 0 and a null device both count as absent: no key for either reaches the
            // record.
            await HelpdeskApiService.SendTicketAsync("Без объекта", "", 0, null);

            Dictionary<string, object> ticket = _tickets.Last();
            Assert.Equal("Без объекта", ticket["title"]);
            Assert.False(ticket.ContainsKey("object_id"));
            Assert.False(ticket.ContainsKey("device_id"));
        }

        [Fact]
        public async Task TicketWithoutTitleThrowsTheServersAnswer()
        {
            int count = _tickets.Count;

            // A blank title makes the stub answer 400 before Add, so the count stays the same and
            // the exception carries the code and the stub's field message.
            Exception ex = await Assert.ThrowsAsync<Exception>(() => HelpdeskApiService.SendTicketAsync(" ", "Описание", null, null));

            Assert.Contains("Код 400", ex.Message);
            Assert.Contains("Это поле не может быть пустым.", ex.Message);
            Assert.Equal(count, _tickets.Count);
        }

        [Fact]
        public async Task OrganizationsAndObjectsComeAsListsOfRecords()
        {
            List<Dictionary<string, object>> organizations = (await HelpdeskApiService.GetOrganizationsAsync()).Cast<Dictionary<string, object>>().ToList();
            List<Dictionary<string, object>> objects = (await HelpdeskApiService.GetObjectsAsync()).Cast<Dictionary<string, object>>().ToList();

            Assert.Equal(new object[] { "ООО Ромашка", "АО Василек" }, organizations.Select(o => o["name"]));
            Assert.Equal(new object[] { 11, 12 }, objects.Where(o => Equals(o["organization"], organizations[0]["id"])).Select(o => o["id"]));
        }

        [Fact]
        public async Task HeartbeatGivesTheRegisteredIdOnly()
        {
            // A fresh GUID keeps the id unknown even though store.json keeps devices from earlier
            // runs, so the stub's 404 makes the first heartbeat give null.
            string externalId = "test-" + Guid.NewGuid().ToString("N");
            Assert.Null(await HelpdeskApiService.SendDeviceHeartbeatAsync(externalId, "127.0.0.1"));

            int id = await HelpdeskApiService.RegisterDeviceAsync(externalId, externalId, 11, "2", "204", "127.0.0.2", "00:11:22:33:44:55");

            Assert.True(id > 0);
            Assert.Equal(id, await HelpdeskApiService.SendDeviceHeartbeatAsync(externalId, "127.0.0.3"));
            Dictionary<string, object> device = Stand.Server.Store["devices"].Single(d => Equals(d["id"], id));
            Assert.Equal("127.0.0.3", device["ip_address"]);
            Assert.Equal(11, device["object"]);
        }
    }
}
