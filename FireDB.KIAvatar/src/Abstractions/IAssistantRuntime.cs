/*
 * Contract for the assistant runtime: current state and status text, the available tools, the
 * client context, and an asynchronous way to set state and status together.
 */
using FireDB.KIAvatar.Context;
using FireDB.KIAvatar.Models;

namespace FireDB.KIAvatar.Abstractions;

public interface IAssistantRuntime
{
    AssistantState State { get; }
    string StatusText { get; }
    IReadOnlyList<FireDB.KIAvatar.Tools.AssistantToolDescriptor> GetTools();
    ClientContextSnapshot GetClientContext();

    Task SetStateAsync(
        AssistantState state,
        string statusText,
        CancellationToken cancellationToken = default);
}
