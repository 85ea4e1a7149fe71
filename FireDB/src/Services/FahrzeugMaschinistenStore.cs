using System.Net.Http.Json;
using System.Text.Json;

namespace FireDB.Services;

/// <summary>
/// The members trained as drivers (Maschinisten) of one vehicle: read their ids, replace the
/// whole set; the server answers with the ids it now holds.
/// </summary>
public sealed class FahrzeugMaschinistenStore
{
    private readonly HttpClient _api;
    private readonly JsonSerializerOptions _json;

    public FahrzeugMaschinistenStore(HttpClient api, JsonSerializerOptions json)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _json = json ?? new JsonSerializerOptions(JsonSerializerDefaults.Web);
    }

    private static string PathOf(string fahrzeugId) => $"fahrzeug/{Uri.EscapeDataString(fahrzeugId)}/maschinisten";

    public async Task<List<string>> GetIdsAsync(string fahrzeugId)
    {
        using var resp = await _api.GetAsync(PathOf(fahrzeugId));
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<List<string>>(_json) ?? new List<string>();
    }

    public async Task<List<string>> ReplaceAsync(string fahrzeugId, IEnumerable<string> mitgliedIds)
    {
        var ids = mitgliedIds?.ToList() ?? new List<string>();
        using var resp = await _api.PutAsJsonAsync(PathOf(fahrzeugId), ids, _json);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<List<string>>(_json) ?? new List<string>();
    }
}
