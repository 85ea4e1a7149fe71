/*
 * Manages the Einsatz record over HTTP: get-or-create from a DTO, update, read, complete, and a
 * bulk flag lookup for many einsatznummern in a single GET. Each of the four single-record calls
 * returns the server's FelisEinsatzReadDto. If the body is JSON null, they throw a plain Exception
 * instead of an HttpRequestException. Non-success responses throw through EnsureSuccess, which
 * keeps the status code.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using FELIS.Module.Models;

namespace FELIS.Module.Services;

public sealed class FelisEinsatzStore
{
    private readonly HttpClient _http;

    private static readonly JsonSerializerOptions _json =
        new(JsonSerializerDefaults.Web);

    public FelisEinsatzStore(HttpClient http)
    {
        _http = http;
    }

    /// <summary>
    /// The DTO is posted as given, with no local checks and no guard against null.
    /// </summary>
    public async Task<FelisEinsatzReadDto> GetOrCreateAsync(FelisEinsatzGetOrCreateDto dto, CancellationToken ct = default)
    {
        var resp = await _http.PostAsJsonAsync("/felis/einsatz/get_or_create", dto, _json, ct);
        await EnsureSuccess(resp);

        return await resp.Content.ReadFromJsonAsync<FelisEinsatzReadDto>(_json, ct)
               ?? throw new Exception("Leere Antwort (GetOrCreate).");
    }

    public async Task<FelisEinsatzReadDto> UpdateAsync(string einsatznummer, FelisEinsatzUpdateDto dto, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(einsatznummer))
            throw new ArgumentException("einsatznummer fehlt", nameof(einsatznummer));

        var resp = await _http.PutAsJsonAsync($"/felis/einsatz/{einsatznummer}", dto, _json, ct);
        await EnsureSuccess(resp);

        return await resp.Content.ReadFromJsonAsync<FelisEinsatzReadDto>(_json, ct)
               ?? throw new Exception("Leere Antwort (Update).");
    }

    public async Task<FelisEinsatzReadDto> GetAsync(string einsatznummer, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(einsatznummer))
            throw new ArgumentException("einsatznummer fehlt", nameof(einsatznummer));

        var resp = await _http.GetAsync($"/felis/einsatz/{einsatznummer}", ct);
        await EnsureSuccess(resp);

        return await resp.Content.ReadFromJsonAsync<FelisEinsatzReadDto>(_json, ct)
               ?? throw new Exception("Leere Antwort (Get).");
    }

    public async Task<FelisEinsatzReadDto> CompleteAsync(string einsatznummer, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(einsatznummer))
            throw new ArgumentException("einsatznummer fehlt", nameof(einsatznummer));

        // KEIN Body → NULL
        var resp = await _http.PutAsync($"/felis/einsatz/{einsatznummer}/complete", null, ct);
        // Because the content is null, the PUT carries no body.
        await EnsureSuccess(resp);

        return await resp.Content.ReadFromJsonAsync<FelisEinsatzReadDto>(_json, ct)
               ?? throw new Exception("Leere Antwort (Complete).");
    }

    // =========================
    // Flags bulk
    // GET /felis/einsatz/flags?einsatznummer=...&einsatznummer=...
    // =========================
    public sealed class FelisFlagsDto
    {
        /// <summary>
        /// The property names match the JSON keys directly; a flag missing from the JSON stays
        /// false.
        /// </summary>
        public string einsatznummer { get; set; } = "";

        // Aktion A: Einsatz begonnen
        public bool action_a_started { get; set; }

        // Aktion B: Status 4 erkannt
        public bool action_b_status4_seen { get; set; }

        // Aktion C: abgeschlossen
        public bool action_c_completed { get; set; }
    }

    public async Task<List<FelisFlagsDto>> GetFlagsBulkAsync(IEnumerable<string> einsatznummern, CancellationToken ct = default)
    {
        // Blank entries are dropped before trimming, then duplicates are removed with ordinal,
        // case-sensitive comparison. For example, ["A1", " A1 ", "", "b2"] becomes ["A1", "b2"].
        var list = einsatznummern
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct()
            .ToList();

        // If nothing is left, no request is sent.
        if (list.Count == 0)
            return new List<FelisFlagsDto>();

        // ✅ mehrfacher Query-Param nach FastAPI convention: einsatznummer=a&einsatznummer=b
        var qs = string.Join("&", list.Select(n => "einsatznummer=" + Uri.EscapeDataString(n)));
        // Each value is escaped on its own, so the example gives
        // einsatznummer=A1&einsatznummer=b2, and an & inside a value cannot split it.
        var url = $"/felis/einsatz/flags?{qs}";

        var resp = await _http.GetAsync(url, ct);
        await EnsureSuccess(resp);

        // Unlike the single-record calls, a JSON null body gives an empty list here.
        return await resp.Content.ReadFromJsonAsync<List<FelisFlagsDto>>(_json, ct) ?? new();
    }

    /// <summary>
    /// A 404 with no body gives "HTTP 404 Not Found". A body without detail appends the body after
    /// a colon. A detail replaces the whole message, including the status prefix.
    /// </summary>
    private static async Task EnsureSuccess(HttpResponseMessage resp)
    {
        if (resp.IsSuccessStatusCode)
            return;

        string body = "";
        try { body = await resp.Content.ReadAsStringAsync(); } catch { }

        // HttpRequestException MIT StatusCode werfen, damit Aufrufer den StatusCode lesen können.
        var msg = $"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}";
        if (!string.IsNullOrWhiteSpace(body))
            msg = TryExtractFastApiDetail(body) ?? (msg + ": " + body);

        throw new HttpRequestException(msg, null, resp.StatusCode);
    }

    /// <summary>
    /// Returns null for invalid JSON or a root without detail, including a non-object root, where
    /// TryGetProperty throws. Array items are written with ToString one per line and then trimmed.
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
                    sb.AppendLine(item.ToString());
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
