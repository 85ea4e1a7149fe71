/*
 * Describes one production readiness check shown to users, with its status text and a Blocking
 * flag; NavigationTarget is nullable, so a gate may link nowhere.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Platform;

public sealed record ProductionReadinessGateDto(
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("summary")] string Summary,
    [property: JsonPropertyName("blocking")] bool Blocking,
    [property: JsonPropertyName("navigationTarget")] string? NavigationTarget);
