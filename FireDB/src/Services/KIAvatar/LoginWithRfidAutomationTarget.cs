/*
 * Automation target for the legacy RFID login, registered under the key "login.with-rfid" and the
 * handler key "automation-fallback". ExecuteAsync requires a ClientActionExecutionContext with a
 * MainPage, a request, and a non-blank "uid" parameter. It then passes the trimmed UID and the
 * request ID to MainPage.LoginWithRfidFromAssistantAsync and returns that result. Each failed
 * check returns a Fail result without calling MainPage.
 */
using FireDB.KIAvatar.Actions;

namespace FireDB.Services.KIAvatar;

/// <summary>
/// Legacy-Login mit RFID-UID über die kanonische Automationsaktion.
/// Der direkte KIAvatar-Adapter bleibt für ein späteres editierbares RFID-Feld reserviert.
/// </summary>
public sealed class LoginWithRfidAutomationTarget : IClientAutomationTarget
{
    public string TargetKey => "login.with-rfid";

    /// <summary>
    /// A new descriptor is built on every read. "uid" is the only parameter, and its name is
    /// matched case-insensitively.
    /// </summary>
    public ClientActionDescriptor Descriptor => new()
    {
        ActionName = "legacy.login.with_rfid",
        DisplayName = "Legacy Login mit RFID",
        Description = "Öffnet bei Bedarf das Login-Overlay und führt den vorhandenen MainPage-RFID-Login aus.",
        IsMutating = true,
        RequiresConfirmation = false,
        HandlerKey = "automation-fallback",
        Parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["uid"] = "RFID UID"
        },
        Tags = ["legacy", "login", "rfid", "fallback"]
    };

    public async Task<ClientActionResult> ExecuteAsync(
        IClientActionExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // Taken before the type check so that failure still carries the ID, or Guid.Empty when
        // context or request is null.
        var requestId = context?.Request?.RequestId ?? Guid.Empty;
        if (context is not ClientActionExecutionContext { MainPage: { } mainPage })
        {
            return ClientActionResult.Fail(
                requestId,
                "Die MainPage ist für den RFID-Login-Fallback nicht verfügbar.");
        }

        var request = context.Request;
        if (request is null)
        {
            return ClientActionResult.Fail(
                Guid.Empty,
                "Es liegt kein gültiger Action-Request vor.");
        }

        if (!request.Parameters.TryGetValue("uid", out var uidValue))
        {
            return ClientActionResult.Fail(
                request.RequestId,
                "Für 'legacy.login.with_rfid' fehlt das Argument 'uid'.");
        }

        // The value is stringified and trimmed, so " 04A1 " is sent as "04A1"; a null or
        // whitespace-only value fails as empty.
        var uid = uidValue?.ToString()?.Trim();
        if (string.IsNullOrWhiteSpace(uid))
        {
            return ClientActionResult.Fail(
                request.RequestId,
                "Die RFID-UID ist leer.");
        }

        return await mainPage.LoginWithRfidFromAssistantAsync(
            request.RequestId,
            uid,
            cancellationToken);
    }
}
