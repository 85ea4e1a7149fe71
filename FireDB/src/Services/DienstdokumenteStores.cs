/*
 * Three HTTP stores for clothing items, one per item type, each using its own path under
 * dienstkleidung with the same set of operations. Reads, creates, full updates, assignment patches
 * and deletes go through the injected HttpClient and are serialized with the injected
 * JsonSerializerOptions. A not-found response becomes null on read and false on delete; the other
 * error paths throw HttpRequestException. Each store also forces the type field of a created item
 * to match its own path.
 */
using FireDB.Models.AusruestungModels;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace FireDB.Services;

/// <summary>
/// BasePath is relative, so the HttpClient's BaseAddress decides which server and prefix the
/// requests go to.
/// </summary>
public class DienstDienstgradStore : IDataStoreStringId<DienstDienstgradReadDto, DienstDienstgradCreateDto, DienstDienstgradUpdateDto>
{
    private readonly HttpClient _api;
    private readonly JsonSerializerOptions _json;
    private const string BasePath = "dienstkleidung/dienstgrad";

    public DienstDienstgradStore(HttpClient api, JsonSerializerOptions json)
    {
        _api = api;
        _json = json;
    }

    public async Task<IEnumerable<DienstDienstgradReadDto>> GetAllAsync()
    {
        // A non-success status throws with the status code and reason phrase, and a JSON null body
        // yields an empty sequence rather than null.
        var resp = await _api.GetAsync(BasePath);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"GET {BasePath} failed: {(int)resp.StatusCode} {resp.ReasonPhrase}");
        var data = await resp.Content.ReadFromJsonAsync<IEnumerable<DienstDienstgradReadDto>>(_json);
        return data ?? Enumerable.Empty<DienstDienstgradReadDto>();
    }

    public async Task<DienstDienstgradReadDto?> GetByIdAsync(string id)
    {
        // EscapeDataString keeps the id as a single path segment; for example, the id "a/b" is
        // sent as "a%2Fb".
        var url = $"{BasePath}/{Uri.EscapeDataString(id)}";
        try
        {
            return await _api.GetFromJsonAsync<DienstDienstgradReadDto>(url, _json);
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            // Only 404 is mapped to null; any other error status from GetFromJsonAsync still
            // throws.
            return null;
        }
    }

    public Task<DienstDienstgradReadDto?> GetAsync(string id) => GetByIdAsync(id);

    public async Task<DienstDienstgradReadDto> CreateAsync(DienstDienstgradCreateDto dto)
    {
        // This changes the caller's dto. Any value other than "dienstgrad" in some casing is
        // replaced: null or "hemd" becomes "dienstgrad", while "Dienstgrad" stays as it was sent.
        if (!string.Equals(dto.dienstkleidung_typ, "dienstgrad", System.StringComparison.OrdinalIgnoreCase))
            dto.dienstkleidung_typ = "dienstgrad";

        var resp = await _api.PostAsJsonAsync(BasePath, dto, _json);
        // The exception message includes the response body, so the server's error text reaches the
        // caller.
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"POST {BasePath} failed: {(int)resp.StatusCode} {resp.ReasonPhrase}\n{await resp.Content.ReadAsStringAsync()}");
        return (await resp.Content.ReadFromJsonAsync<DienstDienstgradReadDto>(_json))!;
    }

    public async Task<DienstDienstgradReadDto?> UpdateAsync(string id, DienstDienstgradUpdateDto dto)
    {
        var resp = await _api.PutAsJsonAsync($"{BasePath}/{Uri.EscapeDataString(id)}", dto, _json);
        // Unlike CreateAsync, errors here carry no body text, and a 404 throws instead of
        // returning null.
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<DienstDienstgradReadDto>(_json);
    }

    /// <summary>
    /// Sends whatever object it is given as the JSON body of a PATCH; AssignAsync is its only
    /// caller here.
    /// </summary>
    private async Task<DienstDienstgradReadDto?> PatchAsync(string id, object patchDoc)
    {
        var req = new HttpRequestMessage(HttpMethod.Patch, $"{BasePath}/{Uri.EscapeDataString(id)}")
        { Content = JsonContent.Create(patchDoc, options: _json) };

        var resp = await _api.SendAsync(req);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<DienstDienstgradReadDto>(_json);
    }

    /// <summary>
    /// zugewiesenZu may be null and is sent as the zugewiesen_zu value; whether a null is written
    /// depends on _json.
    /// </summary>
    public Task<DienstDienstgradReadDto?> AssignAsync(string id, string? zugewiesenZu)
        => PatchAsync(id, new { zugewiesen_zu = zugewiesenZu });

    public async Task<bool> DeleteAsync(string id)
    {
        // The query flag soft_if_referenced=false is fixed, so callers cannot choose a different
        // value.
        var resp = await _api.DeleteAsync($"{BasePath}/{Uri.EscapeDataString(id)}?soft_if_referenced=false");
        // Only 404 becomes false, so deleting the same id a second time returns false; any other
        // error status throws.
        if (resp.StatusCode == HttpStatusCode.NotFound) return false;
        resp.EnsureSuccessStatusCode();
        return true;
    }
}

/// <summary>
/// Same behavior as DienstDienstgradStore, but against dienstkleidung/handschuhe.
/// </summary>
public class DienstHandschuheStore : IDataStoreStringId<DienstHandschuheReadDto, DienstHandschuheCreateDto, DienstHandschuheUpdateDto>
{
    private readonly HttpClient _api;
    private readonly JsonSerializerOptions _json;
    private const string BasePath = "dienstkleidung/handschuhe";

    public DienstHandschuheStore(HttpClient api, JsonSerializerOptions json)
    {
        _api = api;
        _json = json;
    }

    public async Task<IEnumerable<DienstHandschuheReadDto>> GetAllAsync()
    {
        var resp = await _api.GetAsync(BasePath);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"GET {BasePath} failed: {(int)resp.StatusCode} {resp.ReasonPhrase}");
        var data = await resp.Content.ReadFromJsonAsync<IEnumerable<DienstHandschuheReadDto>>(_json);
        return data ?? Enumerable.Empty<DienstHandschuheReadDto>();
    }

    public async Task<DienstHandschuheReadDto?> GetByIdAsync(string id)
    {
        var url = $"{BasePath}/{Uri.EscapeDataString(id)}";
        try
        {
            return await _api.GetFromJsonAsync<DienstHandschuheReadDto>(url, _json);
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
    }

    public Task<DienstHandschuheReadDto?> GetAsync(string id) => GetByIdAsync(id);

    public async Task<DienstHandschuheReadDto> CreateAsync(DienstHandschuheCreateDto dto)
    {
        // For example, "HANDSCHUHE" is kept as it was sent, while "hemd" or null becomes
        // "handschuhe".
        if (!string.Equals(dto.dienstkleidung_typ, "handschuhe", System.StringComparison.OrdinalIgnoreCase))
            dto.dienstkleidung_typ = "handschuhe";

        var resp = await _api.PostAsJsonAsync(BasePath, dto, _json);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"POST {BasePath} failed: {(int)resp.StatusCode} {resp.ReasonPhrase}\n{await resp.Content.ReadAsStringAsync()}");
        return (await resp.Content.ReadFromJsonAsync<DienstHandschuheReadDto>(_json))!;
    }

    public async Task<DienstHandschuheReadDto?> UpdateAsync(string id, DienstHandschuheUpdateDto dto)
    {
        var resp = await _api.PutAsJsonAsync($"{BasePath}/{Uri.EscapeDataString(id)}", dto, _json);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<DienstHandschuheReadDto>(_json);
    }

    private async Task<DienstHandschuheReadDto?> PatchAsync(string id, object patchDoc)
    {
        var req = new HttpRequestMessage(HttpMethod.Patch, $"{BasePath}/{Uri.EscapeDataString(id)}")
        { Content = JsonContent.Create(patchDoc, options: _json) };

        var resp = await _api.SendAsync(req);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<DienstHandschuheReadDto>(_json);
    }

    public Task<DienstHandschuheReadDto?> AssignAsync(string id, string? zugewiesenZu)
        => PatchAsync(id, new { zugewiesen_zu = zugewiesenZu });

    public async Task<bool> DeleteAsync(string id)
    {
        var resp = await _api.DeleteAsync($"{BasePath}/{Uri.EscapeDataString(id)}?soft_if_referenced=false");
        if (resp.StatusCode == HttpStatusCode.NotFound) return false;
        resp.EnsureSuccessStatusCode();
        return true;
    }
}

/// <summary>
/// Same behavior against dienstkleidung/hemd. URLs are built in local variables here but have the
/// same shape as in the other stores.
/// </summary>
public class DienstHemdStore : IDataStoreStringId<DienstHemdReadDto, DienstHemdCreateDto, DienstHemdUpdateDto>
{
    private readonly HttpClient _api;
    private readonly JsonSerializerOptions _json;
    private const string BasePath = "dienstkleidung/hemd";

    public DienstHemdStore(HttpClient api, JsonSerializerOptions json)
    {
        _api = api;
        _json = json;
    }

    public async Task<IEnumerable<DienstHemdReadDto>> GetAllAsync()
    {
        var resp = await _api.GetAsync(BasePath);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"GET {BasePath} failed: {(int)resp.StatusCode} {resp.ReasonPhrase}");
        var data = await resp.Content.ReadFromJsonAsync<IEnumerable<DienstHemdReadDto>>(_json);
        return data ?? Enumerable.Empty<DienstHemdReadDto>();
    }

    public async Task<DienstHemdReadDto?> GetByIdAsync(string id)
    {
        var url = $"{BasePath}/{Uri.EscapeDataString(id)}";
        try
        {
            return await _api.GetFromJsonAsync<DienstHemdReadDto>(url, _json);
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
    }

    public Task<DienstHemdReadDto?> GetAsync(string id) => GetByIdAsync(id);

    public async Task<DienstHemdReadDto> CreateAsync(DienstHemdCreateDto dto)
    {
        // For example, "HEMD" stays as sent, while "handschuhe" or null becomes "hemd".
        if (!string.Equals(dto.dienstkleidung_typ, "hemd", System.StringComparison.OrdinalIgnoreCase))
            dto.dienstkleidung_typ = "hemd";

        var resp = await _api.PostAsJsonAsync(BasePath, dto, _json);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"POST {BasePath} failed: {(int)resp.StatusCode} {resp.ReasonPhrase}\n{await resp.Content.ReadAsStringAsync()}");
        return (await resp.Content.ReadFromJsonAsync<DienstHemdReadDto>(_json))!;
    }

    public async Task<DienstHemdReadDto?> UpdateAsync(string id, DienstHemdUpdateDto dto)
    {
        var url = $"{BasePath}/{Uri.EscapeDataString(id)}";
        var resp = await _api.PutAsJsonAsync(url, dto, _json);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<DienstHemdReadDto>(_json);
    }

    private async Task<DienstHemdReadDto?> PatchAsync(string id, object patchDoc)
    {
        var url = $"{BasePath}/{Uri.EscapeDataString(id)}";
        var req = new HttpRequestMessage(HttpMethod.Patch, url)
        { Content = JsonContent.Create(patchDoc, options: _json) };

        var resp = await _api.SendAsync(req);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<DienstHemdReadDto>(_json);
    }

    public Task<DienstHemdReadDto?> AssignAsync(string id, string? zugewiesenZu)
        => PatchAsync(id, new { zugewiesen_zu = zugewiesenZu });

    public async Task<bool> DeleteAsync(string id)
    {
        // The same fixed soft_if_referenced flag and 404-to-false rule as in the other two stores.
        var url = $"{BasePath}/{Uri.EscapeDataString(id)}?soft_if_referenced=false";
        var resp = await _api.DeleteAsync(url);
        if (resp.StatusCode == HttpStatusCode.NotFound) return false;
        resp.EnsureSuccessStatusCode();
        return true;
    }
}
