/*
 * Wraps the REST endpoints for lendable items ("gegenstaende") and their loans ("ausleihen") on
 * the injected HttpClient and JSON options. A 404 on a single-item read or a delete becomes null
 * or false. Create, update, get-by-id and loan planning throw HttpRequestException carrying the
 * server's error text via ReadApiErrorAsync. The list reads and the deletes throw the generic
 * EnsureSuccessStatusCode exception instead.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using FireDB.Models;

namespace FireDB.Services;

/// <summary>REST unter <c>/material-verleih</c>.</summary>
public class MaterialVerleihStore
{
    private readonly HttpClient _api;
    private readonly JsonSerializerOptions _json;
    /// <summary>
    /// There is no leading slash, so each path resolves relative to the HttpClient's BaseAddress,
    /// including any path segment it already has.
    /// </summary>
    private const string BasePath = "material-verleih";

    public MaterialVerleihStore(HttpClient api, JsonSerializerOptions json)
    {
        _api = api;
        _json = json;
    }

    public async Task<List<MaterialVerleihGegenstandReadDto>> GetAllAsync()
    {
        var resp = await _api.GetAsync($"{BasePath}/gegenstaende");
        resp.EnsureSuccessStatusCode();
        // A JSON "null" body is turned into an empty list, so callers never receive null.
        return await resp.Content.ReadFromJsonAsync<List<MaterialVerleihGegenstandReadDto>>(_json)
               ?? new List<MaterialVerleihGegenstandReadDto>();
    }

    public async Task<MaterialVerleihGegenstandReadDto?> GetByIdAsync(string id)
    {
        var resp = await _api.GetAsync($"{BasePath}/gegenstaende/{Uri.EscapeDataString(id)}");
        // Only 404 means "not found" here; any other failure status throws with the server's
        // message.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null;
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException(await ReadApiErrorAsync(resp));
        return await resp.Content.ReadFromJsonAsync<MaterialVerleihGegenstandReadDto>(_json);
    }

    public async Task<MaterialVerleihGegenstandReadDto> CreateAsync(MaterialVerleihGegenstandCreateDto dto)
    {
        var resp = await _api.PostAsJsonAsync($"{BasePath}/gegenstaende", dto, _json);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException(await ReadApiErrorAsync(resp));
        return (await resp.Content.ReadFromJsonAsync<MaterialVerleihGegenstandReadDto>(_json))!;
    }

    public async Task<MaterialVerleihGegenstandReadDto> UpdateAsync(string id, MaterialVerleihGegenstandUpdateDto dto)
    {
        var resp = await _api.PutAsJsonAsync($"{BasePath}/gegenstaende/{Uri.EscapeDataString(id)}", dto, _json);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException(await ReadApiErrorAsync(resp));
        return (await resp.Content.ReadFromJsonAsync<MaterialVerleihGegenstandReadDto>(_json))!;
    }

    public async Task<bool> DeleteAsync(string id)
    {
        var resp = await _api.DeleteAsync($"{BasePath}/gegenstaende/{Uri.EscapeDataString(id)}");
        // A missing item reports false, any other failing status throws, and a success returns
        // true.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
            return false;
        resp.EnsureSuccessStatusCode();
        return true;
    }

    public async Task<List<MaterialVerleihAusleiheReadDto>> GetAusleihenAsync(string gegenstandId)
    {
        var resp = await _api.GetAsync($"{BasePath}/gegenstaende/{Uri.EscapeDataString(gegenstandId)}/ausleihen");
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<List<MaterialVerleihAusleiheReadDto>>(_json)
               ?? new List<MaterialVerleihAusleiheReadDto>();
    }

    /// <summary>
    /// Plans a loan by posting to the loans collection. A rejection by the server, for example a
    /// conflicting booking, surfaces as an exception whose message is taken from the response body.
    /// </summary>
    public async Task<MaterialVerleihAusleiheReadDto> PlanAusleiheAsync(MaterialVerleihAusleiheCreateDto dto)
    {
        var resp = await _api.PostAsJsonAsync($"{BasePath}/ausleihen", dto, _json);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException(await ReadApiErrorAsync(resp));
        return (await resp.Content.ReadFromJsonAsync<MaterialVerleihAusleiheReadDto>(_json))!;
    }

    /// <summary>
    /// Builds a readable error message. For a body like {"detail":"x"} it returns "x". For a
    /// non-JSON body or a body without a string "detail" it returns the raw body. For an empty body
    /// it returns e.g. "Serverfehler: 409 Conflict".
    /// </summary>
    private static async Task<string> ReadApiErrorAsync(HttpResponseMessage resp)
    {
        var body = await resp.Content.ReadAsStringAsync();
        if (!string.IsNullOrWhiteSpace(body))
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("detail", out var d)
                    && d.ValueKind == JsonValueKind.String)
                    return d.GetString() ?? body;
            }
            catch (JsonException)
            {
                /* ignore */
            }

            return body;
        }

        return $"Serverfehler: {(int)resp.StatusCode} {resp.ReasonPhrase}";
    }

    /// <summary>
    /// Entfernt eine Ausleihe.
    /// </summary>
    public async Task<bool> DeleteAusleiheAsync(string ausleiheId)
    {
        // Same contract as DeleteAsync: 404 gives false, another failure throws, and success gives
        // true.
        var resp = await _api.DeleteAsync($"{BasePath}/ausleihen/{Uri.EscapeDataString(ausleiheId)}");
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
            return false;
        resp.EnsureSuccessStatusCode();
        return true;
    }
}
