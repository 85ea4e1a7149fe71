/*
 * Read models for the shift integration API: a paging wrapper and an external availability signal
 * whose German display hint is computed, not serialized.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.ShiftPlanning;

public sealed record ShiftIntegrationPage<T>(int Total, int Offset, int Limit, IReadOnlyList<T> Items);

/// Read-only signal about another (external) on-call system.
public sealed record ShiftAvailability(
    [property: JsonPropertyName("member_id")] Guid MemberId,
    string Status,
    string Freshness,
    [property: JsonPropertyName("observed_at_utc")] DateTimeOffset? ObservedAtUtc)
{
    // Pure derived text (no API field): Freshness "stale" is authoritative regardless of Status.
    [JsonIgnore]
    public string Hint
    {
        get
        {
            // Freshness is tested before Status, so Status "available" with Freshness "stale"
            // still yields "veraltet · unbekannt".
            var state = Freshness == "stale" ? "veraltet · unbekannt"
                : Freshness == "never_received" ? "noch keine Meldung"
                : Status switch
                {
                    "available" => "verfügbar (keine Zusage)",
                    "unavailable" => "nicht verfügbar (kein Besetzungsverbot)",
                    _ => "unbekannt"
                };
            // The timestamp suffix appears only when ObservedAtUtc is set, as day-first date,
            // 24-hour time and offset.
            return $"Externe Zusatzinfo: {state}"
                + (ObservedAtUtc is null ? "" : $" · Meldung {ObservedAtUtc:dd.MM.yyyy HH:mm zzz}");
        }
    }
}
