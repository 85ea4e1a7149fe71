/*
 * Loads the equipment compartments of one vehicle from the FireBuddy mobile API as a list. A blank
 * vehicle id throws ArgumentException, and a non-success response throws ApiException with its
 * status code and body.
 */
using FireDB.Client.Http;
using FireDB.Client.Json;
using FireDB.Shared.DTOs.FireBuddy;

namespace FireDB.Client.Api;

public sealed class FireBuddyBeladungApiClient
{
    private readonly HttpClient httpClient;
    private readonly IApiRequestUriResolver uriResolver;

    public FireBuddyBeladungApiClient(HttpClient httpClient)
        : this(httpClient, new HttpClientBaseAddressUriResolver(httpClient))
    {
    }

    public FireBuddyBeladungApiClient(HttpClient httpClient, IApiRequestUriResolver uriResolver)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        this.uriResolver = uriResolver ?? throw new ArgumentNullException(nameof(uriResolver));
    }

    public async Task<IReadOnlyList<FireBuddyGeraetefachDto>> GetForVehicleAsync(string fahrzeugId, CancellationToken cancellationToken = default)
    {
        // A blank id is rejected before any request is sent; a non-blank id is escaped but not
        // trimmed.
        if (string.IsNullOrWhiteSpace(fahrzeugId))
        {
            throw new ArgumentException("FahrzeugId must not be empty.", nameof(fahrzeugId));
        }

        var route = $"api/v1/mobile/firebuddy/fahrzeuge/{Uri.EscapeDataString(fahrzeugId)}/beladung";
        using var response = await httpClient.GetAsync(uriResolver.Resolve(route), cancellationToken).ConfigureAwait(false);
        var payload = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            throw new ApiException(response.StatusCode, payload);
        }

        // A null deserialization result becomes an empty list, so callers get a list object
        // instead of null.
        return JsonDefaults.Deserialize<List<FireBuddyGeraetefachDto>>(payload) ?? [];
    }
}
