/*
 * Holds the latest client context snapshot in memory and hands it out under a lock. Publish and
 * GetCurrent both deep-copy the snapshot's lists and dictionary. The stored snapshot is therefore
 * never shared with a caller, and changes a caller makes to its copy do not reach the store.
 * Before the first Publish, readers get a copy of a default-constructed snapshot.
 */
using FireDB.KIAvatar.Abstractions;
using FireDB.KIAvatar.Context;

namespace FireDB.KIAvatar.Services;

public sealed class InMemoryAssistantContextStore : IAssistantContextStore
{
    /// <summary>
    /// Guards _current so that a read and a replacement never interleave.
    /// </summary>
    private readonly object _sync = new();
    private ClientContextSnapshot _current = new();

    public ClientContextSnapshot GetCurrent()
    {
        lock (_sync)
        {
            return Clone(_current);
        }
    }

    public void Publish(ClientContextSnapshot snapshot)
    {
        if (snapshot is null)
            throw new ArgumentNullException(nameof(snapshot));

        lock (_sync)
        {
            _current = Clone(snapshot);
        }
    }

    /// <summary>
    /// OpenPopups, VisibleFields and AllowedActions must not be null, because ToList and
    /// ToDictionary are called on them. Scalar fields and CapturedAtUtc are copied as they are.
    /// </summary>
    private static ClientContextSnapshot Clone(ClientContextSnapshot source)
    {
        return new ClientContextSnapshot
        {
            CurrentViewKey = source.CurrentViewKey,
            CurrentViewTitle = source.CurrentViewTitle,
            OpenPopups = source.OpenPopups.ToList(),
            SelectedEntityType = source.SelectedEntityType,
            SelectedEntityId = source.SelectedEntityId,
            VisibleFields = source.VisibleFields.ToDictionary(x => x.Key, x => x.Value),
            AllowedActions = source.AllowedActions.ToList(),
            IsDirty = source.IsDirty,
            CapturedAtUtc = source.CapturedAtUtc
        };
    }
}
