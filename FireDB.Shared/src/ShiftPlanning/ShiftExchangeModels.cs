/*
 * Carries shift-exchange data: paged requests and candidate options with Total, Offset and Limit,
 * per-member options read from snake_case JSON fields, and a snapshot pairing current with
 * proposed assignments.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.ShiftPlanning;

public sealed record ShiftExchangePage(
    int Total,
    int Offset,
    int Limit,
    IReadOnlyList<ShiftExchangeRequest> Items);

public sealed record ShiftExchangeOptions(
    int Total,
    int Offset,
    int Limit,
    IReadOnlyList<ShiftExchangeOption> Items);

public sealed record ShiftExchangeOption(
    [property: JsonPropertyName("member_id")] Guid MemberId,
    [property: JsonPropertyName("member_display_name")] string MemberDisplayName,
    [property: JsonPropertyName("assignment_id")] Guid? AssignmentId,
    [property: JsonPropertyName("participation_start_utc")] DateTimeOffset? ParticipationStartUtc,
    [property: JsonPropertyName("participation_end_utc")] DateTimeOffset? ParticipationEndUtc)
{
    /// <summary>
    /// Uses "Mitglied" for a null name and adds the time range only when the start is set; if the
    /// end is null, nothing is printed after the dash.
    /// </summary>
    public string Label =>
        $"{MemberDisplayName ?? "Mitglied"}{(ParticipationStartUtc is null ? "" : $" · {ParticipationStartUtc:dd.MM.yyyy HH:mm zzz} – {ParticipationEndUtc:dd.MM.yyyy HH:mm zzz}")}";
}

public sealed record ShiftExchangeSnapshot(
    IReadOnlyList<ShiftExchangeAssignment> Current,
    IReadOnlyList<ShiftExchangeAssignment> Proposed);
