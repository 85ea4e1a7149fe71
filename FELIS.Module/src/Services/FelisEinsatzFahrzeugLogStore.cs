using System.Net.Http.Json;
using System.Text.Json;
using FELIS.Module.Models;
using FireDB.Client.Api;

namespace FELIS.Module.Services;

/// <summary>
/// Vehicle status log of an incident: logs status events and reads the vehicles bound to the
/// incident. Paths are relative, so the HttpClient needs a BaseAddress.
/// </summary>
public sealed class FelisEinsatzFahrzeugLogStore
{
    private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly FelisEinsatzFahrzeugApiClient _api;

    public FelisEinsatzFahrzeugLogStore(HttpClient http)
    {
        _http = http;
        _api = new FelisEinsatzFahrzeugApiClient(http);
    }

    public Task AddEventAsync(FelisEinsatzFahrzeugEventCreateDto dto, CancellationToken ct = default)
        => _api.SendStatusAsync(dto, ct);

    public async Task<List<FelisEinsatzBoundVehicleReadDto>> GetBoundVehiclesAsync(string einsatznummer, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(einsatznummer))
            throw new ArgumentException("einsatznummer fehlt", nameof(einsatznummer));

        return await _http.GetFromJsonAsync<List<FelisEinsatzBoundVehicleReadDto>>(
                   $"/felis/einsatz/{Uri.EscapeDataString(einsatznummer)}/fahrzeuge/bound", _json, ct)
               ?? new List<FelisEinsatzBoundVehicleReadDto>();
    }
}
