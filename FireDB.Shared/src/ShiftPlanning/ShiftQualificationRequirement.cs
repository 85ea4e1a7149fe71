/*
 * Immutable records for a shift position's qualification requirements: single entries, a write
 * payload listing them, a versioned read shape keyed by position, and catalog items.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.ShiftPlanning;

/// <summary>
/// Qualification, function and capability all default to null, and nothing here requires any to be
/// set; new entries default to active with sort order zero.
/// </summary>
public sealed record ShiftQualificationRequirement(
    [property: JsonPropertyName("requirement_id")] Guid RequirementId,
    [property: JsonPropertyName("group_id")] Guid GroupId,
    [property: JsonPropertyName("qualification_id")] Guid? QualificationId = null,
    [property: JsonPropertyName("function_id")] Guid? FunctionId = null,
    string? Capability = null,
    [property: JsonPropertyName("sort_order")] int SortOrder = 0,
    [property: JsonPropertyName("is_active")] bool IsActive = true);

public sealed record ShiftQualificationRequirementsWrite(
    IReadOnlyList<ShiftQualificationRequirement> Requirements);

/// <summary>
/// Version has no JsonPropertyName, so its JSON name follows the serializer's naming policy.
/// </summary>
public sealed record ShiftQualificationRequirements(
    [property: JsonPropertyName("position_id")] Guid PositionId,
    int Version,
    IReadOnlyList<ShiftQualificationRequirement> Requirements);

public sealed record ShiftQualificationCatalogItem(
    Guid Id,
    [property: JsonPropertyName("display_name")] string DisplayName);
