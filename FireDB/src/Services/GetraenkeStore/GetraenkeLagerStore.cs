/*
 * Reads the drinks stock article list from the backend, either in full or limited to articles
 * below their minimum stock, each optionally narrowed by a search text q. Both reads share one
 * request path: build the URL, GET it, throw via ToHttpEx on a non-success status, and return an
 * empty list when the body is a JSON null.
 */
using System.Net.Http.Json;
using System.Text.Json;
using FireDB.Models.GetraenkeModels;

namespace FireDB.Services.GetraenkeStore;

public sealed class GetraenkeLagerStore
{
    private readonly HttpClient _api;
    private readonly JsonSerializerOptions _json;

    private const string BasePath = "getraenke/lager";

    public GetraenkeLagerStore(HttpClient api, JsonSerializerOptions json)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        // Null options fall back to the web defaults instead of throwing.
        _json = json ?? new JsonSerializerOptions(JsonSerializerDefaults.Web);
    }

    public async Task<List<GetraenkeLagerArtikelReadDto>> GetLagerArtikelAsync(string? q = null)
    {
        string url = $"getraenke/lager/artikel";
        if (!string.IsNullOrWhiteSpace(q)) url += "?q=" + Uri.EscapeDataString(q);

        using var resp = await _api.GetAsync(url);
        if (!resp.IsSuccessStatusCode)
            throw await ToHttpEx("GET", url, resp);

        var list = await resp.Content.ReadFromJsonAsync<List<GetraenkeLagerArtikelReadDto>>(_json);
        return list ?? new List<GetraenkeLagerArtikelReadDto>();
    }

    public async Task<List<GetraenkeLagerArtikelReadDto>> GetMinimumWarningsAsync(string? q = null)
    {
        string url = $"getraenke/lager/artikel?below_minimum_only=true";
        // The route already carries below_minimum_only=true, so the search text is joined with '&'
        // rather than '?', e.g. q "Cola" gives ...artikel?below_minimum_only=true&q=Cola.
        if (!string.IsNullOrWhiteSpace(q)) url += "&q=" + Uri.EscapeDataString(q);

        using var resp = await _api.GetAsync(url);
        if (!resp.IsSuccessStatusCode)
            throw await ToHttpEx("GET", url, resp);

        var list = await resp.Content.ReadFromJsonAsync<List<GetraenkeLagerArtikelReadDto>>(_json);
        return list ?? new List<GetraenkeLagerArtikelReadDto>();
    }

    private static async Task<HttpRequestException> ToHttpEx(string verb, string url, HttpResponseMessage resp)
    {
        string body = "";
        // A failure while reading the error body is swallowed so the status-based exception is
        // still thrown.
        try { body = await resp.Content.ReadAsStringAsync(); } catch { }
        return new HttpRequestException(
            $"{verb} {url} -> {(int)resp.StatusCode} {resp.ReasonPhrase}" +
            (string.IsNullOrWhiteSpace(body) ? "" : $" | Body: {body}"));
    }
}
