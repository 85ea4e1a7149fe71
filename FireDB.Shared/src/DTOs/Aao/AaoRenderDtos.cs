/*
 * Immutable records describe a render model as a tree: the model holds two lists of sections, each
 * section holds rows, and each row holds positions. Multi-word properties carry explicit
 * snake_case JSON names, while single-word ones such as Mode or Title are serialized under the
 * serializer's naming policy.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Aao;

/// <summary>
/// Root record; standard and special-location sections are kept in separate lists but use the same
/// section type.
/// </summary>
public sealed record AaoRenderModelDto(
    [property: JsonPropertyName("contract_version")] string ContractVersion,
    [property: JsonPropertyName("effective_timestamp")] DateTimeOffset EffectiveTimestamp,
    string Mode,
    string Organization,
    [property: JsonPropertyName("aao_name")] string AaoName,
    [property: JsonPropertyName("version_number")] int VersionNumber,
    [property: JsonPropertyName("version_status")] string VersionStatus,
    [property: JsonPropertyName("standard_sections")]
    IReadOnlyList<AaoRenderSectionDto> StandardSections,
    [property: JsonPropertyName("special_location_sections")]
    IReadOnlyList<AaoRenderSectionDto> SpecialLocationSections);

public sealed record AaoRenderSectionDto(
    string Title,
    [property: JsonPropertyName("location_name")] string? LocationName,
    IReadOnlyList<AaoRenderRowDto> Rows);

/// <summary>
/// TimeProfileName may be null, while TimeProfileSummary is declared non-nullable.
/// </summary>
public sealed record AaoRenderRowDto(
    [property: JsonPropertyName("damage_type_code")] string DamageTypeCode,
    [property: JsonPropertyName("damage_type_name")] string DamageTypeName,
    string Category,
    [property: JsonPropertyName("time_profile_name")]
    string? TimeProfileName,
    [property: JsonPropertyName("time_profile_summary")]
    string TimeProfileSummary,
    [property: JsonPropertyName("scope_name")] string ScopeName,
    IReadOnlyList<AaoRenderPositionDto> Positions);

/// <summary>
/// A position holds both a planned and an effective vehicle of the same type, plus its strength,
/// minimum qualification and a list of marker strings.
/// </summary>
public sealed record AaoRenderPositionDto(
    int Sequence,
    [property: JsonPropertyName("planned_vehicle")]
    AaoRenderVehicleDto PlannedVehicle,
    [property: JsonPropertyName("effective_vehicle")]
    AaoRenderVehicleDto EffectiveVehicle,
    AaoRenderStrengthDto Strength,
    [property: JsonPropertyName("minimum_qualification")]
    AaoRenderQualificationDto MinimumQualification,
    IReadOnlyList<string> Markers);
