/*
 * Handler contract: a key, the actions it declares, a check for each action name, and asynchronous
 * execution.
 */
namespace FireDB.KIAvatar.Actions;

public interface IClientActionHandler
{
    string HandlerKey { get; }

    IReadOnlyList<ClientActionDescriptor> GetSupportedActions();

    bool CanHandle(string actionName);

    Task<ClientActionResult> ExecuteAsync(
        IClientActionExecutionContext context);
}
