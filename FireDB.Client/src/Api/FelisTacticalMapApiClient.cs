/*
 * Fetches the tactical map snapshot of an operation, either as a deserialized DTO or as the raw
 * downloaded body. Both calls trim the operation number, escape it into the route and resolve that
 * route through the injected resolver. A blank number or a 404 response yields null. Any other
 * non-success response raises ApiException carrying the status code and the response body.
 */
using System.Net;
using FireDB.Client.Http;
using FireDB.Client.Json;
using FireDB.Shared.DTOs.Felis;

namespace FireDB.Client.Api;

public sealed class FelisTacticalMapApiClient
{
    private readonly HttpClient httpClient;
    private readonly IApiRequestUriResolver uriResolver;

    /// <summary>
    /// Chains to the second constructor with a resolver built from the same HttpClient.
    /// </summary>
    public FelisTacticalMapApiClient(HttpClient httpClient)
        : this(httpClient, new HttpClientBaseAddressUriResolver(httpClient))
    {
    }

    public FelisTacticalMapApiClient(HttpClient httpClient, IApiRequestUriResolver uriResolver)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        this.uriResolver = uriResolver ?? throw new ArgumentNullException(nameof(uriResolver));
    }

    public async Task<FelisTacticalMapSnapshotDto?> GetSnapshotAsync(string einsatznummer, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(einsatznummer))
        {
            return null;
        }

        // Escaping keeps reserved characters inside one path segment: " E 12/3 " is trimmed to "E
        // 12/3" and becomes E%2012%2F3.
        var route = $"felis/einsatz/{Uri.EscapeDataString(einsatznummer.Trim())}/map_snapshot";
        using var response = await httpClient.GetAsync(uriResolver.Resolve(route), cancellationToken).ConfigureAwait(false);

        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        return await ReadOptionalAsync<FelisTacticalMapSnapshotDto>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<Stream?> DownloadSnapshotAsync(string einsatznummer, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(einsatznummer))
        {
            return null;
        }

        var route = $"felis/einsatz/{Uri.EscapeDataString(einsatznummer.Trim())}/map_snapshot/download";
        using var response = await httpClient.GetAsync(uriResolver.Resolve(route), cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        if (!response.IsSuccessStatusCode)
        {
            var errorBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            throw new ApiException(response.StatusCode, errorBody);
        }

        // The response is disposed when the method returns, so the body is copied into a
        // MemoryStream first and rewound to position 0; the caller owns the returned stream and
        // must dispose it.
        var memory = new MemoryStream();
        await response.Content.CopyToAsync(memory, cancellationToken).ConfigureAwait(false);
        memory.Position = 0;
        return memory;
    }

    private static async Task<T?> ReadOptionalAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // The body is read before the status check so that a failing response's text ends up in
        // the exception.
        var payload = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new ApiException(response.StatusCode, payload);
        }

        return JsonDefaults.Deserialize<T>(payload);
    }
}
