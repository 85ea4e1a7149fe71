/*
 * Client for the vehicle tableau HTTP endpoints: a filtered list, one vehicle's entry, and an
 * update of the current entry. Each call turns a relative route into a Uri through the resolver,
 * sends it on the shared HttpClient and reads the body as a string. A 404 on a read becomes an
 * empty list or null. Other failures throw ApiException with the status and body, and successful
 * bodies are deserialized through JsonDefaults.
 */
using System.Globalization;
using System.Net;
using FireDB.Client.Http;
using FireDB.Client.Json;
using FireDB.Shared.DTOs.Platform;

namespace FireDB.Client.Api;

public sealed class VehicleTableauApiClient
{
    private readonly HttpClient httpClient;
    private readonly IApiRequestUriResolver uriResolver;

    /// <summary>
    /// Builds the resolver from the same HttpClient, so callers only need to supply the client.
    /// </summary>
    public VehicleTableauApiClient(HttpClient httpClient)
        : this(httpClient, new HttpClientBaseAddressUriResolver(httpClient))
    {
    }

    public VehicleTableauApiClient(HttpClient httpClient, IApiRequestUriResolver uriResolver)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        this.uriResolver = uriResolver ?? throw new ArgumentNullException(nameof(uriResolver));
    }

    /// <summary>
    /// Returns just the Items of the list envelope, with the same status handling as GetListAsync.
    /// </summary>
    public async Task<IReadOnlyList<VehicleTableauDto>> GetAllAsync(
        VehicleTableauQueryDto? query = null,
        CancellationToken cancellationToken = default)
    {
        var response = await GetListAsync(query, cancellationToken).ConfigureAwait(false);
        return response.Items;
    }

    public async Task<VehicleTableauListResponseDto> GetListAsync(
        VehicleTableauQueryDto? query = null,
        CancellationToken cancellationToken = default)
    {
        var route = "api/v1/vehicle-tableau" + BuildQueryString(query);
        var response = await httpClient.GetAsync(uriResolver.Resolve(route), cancellationToken).ConfigureAwait(false);

        try
        {
            // The body is read before the status check so that a failing response's text can go
            // into ApiException.
            var payload = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // A missing collection counts as an empty list, not an error.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return new VehicleTableauListResponseDto();
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new ApiException(response.StatusCode, payload);
            }

            // A body that deserializes to null falls back to an empty response, so this method
            // never returns null.
            return JsonDefaults.Deserialize<VehicleTableauListResponseDto>(payload)
                   ?? new VehicleTableauListResponseDto();
        }
        finally
        {
            // Disposing in finally releases the response whether the method returns, throws
            // ApiException or fails while deserializing.
            response.Dispose();
        }
    }

    public async Task<VehicleTableauDto?> GetByVehicleIdAsync(
        string vehicleId,
        CancellationToken cancellationToken = default)
    {
        // Blank IDs are rejected before any request. The ID is escaped so that characters like '/'
        // stay inside one path segment.
        if (string.IsNullOrWhiteSpace(vehicleId))
        {
            throw new ArgumentException("Vehicle ID must not be empty.", nameof(vehicleId));
        }

        var route = "api/v1/vehicle-tableau/" + Uri.EscapeDataString(vehicleId);
        var response = await httpClient.GetAsync(uriResolver.Resolve(route), cancellationToken).ConfigureAwait(false);

        try
        {
            var payload = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new ApiException(response.StatusCode, payload);
            }

            return JsonDefaults.Deserialize<VehicleTableauDto>(payload);
        }
        finally
        {
            response.Dispose();
        }
    }

    /// <summary>
    /// Unlike the reads, this call does not special-case 404: any non-success status throws.
    /// </summary>
    public async Task<VehicleTableauUpdateResponseDto> UpdateCurrentAsync(
        VehicleTableauUpdateRequestDto request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var requestUri = uriResolver.Resolve("api/v1/vehicle-tableau/current");
        var content = JsonDefaults.CreateJsonContent(request);
        var response = await httpClient.PutAsync(requestUri, content, cancellationToken).ConfigureAwait(false);

        try
        {
            var payload = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new ApiException(response.StatusCode, payload);
            }

            return JsonDefaults.Deserialize<VehicleTableauUpdateResponseDto>(payload)
                   ?? new VehicleTableauUpdateResponseDto();
        }
        finally
        {
            response.Dispose();
        }
    }

    /// <summary>
    /// Builds the filter suffix in a fixed parameter order. A null query, or one whose values are
    /// all unset or blank, gives an empty string. Example: StatusCode "ready" and IsStale false,
    /// with the rest unset, gives "?status_code=ready&amp;is_stale=false".
    /// </summary>
    private static string BuildQueryString(VehicleTableauQueryDto? query)
    {
        if (query is null)
        {
            return string.Empty;
        }

        var parts = new List<string>();
        Add(parts, "status_code", query.StatusCode);
        Add(parts, "incident_id", query.IncidentId);
        if (query.IsStale.HasValue)
        {
            Add(parts, "is_stale", query.IsStale.Value ? "true" : "false");
        }

        if (query.UpdatedSince.HasValue)
        {
            // The offset is converted to UTC and written in round-trip "O" form ending in Z.
            // Escaping then turns its colons into %3A.
            Add(parts, "updated_since", query.UpdatedSince.Value.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
        }

        Add(parts, "vehicle_id", query.VehicleId);

        return parts.Count == 0 ? string.Empty : "?" + string.Join("&", parts);
    }

    private static void Add(List<string> parts, string name, string? value)
    {
        // Blank values are skipped, so unset filters are left out rather than sent empty. Both
        // name and value are percent-escaped.
        if (!string.IsNullOrWhiteSpace(value))
        {
            parts.Add(Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(value));
        }
    }
}
