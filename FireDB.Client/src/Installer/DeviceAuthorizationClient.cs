/*
 * Posts a device code, client id and workstation id as JSON to "device-authorization/validate" and
 * returns normally on any success status. A 403 becomes an exception saying the device code is
 * invalid, and every other failure status gets a general "could not be checked" message; the
 * response body is never read.
 */
using System.Net;
using System.Net.Http.Json;

namespace FireDB.Client.Installer;

/// <summary>
/// The explicit camelCase names fix the JSON keys whatever serializer naming policy the HttpClient
/// extensions use.
/// </summary>
public sealed record DeviceAuthorizationRequest(
    [property: System.Text.Json.Serialization.JsonPropertyName("deviceCode")] string DeviceCode,
    [property: System.Text.Json.Serialization.JsonPropertyName("clientId")] string ClientId,
    [property: System.Text.Json.Serialization.JsonPropertyName("workstationId")] string WorkstationId);

public sealed class DeviceAuthorizationException : Exception
{
    public DeviceAuthorizationException(string message) : base(message) { }
}

public sealed class DeviceAuthorizationClient
{
    private readonly HttpClient _http;

    public DeviceAuthorizationClient(HttpClient httpClient)
    {
        _http = httpClient;
    }

    public async Task ValidateAsync(Uri apiBaseUri, DeviceAuthorizationRequest value, CancellationToken cancellationToken = default)
    {
        using var response = await _http.PostAsJsonAsync(new Uri(apiBaseUri, "device-authorization/validate"), value, cancellationToken).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        if (response.StatusCode == HttpStatusCode.Forbidden)
        {
            throw new DeviceAuthorizationException("Der Gerätecode ist ungültig. Bitte den vom Administrator bereitgestellten Code prüfen.");
        }

        throw new DeviceAuthorizationException("Die Geräteberechtigung konnte nicht geprüft werden.");
    }
}
