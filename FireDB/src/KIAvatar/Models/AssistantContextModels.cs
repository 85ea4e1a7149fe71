/*
 * Plain JSON data shapes for an assistant feature: a snapshot of what the client UI is showing,
 * and a knowledge manifest listing the app's views, workflows, APIs, database tables, tools and
 * glossary. Every property is bound to a fixed snake_case JSON name by JsonPropertyName, so
 * renaming a C# property keeps the wire format, while editing an attribute string changes it for
 * every consumer. Collections start out as empty instances, so a fresh object serializes them as
 * empty arrays or objects rather than null.
 */
using System.Text.Json.Serialization;

namespace FireDB.KIAvatar.Models;

/// <summary>
/// CapturedUtc is set when the object is constructed, so a snapshot deserialized from JSON without
/// captured_utc carries the time it was deserialized.
/// </summary>
public sealed class AssistantClientContextSnapshot
{
    [JsonPropertyName("current_view_key")]
    public string? CurrentViewKey { get; set; }

    [JsonPropertyName("current_view_title")]
    public string? CurrentViewTitle { get; set; }

    [JsonPropertyName("selected_entity_type")]
    public string? SelectedEntityType { get; set; }

    [JsonPropertyName("selected_entity_id")]
    public string? SelectedEntityId { get; set; }

    [JsonPropertyName("selected_entity_label")]
    public string? SelectedEntityLabel { get; set; }

    [JsonPropertyName("open_popups")]
    public List<string> OpenPopups { get; set; } = new();

    [JsonPropertyName("visible_actions")]
    public List<string> VisibleActions { get; set; } = new();

    /// <summary>
    /// In a dictionary built by this initializer, keys are compared ignoring case, so "Name" and
    /// "name" address the same entry.
    /// </summary>
    [JsonPropertyName("form_state")]
    public Dictionary<string, string> FormState { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    [JsonPropertyName("context_notes")]
    public List<string> ContextNotes { get; set; } = new();

    [JsonPropertyName("captured_utc")]
    public DateTime CapturedUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// AppName and AppVersion fall back to "FireDB" and "unknown" when nothing sets them.
/// </summary>
public sealed class AssistantKnowledgeManifest
{
    [JsonPropertyName("generated_utc")]
    public DateTime GeneratedUtc { get; set; } = DateTime.UtcNow;

    [JsonPropertyName("app_name")]
    public string AppName { get; set; } = "FireDB";

    [JsonPropertyName("app_version")]
    public string AppVersion { get; set; } = "unknown";

    [JsonPropertyName("views")]
    public List<AssistantKnowledgeView> Views { get; set; } = new();

    [JsonPropertyName("workflows")]
    public List<AssistantKnowledgeWorkflow> Workflows { get; set; } = new();

    [JsonPropertyName("apis")]
    public List<AssistantKnowledgeApi> Apis { get; set; } = new();

    [JsonPropertyName("database_tables")]
    public List<AssistantKnowledgeTable> DatabaseTables { get; set; } = new();

    [JsonPropertyName("tool_catalog")]
    public List<AssistantKnowledgeTool> ToolCatalog { get; set; } = new();

    /// <summary>
    /// Glossary terms built through this initializer are looked up ignoring case.
    /// </summary>
    [JsonPropertyName("glossary")]
    public Dictionary<string, string> Glossary { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// ReadOnly defaults to false, so a tool entry whose JSON omits read_only is treated as not
/// read-only.
/// </summary>
public sealed class AssistantKnowledgeTool
{
    [JsonPropertyName("tool_name")]
    public string ToolName { get; set; } = string.Empty;

    [JsonPropertyName("purpose")]
    public string Purpose { get; set; } = string.Empty;

    [JsonPropertyName("read_only")]
    public bool ReadOnly { get; set; }

    [JsonPropertyName("input_schema_hint")]
    public string InputSchemaHint { get; set; } = string.Empty;
}
