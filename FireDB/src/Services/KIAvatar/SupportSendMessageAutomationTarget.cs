/*
 * Exposes sending a support message as a client action that an assistant can trigger. Its
 * descriptor advertises the action and its category and message parameters, and marks it as
 * mutating and needing confirmation. ExecuteAsync checks the context and both parameters,
 * returning a failed result for each problem it finds. Otherwise it delegates to the MainPage's
 * support-sending method and returns that result.
 */
using FireDB.KIAvatar.Actions;

namespace FireDB.Services.KIAvatar;

public sealed class SupportSendMessageAutomationTarget : IClientAutomationTarget
{
    public string TargetKey => "support.send-message";

    /// <summary>
    /// Builds a new descriptor object on every access.
    /// </summary>
    public ClientActionDescriptor Descriptor => new()
    {
        ActionName = "legacy.support.send_message",
        DisplayName = "Support-Nachricht senden",
        Description = "Sendet eine Support-Nachricht über die bestehende MainPage-Supportlogik.",
        IsMutating = true,
        RequiresConfirmation = true,
        HandlerKey = "automation-fallback",
        Parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["category"] = "Support-Kategorie, z. B. Verbesserungsvorschlag, Funktion kaputt, Allgemeine Frage",
            ["message"] = "Freitext der Support-Nachricht"
        },
        Tags = new List<string> { "legacy", "support", "email", "fallback" }
    };

    public async Task<ClientActionResult> ExecuteAsync(IClientActionExecutionContext context, CancellationToken cancellationToken = default)
    {
        // Captured before the type check so that a failure on an unusable context can still carry
        // the request id when one exists.
        var requestId = context?.Request?.RequestId ?? Guid.Empty;

        // Only the concrete ClientActionExecutionContext exposes MainPage, so any other
        // implementation, a null context or a missing page fails here.
        if (context is not ClientActionExecutionContext effectiveContext || effectiveContext.MainPage is null)
        {
            return ClientActionResult.Fail(requestId, "Die MainPage ist für den Support-Fallback nicht verfügbar.");
        }

        var request = effectiveContext.Request;
        if (request is null)
        {
            return ClientActionResult.Fail(Guid.Empty, "Es liegt kein gültiger Action-Request vor.");
        }

        if (!request.Parameters.TryGetValue("category", out var categoryValue))
        {
            return ClientActionResult.Fail(request.RequestId, "Für 'legacy.support.send_message' fehlt das Argument 'category'.");
        }

        if (!request.Parameters.TryGetValue("message", out var messageValue))
        {
            return ClientActionResult.Fail(request.RequestId, "Für 'legacy.support.send_message' fehlt das Argument 'message'.");
        }

        // Values are converted with ToString and trimmed, so a null value or one holding only
        // whitespace fails the emptiness checks below.
        var category = categoryValue?.ToString()?.Trim();
        var message = messageValue?.ToString()?.Trim();

        if (string.IsNullOrWhiteSpace(category))
        {
            return ClientActionResult.Fail(request.RequestId, "Die Support-Kategorie ist leer.");
        }

        if (string.IsNullOrWhiteSpace(message))
        {
            return ClientActionResult.Fail(request.RequestId, "Die Support-Nachricht ist leer.");
        }

        // The result of the MainPage call, including its own failures, is returned unchanged.
        return await effectiveContext.MainPage.SendSupportMessageFromAssistantAsync(
            request.RequestId,
            category!,
            message!,
            cancellationToken);
    }
}
