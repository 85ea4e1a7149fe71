/*
 * Sends every call through the HttpClient on paths under "rote-seiten" relative to its base
 * address, with ids escaped into the path or the query. Each response goes through
 * EnsureSuccessAsync first. The reading methods then decode the body with the injected JSON
 * options, and the list reads turn a null body into an empty list.
 */
using System.Net.Http.Json;
using System.Text.Json;
using FELIS.Module.Models;
using FireDB.Models;

namespace FireDB.Services;

/// <summary>
/// The "red pages" directory under "rote-seiten": the area tree and its contacts. Reads use the
/// incident-command module's read DTOs (the same server data FELIS shows); every call throws on a
/// non-success status, with the server's text in the message.
/// </summary>
public class RoteSeitenStore
{
    private readonly HttpClient _http;
    private readonly JsonSerializerOptions _json;
    private const string BasePath = "rote-seiten";

    public RoteSeitenStore(HttpClient http, JsonSerializerOptions json)
    {
        _http = http;
        _json = json;
    }

    public async Task<List<RoteSeitenBereichReadDto>> GetBereicheAsync()
        => await ReadAsync<List<RoteSeitenBereichReadDto>>(await _http.GetAsync($"{BasePath}/bereiche")) ?? new();

    /// <summary>The contacts of one area, or all contacts without an area id.</summary>
    public async Task<List<RoteSeitenKontaktReadDto>> GetKontakteAsync(string? bereichId = null)
    {
        // An empty or whitespace id means no filter, so "" and " " both fetch all contacts.
        // Otherwise "Wache 1" becomes "?bereich_id=Wache%201".
        var path = string.IsNullOrWhiteSpace(bereichId)
            ? $"{BasePath}/kontakte"
            : $"{BasePath}/kontakte?bereich_id={Uri.EscapeDataString(bereichId)}";
        return await ReadAsync<List<RoteSeitenKontaktReadDto>>(await _http.GetAsync(path)) ?? new();
    }

    public async Task<RoteSeitenBereichReadDto?> CreateBereichAsync(RoteSeitenBereichCreateDto dto)
        => await ReadAsync<RoteSeitenBereichReadDto>(await _http.PostAsJsonAsync($"{BasePath}/bereiche", dto, _json));

    public async Task<RoteSeitenBereichReadDto?> UpdateBereichAsync(string bereichId, RoteSeitenBereichUpdateDto dto)
        => await ReadAsync<RoteSeitenBereichReadDto>(await _http.PutAsJsonAsync($"{BasePath}/bereiche/{Uri.EscapeDataString(bereichId)}", dto, _json));

    /// <summary>
    /// Only the status is checked; on success, no response body is read.
    /// </summary>
    public async Task DeleteBereichAsync(string bereichId)
        => await EnsureSuccessAsync(await _http.DeleteAsync($"{BasePath}/bereiche/{Uri.EscapeDataString(bereichId)}"));

    public async Task<RoteSeitenKontaktReadDto?> CreateKontaktAsync(RoteSeitenKontaktCreateDto dto)
        => await ReadAsync<RoteSeitenKontaktReadDto>(await _http.PostAsJsonAsync($"{BasePath}/kontakte", dto, _json));

    public async Task<RoteSeitenKontaktReadDto?> UpdateKontaktAsync(string kontaktId, RoteSeitenKontaktUpdateDto dto)
        => await ReadAsync<RoteSeitenKontaktReadDto>(await _http.PutAsJsonAsync($"{BasePath}/kontakte/{Uri.EscapeDataString(kontaktId)}", dto, _json));

    public async Task DeleteKontaktAsync(string kontaktId)
        => await EnsureSuccessAsync(await _http.DeleteAsync($"{BasePath}/kontakte/{Uri.EscapeDataString(kontaktId)}"));

    private async Task<T?> ReadAsync<T>(HttpResponseMessage resp)
    {
        await EnsureSuccessAsync(resp);
        // A body of JSON null gives null, which the create and update methods hand on to the
        // caller.
        return await resp.Content.ReadFromJsonAsync<T>(_json);
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage resp)
    {
        if (resp.IsSuccessStatusCode) return;
        // The error body is read before the throw so the server's text reaches the message. An
        // empty body gives just, for example, "HTTP 404 Not Found".
        var body = await resp.Content.ReadAsStringAsync();
        var msg = $"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}";
        if (!string.IsNullOrWhiteSpace(body)) msg += ": " + body;
        // The status code is also set on the exception, so callers can branch on it without
        // parsing the message.
        throw new HttpRequestException(msg, null, resp.StatusCode);
    }
}
