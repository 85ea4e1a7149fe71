/*
 * Sits in the HttpClient handler pipeline and stamps every outgoing request with client
 * identification headers, a correlation id and, when a usable session exists, an Authorization
 * header before passing it on. A header already present on the request is never overwritten, so a
 * caller can set its own value per request. Blank values are skipped rather than sent empty.
 */
using System.Net.Http.Headers;
using FireDB.Client.Authentication;

namespace FireDB.Client.Http;

public sealed class ClientHeaderHandler : DelegatingHandler
{
    private readonly ICorrelationIdProvider correlationIdProvider;
    private readonly IClientHeaderValueProvider clientHeaderValueProvider;
    private readonly IAuthSessionProvider? authSessionProvider;

    public ClientHeaderHandler(
        ICorrelationIdProvider correlationIdProvider,
        IClientHeaderValueProvider clientHeaderValueProvider,
        IAuthSessionProvider? authSessionProvider = null)
    {
        this.correlationIdProvider = correlationIdProvider;
        this.clientHeaderValueProvider = clientHeaderValueProvider;
        this.authSessionProvider = authSessionProvider;
    }

    protected override Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        AddHeaderIfMissing(request, "X-Client-Id", clientHeaderValueProvider.ClientId);
        // The device id is sent only if DeviceValidation accepts it; otherwise null is passed and
        // the header is left out.
        AddHeaderIfMissing(request, "X-Device-Id", FireDB.Shared.Validation.DeviceValidation.IsValidDeviceId(clientHeaderValueProvider.DeviceId) ? clientHeaderValueProvider.DeviceId : null);
        AddHeaderIfMissing(request, "X-App-Version", clientHeaderValueProvider.AppVersion);
        AddHeaderIfMissing(request, "X-Platform", clientHeaderValueProvider.Platform);
        AddHeaderIfMissing(request, "X-Build", clientHeaderValueProvider.Build);

        // A new correlation id is generated for each request unless the caller already supplied
        // one.
        if (!request.Headers.Contains("X-Correlation-Id"))
        {
            request.Headers.TryAddWithoutValidation(
                "X-Correlation-Id",
                correlationIdProvider.GetCorrelationId());
        }

        AddAuthorizationHeaderIfMissing(request);

        return base.SendAsync(request, cancellationToken);
    }

    private void AddAuthorizationHeaderIfMissing(HttpRequestMessage request)
    {
        var session = authSessionProvider?.CurrentSession;
        // No header is added without a provider or session, with a blank token, or once the
        // session has expired at the current UTC time; the request then goes out unauthenticated.
        if (session is null || !session.HasAccessToken || session.IsExpired(DateTimeOffset.UtcNow))
            return;

        if (!request.Headers.Contains("Authorization"))
        {
            // The value joins token type and token with a space, e.g. "bearer abc123".
            request.Headers.TryAddWithoutValidation(
                "Authorization",
                session.TokenType + " " + session.AccessToken);
        }
    }

    private static void AddHeaderIfMissing(HttpRequestMessage request, string name, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value)
            && !request.Headers.Contains(name))
        {
            request.Headers.TryAddWithoutValidation(name, value);
        }
    }
}
