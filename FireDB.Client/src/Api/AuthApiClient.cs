/*
 * Sends a login request and turns a successful JSON reply into an AuthSession. The request URI
 * comes from an IApiRequestUriResolver, which by default is built from the HttpClient's base
 * address. The client id always travels as a header, and the device id is added only when it is
 * not blank. A failure status, or a reply with no access token, throws ApiException carrying the
 * status and the raw body.
 */
using FireDB.Client.Authentication;
using FireDB.Client.Http;
using FireDB.Client.Json;
using FireDB.Shared.DTOs.Auth;

namespace FireDB.Client.Api;

/// <summary>Typed client for authentication endpoints.</summary>
public sealed class AuthApiClient
{
    private const string DefaultClientId = "first-glimpse";
    private const string LoginRoute = "/auth/login";

    private readonly HttpClient httpClient;
    private readonly IApiRequestUriResolver uriResolver;
    private readonly string clientId;

    /// <param name="httpClient">Configured client whose BaseAddress is the API base URL.</param>
    /// <param name="clientId">FireDB client identifier, for example <c>first-glimpse</c>.</param>
    public AuthApiClient(HttpClient httpClient, string clientId = DefaultClientId)
        : this(httpClient, new HttpClientBaseAddressUriResolver(httpClient), clientId)
    {
    }

    /// <summary>
    /// Initializes the client with a caller-selected request URI resolver.
    /// </summary>
    public AuthApiClient(HttpClient httpClient, IApiRequestUriResolver uriResolver,
        string clientId = DefaultClientId)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        this.uriResolver = uriResolver ?? throw new ArgumentNullException(nameof(uriResolver));
        // A null, empty or whitespace-only clientId falls back to the default instead of sending a
        // blank header.
        this.clientId = string.IsNullOrWhiteSpace(clientId) ? DefaultClientId : clientId;
    }

    public async Task<AuthSession> LoginAsync(LoginRequestDto request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Strips the leading slash so the resolver receives "auth/login" and treats it as relative
        // to its base.
        var relativeRoute = ToRelativeRoute(LoginRoute);
        using var message = new HttpRequestMessage(HttpMethod.Post, uriResolver.Resolve(relativeRoute))
        {
            Content = JsonDefaults.CreateJsonContent(request)
        };

        // TryAddWithoutValidation skips header format checks and does not throw.
        message.Headers.TryAddWithoutValidation("X-Client-Id", clientId);
        if (!string.IsNullOrWhiteSpace(request.DeviceId))
        {
            message.Headers.TryAddWithoutValidation("X-Device-Id", request.DeviceId);
        }

        using var response = await httpClient.SendAsync(message, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so a failed login can carry the server's error
        // text in ApiException.
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            throw new ApiException(response.StatusCode, body, null, null);
        }

        var loginResponse = JsonDefaults.Deserialize<LoginResponseDto>(body);
        // A 2xx reply that deserializes to null or has a blank token is still treated as a
        // failure.
        if (loginResponse is null || string.IsNullOrWhiteSpace(loginResponse.AccessToken))
        {
            throw new ApiException(response.StatusCode, body, "The FireDB auth response did not contain an access token.", null);
        }

        return AuthSession.FromLoginResponse(loginResponse);
    }

    /// <summary>
    /// Removes every leading slash, so "//auth" becomes "auth".
    /// </summary>
    private static string ToRelativeRoute(string route) => route.TrimStart('/');
}
