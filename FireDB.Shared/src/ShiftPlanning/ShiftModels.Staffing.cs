/*
 * Declares immutable records that carry shift staffing data as JSON, mapping properties to
 * snake_case keys through System.Text.Json attributes.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.ShiftPlanning;

/// <summary>
/// Name, Version and Requirements have no JsonPropertyName attribute, so their JSON keys follow the
/// serializer's naming options.
/// </summary>
public sealed record ShiftVehicleProfileSummary(
    [property: JsonPropertyName("profile_id")] Guid ProfileId,
    [property: JsonPropertyName("fahrzeug_id")] Guid VehicleId,
    string Name,
    [property: JsonPropertyName("is_active")] bool IsActive,
    int Version,
    IReadOnlyList<ShiftProfileRequirement> Requirements);

/// <summary>
/// ProfileId and ProfileVersion may be null, so a vehicle can be written without a profile; an
/// omitted SortOrder is 0.
/// </summary>
public sealed record ShiftStaffingVehicleWrite(
    [property: JsonPropertyName("fahrzeug_id")] Guid VehicleId,
    [property: JsonPropertyName("profile_id")] Guid? ProfileId,
    [property: JsonPropertyName("profile_version")] int? ProfileVersion,
    [property: JsonPropertyName("sort_order")] int SortOrder = 0);

/// <summary>
/// TemporalState defaults to "unfilled" whatever IsFilled says, and both segment lists stay null
/// when absent.
/// </summary>
public sealed record ShiftPositionSlot(
    [property: JsonPropertyName("slot_id")] Guid SlotId,
    [property: JsonPropertyName("position_id")] Guid PositionId,
    [property: JsonPropertyName("display_name")] string DisplayName,
    [property: JsonPropertyName("slot_number")] int SlotNumber,
    [property: JsonPropertyName("sort_order")] int SortOrder,
    [property: JsonPropertyName("is_filled")] bool IsFilled,
    [property: JsonPropertyName("temporal_state")] string TemporalState = "unfilled",
    [property: JsonPropertyName("covered_segments")] IReadOnlyList<ShiftTimeSegment>? CoveredSegments = null,
    IReadOnlyList<ShiftTimeSegment>? Gaps = null);
