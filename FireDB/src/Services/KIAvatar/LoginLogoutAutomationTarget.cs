/*
 * Exposes the main page's logout as an automation fallback action named legacy.login.logout, which
 * takes no parameters. ExecuteAsync first requires the host execution context with a live
 * MainPage, then a request, and hands the request id and cancellation token to the page's own
 * logout routine, returning its result unchanged.
 */
using System.Collections.Generic;
using FireDB.KIAvatar.Actions;

namespace FireDB.Services.KIAvatar;

/// <summary>
/// Kontrolliertes Fallback-Target für die bestehende Logout-Logik der <see cref="MainPage"/>.
/// </summary>
public sealed class LoginLogoutAutomationTarget : IClientAutomationTarget
{
    public string TargetKey => "login.logout";

    /// <summary>
    /// Expression-bodied, so every read builds a new descriptor with a fresh parameter dictionary
    /// and tag list.
    /// </summary>
    public ClientActionDescriptor Descriptor => new()
    {
        ActionName = "legacy.login.logout",
        DisplayName = "Legacy Logout",
        Description = "Meldet den aktuell angemeldeten Benutzer über die bestehende MainPage-Logout-Logik ab.",
        IsMutating = true,
        RequiresConfirmation = false,
        HandlerKey = "automation-fallback",
        Parameters = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase),
        Tags = new List<string>
        {
            "legacy",
            "login",
            "logout",
            "fallback"
        }
    };

    public async System.Threading.Tasks.Task<ClientActionResult> ExecuteAsync(
        IClientActionExecutionContext context,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // A null context or request yields Guid.Empty, so the failure results below still carry an
        // id.
        var requestId = context?.Request?.RequestId ?? System.Guid.Empty;

        if (context is not ClientActionExecutionContext bridgeContext || bridgeContext.MainPage is null)
        {
            return ClientActionResult.Fail(requestId, "Die MainPage ist für den Logout-Fallback nicht verfügbar.");
        }

        var request = bridgeContext.Request;
        if (request is null)
        {
            return ClientActionResult.Fail(System.Guid.Empty, "Es liegt kein gültiger Action-Request vor.");
        }

        return await bridgeContext.MainPage.LogoutFromAssistantAsync(request.RequestId, cancellationToken);
    }
}
