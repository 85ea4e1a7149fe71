/*
 * A vehicle profile write gives a vehicle ID, a name, an active flag and a list of staffing
 * requirements, each naming a position with a required count and a sort order.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.ShiftPlanning;

/// <summary>
/// VehicleInstructionRequired defaults to false when it is not passed to the constructor.
/// </summary>
public sealed record ShiftProfileRequirement(
    [property: JsonPropertyName("position_id")] Guid PositionId,
    [property: JsonPropertyName("required_count")] int RequiredCount,
    [property: JsonPropertyName("sort_order")] int SortOrder,
    [property: JsonPropertyName("vehicle_instruction_required")] bool VehicleInstructionRequired = false);

public sealed record ShiftVehicleProfileWrite(
    [property: JsonPropertyName("fahrzeug_id")] Guid VehicleId,
    string Name,
    [property: JsonPropertyName("is_active")] bool IsActive,
    IReadOnlyList<ShiftProfileRequirement> Requirements);
