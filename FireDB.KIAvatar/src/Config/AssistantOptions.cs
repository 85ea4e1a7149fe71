/*
 * Assistant settings, with a section name constant for configuration. They cover the mode,
 * language and wake word, the feature switches, local endpoint addresses, model and voice paths,
 * timing limits in seconds, and a tool allow-list.
 */
using FireDB.KIAvatar.Models;

namespace FireDB.KIAvatar.Config;

public sealed class AssistantOptions
{
    public const string SectionName = "KIAvatar";

    public AssistantMode Mode { get; set; } = AssistantMode.LocalOnly;
    public string Language { get; set; } = "de-DE";
    public string WakeWord { get; set; } = "hallo avatar";

    public bool WakeWordEnabled { get; set; } = true;
    public bool ToolCallingEnabled { get; set; } = true;
    public bool ActionBusEnabled { get; set; } = true;
    /// <summary>
    /// Audio and the UI automation fallback start switched off; the other three switches start on.
    /// </summary>
    public bool AudioEnabled { get; set; } = false;
    public bool UiAutomationFallbackEnabled { get; set; } = false;

    public string LocalAssistantBaseUrl { get; set; } = "http://127.0.0.1:8765";
    public string OllamaBaseUrl { get; set; } = "http://127.0.0.1:11434";
    public string? DefaultModel { get; set; }

    public string? PiperVoice { get; set; }
    public string? WhisperModelPath { get; set; }

    public int ListenWindowSeconds { get; set; } = 8;
    public int ToolTimeoutSeconds { get; set; } = 20;

    public bool RequireExplicitToolAllowList { get; set; } = true;

    /// <summary>
    /// The default allow-list holds seven names: six client tools and one server read tool.
    /// </summary>
    public List<string> AllowedTools { get; set; } =
    [
        "client.get_context",
        "client.open_view",
        "client.open_popup",
        "client.set_field",
        "client.select_value",
        "client.invoke_action",
        "server.read_data"
    ];

    public string? ProjectKnowledgePath { get; set; }
}
