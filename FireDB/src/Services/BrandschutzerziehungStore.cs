/*
 * Client for the fire-safety education routes. Each public method only assembles a relative path,
 * escaping string ids, and hands it to one of three private helpers: list reads, JSON-bodied sends
 * and deletes. All three pass the response through EnsureSuccessAsync, which turns a failure into
 * an HttpRequestException. Its message is the server's detail text, else the raw body, else a
 * status line. Responses are disposed once read.
 */
using System.Net.Http.Json;
using System.Text.Json;
using FireDB.Models;

namespace FireDB.Services;

/// <summary>
/// Fire-safety education endpoints under "brandschutzerziehung": educators, events (per month or
/// all), vehicle reservations, teaching materials (Unterlagen) and their stock movements.
/// Failures throw HttpRequestException with the server's "detail" text when it sends one.
/// </summary>
public class BrandschutzerziehungStore
{
    private readonly HttpClient _api;
    private readonly JsonSerializerOptions _json;
    private const string BasePath = "brandschutzerziehung";

    public BrandschutzerziehungStore(HttpClient api, JsonSerializerOptions json)
    {
        _api = api;
        _json = json;
    }

    public Task<List<BrandschutzerziehungErzieherDto>> GetErzieherAsync()
        => GetListAsync<BrandschutzerziehungErzieherDto>($"{BasePath}/erzieher");

    /// <summary>
    /// jahr and monat go into the query as given, unpadded and unchecked, so month 3 is sent as
    /// "monat=3".
    /// </summary>
    public Task<List<BrandschutzerziehungVeranstaltungReadDto>> GetVeranstaltungenAsync(int jahr, int monat)
        => GetListAsync<BrandschutzerziehungVeranstaltungReadDto>($"{BasePath}/veranstaltungen?jahr={jahr}&monat={monat}");

    public Task<List<BrandschutzerziehungVeranstaltungReadDto>> GetAlleVeranstaltungenAsync()
        => GetListAsync<BrandschutzerziehungVeranstaltungReadDto>($"{BasePath}/veranstaltungen");

    public Task<BrandschutzerziehungVeranstaltungReadDto> CreateVeranstaltungAsync(BrandschutzerziehungVeranstaltungCreateDto dto)
        => SendAsync<BrandschutzerziehungVeranstaltungReadDto>(HttpMethod.Post, $"{BasePath}/veranstaltungen", dto);

    public Task<BrandschutzerziehungVeranstaltungReadDto> UpdateVeranstaltungAsync(string veranstaltungId, BrandschutzerziehungVeranstaltungUpdateDto dto)
        => SendAsync<BrandschutzerziehungVeranstaltungReadDto>(HttpMethod.Put, $"{BasePath}/veranstaltungen/{Uri.EscapeDataString(veranstaltungId)}", dto);

    public Task DeleteVeranstaltungAsync(string veranstaltungId)
        => DeleteAsync($"{BasePath}/veranstaltungen/{Uri.EscapeDataString(veranstaltungId)}");

    /// <summary>
    /// Vehicle bookings overlapping the window, from the shared reservation route (as the youth
    /// brigade store asks it).
    /// </summary>
    public Task<List<JfDienstFahrzeugKonfliktDto>> GetFahrzeugKonflikteAsync(DateTime startDate, TimeSpan startTime, DateTime endDate, TimeSpan endTime)
        => GetListAsync<JfDienstFahrzeugKonfliktDto>(
            "fahrzeug-reservierungen/konflikte" +
            $"?start_date={startDate:yyyy-MM-dd}" +
            $"&start_time={Uri.EscapeDataString(startTime.ToString(@"hh\:mm\:ss"))}" +
            $"&end_date={endDate:yyyy-MM-dd}" +
            $"&end_time={Uri.EscapeDataString(endTime.ToString(@"hh\:mm\:ss"))}");

    public Task<BrandschutzerziehungFahrzeugReservierungDto> CreateFahrzeugReservierungAsync(BrandschutzerziehungFahrzeugReservierungCreateDto dto)
        => SendAsync<BrandschutzerziehungFahrzeugReservierungDto>(HttpMethod.Post, $"{BasePath}/fahrzeug-reservierungen", dto);

    public Task DeleteFahrzeugReservierungAsync(string reservierungId)
        => DeleteAsync($"{BasePath}/fahrzeug-reservierungen/{Uri.EscapeDataString(reservierungId)}");

    public Task<List<BrandschutzerziehungUnterlageReadDto>> GetUnterlagenAsync()
        => GetListAsync<BrandschutzerziehungUnterlageReadDto>($"{BasePath}/unterlagen");

    public Task<BrandschutzerziehungUnterlageReadDto> CreateUnterlageAsync(BrandschutzerziehungUnterlageCreateDto dto)
        => SendAsync<BrandschutzerziehungUnterlageReadDto>(HttpMethod.Post, $"{BasePath}/unterlagen", dto);

    public Task<BrandschutzerziehungUnterlageReadDto> UpdateUnterlageAsync(string unterlageId, BrandschutzerziehungUnterlageUpdateDto dto)
        => SendAsync<BrandschutzerziehungUnterlageReadDto>(HttpMethod.Put, $"{BasePath}/unterlagen/{Uri.EscapeDataString(unterlageId)}", dto);

    public Task DeleteUnterlageAsync(string unterlageId)
        => DeleteAsync($"{BasePath}/unterlagen/{Uri.EscapeDataString(unterlageId)}");

    public Task<BrandschutzerziehungUnterlageBewegungReadDto> CreateUnterlageBewegungAsync(BrandschutzerziehungUnterlageBewegungCreateDto dto)
        => SendAsync<BrandschutzerziehungUnterlageBewegungReadDto>(HttpMethod.Post, $"{BasePath}/unterlagen-bewegungen", dto);

    /// <summary>
    /// Reports the quantity actually used for a movement that was planned for an event.
    /// </summary>
    public Task<BrandschutzerziehungUnterlageBewegungReadDto> ConfirmUnterlageVerbrauchAsync(string bewegungId, BrandschutzerziehungUnterlageVerbrauchConfirmDto dto)
        => SendAsync<BrandschutzerziehungUnterlageBewegungReadDto>(HttpMethod.Patch, $"{BasePath}/unterlagen-bewegungen/{Uri.EscapeDataString(bewegungId)}", dto);

    public Task DeleteUnterlageBewegungAsync(string bewegungId)
        => DeleteAsync($"{BasePath}/unterlagen-bewegungen/{Uri.EscapeDataString(bewegungId)}");

    /// <summary>
    /// Shared reader for every list route. The response is disposed after decoding, and a JSON null
    /// body returns a new empty list.
    /// </summary>
    private async Task<List<T>> GetListAsync<T>(string path)
    {
        using var resp = await _api.GetAsync(path);
        await EnsureSuccessAsync(resp);
        return await resp.Content.ReadFromJsonAsync<List<T>>(_json) ?? new();
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object dto)
    {
        // The content is serialized with dto.GetType(), so all properties of the concrete DTO are
        // written even though the parameter is typed object. A null dto fails here, before any
        // request is sent.
        using var req = new HttpRequestMessage(method, path) { Content = JsonContent.Create(dto, dto.GetType(), options: _json) };
        using var resp = await _api.SendAsync(req);
        await EnsureSuccessAsync(resp);
        // The null-forgiving operator only quiets the compiler, so a JSON null body is returned as
        // null.
        return (await resp.Content.ReadFromJsonAsync<T>(_json))!;
    }

    private async Task DeleteAsync(string path)
    {
        using var resp = await _api.DeleteAsync(path);
        await EnsureSuccessAsync(resp);
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage resp)
    {
        if (resp.IsSuccessStatusCode) return;
        // The body is read before parsing so it remains available as the fallback message.
        var body = await resp.Content.ReadAsStringAsync();
        try
        {
            // An empty or non-JSON body makes Parse throw JsonException, and the catch keeps the
            // raw body as the message. Only a string "detail" on a root object replaces the body:
            // {"detail":"Fahrzeug belegt"} gives "Fahrzeug belegt", while an array-valued detail
            // leaves the whole JSON as the message.
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("detail", out var d)
                && d.ValueKind == JsonValueKind.String)
                body = d.GetString() ?? body;
        }
        catch (JsonException)
        {
        }
        // A blank body falls back to a line such as "Serverfehler: 404 Not Found". The exception
        // carries no StatusCode, so callers can only inspect its text.
        throw new HttpRequestException(string.IsNullOrWhiteSpace(body)
            ? $"Serverfehler: {(int)resp.StatusCode} {resp.ReasonPhrase}"
            : body);
    }
}
