/*
 * Reads and writes journal entries over HTTP with the injected client and shared JSON options; any
 * non-2xx response throws HttpRequestException.
 */
using System.Net.Http.Json;
using System.Text.Json;
using FireDB.Models;

namespace FireDB.Services;

public sealed class JournalStore
{
    private readonly HttpClient _api;
    private readonly JsonSerializerOptions _json;

    public JournalStore(HttpClient api, JsonSerializerOptions json)
    {
        _api = api;
        _json = json;
    }

    public async Task<List<JournalEntryReadDto>> GetEntriesAsync(string? entityArea = null, int limit = 250)
    {
        // limit is always sent, 250 by default, while entity_area is appended only when non-blank,
        // so "a b" becomes &entity_area=a%20b.
        var path = $"journal/entries?limit={limit}";
        if (!string.IsNullOrWhiteSpace(entityArea))
            path += $"&entity_area={Uri.EscapeDataString(entityArea)}";

        var resp = await _api.GetAsync(path);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<List<JournalEntryReadDto>>(_json) ?? new();
    }

    public async Task<JournalEntryReadDto?> CreateEntryAsync(JournalEntryCreateDto dto)
    {
        var resp = await _api.PostAsJsonAsync("journal/entries", dto, _json);
        resp.EnsureSuccessStatusCode();
        // A JSON null body returns null here rather than throwing.
        return await resp.Content.ReadFromJsonAsync<JournalEntryReadDto>(_json);
    }
}
