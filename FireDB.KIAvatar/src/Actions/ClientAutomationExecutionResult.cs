/*
 * Wraps an action result with a flag that says whether an automation handled the request;
 * NotHandled always carries a failed result with the given message.
 */
namespace FireDB.KIAvatar.Actions;

public sealed class ClientAutomationExecutionResult
{
    public bool Handled { get; init; }

    /// <summary>
    /// Defaults to an empty result rather than null.
    /// </summary>
    public ClientActionResult Result { get; init; } = new();

    public static ClientAutomationExecutionResult NotHandled(Guid requestId, string message)
    {
        return new ClientAutomationExecutionResult
        {
            Handled = false,
            Result = ClientActionResult.Fail(requestId, message)
        };
    }

    public static ClientAutomationExecutionResult HandledResult(ClientActionResult result)
    {
        return new ClientAutomationExecutionResult
        {
            Handled = true,
            Result = result
        };
    }
}
