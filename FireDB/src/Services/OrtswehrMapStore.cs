/*
 * Supplies the URL of the static local fire brigade map page under the client's BaseAddress and
 * loads the map points that page displays.
 */
using System.Net.Http.Json;
using FireDB.Models;

namespace FireDB.Services;

public sealed class OrtswehrMapStore
{
    private readonly HttpClient _http;

    public OrtswehrMapStore(HttpClient http)
    {
        _http = http;
    }

    public string GetMapPageUrl()
    {
        // The trailing slash is trimmed so that exactly one slash separates the base from
        // "static/maps/...".
        var baseClean = _http.BaseAddress?.ToString()?.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseClean))
            throw new InvalidOperationException("HttpClient.BaseAddress für OrtswehrMapStore ist nicht gesetzt.");
        return $"{baseClean}/static/maps/ortswehr_map.html";
    }

    public async Task<IReadOnlyList<OrtswehrMapPointDto>> GetMapPointsAsync()
    {
        var resp = await _http.GetAsync("ortswehr/map_points");
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"GET /ortswehr/map_points failed: {(int)resp.StatusCode} {resp.ReasonPhrase}");

        // No options are passed, so ReadFromJsonAsync's default web settings apply; a "null" body
        // gives an empty list.
        return await resp.Content.ReadFromJsonAsync<List<OrtswehrMapPointDto>>() ?? new();
    }
}
