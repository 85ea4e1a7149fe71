/*
 * Immutable records carry AAO matrix rows, their positions and draft version requests through
 * System.Text.Json under snake_case names. A row nests its positions as a list, and loosely shaped
 * parts are kept as raw JsonElement dictionaries.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Aao;

/// <summary>
/// Strength has no JsonPropertyName, so it maps to the name Strength unless the serializer options
/// set a naming policy. Members with a default become null when they are left out of the
/// constructor call.
/// </summary>
public sealed record AaoMatrixPositionDto(
    [property: JsonPropertyName("aao_position_id")] Guid PositionId,
    [property: JsonPropertyName("position_lineage_id")] Guid PositionLineageId,
    [property: JsonPropertyName("sort_order")] int SortOrder,
    [property: JsonPropertyName("fahrzeug_id")] Guid? FahrzeugId,
    [property: JsonPropertyName("merge_action")] string MergeAction,
    [property: JsonPropertyName("target_position_id")] Guid? TargetPositionId,
    [property: JsonPropertyName("target_lineage_id")] Guid? TargetLineageId,
    Dictionary<string, JsonElement>? Strength = null,
    [property: JsonPropertyName("qualification_requirements")] IReadOnlyList<Dictionary<string, JsonElement>>? QualificationRequirements = null,
    [property: JsonPropertyName("vehicle_name")] string? VehicleName = null
);

/// <summary>
/// Damage, Time and Scope also map by property name, and they hold nested JSON objects without a
/// typed model.
/// </summary>
public sealed record AaoMatrixRowDto(
    [property: JsonPropertyName("aao_rule_id")] Guid RuleId,
    [property: JsonPropertyName("rule_lineage_id")] Guid RuleLineageId,
    [property: JsonPropertyName("schadenart_id")] Guid SchadenartId,
    Dictionary<string, JsonElement> Damage,
    [property: JsonPropertyName("aao_zeitraum_id")] Guid ZeitraumId,
    Dictionary<string, JsonElement> Time,
    [property: JsonPropertyName("aao_geltungsbereich_id")] Guid ScopeId,
    Dictionary<string, JsonElement> Scope,
    [property: JsonPropertyName("merge_strategy")] string MergeStrategy,
    IReadOnlyList<AaoMatrixPositionDto> Positions
);

/// <summary>
/// Actor has no default, so it must be passed to the constructor; unlike the other members, it has
/// no explicit JSON name.
/// </summary>
public sealed record AaoDraftVersionCreateDto(
    [property: JsonPropertyName("aao_id")] Guid AaoId,
    [property: JsonPropertyName("based_on_version_id")] Guid? BasedOnVersionId,
    [property: JsonPropertyName("valid_from")] DateTimeOffset ValidFrom,
    [property: JsonPropertyName("valid_until")] DateTimeOffset? ValidUntil,
    [property: JsonPropertyName("change_reason")] string? ChangeReason,
    [property: JsonPropertyName("change_summary")] string? ChangeSummary,
    string Actor
);
