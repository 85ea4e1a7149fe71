/*
 * Request bodies for creating a shift exchange and for acting on an existing one, serialized by
 * System.Text.Json with fixed snake_case names wherever an attribute gives one.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.ShiftPlanning;

/// <summary>
/// Comment has no JsonPropertyName, so its JSON name depends on the serializer options; the
/// coverage window fields default to null.
/// </summary>
public sealed record ShiftExchangeCreate(
    [property: JsonPropertyName("request_id")] Guid RequestId,
    [property: JsonPropertyName("request_type")] string RequestType,
    [property: JsonPropertyName("source_assignment_id")] Guid SourceAssignmentId,
    [property: JsonPropertyName("target_assignment_id")] Guid? TargetAssignmentId,
    [property: JsonPropertyName("target_member_id")] Guid? TargetMemberId,
    string Comment,
    [property: JsonPropertyName("coverage_start_utc")] DateTimeOffset? CoverageStartUtc = null,
    [property: JsonPropertyName("coverage_end_utc")] DateTimeOffset? CoverageEndUtc = null);

/// <summary>
/// Action and Fingerprint likewise follow the serializer's naming; WarningsConfirmed defaults to
/// false.
/// </summary>
public sealed record ShiftExchangeAction(
    string Action,
    [property: JsonPropertyName("expected_version")] int ExpectedVersion,
    [property: JsonPropertyName("warnings_confirmed")] bool WarningsConfirmed = false,
    string? Fingerprint = null);
