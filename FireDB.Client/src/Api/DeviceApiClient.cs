using FireDB.Client.Http;
using FireDB.Client.Json;
using FireDB.Shared.DTOs.Device;
using FireDB.Shared.Validation;

namespace FireDB.Client.Api;

/// <summary>
/// Typed client for FireBuddy device identity endpoints.
/// </summary>
public sealed class DeviceApiClient
{
    private readonly HttpClient httpClient;
    private readonly IApiRequestUriResolver uriResolver;

    /// <summary>
    /// Creates a client for the FireDB API server.
    /// </summary>
    public DeviceApiClient(HttpClient httpClient)
        : this(httpClient, new HttpClientBaseAddressUriResolver(httpClient))
    {
    }

    /// <summary>
    /// Creates a client for the FireDB API server by using an explicit URI resolver.
    /// </summary>
    public DeviceApiClient(HttpClient httpClient, IApiRequestUriResolver uriResolver)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        this.uriResolver = uriResolver ?? throw new ArgumentNullException(nameof(uriResolver));
    }

    /// <summary>
    /// Registers or reactivates a device token with FireDB.
    /// </summary>
    /// <param name="request">Tenant, device and push-token payload.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Registration status returned by FireDB.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="request"/> is null.</exception>
    /// <exception cref="ArgumentException">The device id is empty or too long.</exception>
    /// <exception cref="ApiException">FireDB rejected the registration.</exception>
    /// <exception cref="HttpRequestException">The FireDB server could not be reached.</exception>
    public async Task<DeviceRegistrationResponseDto> RegisterAsync(
        DeviceRegistrationRequestDto request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The device id is checked before any network call, so an invalid id never reaches the
        // server.
        if (!DeviceValidation.IsValidDeviceId(request.DeviceId))
        {
            throw new ArgumentException(
                $"DeviceId must not be empty and must be within the configured length.",
                nameof(request));
        }

        // The leading slash is removed so the resolver treats the route as relative to its base
        // address.
        var route = ToRelativeRoute("/api/v1/mobile/device/register");
        var requestUri = uriResolver.Resolve(route);

        using var content = JsonDefaults.CreateJsonContent(request);
        using var response = await httpClient.PostAsync(requestUri, content, cancellationToken).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        // Unlike the building-plan client, 401 and 403 are not singled out here and surface as a
        // plain ApiException.
        if (!response.IsSuccessStatusCode)
        {
            throw new ApiException(response.StatusCode, json);
        }

        // A successful status with a null JSON body is raised as an ApiException rather than
        // returned as null.
        return JsonDefaults.Deserialize<DeviceRegistrationResponseDto>(json)
            ?? throw new ApiException(response.StatusCode, json, "The FireDB device response was empty.");
    }

    private static string ToRelativeRoute(string route)
    {
        return route.TrimStart('/');
    }
}
