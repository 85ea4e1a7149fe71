/*
 * Records that carry the data for creating AAOs and rules, validating and publishing versions, and
 * comparing two versions. The `property:` target puts each JsonPropertyName on the generated
 * property, so those members serialize under snake_case names. Unattributed members such as Name
 * or Priority get their names from the serializer options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Aao;

/// <summary>
/// The new AAO's id comes back together with its first version; the active version id is nullable.
/// </summary>
public sealed record AaoCreateResultDto(
    [property: JsonPropertyName("aao_id")] Guid AaoId,
    string Name,
    [property: JsonPropertyName("current_active_version_id")] Guid? CurrentActiveVersionId,
    [property: JsonPropertyName("initial_version")] AaoVersionDto InitialVersion);

/// <summary>A new AAO with its first draft version (View_AAO's "Neue AAO").</summary>
public sealed record AaoCreateDto(
    string Name,
    string? Description,
    [property: JsonPropertyName("valid_from")] DateTimeOffset ValidFrom,
    [property: JsonPropertyName("change_reason")] string ChangeReason,
    [property: JsonPropertyName("change_summary")] string? ChangeSummary);

/// <summary>A new rule of a draft version: damage type, time profile and scope with its merge strategy.</summary>
public sealed record AaoRuleCreateDto(
    [property: JsonPropertyName("schadenart_id")] Guid SchadenartId,
    [property: JsonPropertyName("aao_zeitraum_id")] Guid ZeitraumId,
    [property: JsonPropertyName("aao_geltungsbereich_id")] Guid ScopeId,
    [property: JsonPropertyName("merge_strategy")] string MergeStrategy,
    int Priority,
    string? Note);

/// <summary>
/// Errors and warnings are kept as separate lists for the one version they refer to.
/// </summary>
public sealed record AaoValidationDto(
    [property: JsonPropertyName("version_id")] Guid VersionId,
    IReadOnlyList<AaoValidationIssueDto> Errors,
    IReadOnlyList<AaoValidationIssueDto> Warnings);

/// <summary>
/// The validation result is nested inside the publish result, so a caller reads both from one
/// response.
/// </summary>
public sealed record AaoPublishResultDto(
    [property: JsonPropertyName("version_id")] Guid VersionId,
    string Status,
    [property: JsonPropertyName("content_hash")] string ContentHash,
    [property: JsonPropertyName("published_at")] DateTimeOffset PublishedAt,
    AaoValidationDto Validation,
    [property: JsonPropertyName("correlation_id")] string CorrelationId);

/// <summary>
/// Before and After hold raw JSON so any entity type fits, and either may be null.
/// </summary>
public sealed record AaoDiffChangeDto(
    [property: JsonPropertyName("entity_type")] string EntityType,
    [property: JsonPropertyName("lineage_id")] Guid LineageId,
    [property: JsonPropertyName("change_type")] string ChangeType,
    JsonElement? Before,
    JsonElement? After);

/// <summary>
/// Summary maps string keys to integer counts.
/// </summary>
public sealed record AaoDiffDto(
    [property: JsonPropertyName("from_version")] Guid FromVersion,
    [property: JsonPropertyName("to_version")] Guid ToVersion,
    Dictionary<string, int> Summary,
    IReadOnlyList<AaoDiffChangeDto> Changes);
