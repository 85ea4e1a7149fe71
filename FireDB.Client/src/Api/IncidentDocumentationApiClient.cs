/*
 * Calls the platform's incident documentation endpoints: create entries, close the current
 * vehicle's part, and fetch, delete and search entries. Per-incident calls reject a blank incident
 * ID, escape it into a route under api/v1/incidents and resolve it through the injected
 * IApiRequestUriResolver. Every call reads the body as a string before checking the status, so
 * failures become ApiException with the server text. Unlike the FireBuddy clients, null bodies
 * here mostly map to new default DTOs, and a 404 on a read means nothing was found. List reads and
 * search share GetListFromRouteAsync, and their filters come from BuildQueryString.
 */
using System.Globalization;
using System.Net.Http.Json;
using FireDB.Client.Http;
using FireDB.Client.Json;
using FireDB.Shared.DTOs.Platform;

namespace FireDB.Client.Api;

/// <summary>
/// Typed client for the incident documentation endpoints in the central
/// platform.
/// </summary>
public sealed class IncidentDocumentationApiClient
{
    private readonly HttpClient httpClient;
    private readonly IApiRequestUriResolver uriResolver;

    public IncidentDocumentationApiClient(HttpClient httpClient)
        : this(httpClient, new HttpClientBaseAddressUriResolver(httpClient))
    {
    }

    public IncidentDocumentationApiClient(HttpClient httpClient, IApiRequestUriResolver uriResolver)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        this.uriResolver = uriResolver ?? throw new ArgumentNullException(nameof(uriResolver));
    }

    public async Task<IncidentDocumentationCreateResultDto> CreateAsync(
        string incidentId,
        IncidentDocumentationCreateRequestDto request,
        CancellationToken cancellationToken = default)
    {
        // The incident ID is validated before the request, so a blank ID raises ArgumentException
        // even when the request is also null.
        if (string.IsNullOrWhiteSpace(incidentId))
        {
            throw new ArgumentException("Incident ID must not be empty.", nameof(incidentId));
        }

        ArgumentNullException.ThrowIfNull(request);

        // The ID is escaped as given, without trimming. For example, "INC/7" becomes
        // "api/v1/incidents/INC%2F7/documentation".
        var route = $"api/v1/incidents/{Uri.EscapeDataString(incidentId)}/documentation";
        using var response = await httpClient.PostAsync(
                uriResolver.Resolve(route),
                JsonDefaults.CreateJsonContent(request),
                cancellationToken)
            .ConfigureAwait(false);

        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            throw new ApiException(response.StatusCode, body);
        }

        // A null deserialization result yields an empty result DTO instead of an exception.
        return JsonDefaults.Deserialize<IncidentDocumentationCreateResultDto>(body)
               ?? new IncidentDocumentationCreateResultDto();
    }

    /// <summary>
    /// Closes the current vehicle's part in the given incident.
    /// </summary>
    public async Task<VehicleIncidentCloseResponseDto> CloseCurrentVehicleIncidentAsync(
        string incidentId,
        VehicleIncidentCloseRequestDto request,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(incidentId))
        {
            throw new ArgumentException("Incident ID must not be empty.", nameof(incidentId));
        }

        ArgumentNullException.ThrowIfNull(request);

        // The vehicle is addressed by the fixed segment "current", not by an ID.
        var route = $"api/v1/incidents/{Uri.EscapeDataString(incidentId)}/vehicles/current/close";
        using var response = await httpClient.PostAsync(
                uriResolver.Resolve(route),
                JsonDefaults.CreateJsonContent(request),
                cancellationToken)
            .ConfigureAwait(false);

        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            throw new ApiException(response.StatusCode, body);
        }

        // As in CreateAsync, a null body result becomes a default response DTO.
        return JsonDefaults.Deserialize<VehicleIncidentCloseResponseDto>(body)
               ?? new VehicleIncidentCloseResponseDto();
    }

    public async Task<IncidentDocumentationListResponseDto> GetForIncidentAsync(
        string incidentId,
        IncidentDocumentationQueryDto? query = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(incidentId))
        {
            throw new ArgumentException("Incident ID must not be empty.", nameof(incidentId));
        }

        // Incident filters are left out because the incident is already in the path.
        var route = $"api/v1/incidents/{Uri.EscapeDataString(incidentId)}/documentation" +
                    BuildQueryString(query, includeIncidentFields: false);

        return await GetListFromRouteAsync(route, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IncidentDocumentationEntryDto?> GetEntryAsync(
        string incidentId,
        Guid entryId,
        bool includeDeleted = false,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(incidentId))
        {
            throw new ArgumentException("Incident ID must not be empty.", nameof(incidentId));
        }

        // The Guid is written in its default hyphenated form.
        var route = $"api/v1/incidents/{Uri.EscapeDataString(incidentId)}/documentation/{entryId}";
        if (includeDeleted)
        {
            route += "?include_deleted=true";
        }

        using var response = await httpClient.GetAsync(uriResolver.Resolve(route), cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        // A 404 returns null. A body that deserializes to null also returns null, so callers
        // cannot tell these two cases apart.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new ApiException(response.StatusCode, body);
        }

        return JsonDefaults.Deserialize<IncidentDocumentationEntryDto>(body);
    }

    public async Task<IncidentDocumentationDeleteResponseDto> DeleteEntryAsync(
        string incidentId,
        Guid entryId,
        string? reason = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(incidentId))
        {
            throw new ArgumentException("Incident ID must not be empty.", nameof(incidentId));
        }

        var route = $"api/v1/incidents/{Uri.EscapeDataString(incidentId)}/documentation/{entryId}";
        // A blank reason adds no query. Any other reason is escaped whole, so "typo fix" becomes
        // "?reason=typo%20fix".
        if (!string.IsNullOrWhiteSpace(reason))
        {
            route += "?reason=" + Uri.EscapeDataString(reason);
        }

        using var response = await httpClient.DeleteAsync(uriResolver.Resolve(route), cancellationToken)
            .ConfigureAwait(false);

        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            throw new ApiException(response.StatusCode, body);
        }

        return JsonDefaults.Deserialize<IncidentDocumentationDeleteResponseDto>(body)
               ?? new IncidentDocumentationDeleteResponseDto();
    }

    /// <summary>
    /// Not async: it returns the shared task directly. Incident ID and number are sent as query
    /// filters because the route names no incident.
    /// </summary>
    public Task<IncidentDocumentationListResponseDto> SearchAsync(
        IncidentDocumentationQueryDto? query = null,
        CancellationToken cancellationToken = default)
    {
        var route = "api/v1/incident-documentation" + BuildQueryString(query, includeIncidentFields: true);
        return GetListFromRouteAsync(route, cancellationToken);
    }

    /// <summary>
    /// Shared by GetForIncidentAsync and SearchAsync. A 404 or a null body both yield an empty list
    /// response instead of an exception.
    /// </summary>
    private async Task<IncidentDocumentationListResponseDto> GetListFromRouteAsync(string route, CancellationToken cancellationToken)
    {
        using var response = await httpClient.GetAsync(uriResolver.Resolve(route), cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return new IncidentDocumentationListResponseDto();
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new ApiException(response.StatusCode, body);
        }

        return JsonDefaults.Deserialize<IncidentDocumentationListResponseDto>(body)
               ?? new IncidentDocumentationListResponseDto();
    }

    /// <summary>
    /// Fields are added in a fixed order and blank values are skipped. For example, EventType "gps
    /// fix", HasMedia false and Limit 20 give
    /// "?event_type=gps%20fix&amp;has_media=false&amp;limit=20".
    /// </summary>
    private static string BuildQueryString(IncidentDocumentationQueryDto? query, bool includeIncidentFields)
    {
        if (query is null)
        {
            return string.Empty;
        }

        var parts = new List<string>();
        if (includeIncidentFields)
        {
            Add(parts, "incident_id", query.IncidentId);
            Add(parts, "incident_number", query.IncidentNumber);
        }

        Add(parts, "event_type", query.EventType);
        Add(parts, "event_category", query.EventCategory);
        Add(parts, "source_app", query.SourceApp);
        Add(parts, "source_device_id", query.SourceDeviceId);
        Add(parts, "reference_type", query.ReferenceType);
        Add(parts, "reference_id", query.ReferenceId);
        Add(parts, "gps_status", query.GpsStatus);
        Add(parts, "member_id", query.MemberId);
        Add(parts, "vehicle_id", query.VehicleId);
        if (query.OccurredFrom.HasValue)
        {
            // Times are converted to UTC and written in round-trip "O" format ending in "Z". Add
            // then escapes the colons as %3A.
            Add(parts, "occurred_from", query.OccurredFrom.Value.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
        }
        if (query.OccurredTo.HasValue)
        {
            Add(parts, "occurred_to", query.OccurredTo.Value.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
        }
        if (query.HasMedia.HasValue)
        {
            Add(parts, "has_media", query.HasMedia.Value ? "true" : "false");
        }
        // A limit of zero or below is omitted, so the server's own default applies.
        if (query.Limit > 0)
        {
            Add(parts, "limit", query.Limit.ToString(CultureInfo.InvariantCulture));
        }
        Add(parts, "cursor", query.Cursor);
        Add(parts, "sort", query.Sort);
        if (query.IncludeDeleted)
        {
            Add(parts, "include_deleted", "true");
        }

        // Without any parts, the result is an empty string, so the route gets no bare "?".
        return parts.Count == 0 ? string.Empty : "?" + string.Join("&", parts);
    }

    /// <summary>
    /// Skips null or whitespace values and escapes both the name and the value.
    /// </summary>
    private static void Add(List<string> parts, string name, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            parts.Add(Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(value));
        }
    }
}
