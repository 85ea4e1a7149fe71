/*
 * Client for drinks invoices that checks ids and the create dto before sending: a blank id or a
 * null dto throws ArgumentException before any request. Each failed response becomes an
 * HttpRequestException built by ToHttpEx, with verb, path, status and body in its message. Reads
 * that must return an object throw on a JSON null answer, while list reads fall back to empty
 * lists. Booking goes to the accounting route rather than the invoice base path.
 */
using System.Net.Http.Json;
using System.Text.Json;
using FireDB.Models.GetraenkeModels;

namespace FireDB.Services.GetraenkeStore;

/// <summary>
/// Drinks invoices: list, detail, create, book, cancel (storno), delete, and the orders still
/// waiting for an invoice.
/// </summary>
public sealed class GetraenkeRechnungenStore
{
    private readonly HttpClient _api;
    private readonly JsonSerializerOptions _json;

    private const string BasePath = "getraenke/rechnungen";

    public GetraenkeRechnungenStore(HttpClient api, JsonSerializerOptions json)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        // A null options argument falls back to the web defaults: camelCase names and
        // case-insensitive property matching.
        _json = json ?? new JsonSerializerOptions(JsonSerializerDefaults.Web);
    }

    public async Task<List<GetraenkeRechnungReadDto>> GetAllAsync()
    {
        using var resp = await _api.GetAsync(BasePath);
        if (!resp.IsSuccessStatusCode)
            throw await ToHttpEx("GET", BasePath, resp);

        return await resp.Content.ReadFromJsonAsync<List<GetraenkeRechnungReadDto>>(_json)
               ?? new List<GetraenkeRechnungReadDto>();
    }

    public async Task<GetraenkeRechnungDetailDto> GetRechnungAsync(string rechnungId)
    {
        // Blank means null, empty or whitespace only, so "  " is rejected too.
        if (string.IsNullOrWhiteSpace(rechnungId))
            throw new ArgumentException("rechnungId ist leer.", nameof(rechnungId));

        string url = $"{BasePath}/{Uri.EscapeDataString(rechnungId)}";
        using var resp = await _api.GetAsync(url);
        if (!resp.IsSuccessStatusCode)
            throw await ToHttpEx("GET", url, resp);

        // A success with a JSON null body throws, so callers always get a detail object or an
        // exception.
        return await resp.Content.ReadFromJsonAsync<GetraenkeRechnungDetailDto>(_json)
               ?? throw new HttpRequestException("Leere Antwort vom Server (Rechnung).");
    }

    public async Task<GetraenkeRechnungReadDto> CreateAsync(GetraenkeRechnungCreateDto dto)
    {
        if (dto == null) throw new ArgumentNullException(nameof(dto));

        using var resp = await _api.PostAsJsonAsync(BasePath, dto, _json);
        if (!resp.IsSuccessStatusCode)
            throw await ToHttpEx("POST", BasePath, resp);

        return await resp.Content.ReadFromJsonAsync<GetraenkeRechnungReadDto>(_json)
               ?? throw new HttpRequestException("Leere Antwort vom Server (Rechnung anlegen).");
    }

    /// <summary>
    /// Books all open positions of the invoice (stock in, cash box out) and returns the journal.
    /// </summary>
    public async Task<GetraenkeJournalDetailReadDto> BucheRechnungAsync(string rechnungId)
    {
        if (string.IsNullOrWhiteSpace(rechnungId))
            throw new ArgumentException("rechnungId ist leer.", nameof(rechnungId));

        // Booking lives under getraenke/buchhaltung, not under BasePath. The post has no body,
        // because the id in the path is all the route gets.
        string url = $"getraenke/buchhaltung/rechnung_buchen/{Uri.EscapeDataString(rechnungId)}";
        using var resp = await _api.PostAsync(url, content: null);
        if (!resp.IsSuccessStatusCode)
            throw await ToHttpEx("POST", url, resp);

        return await resp.Content.ReadFromJsonAsync<GetraenkeJournalDetailReadDto>(_json)
               ?? throw new HttpRequestException("Leere Antwort vom Server (rechnung_buchen).");
    }

    /// <summary>
    /// Cancels a booked invoice; a null remark cancels without one.
    /// </summary>
    public async Task StornoAsync(string rechnungId, string? bemerkung)
    {
        if (string.IsNullOrWhiteSpace(rechnungId))
            throw new ArgumentException("rechnungId ist leer.", nameof(rechnungId));

        string url = $"{BasePath}/{Uri.EscapeDataString(rechnungId)}/storno";
        // The remark travels inside the storno DTO; the answer body is not read, only its status.
        using var resp = await _api.PostAsJsonAsync(url, new GetraenkeRechnungStornoDto { bemerkung = bemerkung }, _json);
        if (!resp.IsSuccessStatusCode)
            throw await ToHttpEx("POST", url, resp);
    }

    public async Task DeleteAsync(string rechnungId)
    {
        if (string.IsNullOrWhiteSpace(rechnungId))
            throw new ArgumentException("rechnungId ist leer.", nameof(rechnungId));

        string url = $"{BasePath}/{Uri.EscapeDataString(rechnungId)}";
        using var resp = await _api.DeleteAsync(url);
        if (!resp.IsSuccessStatusCode)
            throw await ToHttpEx("DELETE", url, resp);
    }

    /// <summary>
    /// Orders placed that have no invoice yet (overdue and upcoming).
    /// </summary>
    public async Task<List<GetraenkeBestellungPickerDto>> GetBestellungenForPickerAsync()
    {
        // Picker route under the invoice base path; a JSON null answer becomes an empty list.
        string url = $"{BasePath}/bestellungen_for_picker";
        using var resp = await _api.GetAsync(url);
        if (!resp.IsSuccessStatusCode)
            throw await ToHttpEx("GET", url, resp);

        return await resp.Content.ReadFromJsonAsync<List<GetraenkeBestellungPickerDto>>(_json)
               ?? new List<GetraenkeBestellungPickerDto>();
    }

    private static async Task<HttpRequestException> ToHttpEx(string verb, string url, HttpResponseMessage resp)
    {
        string body = "";
        // A failure while reading the body is swallowed so the status line is still reported. The
        // empty body then drops the "| Body:" part.
        try { body = await resp.Content.ReadAsStringAsync(); } catch { }
        // Example message: "DELETE getraenke/rechnungen/R-5 -> 409 Conflict | Body: {...}". The
        // status code is only written into the text and is not set on the exception.
        return new HttpRequestException(
            $"{verb} {url} -> {(int)resp.StatusCode} {resp.ReasonPhrase}" +
            (string.IsNullOrWhiteSpace(body) ? "" : $" | Body: {body}"));
    }
}
