/*
 * Fetches two per-member lists: the vehicle ids the member is a machinist for, and the member's
 * vehicle instruction records. Both methods return an empty list instead of failing when the
 * member id is blank, the HttpClient has no BaseAddress, or the request or its deserialisation
 * throws. Cancellation is the one exception, and it is passed on to the caller.
 */
using System.Net.Http.Json;
using System.Text.Json;
using FireDB.Models;
using FireDB.Serialization;

namespace FireDB.Services;

public sealed class MitgliedMaschinistenAnzeigeStore
{
    private readonly HttpClient _http;
    private readonly JsonSerializerOptions _json;

    public MitgliedMaschinistenAnzeigeStore(HttpClient http, JsonSerializerOptions? json = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _json = json ?? JsonDefaults.Options;
    }

    public async Task<IReadOnlyList<string>> GetFahrzeugIdsAsync(string mitgliedId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(mitgliedId))
            return Array.Empty<string>();
        // Without a BaseAddress the relative path cannot be resolved, so an empty result is
        // returned instead of letting the request throw.
        if (_http.BaseAddress == null)
            return Array.Empty<string>();

        var rel = "mitglied-quavivel/" + Uri.EscapeDataString(mitgliedId) + "/maschinisten_fahrzeuge";
        var absolute = new Uri(_http.BaseAddress, rel).ToString();
        MitgliedMaschinistenFahrzeugeDto? dto = null;
        try
        {
            dto = await _http.GetFromJsonAsync<MitgliedMaschinistenFahrzeugeDto>(rel, _json, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that callers can stop cleanly, unlike every other
            // failure.
            throw;
        }
        catch (Exception)
        {
            // HTTP errors and malformed JSON are both reported as "no vehicles".
            return Array.Empty<string>();
        }

        // Blank entries are dropped and the rest are trimmed; for example [" 12 ", "", "A3"]
        // becomes ["12", "A3"].
        var list = (dto?.fahrzeug_ids ?? new List<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .ToList();
        return list.Count > 0 ? list : Array.Empty<string>();
    }

    public async Task<IReadOnlyList<MitgliedFahrzeugEinweisungDto>> GetEinweisungenAsync(string mitgliedId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(mitgliedId))
            return Array.Empty<MitgliedFahrzeugEinweisungDto>();
        if (_http.BaseAddress == null)
            return Array.Empty<MitgliedFahrzeugEinweisungDto>();

        var rel = "mitglied-quavivel/" + Uri.EscapeDataString(mitgliedId) + "/fahrzeug_einweisungen";
        var absolute = new Uri(_http.BaseAddress, rel).ToString();
        try
        {
            List<MitgliedFahrzeugEinweisungDto>? list =
                await _http.GetFromJsonAsync<List<MitgliedFahrzeugEinweisungDto>>(rel, _json, ct).ConfigureAwait(false);
            return list != null ? list : Array.Empty<MitgliedFahrzeugEinweisungDto>();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            // Any non-cancellation failure is reported as "no instructions" with an empty list.
            return Array.Empty<MitgliedFahrzeugEinweisungDto>();
        }
    }
}
