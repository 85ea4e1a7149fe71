/*
 * Keeps the assistant's current state and status text in memory, and passes tool and context
 * lookups straight to the injected catalog and context store. State starts as Offline with a
 * German "not yet initialized" text. SetStateAsync overwrites both values at once and returns an
 * already completed task, so callers see the new values as soon as the call returns, even if they
 * never await it.
 */
using FireDB.KIAvatar.Abstractions;
using FireDB.KIAvatar.Context;
using FireDB.KIAvatar.Models;
using FireDB.KIAvatar.Tools;

namespace FireDB.KIAvatar.Services;

public sealed class AssistantRuntime : IAssistantRuntime
{
    private readonly IAssistantContextStore _contextStore;
    private readonly IAssistantToolCatalog _toolCatalog;

    public AssistantRuntime(
        IAssistantContextStore contextStore,
        IAssistantToolCatalog toolCatalog)
    {
        _contextStore = contextStore;
        _toolCatalog = toolCatalog;
    }

    public AssistantState State { get; private set; } = AssistantState.Offline;

    public string StatusText { get; private set; } = "Noch nicht initialisiert";

    public IReadOnlyList<AssistantToolDescriptor> GetTools()
        => _toolCatalog.GetAll();

    public ClientContextSnapshot GetClientContext()
        => _contextStore.GetCurrent();

    /// <summary>
    /// No validation is done: any enum value and any text, including null, is stored as given.
    /// </summary>
    public Task SetStateAsync(
        AssistantState state,
        string statusText,
        CancellationToken cancellationToken = default)
    {
        State = state;
        StatusText = statusText;
        return Task.CompletedTask;
    }
}
