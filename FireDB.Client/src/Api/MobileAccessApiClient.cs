/*
 * Calls the mobile access-check endpoint and returns its parsed answer. A non-success status
 * throws ApiException with the response body, and a success whose body deserializes to null also
 * throws, so the method never returns null.
 */
using System.Net.Http.Json;
using FireDB.Client.Http;
using FireDB.Client.Json;
using FireDB.Shared.DTOs.Auth;

namespace FireDB.Client.Api;

public sealed class MobileAccessApiClient
{
    private readonly HttpClient httpClient;
    private readonly IApiRequestUriResolver uriResolver;

    public MobileAccessApiClient(HttpClient httpClient)
        : this(httpClient, new HttpClientBaseAddressUriResolver(httpClient))
    {
    }

    public MobileAccessApiClient(HttpClient httpClient, IApiRequestUriResolver uriResolver)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        this.uriResolver = uriResolver ?? throw new ArgumentNullException(nameof(uriResolver));
    }

    public async Task<MobileAccessCheckResponseDto> CheckAsync(CancellationToken cancellationToken = default)
    {
        // The leading slash is trimmed so the resolver receives a relative route, as the other
        // clients do.
        var route = "/api/v1/mobile/access/check".TrimStart('/');
        var requestUri = uriResolver.Resolve(route);

        using var response = await httpClient.GetAsync(requestUri, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so a failure can carry its text in the
        // exception.
        var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new ApiException(response.StatusCode, content);
        }

        return JsonDefaults.Deserialize<MobileAccessCheckResponseDto>(content)
            ?? throw new ApiException(response.StatusCode, content, "The FireDB mobile access response was empty.");
    }
}
