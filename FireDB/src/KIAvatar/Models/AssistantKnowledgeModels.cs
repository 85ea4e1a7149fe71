/*
 * Plain data classes for views, workflows, API routes and database tables, serialized with
 * System.Text.Json under the snake_case names in their attributes. Every string starts empty and
 * every list starts as an empty list, so a newly created entry can be filled or serialized without
 * null checks.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FireDB.KIAvatar.Models;

// Entries of the project manifest (AssistantKnowledgeManifest) that AssistantProjectKnowledgeBuilder
// fills; the lists are set up here so the builder's collection initializers add to them.

public sealed class AssistantKnowledgeView
{
    [JsonPropertyName("key")] public string Key { get; set; } = string.Empty;
    [JsonPropertyName("title")] public string Title { get; set; } = string.Empty;
    [JsonPropertyName("purpose")] public string Purpose { get; set; } = string.Empty;
    /// <summary>
    /// If incoming JSON has no main_entities, this initial empty list stays in place rather than
    /// becoming null.
    /// </summary>
    [JsonPropertyName("main_entities")] public List<string> MainEntities { get; set; } = new();
    [JsonPropertyName("available_actions")] public List<string> AvailableActions { get; set; } = new();
    [JsonPropertyName("notes")] public List<string> Notes { get; set; } = new();
}

public sealed class AssistantKnowledgeWorkflow
{
    [JsonPropertyName("key")] public string Key { get; set; } = string.Empty;
    [JsonPropertyName("title")] public string Title { get; set; } = string.Empty;
    [JsonPropertyName("description")] public string Description { get; set; } = string.Empty;
    /// <summary>
    /// The JSON keeps the steps in list order, so they come out in the order they were added.
    /// </summary>
    [JsonPropertyName("steps")] public List<string> Steps { get; set; } = new();
}

public sealed class AssistantKnowledgeApi
{
    [JsonPropertyName("route")] public string Route { get; set; } = string.Empty;
    /// <summary>
    /// Method is free text, and nothing here limits it to HTTP verbs.
    /// </summary>
    [JsonPropertyName("method")] public string Method { get; set; } = string.Empty;
    [JsonPropertyName("purpose")] public string Purpose { get; set; } = string.Empty;
    [JsonPropertyName("tags")] public List<string> Tags { get; set; } = new();
}

public sealed class AssistantKnowledgeTable
{
    [JsonPropertyName("table_name")] public string TableName { get; set; } = string.Empty;
    [JsonPropertyName("purpose")] public string Purpose { get; set; } = string.Empty;
    [JsonPropertyName("important_fields")] public List<string> ImportantFields { get; set; } = new();
}
