using System.Net.Http.Json;
using System.Text.Json;
using FireDB.Models.GetraenkeModels;

namespace FireDB.Services.GetraenkeStore;

/// <summary>
/// Books a consumption from stock (service, vehicle or other) with its article lines.
/// </summary>
public sealed class GetraenkeVerbrauchStore
{
    private readonly HttpClient _api;
    private readonly JsonSerializerOptions _json;

    private const string BasePath = "getraenke/verbrauch";

    public GetraenkeVerbrauchStore(HttpClient api, JsonSerializerOptions json)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        // A null options argument falls back to the web defaults (camelCase names,
        // case-insensitive reading), so the body is never written with the bare serializer
        // defaults.
        _json = json ?? new JsonSerializerOptions(JsonSerializerDefaults.Web);
    }

    public async Task CreateAsync(GetraenkeVerbrauchCreateDto dto)
    {
        if (dto == null) throw new ArgumentNullException(nameof(dto));
        // An empty line list is rejected before any request goes out, so a consumption without
        // article lines is never posted.
        if (dto.Positionen == null || dto.Positionen.Count == 0)
            throw new ArgumentException("Positionen ist leer.", nameof(dto));

        using var resp = await _api.PostAsJsonAsync(BasePath, dto, _json);
        if (!resp.IsSuccessStatusCode)
        {
            string body = "";
            // Reading the body is best effort. If it fails, the exception still carries the status
            // and reason phrase.
            try { body = await resp.Content.ReadAsStringAsync(); } catch { }
            throw new HttpRequestException(
                $"POST {BasePath} -> {(int)resp.StatusCode} {resp.ReasonPhrase}" +
                (string.IsNullOrWhiteSpace(body) ? "" : $" | Body: {body}"));
        }
    }
}
