using System.Net.Http.Json;
using System.Text.Json;
using FELIS.Module.Models;

namespace FELIS.Module.Services;

/// <summary>
/// Saves the crew details of a vehicle bound to an incident (commander, strength, breathing
/// apparatus wearers, section); one record per incident and vehicle, replaced on each save.
/// </summary>
public sealed class FelisEinsatzFahrzeugDetailsStore
{
    private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;

    public FelisEinsatzFahrzeugDetailsStore(HttpClient http)
    {
        _http = http;
    }

    public async Task UpsertAsync(FelisEinsatzFahrzeugDetailsUpsertDto dto, CancellationToken ct = default)
    {
        var path = $"/felis/einsatz/{Uri.EscapeDataString(dto.einsatznummer)}/fahrzeuge/{Uri.EscapeDataString(dto.fahrzeug_id)}/details";
        using var resp = await _http.PutAsJsonAsync(path, dto, _json, ct);
        resp.EnsureSuccessStatusCode();
    }
}
