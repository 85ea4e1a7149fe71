/*
 * Describes one client action for registries and the assistant. It can flatten itself into a plain
 * dictionary or convert into a tool descriptor, and its parameter keys compare without regard to
 * case.
 */
using FireDB.KIAvatar.Tools;

namespace FireDB.KIAvatar.Actions;

public sealed class ClientActionDescriptor
{
    public string ActionName { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// Lookups ignore case, so "viewKey" and "ViewKey" reach the same entry; a dictionary supplied
    /// through init keeps whatever comparer it was built with.
    /// </summary>
    public Dictionary<string, string> Parameters { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public bool IsMutating { get; init; }

    public bool RequiresConfirmation { get; init; }

    public IReadOnlyList<string> Tags { get; init; } = [];

    public string HandlerKey { get; init; } = string.Empty;

    /// <summary>
    /// Builds a map with camelCase keys; Tags is copied into an array, but the Parameters
    /// dictionary is placed in the map as is, not copied.
    /// </summary>
    public Dictionary<string, object?> ToDictionary()
    {
        return new Dictionary<string, object?>
        {
            ["actionName"] = ActionName,
            ["displayName"] = DisplayName,
            ["description"] = Description,
            ["isMutating"] = IsMutating,
            ["requiresConfirmation"] = RequiresConfirmation,
            ["parameters"] = Parameters,
            ["tags"] = Tags.ToArray(),
            ["handlerKey"] = HandlerKey
        };
    }

    /// <summary>
    /// Prefixes the action name, so "OpenView" becomes "client.action.OpenView"; a blank
    /// DisplayName falls back to the action name, and Parameters is copied into a new
    /// case-insensitive dictionary.
    /// </summary>
    public AssistantToolDescriptor ToAssistantToolDescriptor(string toolNamePrefix = "client.action.")
    {
        return new AssistantToolDescriptor
        {
            Name = toolNamePrefix + ActionName,
            DisplayName = string.IsNullOrWhiteSpace(DisplayName) ? ActionName : DisplayName,
            Description = Description,
            RequiresConfirmation = RequiresConfirmation,
            EnabledByDefault = true,
            Parameters = new Dictionary<string, string>(Parameters, StringComparer.OrdinalIgnoreCase)
        };
    }
}
