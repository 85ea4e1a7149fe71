/*
 * Defines the JSON request bodies for writing shift assignments and shift staffing, plus an
 * exception that carries an HTTP status and a reason code. Properties with JsonPropertyName
 * attributes serialize under those snake_case names; the rest keep their own property names.
 */
using System.Net;
using System.Text.Json.Serialization;

namespace FireDB.Shared.ShiftPlanning;

/// <summary>
/// Status and Note have no name attribute, so they serialize under their property names.
/// ExpectedVersion defaults to null when omitted.
/// </summary>
public sealed record ShiftAssignmentWrite(
    [property: JsonPropertyName("mitglied_id")]
    Guid? MemberId,
    [property: JsonPropertyName("assignment_role_id")]
    Guid AssignmentRoleId,
    [property: JsonPropertyName("fahrzeug_id")]
    Guid? VehicleId,
    string Status,
    string Note,
    [property: JsonPropertyName("expected_version")]
    int? ExpectedVersion = null);

/// <summary>
/// Unlike ShiftAssignmentWrite, the member is required here and the role is optional. Every field
/// after the role defaults to null.
/// </summary>
public sealed record ShiftStaffingSlotWrite(
    [property: JsonPropertyName("mitglied_id")]
    Guid MemberId,
    [property: JsonPropertyName("assignment_role_id")]
    Guid? AssignmentRoleId,
    [property: JsonPropertyName("fahrzeug_id")]
    Guid? VehicleId = null,
    string? Note = null,
    [property: JsonPropertyName("position_id")]
    Guid? PositionId = null,
    [property: JsonPropertyName("slot_number")]
    int? SlotNumber = null,
    [property: JsonPropertyName("participation_start_utc")]
    DateTimeOffset? ParticipationStartUtc = null,
    [property: JsonPropertyName("participation_end_utc")]
    DateTimeOffset? ParticipationEndUtc = null);

/// <summary>
/// WarningsConfirmed defaults to false. Vehicles and the fingerprint are null unless given.
/// </summary>
public sealed record ShiftStaffingWrite(
    IReadOnlyList<ShiftStaffingSlotWrite> Assignments,
    [property: JsonPropertyName("expected_version")]
    int? ExpectedVersion = null,
    IReadOnlyList<ShiftStaffingVehicleWrite>? Vehicles = null,
    [property: JsonPropertyName("warnings_confirmed")]
    bool WarningsConfirmed = false,
    [property: JsonPropertyName("qualification_fingerprint")]
    string? QualificationFingerprint = null);

/// <summary>
/// The reason code also becomes the exception's Message.
/// </summary>
public sealed class ShiftPlanningApiException(HttpStatusCode statusCode, string reasonCode)
    : Exception(reasonCode)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
    public string ReasonCode { get; } = reasonCode;
}
