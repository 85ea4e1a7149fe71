/*
 * Client for the map side of an Einsatz: map lookup, reading and replacing overlays, triggering
 * the server snapshot render and loading the DV102 sign catalog, plus the DTOs these calls
 * exchange. Each call escapes the einsatznummer with Uri.EscapeDataString, sends a relative path
 * on the injected HttpClient and disposes its response. For lookup and render a 404 is an expected
 * outcome (null or false). Every other non-success status throws through EnsureSuccess.
 * GetOverlaysAsync is a thin layer over GetOverlaysEnvelopeAsync.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FELIS.Module.Services;

public sealed class FelisEinsatzMapStore
{
    private readonly HttpClient _http;

    /// <summary>
    /// The JsonPropertyName attributes on the DTOs below override the camelCase naming of the Web
    /// defaults.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>HTTP-Basisadresse (z. B. für Kartenkacheln / externe Overlay-Aufrufe).</summary>
    public Uri BaseAddress => _http.BaseAddress!;

    public FelisEinsatzMapStore(HttpClient http)
    {
        _http = http;
    }

    // FastAPI route is .../map (no trailing slash)
    private const string MapLookupPathSuffix = "/map";

    /// <summary>
    /// GET map for Einsatz. Returns null if server returns 404 (no map yet / feature disabled).
    /// </summary>
    public async Task<FelisMapLookupResultDto?> GetMapAsync(string einsatznummer, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(einsatznummer))
            throw new ArgumentException("einsatznummer is required", nameof(einsatznummer));

        var path = $"/felis/einsatz/{Uri.EscapeDataString(einsatznummer)}{MapLookupPathSuffix}";
        using var resp = await _http.GetAsync(path, ct);

        // 404 is checked before EnsureSuccess so it is returned instead of thrown. A 200 whose
        // body is JSON null also yields null.
        if (resp.StatusCode == HttpStatusCode.NotFound)
            return null;

        await EnsureSuccess(resp);
        return await resp.Content.ReadFromJsonAsync<FelisMapLookupResultDto>(JsonOpts, ct);
    }

    public async Task<List<FelisMapOverlayDto>> GetOverlaysAsync(string einsatznummer, CancellationToken ct = default)
    {
        // The envelope is never null here because of the fallback in GetOverlaysEnvelopeAsync.
        // Only Overlays can be null, when the JSON sends "overlays": null.
        var env = await GetOverlaysEnvelopeAsync(einsatznummer, ct);
        return env.Overlays ?? new List<FelisMapOverlayDto>();
    }

    public async Task<FelisMapOverlaysReadDto> GetOverlaysEnvelopeAsync(string einsatznummer, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(einsatznummer))
            throw new ArgumentException("einsatznummer is required", nameof(einsatznummer));

        var path = $"/felis/einsatz/{Uri.EscapeDataString(einsatznummer)}/map_overlays";
        using var resp = await _http.GetAsync(path, ct);
        await EnsureSuccess(resp);

        var dto = await resp.Content.ReadFromJsonAsync<FelisMapOverlaysReadDto>(JsonOpts, ct);
        // A JSON null body becomes an empty envelope for the requested einsatznummer, with no
        // snapshot data.
        return dto ?? new FelisMapOverlaysReadDto { Einsatznummer = einsatznummer };
    }

    public async Task<FelisMapOverlaysReadDto> PutOverlaysAsync(string einsatznummer, List<FelisMapOverlayDto> overlays, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(einsatznummer))
            throw new ArgumentException("einsatznummer is required", nameof(einsatznummer));

        var path = $"/felis/einsatz/{Uri.EscapeDataString(einsatznummer)}/map_overlays";
        // A null list is sent as "overlays": [] rather than null.
        var body = new FelisMapOverlaysUpdateDto { Overlays = overlays ?? new List<FelisMapOverlayDto>() };
        using var resp = await _http.PutAsJsonAsync(path, body, JsonOpts, ct);
        await EnsureSuccess(resp);

        var dto = await resp.Content.ReadFromJsonAsync<FelisMapOverlaysReadDto>(JsonOpts, ct);
        return dto ?? new FelisMapOverlaysReadDto { Einsatznummer = einsatznummer };
    }

    const string SnapshotRenderPathSuffix = "/map_snapshot/render";

    /// <summary>
    /// POST /felis/einsatz/{einsatznummer}/map_snapshot/render — erzeugt/aktualisiert das gemeinsame Lage-Bild auf dem Server.
    /// Gibt false bei 404 (keine Karte hinterlegt).
    /// </summary>
    public async Task<bool> TriggerSnapshotRenderAsync(string einsatznummer, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(einsatznummer))
            throw new ArgumentException("einsatznummer is required", nameof(einsatznummer));

        var path = $"/felis/einsatz/{Uri.EscapeDataString(einsatznummer)}{SnapshotRenderPathSuffix}";
        // No content is sent; any 2xx gives true.
        using var resp = await _http.PostAsync(path, content: null, ct);
        if (resp.StatusCode == HttpStatusCode.NotFound)
            return false;

        await EnsureSuccess(resp);
        return true;
    }

    /// <summary>
    /// Properties missing from the JSON keep their defaults: Kind "icon", Id empty, Lat and Lon 0,
    /// and Text, IconKey and Size null.
    /// </summary>
    public sealed class FelisMapOverlayDto
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("kind")] public string Kind { get; set; } = "icon";
        [JsonPropertyName("lat")] public double Lat { get; set; }
        [JsonPropertyName("lon")] public double Lon { get; set; }
        [JsonPropertyName("text")] public string? Text { get; set; }
        [JsonPropertyName("iconKey")] public string? IconKey { get; set; }
        [JsonPropertyName("size")] public double? Size { get; set; }
    }

    public sealed class FelisMapOverlaysReadDto
    {
        [JsonPropertyName("einsatznummer")] public string Einsatznummer { get; set; } = "";
        [JsonPropertyName("overlays")] public List<FelisMapOverlayDto> Overlays { get; set; } = new();
        [JsonPropertyName("snapshot_path")] public string? SnapshotPath { get; set; }
        [JsonPropertyName("snapshot_created_utc")] public DateTime? SnapshotCreatedUtc { get; set; }
    }

    public sealed class FelisMapOverlaysUpdateDto
    {
        [JsonPropertyName("overlays")] public List<FelisMapOverlayDto> Overlays { get; set; } = new();
    }

    /// <summary>
    /// Each snapshot field exists in two spellings. GetPath and GetCreatedUtc return the first when
    /// it is set and otherwise the second. For example, if only Map_Snapshot_Path = "x.png" is set,
    /// GetPath() returns "x.png".
    /// </summary>
    public sealed class FelisMapSnapshotReadDto
    {
        public string? MapSnapshotPath { get; set; }
        public DateTime? MapSnapshotCreatedUtc { get; set; }

        public string Einsatznummer { get; set; } = "";

        public string? Map_Snapshot_Path { get; set; }
        public DateTime? Map_Snapshot_Created_Utc { get; set; }

        public string? GetPath() => MapSnapshotPath ?? Map_Snapshot_Path;

        public DateTime? GetCreatedUtc() => MapSnapshotCreatedUtc ?? Map_Snapshot_Created_Utc;
    }

    /// <summary>
    /// lat and lon are plain doubles that stay 0 when omitted, so read found before using the
    /// coordinates.
    /// </summary>
    public sealed class FelisMapLookupResultDto
    {
        [JsonPropertyName("found")] public bool found { get; set; }
        [JsonPropertyName("lat")] public double lat { get; set; }
        [JsonPropertyName("lon")] public double lon { get; set; }
        [JsonPropertyName("display_name")] public string? display_name { get; set; }
        [JsonPropertyName("address_query")] public string? address_query { get; set; }
        [JsonPropertyName("reason")] public string? reason { get; set; }
    }

    /// <summary>
    /// The message prefers detail and otherwise uses the raw body text, e.g. "404 NotFound:
    /// {body}". Only the message is passed to the exception, so its StatusCode property stays null
    /// and the status appears only as that text prefix.
    /// </summary>
    private static async Task EnsureSuccess(HttpResponseMessage resp)
    {
        if (resp.IsSuccessStatusCode) return;

        string raw = "";
        try
        {
            raw = await resp.Content.ReadAsStringAsync();
        }
        catch
        {
            /* ignore */
        }

        // Prefer FastAPI `detail` from JSON body (same pattern as other FELIS stores).
        var msg = TryExtractFastApiDetail(raw) ?? raw ?? resp.ReasonPhrase ?? "HTTP error";
        throw new HttpRequestException($"{(int)resp.StatusCode} {resp.StatusCode}: {msg}");
    }

    /// <summary>
    /// This call is not tied to an Einsatz. A JSON null body gives an empty list.
    /// </summary>
    public async Task<List<TaktikzeichenCatalogItem>> GetTaktikzeichenDv102CatalogAsync(CancellationToken ct = default)
    {
        using var resp = await _http.GetAsync("/taktikzeichen/dv102/catalog", ct);
        await EnsureSuccess(resp);
        return await resp.Content.ReadFromJsonAsync<List<TaktikzeichenCatalogItem>>(JsonOpts, ct)
               ?? new List<TaktikzeichenCatalogItem>();
    }

    public sealed class TaktikzeichenCatalogItem
    {
        [JsonPropertyName("icon_key")] public string? IconKey { get; set; }
        [JsonPropertyName("taktik_zeichen_id")] public string? TaktikZeichenId { get; set; }
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("fahrzeug_id")] public string? FahrzeugId { get; set; }
        [JsonPropertyName("png_url")] public string? PngUrl { get; set; }
    }

    /// <summary>
    /// Blank text and non-object roots return null before detail is looked up. Arrays and objects
    /// come back as raw JSON text rather than being joined line by line as in the other two stores.
    /// Malformed JSON yields null.
    /// </summary>
    private static string? TryExtractFastApiDetail(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return null;
            if (!doc.RootElement.TryGetProperty("detail", out var el))
                return null;

            return el.ValueKind switch
            {
                JsonValueKind.String => el.GetString(),
                JsonValueKind.Array => el.ToString(),
                JsonValueKind.Object => el.ToString(),
                _ => el.ToString(),
            };
        }
        catch
        {
            return null;
        }
    }
}
