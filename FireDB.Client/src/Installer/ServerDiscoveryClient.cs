/*
 * Validates a user-entered server address, fetches and checks the server's discovery document,
 * derives the API and application base URIs, and decides whether this client version is supported.
 * A typical order is NormalizeServerUri, then DiscoverAsync, then ResolveApiBase and IsCompatible
 * on its result. Only DiscoverAsync uses the HttpClient; the other methods are static.
 */
using System.Net.Http.Json;
using FireDB.Client;

namespace FireDB.Client.Installer;

public sealed class ServerDiscoveryClient
{
    private readonly HttpClient httpClient;
    public ServerDiscoveryClient(HttpClient httpClient) { this.httpClient = httpClient; }
    public static Uri NormalizeServerUri(string value, bool allowHttpForDevelopment = false)
    {
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)
            || (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && !(allowHttpForDevelopment && string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))))
            throw new ArgumentException("Bitte eine gültige HTTPS-Serveradresse eingeben.", nameof(value));
        return new UriBuilder(uri.Scheme, uri.Host, uri.IsDefaultPort ? -1 : uri.Port) { Path = "/" }.Uri;
    }

    public async Task<FireDbDiscovery> DiscoverAsync(Uri serverBaseUri, CancellationToken cancellationToken = default)
    {
        // The leading slash makes the well-known path replace any path on the base; the document
        // is accepted only if Product is "FireDB" and DiscoverySchema is 1.
        using var response = await httpClient.GetAsync(new Uri(serverBaseUri, "/.well-known/firedb"), HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        var discovery = await response.Content.ReadFromJsonAsync<FireDbDiscovery>(cancellationToken)
            ?? throw new InvalidDataException("Der Server lieferte keine Discovery-Daten.");
        if (discovery.Product != "FireDB" || discovery.DiscoverySchema != 1) throw new InvalidDataException("Die Adresse verweist nicht auf einen kompatiblen FireDB-Server.");
        return discovery;
    }

    public static Uri ResolveApiBase(Uri serverBaseUri, FireDbDiscovery discovery)
    {
        // The API base is forced to end in one slash so later relative routes append; it must be
        // https on the server's host, so an http server address allowed for development is
        // rejected here.
        var resolved = new Uri(serverBaseUri, discovery.ApiBase.TrimEnd('/') + "/");
        if (resolved.Scheme != Uri.UriSchemeHttps || !string.Equals(resolved.Host, serverBaseUri.Host, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Der Server lieferte eine unsichere API-Adresse.");
        return resolved;
    }

    public static Uri ResolveApplicationBase(Uri serverBaseUri)
    {
        return new UriBuilder(serverBaseUri.Scheme, serverBaseUri.Host, serverBaseUri.IsDefaultPort ? -1 : serverBaseUri.Port)
        { Path = "/", Query = string.Empty, Fragment = string.Empty }.Uri;
    }
    public static bool IsCompatible(FireDbDiscovery discovery, string clientVersion)
    {
        if (discovery.ApiContractVersion != "1"
            || !Version.TryParse(clientVersion, out var current)
            || !Version.TryParse(discovery.MinSupportedClientVersion, out var minimum)
            || current < minimum)
            return false;
        var maximum = discovery.MaxSupportedClientVersion.Trim();
        // A maximum like "2.x" accepts any client with major version 2, e.g. 2.7.1; otherwise the
        // maximum must parse and the client must not exceed it, so an unparsable maximum means
        // incompatible.
        if (maximum.EndsWith(".x", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(maximum[..^2], out var major))
            return current.Major == major;
        return Version.TryParse(maximum, out var max) && current <= max;
    }
}
