/*
 * Wraps the platform incident-section endpoints: reading a section board by einsatznummer or
 * incident id, saving and finalizing it by einsatznummer, and searching members. Each route is
 * relative and is turned into a request URI by the uri resolver before going out on the shared
 * HttpClient. Board reads, saves and finalizes all pass through ReadBoardResponseAsync, which maps
 * 404 to null and throws ApiException with the body for any other non-success status. Save and
 * finalize replace null with an empty board, so only the two get methods can return null.
 */
using System.Net;
using FireDB.Client.Http;
using FireDB.Client.Json;
using FireDB.Shared.DTOs.Platform.IncidentSections;

namespace FireDB.Client.Api;

public sealed class IncidentSectionsApiClient
{
    private readonly HttpClient httpClient;
    /// <summary>
    /// Turns the relative routes built here, which have no leading slash, into the URIs the
    /// HttpClient is called with.
    /// </summary>
    private readonly IApiRequestUriResolver uriResolver;

    /// <summary>
    /// Pairs the client with a HttpClientBaseAddressUriResolver built from that same client.
    /// </summary>
    public IncidentSectionsApiClient(HttpClient httpClient)
        : this(httpClient, new HttpClientBaseAddressUriResolver(httpClient))
    {
    }

    public IncidentSectionsApiClient(HttpClient httpClient, IApiRequestUriResolver uriResolver)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        this.uriResolver = uriResolver ?? throw new ArgumentNullException(nameof(uriResolver));
    }

    public Task<IncidentSectionBoardDto?> GetByEinsatznummerAsync(
        string einsatznummer,
        CancellationToken cancellationToken = default)
    {
        // A blank or whitespace number returns an already completed null task without sending a
        // request, the same result a 404 gives, so callers cannot tell the two apart.
        if (string.IsNullOrWhiteSpace(einsatznummer))
        {
            return Task.FromResult<IncidentSectionBoardDto?>(null);
        }

        // Uri.EscapeDataString keeps a slash or '?' in the number from changing the path; for
        // example "A/17" is sent as "A%2F17".
        return GetBoardAsync(
            $"api/v1/platform/incidents/by-einsatznummer/{Uri.EscapeDataString(einsatznummer)}/sections",
            cancellationToken);
    }

    public Task<IncidentSectionBoardDto?> GetByIncidentIdAsync(
        string incidentId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(incidentId))
        {
            return Task.FromResult<IncidentSectionBoardDto?>(null);
        }

        return GetBoardAsync(
            $"api/v1/platform/incidents/{Uri.EscapeDataString(incidentId)}/sections",
            cancellationToken);
    }

    public async Task<IncidentSectionBoardDto> SaveByEinsatznummerAsync(
        string einsatznummer,
        IncidentSectionSaveRequestDto request,
        CancellationToken cancellationToken = default)
    {
        // The request is serialized as the JSON body of a PUT to the same sections route the get
        // method reads.
        ArgumentNullException.ThrowIfNull(request);

        using var response = await httpClient.PutAsync(
            uriResolver.Resolve($"api/v1/platform/incidents/by-einsatznummer/{Uri.EscapeDataString(einsatznummer)}/sections"),
            JsonDefaults.CreateJsonContent(request),
            cancellationToken).ConfigureAwait(false);

        // A 404, or a body that deserializes to null, yields a new empty IncidentSectionBoardDto,
        // so callers always receive a board object.
        return await ReadBoardResponseAsync(response, cancellationToken).ConfigureAwait(false)
               ?? new IncidentSectionBoardDto();
    }

    public async Task<IncidentSectionBoardDto> FinalizeByEinsatznummerAsync(
        string einsatznummer,
        IncidentSectionFinalizeRequestDto request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Finalize posts to the finalize subroute and shares save's body and response handling,
        // including the empty-board fallback.
        using var response = await httpClient.PostAsync(
            uriResolver.Resolve($"api/v1/platform/incidents/by-einsatznummer/{Uri.EscapeDataString(einsatznummer)}/sections/finalize"),
            JsonDefaults.CreateJsonContent(request),
            cancellationToken).ConfigureAwait(false);

        return await ReadBoardResponseAsync(response, cancellationToken).ConfigureAwait(false)
               ?? new IncidentSectionBoardDto();
    }

    /// <summary>Sucht Mitglieder anhand eines Suchbegriffs.</summary>
    public async Task<IReadOnlyList<IncidentSectionMemberSearchResultDto>> SearchMembersAsync(
        string? query,
        CancellationToken cancellationToken = default)
    {
        // A null query is sent as an empty q parameter rather than leaving the parameter out.
        var route = $"api/v1/platform/incident-sections/members/search?q={Uri.EscapeDataString(query ?? string.Empty)}";
        using var response = await httpClient.GetAsync(uriResolver.Resolve(route), cancellationToken).ConfigureAwait(false);
        var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // Unlike the board reads, 404 gets no special case here and throws like any other failure.
        if (!response.IsSuccessStatusCode)
        {
            throw new ApiException(response.StatusCode, content);
        }

        // A null deserialization result becomes an empty list.
        return JsonDefaults.Deserialize<List<IncidentSectionMemberSearchResultDto>>(content) ?? [];
    }

    /// <summary>
    /// GET path shared by both board lookups; the response is disposed after its body has been
    /// read.
    /// </summary>
    private async Task<IncidentSectionBoardDto?> GetBoardAsync(string route, CancellationToken cancellationToken)
    {
        using var response = await httpClient.GetAsync(uriResolver.Resolve(route), cancellationToken).ConfigureAwait(false);
        return await ReadBoardResponseAsync(response, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<IncidentSectionBoardDto?> ReadBoardResponseAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        // The body is read before the status check so it can be attached to the ApiException.
        var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new ApiException(response.StatusCode, content);
        }

        // Whatever JsonDefaults.Deserialize yields is passed through; save and finalize treat a
        // null here the same as a 404.
        return JsonDefaults.Deserialize<IncidentSectionBoardDto>(content);
    }
}
