/*
 * Exposes the main page's support overlay as two fallback actions, legacy.support.open and
 * legacy.support.close, neither of which takes parameters. Both targets follow the same sequence.
 * Each recovers the request id, falling back to Guid.Empty, and requires the host execution
 * context with a live MainPage. It then awaits the matching page method with that id and the
 * cancellation token and returns its result unchanged.
 */
using System.Collections.Generic;
using FireDB.KIAvatar.Actions;

namespace FireDB.Services.KIAvatar;

/// <summary>
/// Kontrolliertes Fallback-Target für das bestehende Support-Overlay der <see cref="MainPage"/>.
/// </summary>
public sealed class SupportOpenAutomationTarget : IClientAutomationTarget
{
    public string TargetKey => "support.open";

    /// <summary>
    /// Each read builds a new descriptor, so a change made by one caller is not seen by the next.
    /// </summary>
    public ClientActionDescriptor Descriptor => new()
    {
        ActionName = "legacy.support.open",
        DisplayName = "Support-Overlay öffnen",
        Description = "Öffnet das bestehende Support-Overlay der MainPage.",
        IsMutating = true,
        RequiresConfirmation = false,
        HandlerKey = "automation-fallback",
        Parameters = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase),
        Tags = new List<string>
        {
            "legacy",
            "support",
            "overlay",
            "fallback"
        }
    };

    public async System.Threading.Tasks.Task<ClientActionResult> ExecuteAsync(
        IClientActionExecutionContext context,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // A null context or request still gives an id for the failure result.
        var requestId = context?.Request?.RequestId ?? System.Guid.Empty;

        // A null context also fails this pattern, so both cases share one message.
        if (context is not ClientActionExecutionContext bridgeContext || bridgeContext.MainPage is null)
        {
            return ClientActionResult.Fail(requestId, "Die MainPage ist für den Support-Fallback nicht verfügbar.");
        }

        return await bridgeContext.MainPage.OpenSupportFromAssistantAsync(requestId, cancellationToken);
    }
}

/// <summary>
/// Kontrolliertes Fallback-Target für das Schließen des bestehenden Support-Overlays der <see cref="MainPage"/>.
/// </summary>
public sealed class SupportCloseAutomationTarget : IClientAutomationTarget
{
    /// <summary>
    /// Uses its own target key and action name but the same tags and guard logic as the open
    /// target.
    /// </summary>
    public string TargetKey => "support.close";

    public ClientActionDescriptor Descriptor => new()
    {
        ActionName = "legacy.support.close",
        DisplayName = "Support-Overlay schließen",
        Description = "Schließt das bestehende Support-Overlay der MainPage.",
        IsMutating = true,
        RequiresConfirmation = false,
        HandlerKey = "automation-fallback",
        Parameters = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase),
        Tags = new List<string>
        {
            "legacy",
            "support",
            "overlay",
            "fallback"
        }
    };

    public async System.Threading.Tasks.Task<ClientActionResult> ExecuteAsync(
        IClientActionExecutionContext context,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // Same id recovery and guard as the open target; only the awaited page method differs.
        var requestId = context?.Request?.RequestId ?? System.Guid.Empty;

        if (context is not ClientActionExecutionContext bridgeContext || bridgeContext.MainPage is null)
        {
            return ClientActionResult.Fail(requestId, "Die MainPage ist für den Support-Fallback nicht verfügbar.");
        }

        return await bridgeContext.MainPage.CloseSupportFromAssistantAsync(requestId, cancellationToken);
    }
}
