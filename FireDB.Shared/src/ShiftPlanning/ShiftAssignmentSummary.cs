/*
 * Carries one shift assignment as an immutable record that System.Text.Json serializes using the
 * explicit snake_case names given by its JsonPropertyName attributes.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.ShiftPlanning;

/// <summary>
/// Renaming a C# property leaves the JSON unchanged, but editing an attribute name breaks clients
/// expecting the old key. Status, Note and Version have no attribute, so their keys follow the
/// serializer's naming policy. Parameters after Version are optional: an assignment built without
/// them counts as a visible, full-shift, not-own entry with availability "not_declared" and null
/// slot, participation, availability and replacement data.
/// </summary>
public sealed record ShiftAssignmentSummary(
    [property: JsonPropertyName("assignment_id")] Guid AssignmentId,
    [property: JsonPropertyName("mitglied_id")] Guid MemberId,
    [property: JsonPropertyName("member_display_name")] string MemberDisplayName,
    [property: JsonPropertyName("assignment_role_id")] Guid? AssignmentRoleId,
    [property: JsonPropertyName("role_display_name")] string RoleDisplayName,
    [property: JsonPropertyName("fahrzeug_id")] Guid? VehicleId,
    [property: JsonPropertyName("vehicle_display_name")] string VehicleDisplayName,
    string Status,
    string? Note,
    int Version,
    [property: JsonPropertyName("position_id")] Guid? PositionId = null,
    [property: JsonPropertyName("slot_id")] Guid? SlotId = null,
    [property: JsonPropertyName("slot_number")] int? SlotNumber = null,
    [property: JsonPropertyName("participation_start_utc")] DateTimeOffset? ParticipationStartUtc = null,
    [property: JsonPropertyName("participation_end_utc")] DateTimeOffset? ParticipationEndUtc = null,
    [property: JsonPropertyName("participation_hidden")] bool ParticipationHidden = false,
    [property: JsonPropertyName("participation_full_shift")] bool ParticipationFullShift = true,
    [property: JsonPropertyName("is_own")] bool IsOwn = false,
    [property: JsonPropertyName("internal_availability")] string InternalAvailability = "not_declared",
    [property: JsonPropertyName("availability_start_utc")] DateTimeOffset? AvailabilityStartUtc = null,
    [property: JsonPropertyName("availability_end_utc")] DateTimeOffset? AvailabilityEndUtc = null,
    [property: JsonPropertyName("replacement_member_id")] Guid? ReplacementMemberId = null,
    [property: JsonPropertyName("replacement_member_display_name")] string? ReplacementMemberDisplayName = null,
    [property: JsonPropertyName("replacement_start_utc")] DateTimeOffset? ReplacementStartUtc = null,
    [property: JsonPropertyName("replacement_end_utc")] DateTimeOffset? ReplacementEndUtc = null,
    [property: JsonPropertyName("replacement_status")] string? ReplacementStatus = null);
