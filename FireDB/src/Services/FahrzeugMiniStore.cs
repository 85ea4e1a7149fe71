/*
 * Fetches the compact vehicle list from the API, optionally filtered by a search term, and throws
 * on any non-success status.
 */
using System.Net.Http.Json;
using FireDB.Models;


namespace FireDB.Services
{
    public sealed class FahrzeugMiniStore
    {
        private readonly HttpClient _http;
        public FahrzeugMiniStore(HttpClient http) { _http = http; }

        public async Task<List<FahrzeugMiniDto>> ListAsync(string? q = null)
        {
            var url = string.IsNullOrWhiteSpace(q) ? "fahrzeuge/mini" : $"fahrzeuge/mini?q={Uri.EscapeDataString(q)}";
            var resp = await _http.GetAsync(url);
            if (!resp.IsSuccessStatusCode)
                throw new Exception($"Fahrzeuge laden fehlgeschlagen: {(int)resp.StatusCode} {resp.ReasonPhrase}");
            // A JSON null body yields an empty list instead of null.
            return await resp.Content.ReadFromJsonAsync<List<FahrzeugMiniDto>>() ?? new();
        }
    }
}
