/*
 * Immutable record for one vehicle in a shift occurrence, holding its staffing counts and position
 * slots under snake_case JSON names; the vehicle id maps to "fahrzeug_id".
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.ShiftPlanning;

/// <summary>
/// The three slot counts are stored as given and are not computed from Slots here, and Slots has no
/// JsonPropertyName, so its name follows the serializer's policy.
/// </summary>
public sealed record ShiftOccurrenceVehicle(
    [property: JsonPropertyName("occurrence_vehicle_id")] Guid? OccurrenceVehicleId,
    [property: JsonPropertyName("fahrzeug_id")] Guid VehicleId,
    [property: JsonPropertyName("vehicle_display_name")] string VehicleDisplayName,
    [property: JsonPropertyName("vehicle_image_ref")] string VehicleImageRef,
    [property: JsonPropertyName("profile_id")] Guid? ProfileId,
    [property: JsonPropertyName("profile_version")] int? ProfileVersion,
    [property: JsonPropertyName("sort_order")] int SortOrder,
    [property: JsonPropertyName("staffing_state")] string StaffingState,
    [property: JsonPropertyName("required_slots")] int RequiredSlots,
    [property: JsonPropertyName("filled_slots")] int FilledSlots,
    [property: JsonPropertyName("open_slots")] int OpenSlots,
    IReadOnlyList<ShiftPositionSlot> Slots);
