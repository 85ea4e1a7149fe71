/*
 * Builds client context snapshots for the assistant. Each snapshot is stored in the context store
 * and then sent through the publisher. The view method assembles the snapshot from loose
 * arguments, while the raw method takes a ready-made one. The three project-manifest methods
 * forward straight to the publisher and do not touch the store.
 */
using FireDB.KIAvatar.Abstractions;
using FireDB.KIAvatar.Context;

namespace FireDB.Services.KIAvatar;

public sealed class AssistantContextHost
{
    private readonly ClientContextPublisher _publisher;
    private readonly IAssistantContextStore _contextStore;

    public AssistantContextHost(
        ClientContextPublisher publisher,
        IAssistantContextStore contextStore)
    {
        _publisher = publisher;
        _contextStore = contextStore;
    }

    public Task PublishViewAsync(
        string viewKey,
        string viewTitle,
        IEnumerable<string>? visibleActions = null,
        string? selectedEntityType = null,
        string? selectedEntityId = null,
        string? selectedEntityLabel = null,
        IEnumerable<string>? openPopups = null,
        IDictionary<string, string>? formState = null,
        IEnumerable<string>? contextNotes = null,
        CancellationToken cancellationToken = default)
    {
        // A supplied form state is copied into a dictionary that ignores case, so the caller's
        // dictionary is never changed. Without form state, the new dictionary uses the default,
        // case-sensitive comparer.
        var visibleFields = formState is null
            ? new Dictionary<string, string>()
            : new Dictionary<string, string>(formState, StringComparer.OrdinalIgnoreCase);

        // The label goes under a reserved key and overwrites any form entry of the same name.
        if (!string.IsNullOrWhiteSpace(selectedEntityLabel))
            visibleFields["selected_entity_label"] = selectedEntityLabel;

        // Notes ["a", "b"] become "a | b". An empty sequence still sets the key, to an empty
        // string.
        if (contextNotes is not null)
            visibleFields["context_notes"] = string.Join(" | ", contextNotes);

        // Visible actions become AllowedActions, which the access policy treats as a restriction
        // only when the list is non-empty. IsDirty is always false here, so these snapshots never
        // trigger the view-change warning.
        var snapshot = new ClientContextSnapshot
        {
            CurrentViewKey = viewKey,
            CurrentViewTitle = viewTitle,
            SelectedEntityType = selectedEntityType,
            SelectedEntityId = selectedEntityId,
            OpenPopups = openPopups?.ToList() ?? [],
            VisibleFields = visibleFields,
            AllowedActions = visibleActions?.ToList() ?? [],
            IsDirty = false,
            CapturedAtUtc = DateTimeOffset.UtcNow
        };

        // The store is updated before the publish task is started, so it holds this snapshot even
        // if sending later fails or is cancelled.
        _contextStore.Publish(snapshot);
        return _publisher.PublishSnapshotAsync(snapshot, cancellationToken);
    }

    /// <summary>
    /// The snapshot is passed on unchanged, with no IsDirty reset and no new timestamp.
    /// </summary>
    public Task PublishRawAsync(
        ClientContextSnapshot snapshot,
        CancellationToken cancellationToken = default)
    {
        _contextStore.Publish(snapshot);
        return _publisher.PublishSnapshotAsync(snapshot, cancellationToken);
    }

    public Task<bool> EnsureProjectManifestPublishedAsync(CancellationToken cancellationToken = default)
        => _publisher.EnsureProjectKnowledgePublishedAsync(cancellationToken);

    public Task ForcePublishProjectManifestAsync(CancellationToken cancellationToken = default)
        => _publisher.ForcePublishProjectKnowledgeAsync(cancellationToken);

    public Task PublishProjectManifestAsync(CancellationToken cancellationToken = default)
        => _publisher.PublishProjectKnowledgeAsync(cancellationToken);
}
