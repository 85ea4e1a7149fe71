/*
 * Pairs one Schadenart and one scope, each flattened into snake_case JSON fields, with a nested
 * resolution for that pairing.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Aao;

/// <summary>
/// Resolution has no JsonPropertyName, so its JSON name follows the serializer's naming policy.
/// </summary>
public sealed record AaoEffectiveMatrixItemDto(
    [property: JsonPropertyName("rule_context_id")] string RuleContextId,
    [property: JsonPropertyName("schadenart_id")] Guid SchadenartId,
    [property: JsonPropertyName("schadenart_code")] string SchadenartCode,
    [property: JsonPropertyName("schadenart_name")] string SchadenartName,
    [property: JsonPropertyName("schadenart_category")] string SchadenartCategory,
    [property: JsonPropertyName("scope_id")] Guid ScopeId,
    [property: JsonPropertyName("scope_name")] string ScopeName,
    [property: JsonPropertyName("scope_type")] string ScopeType,
    AaoResolutionDto Resolution);
