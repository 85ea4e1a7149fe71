/*
 * Contract for one automation target bound to a single action descriptor and executed with a
 * context.
 */
namespace FireDB.KIAvatar.Actions;

public interface IClientAutomationTarget
{
    string TargetKey { get; }

    ClientActionDescriptor Descriptor { get; }

    Task<ClientActionResult> ExecuteAsync(
        IClientActionExecutionContext context,
        CancellationToken cancellationToken = default);
}
