/*
 * Automation target for the legacy login with user name and password, registered under the key
 * "login.with-credentials" and the handler key "automation-fallback". ExecuteAsync checks in turn
 * that the context is a ClientActionExecutionContext with a MainPage, that a request is present,
 * and that "username" and "secret" both exist and are non-blank after trimming. It then passes the
 * trimmed values and the request ID to MainPage.LoginWithCredentialsFromAssistantAsync and returns
 * its result. Each failed check returns a Fail result without calling MainPage.
 */
using FireDB.KIAvatar.Actions;

namespace FireDB.Services.KIAvatar;

/// <summary>
/// Legacy-Login mit Benutzername und Passwort über die kanonische Automationsaktion.
/// Der direkte KIAvatar-Adapter bleibt zukünftigen bearbeitbaren Loginfeldern vorbehalten.
/// </summary>
public sealed class LoginWithCredentialsAutomationTarget : IClientAutomationTarget
{
    public string TargetKey => "login.with-credentials";

    /// <summary>
    /// Expression-bodied, so each read builds a new descriptor. The parameter map is
    /// case-insensitive and maps parameter names to display labels.
    /// </summary>
    public ClientActionDescriptor Descriptor => new()
    {
        ActionName = "legacy.login.with_credentials",
        DisplayName = "Legacy Login mit Benutzername und Passwort",
        Description = "Öffnet bei Bedarf das Login-Overlay und führt den vorhandenen MainPage-Login mit Benutzername und Passwort aus.",
        IsMutating = true,
        RequiresConfirmation = false,
        HandlerKey = "automation-fallback",
        Parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["username"] = "Benutzername",
            ["secret"] = "Passwort"
        },
        Tags = ["legacy", "login", "fallback"]
    };

    public async Task<ClientActionResult> ExecuteAsync(
        IClientActionExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // The ID is read before the type check so even that failure can carry it; with a null
        // context or request it is Guid.Empty.
        var requestId = context?.Request?.RequestId ?? Guid.Empty;
        // Only the concrete ClientActionExecutionContext with a non-null MainPage passes; any
        // other implementation of the interface fails here.
        if (context is not ClientActionExecutionContext { MainPage: { } mainPage })
        {
            return ClientActionResult.Fail(
                requestId,
                "Die MainPage ist für den Login-Fallback nicht verfügbar.");
        }

        var request = context.Request;
        if (request is null)
        {
            return ClientActionResult.Fail(
                Guid.Empty,
                "Es liegt kein gültiger Action-Request vor.");
        }

        // A missing key and a blank value get different messages; the blank case is checked after
        // trimming below.
        if (!request.Parameters.TryGetValue("username", out var usernameValue))
        {
            return ClientActionResult.Fail(
                request.RequestId,
                "Für 'legacy.login.with_credentials' fehlt das Argument 'username'.");
        }

        if (!request.Parameters.TryGetValue("secret", out var secretValue))
        {
            return ClientActionResult.Fail(
                request.RequestId,
                "Für 'legacy.login.with_credentials' fehlt das Argument 'secret'.");
        }

        var username = usernameValue?.ToString()?.Trim();
        // The secret is trimmed like the user name, so " pw " is passed to the login as "pw".
        var secret = secretValue?.ToString()?.Trim();

        if (string.IsNullOrWhiteSpace(username))
        {
            return ClientActionResult.Fail(
                request.RequestId,
                "Der Benutzername ist leer.");
        }

        if (string.IsNullOrWhiteSpace(secret))
        {
            return ClientActionResult.Fail(
                request.RequestId,
                "Das Passwort ist leer.");
        }

        // The MainPage result is returned unchanged, success or failure.
        return await mainPage.LoginWithCredentialsFromAssistantAsync(
            request.RequestId,
            username,
            secret,
            cancellationToken);
    }
}
