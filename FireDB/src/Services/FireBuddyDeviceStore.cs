/*
 * Talks to the FireBuddy device endpoints of the FireDB API over a shared HttpClient. It lists
 * pending devices, assigns a device to a vehicle and clears a vehicle's assignment. Relative paths
 * are resolved against the client's BaseAddress, and one options instance is used for all JSON
 * reading and writing. GetAssignedForVehicleAsync has no endpoint of its own: it reuses the device
 * list and filters it on the client.
 */
using FireDB.Models;
using System.Net.Http.Json;
using System.Text.Json;

namespace FireDB.Services
{
    public sealed class FireBuddyDeviceStore
    {
        private readonly HttpClient http;
        private readonly JsonSerializerOptions json;

        public FireBuddyDeviceStore(HttpClient http, JsonSerializerOptions json)
        {
            this.http = http;
            this.json = json;
        }

        public async Task<IReadOnlyList<FireBuddyPendingDeviceDto>> GetDevicesAsync(CancellationToken ct = default)
        {
            // GetFromJsonAsync throws HttpRequestException on a non-success status; a JSON null
            // body becomes an empty list on the next line.
            var rows = await http.GetFromJsonAsync<List<FireBuddyPendingDeviceDto>>(
                "api/v1/mobile/firebuddy/device/pending",
                json,
                ct);

            return rows ?? new List<FireBuddyPendingDeviceDto>();
        }

        public async Task<FireBuddyDeviceStatusDto?> AssignVehicleAsync(string deviceId, string fahrzeugId, CancellationToken ct = default)
        {
            var payload = new FireBuddyAssignVehicleRequestDto { fahrzeug_id = fahrzeugId };

            // Escaping keeps the id a single path segment, e.g. "a/b" is sent as "a%2Fb".
            using var response = await http.PostAsJsonAsync(
                "api/v1/mobile/firebuddy/device/" + Uri.EscapeDataString(deviceId) + "/assign-vehicle",
                payload,
                json,
                ct);

            // Throws before the body is read, so a null result only means the server answered with
            // a JSON null.
            response.EnsureSuccessStatusCode();

            return await response.Content.ReadFromJsonAsync<FireBuddyDeviceStatusDto>(json, ct);
        }

        public async Task ClearVehicleAssignmentAsync(string fahrzeugId, CancellationToken ct = default)
        {
            using var response = await http.DeleteAsync(
                "api/v1/mobile/firebuddy/device/vehicles/" + Uri.EscapeDataString(fahrzeugId) + "/assignment",
                ct);

            response.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Fetches the whole device list on every call. The first row whose vehicle id and status
        /// "assigned" both match, ignoring case, wins. It is mapped to a status DTO with assigned
        /// and registered forced to true.
        /// </summary>
        public async Task<FireBuddyDeviceStatusDto?> GetAssignedForVehicleAsync(string fahrzeugId, CancellationToken ct = default)
        {
            var rows = await GetDevicesAsync(ct);
            var row = rows.FirstOrDefault(d =>
                string.Equals(d.fahrzeug_id, fahrzeugId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(d.status, "assigned", StringComparison.OrdinalIgnoreCase));

            if (row is null)
                return null;

            return new FireBuddyDeviceStatusDto
            {
                device_id = row.device_id,
                client_id = row.client_id,
                status = row.status,
                assigned = true,
                registered = true,
                fahrzeug_id = row.fahrzeug_id,
                last_seen_at_utc = row.last_seen_at_utc,
                confirmed_at_utc = row.confirmed_at_utc
            };
        }
    }
}
