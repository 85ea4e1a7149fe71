/*
 * Loads all member map points from a single relative endpoint. A 404 yields an empty list, and
 * other failures throw an HttpRequestException naming the path, the status and the body if one can
 * be read.
 */
using System.Net.Http.Json;
using FireDB.Models;
using FireDB.Serialization;
using System.Text.Json;

namespace FireDB.Services;

public sealed class MitgliedMapStore
{
    private readonly HttpClient _http;
    private readonly JsonSerializerOptions _json;

    public MitgliedMapStore(HttpClient http, JsonSerializerOptions? json = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        // Without explicit options, the shared JsonDefaults.Options are used.
        _json = json ?? JsonDefaults.Options;
    }

    public async Task<List<MitgliedMapPointDto>> GetAllAsync()
    {
        // Wichtig: RELATIV bleiben!
        var path = "mitglied-quavivel/map-points";

        var resp = await _http.GetAsync(path);

        // 404 soll als "keine Punkte" behandelt werden (kein Crash im MapPage Ablauf)
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
            return new List<MitgliedMapPointDto>();

        if (!resp.IsSuccessStatusCode)
        {
            string? body = null;
            // A failure while reading the error body is ignored, so the status-based exception is
            // still thrown.
            try { body = await resp.Content.ReadAsStringAsync(); } catch { }

            throw new HttpRequestException(
                $"GET {path} -> {(int)resp.StatusCode} {resp.ReasonPhrase}" +
                (string.IsNullOrWhiteSpace(body) ? "" : $" | Body: {body}"));
        }

        // A JSON "null" body yields an empty list rather than null.
        return await resp.Content.ReadFromJsonAsync<List<MitgliedMapPointDto>>(_json)
               ?? new List<MitgliedMapPointDto>();
    }

}
