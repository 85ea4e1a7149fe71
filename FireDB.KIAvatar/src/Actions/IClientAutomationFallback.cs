/*
 * Contract for an automation fallback that may decline a request and reports this through the
 * result's Handled flag.
 */
namespace FireDB.KIAvatar.Actions;

public interface IClientAutomationFallback
{
    string FallbackKey { get; }

    IReadOnlyList<ClientActionDescriptor> GetSupportedActions();

    bool IsKnownAction(string actionName);

    Task<ClientAutomationExecutionResult> TryExecuteAsync(
        IClientActionExecutionContext context);
}
