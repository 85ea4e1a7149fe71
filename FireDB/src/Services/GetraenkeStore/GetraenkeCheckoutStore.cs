/*
 * Sends a drinks sale for one member to the checkout endpoint and returns the server's result.
 * CheckoutAsync checks the member id and that at least one position is present, fills in a missing
 * sale date, posts the dto and turns any non-success status into an HttpRequestException built by
 * ToHttpEx.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using FireDB.Models.GetraenkeModels;

namespace FireDB.Services.GetraenkeStore;

public sealed class GetraenkeCheckoutStore
{
    private readonly HttpClient _api;
    private readonly JsonSerializerOptions _json;
    private const string BasePath = "getraenke/checkout";

    public GetraenkeCheckoutStore(HttpClient api, JsonSerializerOptions json)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        // Unlike the bookkeeping client, null options do not throw here; the web defaults
        // (camelCase names, case-insensitive reading) are used instead.
        _json = json ?? new JsonSerializerOptions(JsonSerializerDefaults.Web);
    }

    public async Task<GetraenkeCheckoutResultDto> CheckoutAsync(GetraenkeCheckoutCreateDto dto)
    {
        if (dto == null) throw new ArgumentNullException(nameof(dto));
        if (string.IsNullOrWhiteSpace(dto.MitgliedId))
            throw new ArgumentException("MitgliedId ist leer.", nameof(dto));
        if (dto.Positionen == null || dto.Positionen.Count == 0)
            throw new ArgumentException("Positionen ist leer.", nameof(dto));

        // A missing sale date is set to today on the local clock, and this writes into the
        // caller's dto, so the caller sees the filled date after the call.
        dto.VerkaufDatum ??= DateOnly.FromDateTime(DateTime.Now);

        using var resp = await _api.PostAsJsonAsync(BasePath, dto, _json);
        if (!resp.IsSuccessStatusCode)
            throw await ToHttpEx("POST", BasePath, resp);

        var result = await resp.Content.ReadFromJsonAsync<GetraenkeCheckoutResultDto>(_json);
        if (result == null)
            throw new HttpRequestException("Leere Antwort vom Server (Checkout).");

        return result;
    }

    private static async Task<HttpRequestException> ToHttpEx(string verb, string url, HttpResponseMessage resp)
    {
        string body = "";
        try { body = await resp.Content.ReadAsStringAsync(); } catch { }
        return new HttpRequestException(
            $"{verb} {url} -> {(int)resp.StatusCode} {resp.ReasonPhrase}" +
            (string.IsNullOrWhiteSpace(body) ? "" : $" | Body: {body}"));
    }
}
