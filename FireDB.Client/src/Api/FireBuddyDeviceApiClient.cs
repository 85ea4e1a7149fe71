/*
 * Wraps the device-side FireBuddy mobile endpoints as typed async calls over a shared HttpClient.
 * Each call builds a relative route, turns it into a request URI through the
 * IApiRequestUriResolver, and sends the request. Except for the health check, each call reads the
 * whole body as a string before checking the status, so any ApiException carries the server's
 * text. The three calls that return device status share ReadStatusResponseAsync, and the others
 * repeat the same read-check-deserialize steps inline. The client keeps no state besides its two
 * injected objects, so its methods need no call order.
 */
using System.Net.Http.Json;
using FireDB.Client.Http;
using FireDB.Client.Json;
using FireDB.Shared.DTOs.Device;

namespace FireDB.Client.Api;

public sealed class FireBuddyDeviceApiClient
{
    private readonly HttpClient httpClient;
    private readonly IApiRequestUriResolver uriResolver;

    /// <summary>
    /// Builds request URIs from the HttpClient's own base address. Use the two-argument overload to
    /// supply a different resolver.
    /// </summary>
    public FireBuddyDeviceApiClient(HttpClient httpClient)
        : this(httpClient, new HttpClientBaseAddressUriResolver(httpClient))
    {
    }

    public FireBuddyDeviceApiClient(HttpClient httpClient, IApiRequestUriResolver uriResolver)
    {
        // Both dependencies are required. A null one fails here at construction instead of on the
        // first request.
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        this.uriResolver = uriResolver ?? throw new ArgumentNullException(nameof(uriResolver));
    }

    public async Task<bool> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        // The result depends only on whether the status is 2xx. The body is never read and error
        // statuses never throw, but transport failures and cancellation still propagate from
        // GetAsync.
        using var response = await httpClient.GetAsync(uriResolver.Resolve("health"), cancellationToken).ConfigureAwait(false);
        return response.IsSuccessStatusCode;
    }

    public async Task<FireBuddyDeviceStatusDto> RegisterAsync(
        FireBuddyDeviceRegistrationRequestDto request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Routes are handed to the resolver without a leading slash, the same form the incident
        // documentation client uses.
        using var response = await httpClient.PostAsync(
                uriResolver.Resolve("/api/v1/mobile/firebuddy/device/register".TrimStart('/')),
                JsonDefaults.CreateJsonContent(request),
                cancellationToken)
            .ConfigureAwait(false);

        // The using above disposes the response only after ReadStatusResponseAsync has finished
        // reading its body.
        return await ReadStatusResponseAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<FireBuddyDeviceStatusDto> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        using var response = await httpClient.GetAsync(
                uriResolver.Resolve("/api/v1/mobile/firebuddy/device/status".TrimStart('/')),
                cancellationToken)
            .ConfigureAwait(false);

        return await ReadStatusResponseAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<FireBuddyDeviceSessionClaimResponseDto> ClaimSessionAsync(CancellationToken cancellationToken = default)
    {
        // The claim is a POST with no request body.
        using var response = await httpClient.PostAsync(
                uriResolver.Resolve("/api/v1/mobile/firebuddy/device/session/claim".TrimStart('/')),
                content: null,
                cancellationToken)
            .ConfigureAwait(false);

        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            throw new ApiException(response.StatusCode, body);
        }

        // A body that deserializes to null becomes an ApiException carrying the success status
        // code and an explanatory message. Callers can therefore tell an empty reply apart from an
        // HTTP failure.
        return JsonDefaults.Deserialize<FireBuddyDeviceSessionClaimResponseDto>(body)
               ?? throw new ApiException(response.StatusCode, body, "The FireBuddy session claim response was empty.");
    }

    public async Task<FireBuddyActiveIncidentSessionDto> BindActiveIncidentAsync(string einsatznummer, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(einsatznummer))
        {
            throw new ArgumentException("Einsatznummer must not be empty.", nameof(einsatznummer));
        }

        // The number is trimmed and escaped into one path segment, so " E 17/3 " becomes
        // ".../session/einsatz/E%2017%2F3" instead of adding extra path levels.
        var route = "/api/v1/mobile/firebuddy/device/session/einsatz".TrimStart('/') + "/" +
                    Uri.EscapeDataString(einsatznummer.Trim());

        using var response = await httpClient.PostAsync(
                uriResolver.Resolve(route),
                content: null,
                cancellationToken)
            .ConfigureAwait(false);

        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            throw new ApiException(response.StatusCode, body);
        }

        return JsonDefaults.Deserialize<FireBuddyActiveIncidentSessionDto>(body)
               ?? throw new ApiException(response.StatusCode, body, "The FireBuddy active incident response was empty.");
    }

    public async Task ClearActiveIncidentAsync(CancellationToken cancellationToken = default)
    {
        // A DELETE to the same route without a number segment. The body is read only so a failure
        // can report it, and success returns nothing.
        using var response = await httpClient.DeleteAsync(
                uriResolver.Resolve("/api/v1/mobile/firebuddy/device/session/einsatz".TrimStart('/')),
                cancellationToken)
            .ConfigureAwait(false);

        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            throw new ApiException(response.StatusCode, body);
        }
    }

    public async Task<IReadOnlyList<FireBuddyPendingDeviceDto>> GetPendingAsync(CancellationToken cancellationToken = default)
    {
        using var response = await httpClient.GetAsync(
                uriResolver.Resolve("/api/v1/mobile/firebuddy/device/pending".TrimStart('/')),
                cancellationToken)
            .ConfigureAwait(false);

        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        // A 404 is checked before the general success test, so it yields an empty list instead of
        // an exception. The body read above goes unused in that case.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return Array.Empty<FireBuddyPendingDeviceDto>();
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new ApiException(response.StatusCode, body);
        }

        // A null deserialization result also becomes an empty list, so callers never receive null.
        return JsonDefaults.Deserialize<List<FireBuddyPendingDeviceDto>>(body) ?? new List<FireBuddyPendingDeviceDto>();
    }

    public async Task<FireBuddyDeviceStatusDto> AssignVehicleAsync(
        string deviceId,
        FireBuddyAssignVehicleRequestDto request,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            throw new ArgumentException("DeviceId must not be empty.", nameof(deviceId));
        }

        // For example, deviceId "abc 1" gives
        // "api/v1/mobile/firebuddy/device/abc%201/assign-vehicle".
        var route = "/api/v1/mobile/firebuddy/device".TrimStart('/') + "/" +
                    Uri.EscapeDataString(deviceId) + "/assign-vehicle";
        using var response = await httpClient.PostAsync(
                uriResolver.Resolve(route),
                JsonDefaults.CreateJsonContent(request),
                cancellationToken)
            .ConfigureAwait(false);

        return await ReadStatusResponseAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared by RegisterAsync, GetStatusAsync and AssignVehicleAsync. It does not dispose the
    /// response, because each caller's using declaration does that.
    /// </summary>
    private static async Task<FireBuddyDeviceStatusDto> ReadStatusResponseAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            throw new ApiException(response.StatusCode, body);
        }

        return JsonDefaults.Deserialize<FireBuddyDeviceStatusDto>(body)
               ?? throw new ApiException(response.StatusCode, body, "The FireBuddy device response was empty.");
    }
}
