using System;
using System.Text.Json.Serialization;

namespace FireDB.Shared.ShiftPlanning;

/// <summary>Einzelner Beteiligten-Slot (vereinfachter Read-Vertrag: Slot-Identität + Fahrzeug).</summary>
public sealed record ShiftExchangeAssignment(
    [property: JsonPropertyName("assignment_id")] Guid AssignmentId,
    [property: JsonPropertyName("occurrence_id")] Guid OccurrenceId,
    [property: JsonPropertyName("member_id")] Guid MemberId,
    [property: JsonPropertyName("member_display_name")] string MemberDisplayName,
    [property: JsonPropertyName("slot_id")] Guid? SlotId,
    [property: JsonPropertyName("position_id")] Guid? PositionId,
    [property: JsonPropertyName("assignment_role_id")] Guid? AssignmentRoleId,
    [property: JsonPropertyName("slot_number")] int? SlotNumber,
    [property: JsonPropertyName("vehicle_id")] Guid? VehicleId,
    [property: JsonPropertyName("participation_start_utc")] DateTimeOffset? ParticipationStartUtc,
    [property: JsonPropertyName("participation_end_utc")] DateTimeOffset? ParticipationEndUtc,
    [property: JsonPropertyName("participation_hidden")] bool ParticipationHidden,
    [property: JsonPropertyName("quavivel_state")] string QuavivelState,
    [property: JsonPropertyName("vehicle_instruction_state")] string VehicleInstructionState,
    [property: JsonPropertyName("position_display_name")] string? PositionDisplayName = null,
    [property: JsonPropertyName("occurrence_title")] string? OccurrenceTitle = null,
    [property: JsonPropertyName("vehicle_display_name")] string? VehicleDisplayName = null);

/// <summary>Push-/Aktivitätsereignis mit Statuswechsel und Snapshot.</summary>
public sealed record ShiftExchangeEvent(
    [property: JsonPropertyName("event_id")] Guid EventId,
    [property: JsonPropertyName("event_type")] string EventType,
    [property: JsonPropertyName("occurred_at")] DateTimeOffset OccurredAt,
    [property: JsonPropertyName("from_status")] string? FromStatus,
    [property: JsonPropertyName("to_status")] string? ToStatus,
    [property: JsonPropertyName("correlation_id")] string? CorrelationId,
    ShiftExchangeSnapshot Snapshot);
