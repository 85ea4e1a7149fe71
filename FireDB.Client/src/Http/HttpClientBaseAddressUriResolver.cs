/*
 * Turns a route into an absolute URI against HttpClient.BaseAddress, throwing on a blank route or
 * when no base address is set.
 */
namespace FireDB.Client.Http;

/// <summary>
/// Resolves relative API routes against the configured HttpClient BaseAddress.
/// </summary>
public sealed class HttpClientBaseAddressUriResolver : IApiRequestUriResolver
{
    private readonly HttpClient httpClient;

    public HttpClientBaseAddressUriResolver(HttpClient httpClient)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    }

    public Uri Resolve(string relativeRoute)
    {
        var normalizedRoute = NormalizeRelativeRoute(relativeRoute);

        if (httpClient.BaseAddress is null)
            throw new InvalidOperationException("No API base address is configured.");

        return new Uri(httpClient.BaseAddress, normalizedRoute);
    }

    private static string NormalizeRelativeRoute(string relativeRoute)
    {
        if (string.IsNullOrWhiteSpace(relativeRoute))
            throw new ArgumentException(
                "The API route must not be empty.",
                nameof(relativeRoute));

        return relativeRoute.TrimStart('/');
    }
}
