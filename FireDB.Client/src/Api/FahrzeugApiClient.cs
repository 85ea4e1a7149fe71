/*
 * Fetches the vehicle list and single vehicle images. The list call tries "fahrzeuge/mini" first
 * and falls back to "fahrzeug/" when that first attempt yields no vehicles. Both routes go through
 * one helper that turns a 404 into an empty list. The image call uses the vehicle's own BildUrl
 * when one is set and otherwise builds a route to image 1 of that vehicle. It returns null when
 * the image is not found.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using FireDB.Client.Http;
using FireDB.Client.Json;
using FireDB.Shared.DTOs.Fahrzeug;

namespace FireDB.Client.Api;

/// <summary>
/// Typed client for vehicle list and vehicle image routes.
/// </summary>
public sealed class FahrzeugApiClient
{
    private readonly HttpClient httpClient;
    private readonly IApiRequestUriResolver uriResolver;

    public FahrzeugApiClient(HttpClient httpClient)
        : this(httpClient, new HttpClientBaseAddressUriResolver(httpClient))
    {
    }

    public FahrzeugApiClient(HttpClient httpClient, IApiRequestUriResolver uriResolver)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        this.uriResolver = uriResolver ?? throw new ArgumentNullException(nameof(uriResolver));
    }

    public async Task<IReadOnlyList<FahrzeugSummaryDto>> GetFahrzeugeAsync(
        CancellationToken cancellationToken = default)
    {
        // Only an ApiException with status NotFound is swallowed here. Any other error status, any
        // transport failure and cancellation all propagate without trying the fallback route.
        try
        {
            IReadOnlyList<FahrzeugSummaryDto> miniVehicles = await GetFahrzeugeFromRouteAsync("fahrzeuge/mini", cancellationToken)
                .ConfigureAwait(false);
            // An empty first result falls through to the second route, whether it came from an
            // empty array, a null deserialization or a 404.
            if (miniVehicles.Count > 0)
            {
                return miniVehicles;
            }
        }
        catch (ApiException error) when (error.StatusCode == HttpStatusCode.NotFound)
        {
        }
        catch (HttpRequestException)
        {
            throw;
        }
        catch (TaskCanceledException)
        {
            throw;
        }

        return await GetFahrzeugeFromRouteAsync("fahrzeug/", cancellationToken).ConfigureAwait(false);
    }

    public async Task<byte[]?> GetFahrzeugBildAsync(
        FahrzeugSummaryDto vehicle,
        CancellationToken cancellationToken = default)
    {
        // A non-blank BildUrl is passed to the resolver unchanged in place of the built route.
        string imageRoute = string.IsNullOrWhiteSpace(vehicle.BildUrl)
            ? $"fahrzeug/{Uri.EscapeDataString(vehicle.FahrzeugId)}/bilder/1"
            : vehicle.BildUrl;

        using HttpResponseMessage response = await httpClient
            .GetAsync(uriResolver.Resolve(imageRoute), cancellationToken)
            .ConfigureAwait(false);

        // A missing image is treated as a normal outcome. The body is only read as text when the
        // request fails with some other status, so it can go into the exception.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        if (!response.IsSuccessStatusCode)
        {
            string content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            throw new ApiException(response.StatusCode, content);
        }

        return await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<FahrzeugSummaryDto>> GetFahrzeugeFromRouteAsync(
        string route,
        CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await httpClient
            .GetAsync(uriResolver.Resolve(route), cancellationToken)
            .ConfigureAwait(false);

        // The body is read before the 404 check even though a 404 discards it, so that it is
        // available for the exception on any other failure.
        string content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return [];
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new ApiException(response.StatusCode, content);
        }

        return JsonDefaults.Deserialize<List<FahrzeugSummaryDto>>(content) ?? [];
    }
}
