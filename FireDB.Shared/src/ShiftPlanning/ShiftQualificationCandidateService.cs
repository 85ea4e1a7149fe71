using _ = System.Text.Json.Serialization.JsonPropertyNameAttribute;
using System;
using System.Collections.Generic;

namespace FireDB.Shared.ShiftPlanning;

/// <summary>
/// One member candidate for an occurrence-bound shift slot.
/// </summary>
public sealed record class ShiftQualificationCandidate
([property:_("member_id")]Guid MemberId, [property:_("display_name")]string DisplayName, string Status,
 IReadOnlyList<ShiftQualificationGroup> Groups,
 [property:_("quavivel_state")]string? QuavivelState = null,
 [property:_("vehicle_instruction_required")]bool VehicleInstructionRequired = false,
 [property:_("vehicle_instruction_state")]string VehicleInstructionState = "not_configured",
 [property:_("internal_availability")]string InternalAvailability = "not_declared");

/// <summary>
/// Paginated candidate payload for a shift slot qualification lookup.
/// </summary>
public sealed record class ShiftQualificationCandidates
(
    [property:_("occurrence_version")]int OccurrenceVersion,
    int Total,
    int Offset,
    int Limit,
    IReadOnlyList<ShiftQualificationCandidate> Items,
    [property:_("vehicle_id")]Guid? VehicleId = null,
    [property:_("profile_id")]Guid? ProfileId = null,
    [property:_("profile_version")]int? ProfileVersion = null,
    [property:_("slot_number")]int? SlotNumber = null,
    [property:_("occurrence_id")]Guid? OccurrenceId = null,
    [property:_("evaluated_at")]DateTimeOffset? EvaluatedAt = null,
    [property:_("participation_start_utc")]DateTimeOffset? ParticipationStartUtc = null,
    [property:_("participation_end_utc")]DateTimeOffset? ParticipationEndUtc = null);
