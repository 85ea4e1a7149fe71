/*
 * Fallback that knows no actions and declines every request it receives.
 */
namespace FireDB.KIAvatar.Actions;

public sealed class NullClientAutomationFallback : IClientAutomationFallback
{
    /// <summary>
    /// Shared instance; the type holds no state, so one instance is enough.
    /// </summary>
    public static readonly NullClientAutomationFallback Instance = new();

    public string FallbackKey => "none";

    public IReadOnlyList<ClientActionDescriptor> GetSupportedActions()
    {
        return [];
    }

    public bool IsKnownAction(string actionName)
    {
        return false;
    }

    public Task<ClientAutomationExecutionResult> TryExecuteAsync(
        IClientActionExecutionContext context)
    {
        // Tolerates a null context or a null request by using Guid.Empty as the request id.
        return Task.FromResult(ClientAutomationExecutionResult.NotHandled(
            context?.Request?.RequestId ?? Guid.Empty,
            "Es ist kein UI-Automation-Fallback registriert."));
    }
}
