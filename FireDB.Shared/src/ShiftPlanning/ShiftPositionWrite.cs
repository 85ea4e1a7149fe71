/*
 * Two records describe a shift position: one carries the writable fields, and the other adds the
 * position ID and a version number to the same fields.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.ShiftPlanning;

public sealed record ShiftPositionWrite(
    string Code,
    [property: JsonPropertyName("display_name")] string DisplayName,
    string Description,
    [property: JsonPropertyName("sort_order")] int SortOrder,
    [property: JsonPropertyName("is_active")] bool IsActive);

/// <summary>
/// Properties without JsonPropertyName, such as Code, Description and Version, take whatever naming
/// the serializer options apply.
/// </summary>
public sealed record ShiftPositionSummary(
    [property: JsonPropertyName("position_id")] Guid PositionId,
    string Code,
    [property: JsonPropertyName("display_name")] string DisplayName,
    string Description,
    [property: JsonPropertyName("sort_order")] int SortOrder,
    [property: JsonPropertyName("is_active")] bool IsActive,
    int Version);
