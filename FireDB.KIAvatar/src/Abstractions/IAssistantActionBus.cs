/*
 * Contract for running one client action request asynchronously and returning its result.
 */
using FireDB.KIAvatar.Actions;

namespace FireDB.KIAvatar.Abstractions;

public interface IAssistantActionBus
{
    Task<ClientActionResult> ExecuteAsync(
        ClientActionRequest request,
        CancellationToken cancellationToken = default);
}
