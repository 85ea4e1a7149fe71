/*
 * Wraps the journal endpoints of one Einsatz: reading the event list, posting manual notes, ELW
 * crew entries and Rückmeldungen, and fetching the journal as PDF bytes. Every public method
 * validates its arguments and throws ArgumentException before any request is sent. It then calls a
 * relative path on the injected HttpClient, so that client needs a BaseAddress. Each response
 * passes through EnsureSuccess, which turns a non-success status into an HttpRequestException that
 * keeps the status code.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using FELIS.Module.Models;

namespace FELIS.Module.Services;

public class FelisEinsatzJournalStore
{
    private readonly HttpClient _http;

    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive reading; one static instance is
    /// shared by all calls.
    /// </summary>
    private static readonly JsonSerializerOptions _json =
        new(JsonSerializerDefaults.Web);

    public FelisEinsatzJournalStore(HttpClient http)
    {
        _http = http;
    }

    public async Task<List<FelisJournalEventReadDto>> GetJournalAsync(string einsatznummer, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(einsatznummer))
            throw new ArgumentException("einsatznummer fehlt", nameof(einsatznummer));

        var resp = await _http.GetAsync($"/felis/einsatz/{einsatznummer}/journal", ct);
        await EnsureSuccess(resp);

        // A body of literal JSON null deserializes to null, and that becomes an empty list, so
        // callers never receive null.
        var list = await resp.Content.ReadFromJsonAsync<List<FelisJournalEventReadDto>>(_json, ct);
        return list ?? new List<FelisJournalEventReadDto>();
    }

    public async Task AddManualNoteAsync(string einsatznummer, string message, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(einsatznummer))
            throw new ArgumentException("einsatznummer fehlt", nameof(einsatznummer));

        // Null becomes empty and whitespace is trimmed, so a message of only spaces is rejected
        // and the server gets the trimmed text.
        message = (message ?? "").Trim();
        if (message.Length == 0)
            throw new ArgumentException("message fehlt", nameof(message));

        var body = new FelisJournalManualNoteCreateDto { message = message };
        var resp = await _http.PostAsJsonAsync($"/felis/einsatz/{einsatznummer}/journal/manual", body, _json, ct);
        await EnsureSuccess(resp);
    }

    public async Task AddElwAsync(string einsatznummer, FelisJournalElwCreateDto body, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(einsatznummer))
            throw new ArgumentException("einsatznummer fehlt", nameof(einsatznummer));
        if (body == null)
            throw new ArgumentNullException(nameof(body));

        // This changes the caller's own DTO in place: null fields become empty strings and all
        // five are trimmed, even when validation below then throws.
        body.elw_fuehrungsassistent = (body.elw_fuehrungsassistent ?? "").Trim();
        body.elw_maschinist = (body.elw_maschinist ?? "").Trim();
        body.funker = (body.funker ?? "").Trim();
        body.melder = (body.melder ?? "").Trim();
        body.standort_elw = (body.standort_elw ?? "").Trim();

        // Only elw_fuehrungsassistent and elw_maschinist are required; funker, melder and
        // standort_elw may go out as empty strings.
        if (body.elw_fuehrungsassistent.Length == 0)
            throw new ArgumentException("elw_fuehrungsassistent fehlt", nameof(body));
        if (body.elw_maschinist.Length == 0)
            throw new ArgumentException("elw_maschinist fehlt", nameof(body));

        var resp = await _http.PostAsJsonAsync($"/felis/einsatz/{einsatznummer}/journal/elw", body, _json, ct);
        await EnsureSuccess(resp);
    }

    public async Task AddRueckmeldungAsync(string einsatznummer, string message, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(einsatznummer))
            throw new ArgumentException("einsatznummer fehlt", nameof(einsatznummer));

        message = (message ?? "").Trim();
        if (message.Length == 0)
            throw new ArgumentException("message fehlt", nameof(message));

        var body = new FelisJournalRueckmeldungCreateDto { message = message };
        var resp = await _http.PostAsJsonAsync($"/felis/einsatz/{einsatznummer}/journal/rueckmeldung", body, _json, ct);
        await EnsureSuccess(resp);
    }

    // Einsatzjournal-PDF herunterladen (als byte[])
    public async Task<byte[]> DownloadJournalPdfAsync(string einsatznummer, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(einsatznummer))
            throw new ArgumentException("einsatznummer fehlt", nameof(einsatznummer));

        var resp = await _http.GetAsync($"/felis/einsatz/{einsatznummer}/journal/pdf", ct);
        await EnsureSuccess(resp);

        // The body bytes are returned as received; an empty body gives an empty array.
        return await resp.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>
    /// A 2xx returns at once. Otherwise the body is read, and a failed read leaves it empty. No
    /// body gives e.g. "HTTP 422 Unprocessable Entity"; a body with detail gives the detail text
    /// alone; any other body gives "HTTP 422 Unprocessable Entity: {body}".
    /// </summary>
    private static async Task EnsureSuccess(HttpResponseMessage resp)
    {
        if (resp.IsSuccessStatusCode)
            return;

        string body = "";
        try { body = await resp.Content.ReadAsStringAsync(); } catch { }

        var msg = $"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}";
        if (!string.IsNullOrWhiteSpace(body))
            msg = TryExtractFastApiDetail(body) ?? (msg + ": " + body);

        throw new HttpRequestException(msg, null, resp.StatusCode);
    }

    /// <summary>
    /// Returns null for invalid JSON or a root without detail. A non-object root makes
    /// TryGetProperty throw, and the catch turns that into null. Array items go one per line and
    /// the result is trimmed, e.g. ["a","b"] gives "a\nb".
    /// </summary>
    private static string? TryExtractFastApiDetail(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("detail", out var detail))
                return null;

            if (detail.ValueKind == JsonValueKind.String)
                return detail.GetString();

            if (detail.ValueKind == JsonValueKind.Array)
            {
                var sb = new System.Text.StringBuilder();
                foreach (var item in detail.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String)
                        sb.AppendLine(item.GetString());
                    else
                        sb.AppendLine(item.ToString());
                }
                return sb.ToString().Trim();
            }

            return detail.ToString();
        }
        catch
        {
            return null;
        }
    }
}
