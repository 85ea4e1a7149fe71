/*
 * Immutable record describing one shift exchange request as it travels as JSON. It holds the IDs
 * of the members, assignments and occurrences involved, its status strings and version, flags such
 * as can_accept, and an embedded snapshot and event history. Most properties carry explicit
 * snake_case JSON names; the rest fall back to the serializer's naming policy.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.ShiftPlanning;

// MAINTENANCE: exchange, coverage, state, version and actor semantics are API
// contract changes. Keep backend and frontend updated together.
public sealed record ShiftExchangeRequest
{
    /// <summary>
    /// Initializers act as defaults: when a JSON payload omits a property, deserialization keeps
    /// the initializer value, so a missing origin reads as "self" and a missing type as
    /// "replacement".
    /// </summary>
    [JsonPropertyName("initiation_origin")]
    public string InitiationOrigin { get; init; } = "self";
    [JsonPropertyName("initiating_member_id")]
    public Guid? InitiatingMemberId { get; init; }
    [JsonPropertyName("source_availability_id")]
    public Guid? SourceAvailabilityId { get; init; }
    [JsonPropertyName("request_id")]
    public Guid RequestId { get; init; }
    [JsonPropertyName("request_type")]
    public string RequestType { get; init; } = "replacement";
    /// <summary>
    /// Status, Version, Comment, Snapshot and History have no JsonPropertyName, so their JSON names
    /// follow the serializer options' naming policy, which by default keeps the C# name unchanged.
    /// </summary>
    public string Status { get; init; } = "open";
    [JsonPropertyName("stored_status")]
    public string StoredStatus { get; init; } = "open";
    public int Version { get; init; }
    [JsonPropertyName("requester_id")]
    public Guid RequesterId { get; init; }
    [JsonPropertyName("target_member_id")]
    public Guid? TargetMemberId { get; init; }
    [JsonPropertyName("accepted_member_id")]
    public Guid? AcceptedMemberId { get; init; }
    [JsonPropertyName("source_assignment_id")]
    public Guid SourceAssignmentId { get; init; }
    [JsonPropertyName("target_assignment_id")]
    public Guid? TargetAssignmentId { get; init; }
    [JsonPropertyName("source_occurrence_id")]
    public Guid SourceOccurrenceId { get; init; }
    [JsonPropertyName("target_occurrence_id")]
    public Guid? TargetOccurrenceId { get; init; }
    [JsonPropertyName("created_at")]
    public DateTimeOffset CreatedAt { get; init; }
    [JsonPropertyName("expires_at")]
    public DateTimeOffset ExpiresAt { get; init; }
    [JsonPropertyName("coverage_start_utc")]
    public DateTimeOffset? CoverageStartUtc { get; init; }
    [JsonPropertyName("coverage_end_utc")]
    public DateTimeOffset? CoverageEndUtc { get; init; }
    public string? Comment { get; init; }
    [JsonPropertyName("reason_code")]
    public string? ReasonCode { get; init; }
    [JsonPropertyName("is_mine")]
    public bool IsMine { get; init; }
    [JsonPropertyName("can_accept")]
    public bool CanAccept { get; init; }
    [JsonPropertyName("can_approve")]
    public bool CanApprove { get; init; }
    [JsonPropertyName("warning_required")]
    public bool WarningRequired { get; init; }
    [JsonPropertyName("action_fingerprint")]
    public string ActionFingerprint { get; init; }
    [JsonPropertyName("preview_conflict")]
    public string? PreviewConflict { get; init; }
    /// <summary>
    /// Defaults to a snapshot built from two empty assignment arrays, and History to an empty
    /// array, so payloads lacking them deserialize to empty collections rather than null.
    /// </summary>
    public ShiftExchangeSnapshot Snapshot { get; init; } = new(
        Array.Empty<ShiftExchangeAssignment>(),
        Array.Empty<ShiftExchangeAssignment>());
    public IReadOnlyList<ShiftExchangeEvent> History { get; init; } =
        Array.Empty<ShiftExchangeEvent>();
}
