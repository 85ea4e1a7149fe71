/*
 * Three nullable inbox counters mapped to snake_case JSON names, so a missing or null field stays
 * null rather than zero.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.ShiftPlanning
{
    public sealed record ShiftInboxCounts(
        [property: JsonPropertyName("exchange_approval")] int? ExchangeApproval,
        [property: JsonPropertyName("availability_conflicts")] int? AvailabilityConflicts,
        [property: JsonPropertyName("submitted_times")] int? SubmittedTimes);
}
