/*
 * Posts vehicle status events for a FELIS operation and lists the vehicles bound to an operation.
 * It also defines the record that those list rows are deserialized into. The posting call
 * serializes the event as JSON, returns nothing on success and reads the response body only to
 * report it in an ApiException on failure. The list call sends no request at all when the
 * operation number is blank. The record maps the server's snake_case JSON names onto its
 * properties through JsonPropertyName attributes.
 */
using System.Text.Json.Serialization;
using System.Collections.Generic;
using System.Net.Http;
using FireDB.Client.Http;
using FireDB.Client.Json;

namespace FireDB.Client.Api;

/// <summary>
/// Typed client for FELIS operation vehicle status events and bound vehicles.
/// </summary>
public sealed class FelisEinsatzFahrzeugApiClient
{
    private readonly HttpClient httpClient;
    private readonly IApiRequestUriResolver uriResolver;

    public FelisEinsatzFahrzeugApiClient(HttpClient httpClient)
        : this(httpClient, new HttpClientBaseAddressUriResolver(httpClient))
    {
    }

    public FelisEinsatzFahrzeugApiClient(HttpClient httpClient, IApiRequestUriResolver uriResolver)
    {
        // Null dependencies are rejected at construction, in the same way as the other API clients
        // here.
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        this.uriResolver = uriResolver ?? throw new ArgumentNullException(nameof(uriResolver));
    }

    public async Task SendStatusAsync(
        FelisEinsatzFahrzeugEventCreateDto request,
        CancellationToken cancellationToken = default)
    {
        // A null request fails before any HTTP call is made.
        ArgumentNullException.ThrowIfNull(request);

        using HttpResponseMessage response = await httpClient
            .PostAsync(
                uriResolver.Resolve("felis/einsatz/fahrzeuge/events"),
                JsonDefaults.CreateJsonContent(request),
                cancellationToken)
            .ConfigureAwait(false);

        // The body is read on every response but used only as the exception text when the status
        // is not a success; on success it is discarded.
        string content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new ApiException(response.StatusCode, content);
        }
    }

    public async Task<IReadOnlyList<FelisEinsatzBoundVehicleDto>> GetBoundVehiclesAsync(
        string einsatznummer,
        CancellationToken cancellationToken = default)
    {
        // A null, empty or whitespace operation number returns an empty list without contacting
        // the server, so callers need no guard of their own.
        if (string.IsNullOrWhiteSpace(einsatznummer))
        {
            return [];
        }

        // The operation number is escaped so that characters such as "/" stay inside a single path
        // segment.
        string route = $"felis/einsatz/{Uri.EscapeDataString(einsatznummer)}/fahrzeuge/bound";
        using HttpResponseMessage response = await httpClient
            .GetAsync(uriResolver.Resolve(route), cancellationToken)
            .ConfigureAwait(false);

        string content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new ApiException(response.StatusCode, content);
        }

        // A null deserialization result becomes an empty list, matching the blank-number case
        // above.
        return JsonDefaults.Deserialize<List<FelisEinsatzBoundVehicleDto>>(content) ?? [];
    }
}

/// <summary>
/// Vehicle row bound to a FELIS operation.
/// </summary>
public sealed record FelisEinsatzBoundVehicleDto
{
    /// <summary>FELIS operation number.</summary>
    [JsonPropertyName("einsatznummer")]
    public string Einsatznummer { get; init; } = string.Empty;

    /// <summary>Vehicle id.</summary>
    [JsonPropertyName("fahrzeug_id")]
    public string FahrzeugId { get; init; } = string.Empty;

    /// <summary>Vehicle callsign.</summary>
    [JsonPropertyName("fahrzeug_kennung")]
    public string? FahrzeugKennung { get; init; }

    /// <summary>Vehicle type.</summary>
    [JsonPropertyName("fahrzeug_typ")]
    public string? FahrzeugTyp { get; init; }

    /// <summary>Current FMS status.</summary>
    [JsonPropertyName("fms_status")]
    public int FmsStatus { get; init; }

    /// <summary>Binding timestamp.</summary>
    [JsonPropertyName("bound_at_utc")]
    public DateTimeOffset? BoundAtUtc { get; init; }

    /// <summary>Vehicle commander.</summary>
    [JsonPropertyName("fahrzeugfuehrer")]
    public string? Fahrzeugfuehrer { get; init; }

    /// <summary>Command staff count.</summary>
    [JsonPropertyName("fuehrungskraefte")]
    public int Fuehrungskraefte { get; init; }

    /// <summary>Crew strength.</summary>
    [JsonPropertyName("mannschaft_staerke")]
    public int MannschaftStaerke { get; init; }

    /// <summary>Total strength.</summary>
    [JsonPropertyName("staerke")]
    public int Staerke { get; init; }

    /// <summary>Respiratory-protection crew count.</summary>
    [JsonPropertyName("pa_traeger")]
    public int PaTraeger { get; init; }
}
