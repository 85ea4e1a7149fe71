/*
 * Carries an AAO resolution as received in JSON: version, content hash, the matched Schadenart,
 * time profile and scopes, and the applied rules stay raw JSON maps, next to typed positions and
 * warnings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Aao;

/// <summary>
/// Positions and Warnings have no JsonPropertyName, so their JSON names depend on the serializer
/// options; AaoVersionId and VersionNumber are nullable.
/// </summary>
public sealed record AaoResolutionDto(
    [property: JsonPropertyName("resolved_at")] DateTimeOffset ResolvedAt,
    [property: JsonPropertyName("effective_timestamp")] DateTimeOffset EffectiveTimestamp,
    [property: JsonPropertyName("aao_id")] Guid AaoId,
    [property: JsonPropertyName("aao_version_id")] Guid? AaoVersionId,
    [property: JsonPropertyName("version_number")] int? VersionNumber,
    [property: JsonPropertyName("content_hash")] string ContentHash,
    [property: JsonPropertyName("schadenart")] IReadOnlyDictionary<string, JsonElement> Schadenart,
    [property: JsonPropertyName("matched_time_profile")] IReadOnlyDictionary<string, JsonElement> MatchedTimeProfile,
    [property: JsonPropertyName("matched_scopes")] IReadOnlyList<IReadOnlyDictionary<string, JsonElement>> MatchedScopes,
    [property: JsonPropertyName("applied_rules")] IReadOnlyList<IReadOnlyDictionary<string, JsonElement>> AppliedRules,
    IReadOnlyList<AaoResolvedPositionDto> Positions,
    IReadOnlyList<AaoValidationIssueDto> Warnings,
    [property: JsonPropertyName("resolution_status")] string ResolutionStatus);
