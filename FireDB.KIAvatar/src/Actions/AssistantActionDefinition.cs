/*
 * Mutable record describing one assistant action, with an optional target view key and a flag
 * saying whether confirmation is required.
 */
namespace FireDB.KIAvatar.Actions;

public sealed class AssistantActionDefinition
{
    public string Name { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string? TargetViewKey { get; set; }
    public bool RequiresConfirmation { get; set; }
}
