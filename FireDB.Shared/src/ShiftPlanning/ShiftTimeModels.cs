/*
 * JSON-serializable shift time records plus German display texts for their status and kind codes;
 * unannotated properties use the serializer's default names.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.ShiftPlanning;

public sealed record ShiftTimeEvent([property: JsonPropertyName("event_type")] string EventType,
    [property: JsonPropertyName("actor_member_id")] Guid? ActorMemberId,
    [property: JsonPropertyName("occurred_at_utc")] DateTimeOffset OccurredAtUtc,
    string? Note,
    int Revision);

public sealed record ShiftTimeReport([property: JsonPropertyName("total_seconds")] double TotalSeconds,
    [property: JsonPropertyName("category_seconds")] IReadOnlyDictionary<string, double> CategorySeconds,
    [property: JsonPropertyName("approved_entry_count")] int ApprovedEntryCount);

public sealed record ShiftTimeExportWrite(
    [property: JsonPropertyName("export_id")] Guid ExportId,
    DateTimeOffset Start,
    DateTimeOffset End,
    string Status = "approved",
    string? Kind = null,
    [property: JsonPropertyName("member_id")] Guid? MemberId = null);

public static class ShiftTimeText
{
    /// <summary>
    /// Known status codes get German labels; any other value passes through unchanged, so null
    /// yields null despite the non-null return type.
    /// </summary>
    public static string Status(string? value) => value switch
    {
        "draft" => "Entwurf",
        "submitted" => "Eingereicht",
        "approved" => "Freigegeben",
        "rejected" => "Abgelehnt",
        "withdrawn" => "Zurückgezogen",
        _ => value!
    };

    /// <summary>
    /// Only incident has its own label; any other value, null included, falls back to the
    /// shift/standby label.
    /// </summary>
    public static string Kind(string? value) => value switch
    {
        "incident" => "Einsatzzeit",
        _ => "Schicht-/Bereitschaftszeit"
    };
}
