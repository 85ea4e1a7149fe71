/*
 * Maps automation targets by target key and by the action name in their descriptor, so each target
 * serves one action. Register checks the key, the descriptor and the action name before storing
 * anything, which means a rejected target leaves both maps unchanged. A later registration with
 * the same key or action name replaces the earlier one. Lookups ignore case and treat blank names
 * as unknown.
 */
namespace FireDB.KIAvatar.Actions;

public sealed class ClientAutomationTargetRegistry
{
    private readonly Dictionary<string, IClientAutomationTarget> _targetsByAction =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly Dictionary<string, IClientAutomationTarget> _targetsByKey =
        new(StringComparer.OrdinalIgnoreCase);

    public void Register(IClientAutomationTarget target)
    {
        if (target is null)
            throw new ArgumentNullException(nameof(target));

        if (string.IsNullOrWhiteSpace(target.TargetKey))
            throw new InvalidOperationException("Ein AutomationTarget benötigt einen gültigen TargetKey.");

        if (target.Descriptor is null)
            throw new InvalidOperationException($"AutomationTarget '{target.TargetKey}' besitzt keinen gültigen Descriptor.");

        if (string.IsNullOrWhiteSpace(target.Descriptor.ActionName))
            throw new InvalidOperationException($"AutomationTarget '{target.TargetKey}' besitzt keinen gültigen ActionName.");

        _targetsByKey[target.TargetKey] = target;
        // If a new target reuses an action name under a different key, the old target stays in the
        // key map but can no longer be reached by action name.
        _targetsByAction[target.Descriptor.ActionName] = target;
    }

    public bool TryGetByActionName(string actionName, out IClientAutomationTarget? target)
    {
        if (string.IsNullOrWhiteSpace(actionName))
        {
            target = null;
            return false;
        }

        return _targetsByAction.TryGetValue(actionName, out target);
    }

    public bool IsKnownAction(string actionName)
    {
        if (string.IsNullOrWhiteSpace(actionName))
            return false;

        return _targetsByAction.ContainsKey(actionName);
    }

    /// <summary>
    /// Reads each stored target's Descriptor at call time and sorts the results by action name.
    /// </summary>
    public IReadOnlyList<ClientActionDescriptor> GetAllDescriptors()
    {
        return _targetsByAction.Values
            .Select(x => x.Descriptor)
            .OrderBy(x => x.ActionName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public IReadOnlyList<string> GetRegisteredTargetKeys()
    {
        return _targetsByKey.Keys
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
