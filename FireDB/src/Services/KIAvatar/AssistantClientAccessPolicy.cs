/*
 * Decides which view keys and action names the assistant may use, based on two fixed allow-lists
 * that ignore case. Actions can be narrowed further by the list carried in a client context
 * snapshot.
 */
using FireDB.KIAvatar.Context;

namespace FireDB.Services.KIAvatar;

public sealed class AssistantClientAccessPolicy
{
    private static readonly HashSet<string> _allowedViewKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "main",
        "admin",
        "admin.kiavatar",
        "mitglieder.main",
        "mitglied.detail"
    };

    private static readonly HashSet<string> _allowedActionNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "OpenView",
        "GoHome",
        "OpenAdmin",
        "OpenKIAvatar",
        "OpenMitgliederverwaltung",

        "legacy.login.with_credentials",
        "legacy.login.with_rfid",
        "legacy.login.logout",

        "legacy.support.open",
        "legacy.support.close",
        "legacy.support.send_message"
    };

    public bool IsViewAllowed(string viewKey) => !string.IsNullOrWhiteSpace(viewKey) && _allowedViewKeys.Contains(viewKey);

    public bool IsActionAllowed(string actionName) => !string.IsNullOrWhiteSpace(actionName) && _allowedActionNames.Contains(actionName);

    public bool IsActionAllowedInContext(string actionName, ClientContextSnapshot context)
    {
        if (!IsActionAllowed(actionName))
            return false;

        // A null or empty list in the snapshot adds no restriction. For example, "gohome" with an
        // empty list passes because the global set matches without regard to case.
        if (context.AllowedActions is null || context.AllowedActions.Count == 0)
            return true;

        // The snapshot list is compared without regard to case, like the global set, so
        // "openadmin" matches "OpenAdmin".
        return context.AllowedActions.Any(x => string.Equals(x, actionName, StringComparison.OrdinalIgnoreCase));
    }

    public bool ShouldWarnOnViewChange(ClientContextSnapshot context) => context.IsDirty;

    /// <summary>
    /// Each call returns a new list, and no particular order is promised.
    /// </summary>
    public IReadOnlyList<string> GetAllowedViewKeys() => _allowedViewKeys.ToList();

    public IReadOnlyList<string> GetAllowedActionNames() => _allowedActionNames.ToList();
}
