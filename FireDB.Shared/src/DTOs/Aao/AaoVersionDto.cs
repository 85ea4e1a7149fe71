/*
 * Describes one numbered version of an AAO, with its validity window, change notes and publication
 * time, mapped from snake_case JSON.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Aao;

/// <summary>
/// Status has no JsonPropertyName, so its JSON name depends on the serializer's naming policy.
/// </summary>
public sealed record AaoVersionDto(
    [property: JsonPropertyName("aao_version_id")] Guid AaoVersionId,
    [property: JsonPropertyName("aao_id")] Guid AaoId,
    [property: JsonPropertyName("version_number")] int VersionNumber,
    string Status,
    [property: JsonPropertyName("valid_from")] DateTimeOffset ValidFrom,
    [property: JsonPropertyName("valid_until")] DateTimeOffset? ValidUntil,
    [property: JsonPropertyName("change_reason")] string? ChangeReason,
    [property: JsonPropertyName("change_summary")] string? ChangeSummary,
    [property: JsonPropertyName("published_at")] DateTimeOffset? PublishedAt);
