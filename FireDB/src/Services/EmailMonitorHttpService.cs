/*
 * Client for the e-mail monitor routes: listing ingested mails, triggering a run, deleting and
 * importing mails, and reading and saving settings. The list and settings reads use
 * GetFromJsonAsync, which throws on a failed status; the other calls check the status themselves.
 * The delete and import calls take their result from a count field in the JSON answer through
 * ReadCountAsync.
 */
using System.Net.Http.Json;
using System.Text.Json;
using FireDB.Models;

namespace FireDB.Services
{
    /// <summary>
    /// Client of the e-mail monitor (port 8021): the mails taken in, one monitor run, their import
    /// as incidents and the monitor's settings. Paths are relative, like MessageHttpService's.
    /// </summary>
    public class EmailMonitorHttpService : IEmailMonitorService
    {
        private readonly HttpClient _http;
        private readonly JsonSerializerOptions _json;

        public EmailMonitorHttpService(HttpClient http, JsonSerializerOptions json)
        {
            _http = http;
            _json = json;
        }

        public async Task<IEnumerable<EmailIngestDto>> GetEmailsAsync(string? status = null, int limit = 50, CancellationToken ct = default)
        {
            // limit is always sent, 50 by default; status is added only when not blank. For
            // example, status "neu" gives "email-monitor/emails?limit=50&status=neu".
            var url = $"email-monitor/emails?limit={limit}";
            if (!string.IsNullOrWhiteSpace(status)) url += "&status=" + Uri.EscapeDataString(status);
            var list = await _http.GetFromJsonAsync<IEnumerable<EmailIngestDto>>(url, _json, ct);
            return list ?? Array.Empty<EmailIngestDto>();
        }

        public async Task RunOnceAsync(CancellationToken ct = default)
        {
            // The run is posted without a body, and only the status of the answer is checked.
            using var resp = await _http.PostAsync("email-monitor/run-once", content: null, cancellationToken: ct);
            resp.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Returns how many mails the server removed.
        /// </summary>
        public async Task<int> DeleteAllInboxEmailsAsync()
        {
            using var resp = await _http.DeleteAsync("email-monitor/emails");
            resp.EnsureSuccessStatusCode();
            return await ReadCountAsync(resp, "deleted");
        }

        /// <summary>
        /// Turns the mails taken in into incidents; returns how many were imported.
        /// </summary>
        public async Task<int> ImportEmailsToEinsatzAsync(string? status = null, int? limit = null)
        {
            var query = new List<string>();
            if (!string.IsNullOrWhiteSpace(status)) query.Add("status=" + Uri.EscapeDataString(status));
            if (limit is not null) query.Add("limit=" + limit.Value);
            // Query parts are joined only when present. Status "neu" with limit 10 gives
            // "email-monitor/import?status=neu&limit=10", and neither gives the bare path.
            var url = "email-monitor/import" + (query.Count == 0 ? "" : "?" + string.Join("&", query));
            using var resp = await _http.PostAsync(url, content: null);
            resp.EnsureSuccessStatusCode();
            return await ReadCountAsync(resp, "imported");
        }

        /// <summary>
        /// Null while no settings were saved yet.
        /// </summary>
        public Task<EmailIngestSettingsDto?> GetSettingsAsync(CancellationToken ct = default)
            => _http.GetFromJsonAsync<EmailIngestSettingsDto>("email-monitor/settings", _json, ct);

        public async Task SaveSettingsAsync(EmailIngestSettingsDto settings, CancellationToken ct = default)
        {
            using var resp = await _http.PutAsJsonAsync("email-monitor/settings", settings, _json, ct);
            resp.EnsureSuccessStatusCode();
        }

        private static async Task<int> ReadCountAsync(HttpResponseMessage resp, string field)
        {
            var text = await resp.Content.ReadAsStringAsync();
            // An empty body counts as 0, while a body that is not JSON makes Parse throw.
            if (string.IsNullOrWhiteSpace(text)) return 0;
            using var doc = JsonDocument.Parse(text);
            // Only a root object whose named field is a number fitting Int32 yields a count.
            // {"imported": 7} gives 7, while a missing field or the value 7.5 gives 0.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty(field, out var n) && n.TryGetInt32(out var count)
                ? count
                : 0;
        }
    }
}
