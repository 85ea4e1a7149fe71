/*
 * Fetches the shared areas and contacts through the injected HttpClient, whose base address the
 * relative paths rely on. Each call checks the status via EnsureSuccess before reading the JSON
 * list, and a literal null body becomes an empty list.
 */
using System.Net.Http.Json;
using System.Text.Json;
using FELIS.Module.Models;

namespace FELIS.Module.Services;

/// <summary>Liest den gemeinsamen Rote-Seiten-Serverstand der FELIS-Module.</summary>
public sealed class FelisRoteSeitenStore
{
    private readonly HttpClient _http;

    public FelisRoteSeitenStore(HttpClient http)
    {
        _http = http;
    }

    public async Task<List<RoteSeitenBereichReadDto>> GetBereicheAsync(CancellationToken ct = default)
    {
        var resp = await _http.GetAsync("/rote-seiten/bereiche", ct);
        await EnsureSuccess(resp);
        return await resp.Content.ReadFromJsonAsync<List<RoteSeitenBereichReadDto>>(_json, ct)
               ?? new List<RoteSeitenBereichReadDto>();
    }

    public async Task<List<RoteSeitenKontaktReadDto>> GetKontakteAsync(string? bereichId = null, CancellationToken ct = default)
    {
        // A blank or whitespace-only id lists all contacts; otherwise the id is escaped, so "a b"
        // is sent as bereich_id=a%20b.
        var path = string.IsNullOrWhiteSpace(bereichId)
            ? "/rote-seiten/kontakte"
            : "/rote-seiten/kontakte?bereich_id=" + Uri.EscapeDataString(bereichId);
        var resp = await _http.GetAsync(path, ct);
        await EnsureSuccess(resp);
        return await resp.Content.ReadFromJsonAsync<List<RoteSeitenKontaktReadDto>>(_json, ct)
               ?? new List<RoteSeitenKontaktReadDto>();
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);

    private static async Task EnsureSuccess(HttpResponseMessage resp)
    {
        if (resp.IsSuccessStatusCode) return;
        var body = "";
        // A failed body read is ignored so that the status exception is still thrown.
        try { body = await resp.Content.ReadAsStringAsync(); } catch { }
        var msg = $"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}";
        if (!string.IsNullOrWhiteSpace(body)) msg += ": " + body;
        // The status code goes with the exception so callers can inspect it.
        throw new HttpRequestException(msg, null, resp.StatusCode);
    }
}
