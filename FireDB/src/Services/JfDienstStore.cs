/*
 * Wraps the jf-dienst HTTP endpoints in typed async calls for members, the calendar, events,
 * services, courses, participation, vehicle reservations and material loans. Each method builds a
 * relative path and sends one request through the shared HttpClient. It then calls
 * EnsureSuccessStatusCode, so any non-2xx status surfaces as an HttpRequestException, and where a
 * result is expected it deserializes the body with the shared JsonSerializerOptions. List reads
 * turn a JSON null body into an empty list, while create and update reads throw
 * InvalidOperationException, so callers never receive a null entity. The class holds no state
 * beyond the injected client and options and imposes no call order.
 */
using System.Net.Http.Json;
using System.Text.Json;
using FireDB.Models;

namespace FireDB.Services;

public class JfDienstStore
{
    /// <summary>
    /// Every path passed to this client is relative, so it needs a BaseAddress; without one the
    /// first request throws InvalidOperationException.
    /// </summary>
    private readonly HttpClient _api;
    /// <summary>
    /// Used both to serialize request bodies and to deserialize responses, so property naming
    /// matches in both directions.
    /// </summary>
    private readonly JsonSerializerOptions _json;
    /// <summary>
    /// Prefix for every route in this class except the vehicle conflict query, which is built
    /// without it.
    /// </summary>
    private const string BasePath = "jf-dienst";

    public JfDienstStore(HttpClient api, JsonSerializerOptions json)
    {
        _api = api;
        _json = json;
    }

    public async Task<List<JfMitgliedReadDto>> GetMitgliederAsync()
    {
        var resp = await _api.GetAsync($"{BasePath}/mitglieder");
        resp.EnsureSuccessStatusCode();
        // ReadFromJsonAsync yields null for a JSON null body, and ?? new() maps that to an empty
        // list so callers can enumerate without a null check; every list read below follows the
        // same pattern.
        return await resp.Content.ReadFromJsonAsync<List<JfMitgliedReadDto>>(_json) ?? new();
    }

    public async Task<List<JfDienstKalenderEintragDto>> GetKalenderAsync(int jahr, int monat)
    {
        // jahr and monat are sent as plain integers with no range check, so a value such as monat
        // 13 goes out unchanged and is left to the server to accept or reject.
        var resp = await _api.GetAsync($"{BasePath}/kalender?jahr={jahr}&monat={monat}");
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<List<JfDienstKalenderEintragDto>>(_json) ?? new();
    }

    public async Task<List<JfDienstVeranstaltungReadDto>> GetVeranstaltungenAsync()
    {
        var resp = await _api.GetAsync($"{BasePath}/veranstaltungen");
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<List<JfDienstVeranstaltungReadDto>>(_json) ?? new();
    }

    public async Task<JfDienstVeranstaltungReadDto> CreateVeranstaltungAsync(JfDienstVeranstaltungCreateDto dto)
    {
        var resp = await _api.PostAsJsonAsync($"{BasePath}/veranstaltungen", dto, _json);
        resp.EnsureSuccessStatusCode();
        // The body is read only after a success status; a null result means a 2xx answer carried
        // JSON null, and this is turned into an exception so the non-nullable return type holds.
        return await resp.Content.ReadFromJsonAsync<JfDienstVeranstaltungReadDto>(_json)
            ?? throw new InvalidOperationException("Die Veranstaltung konnte nicht gelesen werden.");
    }

    public async Task<JfDienstVeranstaltungReadDto> UpdateVeranstaltungAsync(string veranstaltungId, JfDienstVeranstaltungUpdateDto dto)
    {
        // The id is inserted into the path without escaping, so it is expected to contain only
        // path-safe characters.
        var resp = await _api.PutAsJsonAsync($"{BasePath}/veranstaltungen/{veranstaltungId}", dto, _json);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<JfDienstVeranstaltungReadDto>(_json)
            ?? throw new InvalidOperationException("Die Veranstaltung konnte nicht gelesen werden.");
    }

    public async Task<List<JfDienstDienstReadDto>> GetDiensteAsync()
    {
        var resp = await _api.GetAsync($"{BasePath}/dienste");
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<List<JfDienstDienstReadDto>>(_json) ?? new();
    }

    public async Task<JfDienstDienstReadDto> CreateDienstAsync(JfDienstDienstCreateDto dto)
    {
        var resp = await _api.PostAsJsonAsync($"{BasePath}/dienste", dto, _json);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<JfDienstDienstReadDto>(_json)
            ?? throw new InvalidOperationException("Der Dienst konnte nicht gelesen werden.");
    }

    public async Task<JfDienstDienstReadDto> UpdateDienstAsync(string dienstId, JfDienstDienstUpdateDto dto)
    {
        // As with events, the id goes into the path unescaped.
        var resp = await _api.PutAsJsonAsync($"{BasePath}/dienste/{dienstId}", dto, _json);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<JfDienstDienstReadDto>(_json)
            ?? throw new InvalidOperationException("Der Dienst konnte nicht gelesen werden.");
    }

    public async Task<List<JfDienstTeilnahmeDienstDto>> GetDienstteilnahmenAsync()
    {
        var resp = await _api.GetAsync($"{BasePath}/dienstteilnahmen");
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<List<JfDienstTeilnahmeDienstDto>>(_json) ?? new();
    }

    /// <summary>
    /// Returns only the ids of the services the member is assigned to, not full DTOs.
    /// </summary>
    public async Task<List<string>> GetMitgliedDienstIdsAsync(string mitgliedId)
    {
        // EscapeDataString keeps the id inside a single path segment, for example "a/b" becomes
        // "a%2Fb".
        var resp = await _api.GetAsync($"{BasePath}/dienstteilnahmen/mitglied/{Uri.EscapeDataString(mitgliedId)}");
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<List<string>>(_json) ?? new();
    }

    /// <summary>
    /// Uses PUT on the member route with the whole assignment DTO; no body is read back, so success
    /// is signalled only by the absence of an exception.
    /// </summary>
    public async Task ReplaceMitgliedDienstteilnahmenAsync(string mitgliedId, JfDienstTeilnahmeZuweisungDto dto)
    {
        var resp = await _api.PutAsJsonAsync($"{BasePath}/dienstteilnahmen/mitglied/{Uri.EscapeDataString(mitgliedId)}", dto, _json);
        resp.EnsureSuccessStatusCode();
    }

    public async Task<List<JfDienstTeilnahmeExportDto>> GetDienstteilnahmenExportdatenAsync()
    {
        var resp = await _api.GetAsync($"{BasePath}/dienstteilnahmen/exportdaten");
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<List<JfDienstTeilnahmeExportDto>>(_json) ?? new();
    }

    public async Task<List<JfDienstLehrgangReadDto>> GetLehrgaengeAsync()
    {
        var resp = await _api.GetAsync($"{BasePath}/lehrgaenge");
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<List<JfDienstLehrgangReadDto>>(_json) ?? new();
    }

    public async Task<JfDienstLehrgangReadDto> CreateLehrgangAsync(JfDienstLehrgangCreateDto dto)
    {
        var resp = await _api.PostAsJsonAsync($"{BasePath}/lehrgaenge", dto, _json);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<JfDienstLehrgangReadDto>(_json)
            ?? throw new InvalidOperationException("Der Lehrgang konnte nicht gelesen werden.");
    }

    public async Task<JfDienstLehrgangReadDto> UpdateLehrgangAsync(string lehrgangId, JfDienstLehrgangUpdateDto dto)
    {
        // The course id is inserted unescaped as well.
        var resp = await _api.PutAsJsonAsync($"{BasePath}/lehrgaenge/{lehrgangId}", dto, _json);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<JfDienstLehrgangReadDto>(_json)
            ?? throw new InvalidOperationException("Der Lehrgang konnte nicht gelesen werden.");
    }

    /// <summary>
    /// Checks vehicle reservation conflicts for a period given as separate date and time parts; the
    /// route sits at the client root, not under jf-dienst.
    /// </summary>
    public async Task<List<JfDienstFahrzeugKonfliktDto>> GetFahrzeugKonflikteAsync(
        DateTime startDate,
        TimeSpan startTime,
        DateTime endDate,
        TimeSpan endTime)
    {
        // Dates are formatted as yyyy-MM-dd, so any time of day inside startDate or endDate is
        // ignored, and times are formatted as hh:mm:ss and then escaped. For example, 7 h 30 min
        // becomes "07:30:00" and is sent as "07%3A30%3A00". The hh specifier prints only the Hours
        // component, so a TimeSpan of 25 hours is sent as "01:00:00" with its day part dropped.
        var path =
            $"fahrzeug-reservierungen/konflikte" +
            $"?start_date={startDate:yyyy-MM-dd}" +
            $"&start_time={Uri.EscapeDataString(startTime.ToString(@"hh\:mm\:ss"))}" +
            $"&end_date={endDate:yyyy-MM-dd}" +
            $"&end_time={Uri.EscapeDataString(endTime.ToString(@"hh\:mm\:ss"))}";

        var resp = await _api.GetAsync(path);
        resp.EnsureSuccessStatusCode();

        return await resp.Content.ReadFromJsonAsync<List<JfDienstFahrzeugKonfliktDto>>(_json) ?? new();
    }

    /// <summary>
    /// This general reservation route is separate from the Dienst and Lehrgang variants below, each
    /// of which has its own create DTO, route and response type.
    /// </summary>
    public async Task<JfDienstFahrzeugReservierungDto> CreateFahrzeugReservierungAsync(JfDienstFahrzeugReservierungCreateDto dto)
    {
        var resp = await _api.PostAsJsonAsync($"{BasePath}/fahrzeug-reservierungen", dto, _json);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<JfDienstFahrzeugReservierungDto>(_json)
            ?? throw new InvalidOperationException("Die Fahrzeug-Reservierung konnte nicht gelesen werden.");
    }

    public async Task<JfDienstDienstFahrzeugReservierungDto> CreateDienstFahrzeugReservierungAsync(JfDienstDienstFahrzeugReservierungCreateDto dto)
    {
        var resp = await _api.PostAsJsonAsync($"{BasePath}/dienst-fahrzeug-reservierungen", dto, _json);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<JfDienstDienstFahrzeugReservierungDto>(_json)
            ?? throw new InvalidOperationException("Die Dienst-Fahrzeugreservierung konnte nicht gelesen werden.");
    }

    public async Task<JfDienstLehrgangFahrzeugReservierungDto> CreateLehrgangFahrzeugReservierungAsync(JfDienstLehrgangFahrzeugReservierungCreateDto dto)
    {
        var resp = await _api.PostAsJsonAsync($"{BasePath}/lehrgang-fahrzeug-reservierungen", dto, _json);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<JfDienstLehrgangFahrzeugReservierungDto>(_json)
            ?? throw new InvalidOperationException("Die Lehrgang-Fahrzeugreservierung konnte nicht gelesen werden.");
    }

    /// <summary>
    /// An optional filter: a null, empty or whitespace-only id omits the query and requests the
    /// full list; otherwise an id such as "x y" is sent as veranstaltung_id=x%20y.
    /// </summary>
    public async Task<List<JfDienstMaterialAusleiheDto>> GetMaterialAusleihenAsync(string? veranstaltungId = null)
    {
        var path = $"{BasePath}/material-ausleihen";
        if (!string.IsNullOrWhiteSpace(veranstaltungId))
            path += $"?veranstaltung_id={Uri.EscapeDataString(veranstaltungId)}";

        var resp = await _api.GetAsync(path);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<List<JfDienstMaterialAusleiheDto>>(_json) ?? new();
    }

    public async Task<JfDienstMaterialAusleiheDto> CreateMaterialAusleiheAsync(JfDienstMaterialAusleiheCreateDto dto)
    {
        var resp = await _api.PostAsJsonAsync($"{BasePath}/material-ausleihen", dto, _json);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<JfDienstMaterialAusleiheDto>(_json)
            ?? throw new InvalidOperationException("Die Materialausleihe konnte nicht gelesen werden.");
    }

    /// <summary>
    /// Nothing is returned; any non-2xx status throws HttpRequestException.
    /// </summary>
    public async Task DeleteMaterialAusleiheAsync(string ausleiheId)
    {
        var resp = await _api.DeleteAsync($"{BasePath}/material-ausleihen/{Uri.EscapeDataString(ausleiheId)}");
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Same filter rule as GetMaterialAusleihenAsync, keyed by dienst_id.
    /// </summary>
    public async Task<List<JfDienstDienstMaterialAusleiheDto>> GetDienstMaterialAusleihenAsync(string? dienstId = null)
    {
        var path = $"{BasePath}/dienst-material-ausleihen";
        if (!string.IsNullOrWhiteSpace(dienstId))
            path += $"?dienst_id={Uri.EscapeDataString(dienstId)}";

        var resp = await _api.GetAsync(path);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<List<JfDienstDienstMaterialAusleiheDto>>(_json) ?? new();
    }

    public async Task<JfDienstDienstMaterialAusleiheDto> CreateDienstMaterialAusleiheAsync(JfDienstDienstMaterialAusleiheCreateDto dto)
    {
        var resp = await _api.PostAsJsonAsync($"{BasePath}/dienst-material-ausleihen", dto, _json);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<JfDienstDienstMaterialAusleiheDto>(_json)
            ?? throw new InvalidOperationException("Die Dienst-Materialausleihe konnte nicht gelesen werden.");
    }

    /// <summary>
    /// The id is escaped into the path; failure surfaces only as an exception.
    /// </summary>
    public async Task DeleteDienstMaterialAusleiheAsync(string ausleiheId)
    {
        var resp = await _api.DeleteAsync($"{BasePath}/dienst-material-ausleihen/{Uri.EscapeDataString(ausleiheId)}");
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Same filter rule, keyed by lehrgang_id.
    /// </summary>
    public async Task<List<JfDienstLehrgangMaterialAusleiheDto>> GetLehrgangMaterialAusleihenAsync(string? lehrgangId = null)
    {
        var path = $"{BasePath}/lehrgang-material-ausleihen";
        if (!string.IsNullOrWhiteSpace(lehrgangId))
            path += $"?lehrgang_id={Uri.EscapeDataString(lehrgangId)}";

        var resp = await _api.GetAsync(path);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<List<JfDienstLehrgangMaterialAusleiheDto>>(_json) ?? new();
    }

    public async Task<JfDienstLehrgangMaterialAusleiheDto> CreateLehrgangMaterialAusleiheAsync(JfDienstLehrgangMaterialAusleiheCreateDto dto)
    {
        var resp = await _api.PostAsJsonAsync($"{BasePath}/lehrgang-material-ausleihen", dto, _json);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<JfDienstLehrgangMaterialAusleiheDto>(_json)
            ?? throw new InvalidOperationException("Die Lehrgang-Materialausleihe konnte nicht gelesen werden.");
    }

    public async Task DeleteLehrgangMaterialAusleiheAsync(string ausleiheId)
    {
        var resp = await _api.DeleteAsync($"{BasePath}/lehrgang-material-ausleihen/{Uri.EscapeDataString(ausleiheId)}");
        resp.EnsureSuccessStatusCode();
    }
}
