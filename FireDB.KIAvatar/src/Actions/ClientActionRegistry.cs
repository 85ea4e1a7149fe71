/*
 * Indexes client action handlers by their handler key and by each action name they declare, and
 * keeps one normalized descriptor per action. RegisterHandler fills all three maps; the lookup and
 * query methods only read them and treat blank names as not found. All keys ignore case, and a
 * later registration overwrites an earlier entry with the same key or action name.
 */
namespace FireDB.KIAvatar.Actions;

public sealed class ClientActionRegistry
{
    /// <summary>
    /// Maps an action name to the handler that owns it; a later handler that declares the same
    /// action replaces the earlier one.
    /// </summary>
    private readonly Dictionary<string, IClientActionHandler> _handlersByAction =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly Dictionary<string, ClientActionDescriptor> _descriptorsByAction =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Maps a handler key to its handler; this is filled even when the handler declares no actions.
    /// </summary>
    private readonly Dictionary<string, IClientActionHandler> _handlersByKey =
        new(StringComparer.OrdinalIgnoreCase);

    public void RegisterHandler(IClientActionHandler handler)
    {
        if (handler is null)
            throw new ArgumentNullException(nameof(handler));

        if (string.IsNullOrWhiteSpace(handler.HandlerKey))
            throw new InvalidOperationException("Ein ClientActionHandler benötigt einen gültigen HandlerKey.");

        // Stored before any descriptor is checked. If a later descriptor lacks an ActionName, the
        // call throws, but this entry and the actions already processed in the loop stay
        // registered.
        _handlersByKey[handler.HandlerKey] = handler;

        // A null action list is treated as empty; null entries are skipped in the loop below.
        var descriptors = handler.GetSupportedActions() ?? [];

        foreach (var descriptor in descriptors)
        {
            if (descriptor is null)
                continue;

            if (string.IsNullOrWhiteSpace(descriptor.ActionName))
            {
                throw new InvalidOperationException(
                    $"Ein Action-Descriptor im Handler '{handler.HandlerKey}' hat keinen gültigen ActionName.");
            }

            // Copies the descriptor so the registry holds its own Parameters dictionary, while
            // Tags is still shared. A blank HandlerKey is filled with the handler's key: a blank
            // key on a descriptor from handler "nav" becomes "nav".
            var normalizedDescriptor = new ClientActionDescriptor
            {
                ActionName = descriptor.ActionName,
                DisplayName = descriptor.DisplayName,
                Description = descriptor.Description,
                IsMutating = descriptor.IsMutating,
                RequiresConfirmation = descriptor.RequiresConfirmation,
                Parameters = new Dictionary<string, string>(
                    descriptor.Parameters,
                    StringComparer.OrdinalIgnoreCase),
                Tags = descriptor.Tags,
                HandlerKey = string.IsNullOrWhiteSpace(descriptor.HandlerKey)
                    ? handler.HandlerKey
                    : descriptor.HandlerKey
            };

            _handlersByAction[normalizedDescriptor.ActionName] = handler;
            _descriptorsByAction[normalizedDescriptor.ActionName] = normalizedDescriptor;
        }
    }

    public bool IsRegistered(string actionName)
    {
        if (string.IsNullOrWhiteSpace(actionName))
            return false;

        return _handlersByAction.ContainsKey(actionName);
    }

    public bool TryGetHandler(string actionName, out IClientActionHandler? handler)
    {
        if (string.IsNullOrWhiteSpace(actionName))
        {
            handler = null;
            return false;
        }

        return _handlersByAction.TryGetValue(actionName, out handler);
    }

    public bool TryGetDescriptor(string actionName, out ClientActionDescriptor? descriptor)
    {
        if (string.IsNullOrWhiteSpace(actionName))
        {
            descriptor = null;
            return false;
        }

        return _descriptorsByAction.TryGetValue(actionName, out descriptor);
    }

    /// <summary>
    /// Returns a new list sorted by action name, ignoring case, so callers cannot change the
    /// registry through it.
    /// </summary>
    public IReadOnlyList<ClientActionDescriptor> GetAllDescriptors()
    {
        return _descriptorsByAction.Values
            .OrderBy(x => x.ActionName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public IReadOnlyList<string> GetRegisteredHandlerKeys()
    {
        return _handlersByKey.Keys
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
