/*
 * Talks to the server about drink orders and invoice prefill over a shared HttpClient, using fixed
 * absolute-path routes. The create, get, delete, picker and prefill calls check the status
 * themselves and, on failure, throw an Exception carrying the server message that
 * ReadFastApiErrorAsync distils. The template-type, list and next-number calls use
 * GetFromJsonAsync instead, which throws on its own without that message. The private JSON helpers
 * search a FastAPI-style error body for detail, then message, then error, then fall back to the
 * raw text. Responses read through JsonOpts match property names case-insensitively.
 */
using System.Net.Http.Json;
using System.Text.Json;
using FireDB.Models;
using FireDB.Models.GetraenkeModels;

namespace FireDB.Services.GetraenkeStore;

public class GetraenkeBestellungenStore
{
    private readonly HttpClient _http;

    public GetraenkeBestellungenStore(HttpClient http)
    {
        _http = http;
    }

    // ------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------

    public async Task<List<GetraenkeTemplateTypeDto>> GetTemplateTypesAsync()
    {
        // Erwartet: GET /getraenke/bestellungen/template_types
        return await _http.GetFromJsonAsync<List<GetraenkeTemplateTypeDto>>(
                   "/getraenke/bestellungen/template_types")
               ?? new List<GetraenkeTemplateTypeDto>();
    }

    // ------------------------------------------------------------
    // Existing
    // ------------------------------------------------------------
    public async Task<GetraenkeBestellungCreateResultDto> CreateAsync(
        GetraenkeBestellungCreateDto dto,
        string templateTyp)
    {
        // Null becomes empty and the value is trimmed and lower-cased, so " Standard " becomes
        // "standard". A blank value throws here, before any request is sent.
        templateTyp = (templateTyp ?? "").Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(templateTyp))
            throw new ArgumentException("templateTyp ist leer.", nameof(templateTyp));

        // Query ist sauberer als Route: wir koennen templateTyp auch später erweitern
        var route = $"/getraenke/bestellungen?template_typ={Uri.EscapeDataString(templateTyp)}";

        using var resp = await _http.PostAsJsonAsync(route, dto);
        if (!resp.IsSuccessStatusCode)
        {
            var msg = await ReadFastApiErrorAsync(resp);
            // The status code goes into the message text: a 422 with a validation list becomes
            // "Serverfehler (422): " followed by one line per error.
            throw new Exception($"Serverfehler ({(int)resp.StatusCode}): {msg}");
        }

        // Server sendet JSON, aber wir lesen robust mit JsonOpts
        return (await resp.Content.ReadFromJsonAsync<GetraenkeBestellungCreateResultDto>(JsonOpts))!;
    }

    // ------------------------------------------------------------
    // Next Bestellnummer Preview
    // ------------------------------------------------------------
    public async Task<string> GetNextBestellnummerAsync(DateTime bestellDatum)
    {
        // Erwartet FastAPI-Endpoint:
        // GET /getraenke/bestellungen/next_bestellnummer?bestell_datum=YYYY-MM-DD
        var ymd = bestellDatum.ToString("yyyy-MM-dd");
        // Only the date part is sent; the time of day is dropped before the query is built.
        var route = $"/getraenke/bestellungen/next_bestellnummer?bestell_datum={Uri.EscapeDataString(ymd)}";

        var dto = await _http.GetFromJsonAsync<GetraenkeBestellnummerPreviewDto>(route);
        // A JSON null body or a null Bestellnummer yields an empty string; a non-success status
        // throws from GetFromJsonAsync.
        return dto?.Bestellnummer ?? "";
    }
    
    // ------------------------------------------------------------
    // Bestellungen: List/Get/Delete
    // ------------------------------------------------------------
    public async Task<List<GetraenkeBestellungListItemDto>> GetAllBestellungenAsync()
    {
        return await _http.GetFromJsonAsync<List<GetraenkeBestellungListItemDto>>(
                   "/getraenke/bestellungen")
               ?? new List<GetraenkeBestellungListItemDto>();
    }

    public async Task<GetraenkeBestellungReadDto> GetBestellungAsync(string bestellungId)
    {
        if (string.IsNullOrWhiteSpace(bestellungId))
            throw new ArgumentException("bestellungId ist leer.", nameof(bestellungId));

        // The id is escaped so characters such as '/' or '?' stay within one path segment.
        using var resp = await _http.GetAsync($"/getraenke/bestellungen/{Uri.EscapeDataString(bestellungId)}");
        if (!resp.IsSuccessStatusCode)
        {
            var msg = await ReadFastApiErrorAsync(resp);
            throw new Exception($"Serverfehler ({(int)resp.StatusCode}): {msg}");
        }

        return (await resp.Content.ReadFromJsonAsync<GetraenkeBestellungReadDto>(JsonOpts))!;
    }

    /// <summary>
    /// Returns nothing on success; any non-success status throws with the extracted server message.
    /// </summary>
    public async Task DeleteBestellungAsync(string bestellungId)
    {
        if (string.IsNullOrWhiteSpace(bestellungId))
            throw new ArgumentException("bestellungId ist leer.", nameof(bestellungId));

        using var resp = await _http.DeleteAsync($"/getraenke/bestellungen/{Uri.EscapeDataString(bestellungId)}");
        if (!resp.IsSuccessStatusCode)
        {
            var msg = await ReadFastApiErrorAsync(resp);
            throw new Exception($"Serverfehler ({(int)resp.StatusCode}): {msg}");
        }
    }

    // ------------------------------------------------------------
    // FastAPI Error Reader
    // ------------------------------------------------------------
    private static async Task<string> ReadFastApiErrorAsync(HttpResponseMessage resp)
    {
        // The body starts empty so that an unreadable body falls through to the reason phrase; the
        // read exception is swallowed and never reaches the caller.
        string body = "";
        try { body = await resp.Content.ReadAsStringAsync(); } catch { }

        // With no body the HTTP reason phrase is used, and without that a fixed German fallback
        // text.
        if (string.IsNullOrWhiteSpace(body))
            return resp.ReasonPhrase ?? "Unbekannter Fehler.";

        var trimmed = body.Trim();
        // A body that doesn't start with { or [ after trimming is returned raw and truncated,
        // without any attempt to parse it as JSON.
        if (!trimmed.StartsWith("{") && !trimmed.StartsWith("["))
            return Truncate(body);

        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // An object is searched for detail, message and error in that order, and the first one
            // that yields non-blank text wins. If none does, the whole object is returned as JSON
            // text.
            if (root.ValueKind == JsonValueKind.Object)
            {
                // FastAPI standard: {"detail": ...}
                if (TryGetPropertyIgnoreCase(root, "detail", out var detail))
                {
                    var detailMsg = ExtractDetail(detail);
                    if (!string.IsNullOrWhiteSpace(detailMsg))
                        return detailMsg;
                }

                // fallbacks
                if (TryGetPropertyIgnoreCase(root, "message", out var msgEl))
                {
                    var msg = ExtractSimple(msgEl);
                    if (!string.IsNullOrWhiteSpace(msg)) return msg;
                }

                if (TryGetPropertyIgnoreCase(root, "error", out var errEl))
                {
                    var err = ExtractSimple(errEl);
                    if (!string.IsNullOrWhiteSpace(err)) return err;
                }

                // last resort: raw JSON pretty-ish
                return Truncate(root.ToString());
            }

            // A bare top-level array is handled like FastAPI's validation list.
            if (root.ValueKind == JsonValueKind.Array)
            {
                var valMsg = ExtractValidationErrors(root);
                if (!string.IsNullOrWhiteSpace(valMsg)) return valMsg;

                return Truncate(root.ToString());
            }

            return Truncate(body);
        }
        catch
        {
            // Malformed JSON, or an exception from a helper such as GetInt32 on a fractional loc
            // index, ends here with the raw truncated body.
            return Truncate(body);
        }
    }

    /// <summary>
    /// Turns FastAPI's detail value into text. Strings are returned as they are, arrays go through
    /// ExtractValidationErrors, objects are read via their msg property, and anything else becomes
    /// JSON text.
    /// </summary>
    private static string ExtractDetail(JsonElement detail)
    {
        switch (detail.ValueKind)
        {
            case JsonValueKind.String:
                return detail.GetString() ?? "";

            case JsonValueKind.Array:
                // FastAPI validation error: detail ist ein Array mit 1..n Einträgen
                return ExtractValidationErrors(detail);

            // ExtractSimple never returns null, so an object whose msg is null yields an empty
            // string. The caller then moves on to the message and error fallbacks.
            case JsonValueKind.Object:
                // manchmal: {"msg": "..."} o.ä.
                if (TryGetPropertyIgnoreCase(detail, "msg", out var msg))
                    return ExtractSimple(msg) ?? detail.ToString();
                return detail.ToString();

            default:
                return detail.ToString();
        }
    }

    /// <summary>
    /// Builds one line per object entry as "loc: msg", so
    /// [{"loc":["body","pdf_base64"],"msg":"field required"}] gives "body.pdf_base64: field
    /// required". Non-object entries are skipped, so an array without objects gives an empty
    /// string.
    /// </summary>
    private static string ExtractValidationErrors(JsonElement arr)
    {
        if (arr.ValueKind != JsonValueKind.Array) return "";

        var sb = new System.Text.StringBuilder();

        foreach (var item in arr.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.Object)
            {
                // loc: ["body","pdf_base64"]
                string loc = "";
                if (TryGetPropertyIgnoreCase(item, "loc", out var locEl) && locEl.ValueKind == JsonValueKind.Array)
                    loc = BuildLoc(locEl);

                string msg = "";
                if (TryGetPropertyIgnoreCase(item, "msg", out var msgEl))
                    msg = ExtractSimple(msgEl);

                // An entry without a usable msg is shown as its full JSON.
                if (string.IsNullOrWhiteSpace(msg))
                    msg = item.ToString();

                // hübsch formatieren
                if (!string.IsNullOrWhiteSpace(loc))
                    sb.Append(loc).Append(": ");
                sb.Append(msg).AppendLine();
            }
        }

        var text = sb.ToString().Trim();
        return !string.IsNullOrWhiteSpace(text) ? text : "";
    }

    /// <summary>
    /// Joins loc segments with dots and attaches numeric indexes without a dot, so
    /// ["body","items",0,"menge"] becomes "body.items[0].menge". Blank segments are dropped.
    /// </summary>
    private static string BuildLoc(JsonElement locEl)
    {
        var parts = new List<string>();
        foreach (var p in locEl.EnumerateArray())
        {
            // GetInt32 throws for a non-integral or out-of-range number, and that exception is
            // caught by the outer catch in ReadFastApiErrorAsync.
            if (p.ValueKind == JsonValueKind.String) parts.Add(p.GetString() ?? "");
            else if (p.ValueKind == JsonValueKind.Number) parts.Add($"[{p.GetInt32()}]");
            else parts.Add(p.ToString());
        }

        // body.x -> "x" statt "body.x"
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < parts.Count; i++)
        {
            var t = parts[i];
            if (string.IsNullOrWhiteSpace(t)) continue;

            // A segment starting with "[" is appended directly, so an index follows its owner
            // without a separator. A string segment that happens to start with "[" is treated the
            // same way.
            if (t.StartsWith("["))
            {
                sb.Append(t);
                continue;
            }

            if (sb.Length > 0) sb.Append('.');
            sb.Append(t);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Renders a scalar as plain text, with JSON null as empty and objects or arrays as their JSON
    /// text; it never returns null.
    /// </summary>
    private static string ExtractSimple(JsonElement el)
    {
        return el.ValueKind switch
        {
            JsonValueKind.String => el.GetString() ?? "",
            JsonValueKind.Number => el.ToString(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Null => "",
            _ => el.ToString()
        };
    }

    /// <summary>
    /// A linear, case-insensitive scan where the first match wins. obj must be a JSON object, since
    /// EnumerateObject throws otherwise, and every caller checks this before calling.
    /// </summary>
    private static bool TryGetPropertyIgnoreCase(JsonElement obj, string name, out JsonElement value)
    {
        foreach (var prop in obj.EnumerateObject())
        {
            if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = prop.Value;
                return true;
            }
        }
        value = default;
        return false;
    }

    private static string Truncate(string s, int maxLen = 2000)
    {
        if (string.IsNullOrEmpty(s)) return s;
        // Cuts to 2000 characters plus " …", so a 2500-character body keeps its first 2000. Null
        // or empty input is returned unchanged.
        return s.Length <= maxLen ? s : s.Substring(0, maxLen) + " …";
    }
    /// <summary>
    /// Reads the order list for the invoice picker from the rechnungen route, not the bestellungen
    /// one. A JSON null body yields an empty list.
    /// </summary>
    public async Task<List<GetraenkeBestellungPickerDto>> GetBestellungenForPickerAsync()
    {
        // Erwartet FastAPI:
        // GET /getraenke/rechnungen/bestellungen_for_picker
        var route = "/getraenke/rechnungen/bestellungen_for_picker";

        using var resp = await _http.GetAsync(route);
        if (!resp.IsSuccessStatusCode)
        {
            var msg = await ReadFastApiErrorAsync(resp);
            throw new Exception($"Serverfehler ({(int)resp.StatusCode}): {msg}");
        }

        return await resp.Content.ReadFromJsonAsync<List<GetraenkeBestellungPickerDto>>(JsonOpts)
               ?? new List<GetraenkeBestellungPickerDto>();
    }

    public async Task<GetraenkeBestellungPrefillDto> PrefillFromBestellungAsync(string bestellungId)
    {
        if (string.IsNullOrWhiteSpace(bestellungId))
            throw new ArgumentException("bestellungId ist leer.", nameof(bestellungId));

        // Erwartet FastAPI:
        // GET /getraenke/rechnungen/prefill/{bestellung_id}
        var route = $"/getraenke/rechnungen/prefill/{Uri.EscapeDataString(bestellungId)}";

        using var resp = await _http.GetAsync(route);
        if (!resp.IsSuccessStatusCode)
        {
            var msg = await ReadFastApiErrorAsync(resp);
            throw new Exception($"Serverfehler ({(int)resp.StatusCode}): {msg}");
        }

        var dto = await resp.Content.ReadFromJsonAsync<GetraenkeBestellungPrefillDto>(JsonOpts);
        // A JSON null body is treated as an error rather than returned.
        if (dto is null) throw new Exception("Leere Prefill-Antwort.");

        // Guarantees callers a non-null positionen list even when the server omits it.
        dto.positionen ??= new List<GetraenkeBestellungPrefillPositionDto>();
        return dto;
    }

    
    // case-insensitive JSON options
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true
    };
}
