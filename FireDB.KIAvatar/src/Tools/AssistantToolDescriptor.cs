/*
 * Describes one assistant tool: its name, display text, whether confirmation is required, whether
 * it is enabled by default (true unless set), and a map from parameter name to parameter
 * description.
 */
namespace FireDB.KIAvatar.Tools;

public sealed class AssistantToolDescriptor
{
    public string Name { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public bool RequiresConfirmation { get; set; }

    public bool EnabledByDefault { get; set; } = true;

    public Dictionary<string, string> Parameters { get; set; } = new();
}
