/*
 * Manages crew assignments through the FireBuddy mobile API along two route families, one keyed by
 * operation number and one keyed by vehicle id. Each public method builds its route through
 * BuildBaseRoute or BuildVehicleBaseRoute, which reject blank keys before any request is made. It
 * then resolves the route with the injected resolver and sends a GET, POST, PUT or DELETE.
 * Responses pass through ReadListAsync or ReadSingleAsync, or through an inline status check for
 * deletions, and each of these raises ApiException with the status code and body on non-success.
 * The class keeps no state beyond the client and the resolver, so calls need no particular order.
 */
using FireDB.Client.Http;
using FireDB.Client.Json;
using FireDB.Shared.DTOs.FireBuddy;

namespace FireDB.Client.Api;

public sealed class FireBuddyCrewApiClient
{
    private readonly HttpClient httpClient;
    /// <summary>
    /// Resolves relative routes into request URIs; every request in this class goes through it.
    /// </summary>
    private readonly IApiRequestUriResolver uriResolver;

    /// <summary>
    /// Chains to the second constructor with a resolver built from the same HttpClient.
    /// </summary>
    public FireBuddyCrewApiClient(HttpClient httpClient)
        : this(httpClient, new HttpClientBaseAddressUriResolver(httpClient))
    {
    }

    public FireBuddyCrewApiClient(HttpClient httpClient, IApiRequestUriResolver uriResolver)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        this.uriResolver = uriResolver ?? throw new ArgumentNullException(nameof(uriResolver));
    }

    public async Task<IReadOnlyList<FireBuddyCrewAssignmentDto>> GetAssignmentsAsync(
        string einsatznummer,
        CancellationToken cancellationToken = default)
    {
        // A blank operation number throws ArgumentException here, before any HTTP call.
        var route = BuildBaseRoute(einsatznummer);
        using var response = await httpClient.GetAsync(uriResolver.Resolve(route), cancellationToken).ConfigureAwait(false);
        return await ReadListAsync<FireBuddyCrewAssignmentDto>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<FireBuddyCrewAssignmentDto>> GetVehicleAssignmentsAsync(
        string fahrzeugId,
        CancellationToken cancellationToken = default)
    {
        var route = BuildVehicleBaseRoute(fahrzeugId);
        using var response = await httpClient.GetAsync(uriResolver.Resolve(route), cancellationToken).ConfigureAwait(false);
        return await ReadListAsync<FireBuddyCrewAssignmentDto>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<FireBuddyCrewAvailabilityDto>> GetAvailableMembersAsync(
        string einsatznummer,
        string fahrzeugId,
        CancellationToken cancellationToken = default)
    {
        // Only the operation number is validated; fahrzeugId is escaped into the query as given.
        // For example, E1 and "HLF 1" give
        // .../einsaetze/E1/mannschaft/verfuegbar?fahrzeug_id=HLF%201.
        var route = BuildBaseRoute(einsatznummer) + $"/verfuegbar?fahrzeug_id={Uri.EscapeDataString(fahrzeugId)}";
        using var response = await httpClient.GetAsync(uriResolver.Resolve(route), cancellationToken).ConfigureAwait(false);
        return await ReadListAsync<FireBuddyCrewAvailabilityDto>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<FireBuddyCrewAvailabilityDto>> GetVehicleAvailableMembersAsync(
        string fahrzeugId,
        CancellationToken cancellationToken = default)
    {
        // The vehicle route needs no query parameter because the vehicle is already in the path.
        var route = BuildVehicleBaseRoute(fahrzeugId) + "/verfuegbar";
        using var response = await httpClient.GetAsync(uriResolver.Resolve(route), cancellationToken).ConfigureAwait(false);
        return await ReadListAsync<FireBuddyCrewAvailabilityDto>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<FireBuddyCrewAssignmentDto> AddMemberAsync(
        string einsatznummer,
        FireBuddyCrewCreateRequestDto request,
        CancellationToken cancellationToken = default)
    {
        // The request object is serialized by JsonDefaults.CreateJsonContent, and the assignment
        // returned in the response body is deserialized by ReadSingleAsync.
        using var response = await httpClient.PostAsync(
            uriResolver.Resolve(BuildBaseRoute(einsatznummer)),
            JsonDefaults.CreateJsonContent(request),
            cancellationToken).ConfigureAwait(false);

        return await ReadSingleAsync<FireBuddyCrewAssignmentDto>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Same as AddMemberAsync, but keyed by vehicle, so no operation number is needed.
    /// </summary>
    public async Task<FireBuddyCrewAssignmentDto> AddVehicleMemberAsync(
        string fahrzeugId,
        FireBuddyCrewCreateRequestDto request,
        CancellationToken cancellationToken = default)
    {
        using var response = await httpClient.PostAsync(
            uriResolver.Resolve(BuildVehicleBaseRoute(fahrzeugId)),
            JsonDefaults.CreateJsonContent(request),
            cancellationToken).ConfigureAwait(false);

        return await ReadSingleAsync<FireBuddyCrewAssignmentDto>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<FireBuddyCrewAssignmentDto> UpdateMemberAsync(
        string einsatznummer,
        string mitgliedId,
        FireBuddyCrewUpdateRequestDto request,
        CancellationToken cancellationToken = default)
    {
        // The member id becomes an extra escaped path segment after the crew base route.
        var route = BuildBaseRoute(einsatznummer) + $"/{Uri.EscapeDataString(mitgliedId)}";
        using var response = await httpClient.PutAsync(
            uriResolver.Resolve(route),
            JsonDefaults.CreateJsonContent(request),
            cancellationToken).ConfigureAwait(false);

        return await ReadSingleAsync<FireBuddyCrewAssignmentDto>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<FireBuddyCrewAssignmentDto> UpdateVehicleMemberAsync(
        string fahrzeugId,
        string mitgliedId,
        FireBuddyCrewUpdateRequestDto request,
        CancellationToken cancellationToken = default)
    {
        var route = BuildVehicleBaseRoute(fahrzeugId) + $"/{Uri.EscapeDataString(mitgliedId)}";
        using var response = await httpClient.PutAsync(
            uriResolver.Resolve(route),
            JsonDefaults.CreateJsonContent(request),
            cancellationToken).ConfigureAwait(false);

        return await ReadSingleAsync<FireBuddyCrewAssignmentDto>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task RemoveMemberAsync(
        string einsatznummer,
        string mitgliedId,
        string fahrzeugId,
        CancellationToken cancellationToken = default)
    {
        // Deletion through the operation route also names the vehicle in the query. For example,
        // E1, M7 and HLF give api/v1/mobile/firebuddy/einsaetze/E1/mannschaft/M7?fahrzeug_id=HLF.
        var route = $"{BuildBaseRoute(einsatznummer)}/{Uri.EscapeDataString(mitgliedId)}?fahrzeug_id={Uri.EscapeDataString(fahrzeugId)}";
        using var response = await httpClient.DeleteAsync(uriResolver.Resolve(route), cancellationToken).ConfigureAwait(false);
        // The body is read only to place it in the exception; a successful deletion returns
        // nothing.
        var payload = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new ApiException(response.StatusCode, payload);
        }
    }

    public async Task RemoveVehicleMemberAsync(
        string fahrzeugId,
        string mitgliedId,
        CancellationToken cancellationToken = default)
    {
        var route = BuildVehicleBaseRoute(fahrzeugId) + $"/{Uri.EscapeDataString(mitgliedId)}";
        using var response = await httpClient.DeleteAsync(uriResolver.Resolve(route), cancellationToken).ConfigureAwait(false);
        var payload = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new ApiException(response.StatusCode, payload);
        }
    }

    public async Task<FireBuddyCrewReleaseResultDto> ReleaseVehicleCrewAsync(
        string fahrzeugId,
        FireBuddyCrewReleaseRequestDto request,
        CancellationToken cancellationToken = default)
    {
        // Release posts to the /release sub-route of the vehicle crew and expects a result object,
        // so an empty response raises ApiException through ReadSingleAsync.
        var route = BuildVehicleBaseRoute(fahrzeugId) + "/release";
        using var response = await httpClient.PostAsync(
            uriResolver.Resolve(route),
            JsonDefaults.CreateJsonContent(request),
            cancellationToken).ConfigureAwait(false);

        return await ReadSingleAsync<FireBuddyCrewReleaseResultDto>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared by all operation-keyed methods; a null, empty or whitespace number throws
    /// ArgumentException. The number is escaped but not trimmed, so " E1" becomes %20E1.
    /// </summary>
    private static string BuildBaseRoute(string einsatznummer)
    {
        if (string.IsNullOrWhiteSpace(einsatznummer))
        {
            throw new ArgumentException("Einsatznummer must not be empty.", nameof(einsatznummer));
        }

        return $"api/v1/mobile/firebuddy/einsaetze/{Uri.EscapeDataString(einsatznummer)}/mannschaft";
    }

    /// <summary>
    /// Applies the same rules as BuildBaseRoute, for the vehicle-keyed methods.
    /// </summary>
    private static string BuildVehicleBaseRoute(string fahrzeugId)
    {
        if (string.IsNullOrWhiteSpace(fahrzeugId))
        {
            throw new ArgumentException("FahrzeugId must not be empty.", nameof(fahrzeugId));
        }

        return $"api/v1/mobile/firebuddy/fahrzeuge/{Uri.EscapeDataString(fahrzeugId)}/mannschaft";
    }

    /// <summary>
    /// Reads the body first so that error text reaches ApiException; a null deserialization result
    /// becomes an empty list, which lets list callers skip null checks.
    /// </summary>
    private static async Task<IReadOnlyList<T>> ReadListAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var payload = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new ApiException(response.StatusCode, payload);
        }

        return JsonDefaults.Deserialize<List<T>>(payload) ?? [];
    }

    /// <summary>
    /// Unlike ReadListAsync, this treats a null result as an error: it throws ApiException with the
    /// success status code, the body and a message saying the response was empty.
    /// </summary>
    private static async Task<T> ReadSingleAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var payload = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new ApiException(response.StatusCode, payload);
        }

        return JsonDefaults.Deserialize<T>(payload)
            ?? throw new ApiException(response.StatusCode, payload, "The FireBuddy crew response was empty.");
    }
}
