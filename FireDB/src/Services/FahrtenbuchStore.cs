using System.Net.Http.Json;
using System.Text.Json;
using FireDB.Models;

namespace FireDB.Services;

/// <summary>
/// A vehicle's logbook under "fahrtenbuch": entries, cancellation, correction, prefill defaults,
/// the drivers to pick from and the PDF export. Every call throws on a non-success status.
/// </summary>
public class FahrtenbuchStore
{
    private readonly HttpClient _api;
    private readonly JsonSerializerOptions _json;
    private const string BasePath = "fahrtenbuch";

    public FahrtenbuchStore(HttpClient api, JsonSerializerOptions json)
    {
        _api = api;
        _json = json;
    }

    /// <summary>The vehicle's entries; with onlyActive, cancelled entries are left out.</summary>
    public async Task<List<FahrtenbuchReadDto>> GetByFahrzeugAsync(string fahrzeugId, bool onlyActive = false, CancellationToken ct = default)
    {
        var resp = await _api.GetAsync($"{BasePath}/fahrzeug/{Uri.EscapeDataString(fahrzeugId)}?nur_aktiv={(onlyActive ? "true" : "false")}", ct);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<List<FahrtenbuchReadDto>>(_json, ct) ?? new();
    }

    public async Task<FahrtenbuchDefaultsDto?> GetDefaultsAsync(string fahrzeugId, CancellationToken ct = default)
    {
        var resp = await _api.GetAsync($"{BasePath}/fahrzeug/{Uri.EscapeDataString(fahrzeugId)}/defaults", ct);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<FahrtenbuchDefaultsDto>(_json, ct);
    }

    public async Task<List<FahrtenbuchMaschinistDto>> GetMaschinistenAsync(CancellationToken ct = default)
    {
        var resp = await _api.GetAsync($"{BasePath}/maschinisten", ct);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<List<FahrtenbuchMaschinistDto>>(_json, ct) ?? new();
    }

    public Task<FahrtenbuchReadDto?> CreateAsync(FahrtenbuchCreateDto dto, CancellationToken ct = default)
        => PostAsync(BasePath, dto, ct);

    /// <summary>Cancels an entry; it stays in the book, marked with the reason.</summary>
    public Task<FahrtenbuchReadDto?> StornoAsync(string eintragId, FahrtenbuchStornoDto dto, CancellationToken ct = default)
        => PostAsync($"{BasePath}/{Uri.EscapeDataString(eintragId)}/storno", dto, ct);

    /// <summary>Cancels an entry and writes the corrected one in its place.</summary>
    public Task<FahrtenbuchReadDto?> KorrekturAsync(string eintragId, FahrtenbuchKorrekturDto dto, CancellationToken ct = default)
        => PostAsync($"{BasePath}/{Uri.EscapeDataString(eintragId)}/korrektur", dto, ct);

    /// <summary>
    /// Has the server build the vehicle's logbook PDF, then downloads it. Callers name the
    /// cancelled-entries flag either way: includeStorno, or nurAktiv (its opposite).
    /// </summary>
    public async Task<(byte[] Bytes, string FileName)> DownloadExportPdfAsync(
        string fahrzeugId, bool includeStorno = false, CancellationToken ct = default, bool? nurAktiv = null)
    {
        includeStorno = nurAktiv is bool aktiv ? !aktiv : includeStorno;
        var resp = await _api.PostAsync(
            $"{BasePath}/fahrzeug/{Uri.EscapeDataString(fahrzeugId)}/export/pdf?include_storno={(includeStorno ? "true" : "false")}", null, ct);
        resp.EnsureSuccessStatusCode();
        var export = await resp.Content.ReadFromJsonAsync<FahrtenbuchPdfExportDto>(_json, ct)
            ?? throw new InvalidOperationException("Der PDF-Export lieferte keine Antwort.");
        var url = string.IsNullOrWhiteSpace(export.download_url)
            ? $"{BasePath}/export/{Uri.EscapeDataString(export.filename)}"
            : export.download_url;
        return (await _api.GetByteArrayAsync(url, ct), export.filename);
    }

    private async Task<FahrtenbuchReadDto?> PostAsync<TDto>(string path, TDto dto, CancellationToken ct)
    {
        var resp = await _api.PostAsJsonAsync(path, dto, _json, ct);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<FahrtenbuchReadDto>(_json, ct);
    }
}
