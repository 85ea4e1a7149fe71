using FireDB.Client.Http;
using FireDB.Client.Json;
using FireDB.Shared.DTOs.Einsatz;
using FireDB.Shared.Validation;

namespace FireDB.Client.Api;

/// <summary>
/// Typed client for current telemetry emergency endpoints.
/// </summary>
public sealed class EinsatzApiClient
{
    private readonly HttpClient httpClient;
    private readonly IApiRequestUriResolver uriResolver;

    /// <summary>
    /// Creates a client for FireBuddy API endpoints backed by FireDB.
    /// </summary>
    public EinsatzApiClient(HttpClient httpClient)
        : this(httpClient, new HttpClientBaseAddressUriResolver(httpClient))
    {
    }

    /// <summary>
    /// Creates a client for FireBuddy API endpoints backed by FireDB, using an explicit URI resolver.
    /// </summary>
    public EinsatzApiClient(HttpClient httpClient, IApiRequestUriResolver uriResolver)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        this.uriResolver = uriResolver ?? throw new ArgumentNullException(nameof(uriResolver));
    }

    /// <summary>
    /// Reads active emergencies from the current FireDB emergency endpoint.
    /// When the API has no active emergency, it returns an HTTP 404 body; the FireBuddy client
    /// treats that documented absence as an empty collection rather than an operational error.
    /// </summary>
    public async Task<IReadOnlyList<EinsatzSummaryDto>> GetActiveEinsaetzeAsync(
        CancellationToken cancellationToken = default)
    {
        var detail = await GetEinsatzListAsync(cancellationToken).ConfigureAwait(false);

        return detail
            .Select(ToSummary)
            .Where(einsatz => EinsatzValidation.IsValidEinsatznummer(einsatz.Einsatznummer))
            .ToList();
    }

    public async Task<EinsatzDetailDto?> GetEinsatzAsync(
        string einsatznummer,
        CancellationToken cancellationToken = default)
    {
        // The number is validated before fetching, but the lookup itself loads the whole active
        // list and searches it on the client side.
        if (!EinsatzValidation.IsValidEinsatznummer(einsatznummer))
        {
            throw new ArgumentException(
                $"Einsatznummer must not be empty and must be within the configured length.",
                nameof(einsatznummer));
        }

        var einsaetze = await GetEinsatzListAsync(cancellationToken).ConfigureAwait(false);

        // The match ignores case; when several entries match, the first one in server order is
        // returned, and null when none match.
        return einsaetze.FirstOrDefault(einsatz =>
            string.Equals(einsatz.Einsatznummer, einsatznummer, StringComparison.OrdinalIgnoreCase));
    }

    private async Task<IReadOnlyList<EinsatzDetailDto>> GetEinsatzListAsync(CancellationToken cancellationToken)
    {
        // The trailing slash is appended on purpose, so the request goes to "einsatz/" rather than
        // "einsatz".
        var route = ToRelativeRoute("/einsatz") + "/";
        var requestUri = uriResolver.Resolve(route);

        using var response = await httpClient.GetAsync(requestUri, cancellationToken).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        // A 404 means there is no active emergency and is checked before the success test, so it
        // yields an empty list instead of an exception.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return Array.Empty<EinsatzDetailDto>();
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new ApiException(response.StatusCode, json);
        }

        return JsonDefaults.Deserialize<List<EinsatzDetailDto>>(json) ?? [];
    }

    private static EinsatzSummaryDto ToSummary(EinsatzDetailDto detail)
    {
        return new EinsatzSummaryDto
        {
            EinsatzId = detail.EinsatzId,
            Einsatznummer = detail.Einsatznummer,
            Schadenart = detail.Schadenart,
            Alarmstichwort = detail.Alarmstichwort,
            Strasse = detail.Strasse,
            Adresse = detail.Strasse,
            Postleitzahl = detail.Postleitzahl,
            Ort = detail.Ort,
            Alarmart = detail.Alarmart,
            Einsatzstartdatum = detail.Einsatzstartdatum,
            Einsatzstartuhrzeit = detail.Einsatzstartuhrzeit,
            AlarmTimeUtc = detail.AlarmTimeUtc
        };
    }

    private static string ToRelativeRoute(string route)
    {
        return route.TrimStart('/');
    }
}
