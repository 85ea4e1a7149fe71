/*
 * Defines the JSON-shaped records for per-position qualification assessments and for a preview of
 * one shift occurrence version, plus static helpers that turn status strings and evidence groups
 * into German display text. CombinedDetailText builds on DetailText, which starts from StatusText.
 * Status values are matched by exact, case-sensitive string, and null or unlisted values fall back
 * to a generic "not visible" wording.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.ShiftPlanning;

/// <summary>Server-side, position-specific assessment for the current version of a planned shift.</summary>
public sealed record ShiftQualificationAssessment(
    [property: JsonPropertyName("position_id")] Guid? PositionId,
    [property: JsonPropertyName("member_id")] Guid? MemberId,
    [property: JsonPropertyName("vehicle_id")] Guid? VehicleId,
    [property: JsonPropertyName("slot_number")] int? SlotNumber,
    string Status,
    IReadOnlyList<ShiftQualificationGroup>? Groups,
    [property: JsonPropertyName("quavivel_state")] string? QuavivelState = null,
    [property: JsonPropertyName("vehicle_instruction_required")] bool VehicleInstructionRequired = false,
    [property: JsonPropertyName("vehicle_instruction_state")] string VehicleInstructionState = "not_configured",
    [property: JsonPropertyName("assignment_role_id")] Guid? AssignmentRoleId = null,
    [property: JsonPropertyName("participation_start_utc")] DateTimeOffset? ParticipationStartUtc = null,
    [property: JsonPropertyName("participation_end_utc")] DateTimeOffset? ParticipationEndUtc = null);

/// <summary>Non-mutating qualification assessment of a planned shift at one occurrence version.</summary>
public sealed record ShiftQualificationPreview(
    [property: JsonPropertyName("occurrence_version")] int OccurrenceVersion,
    [property: JsonPropertyName("unknown_count")] int UnknownCount,
    IReadOnlyList<ShiftQualificationAssessment>? Items,
    [property: JsonPropertyName("qualification_fingerprint")] string? QualificationFingerprint = null,
    [property: JsonPropertyName("quavivel_unknown_count")] int QuavivelUnknownCount = 0,
    [property: JsonPropertyName("vehicle_instruction_unknown_count")] int VehicleInstructionUnknownCount = 0);

/// <summary>Compact, display-neutral qualification wording used by publish and light-client dialogs.</summary>
public static class ShiftQualificationPresentation
{
    /// <summary>
    /// Returns the DetailText lines followed by one vehicle-instruction line. For example,
    /// quavivelState "satisfied", null groups and instructionState "unknown" give "Allgemeine
    /// Qualifikation bestätigt\nFahrzeugeinweisung nicht nachgewiesen".
    /// </summary>
    public static string CombinedDetailText(
        string? quavivelState,
        System.Collections.Generic.IReadOnlyList<ShiftQualificationGroup>? groups,
        string? instructionState)
    {
        // Only the status line can equal StatusText("satisfied"); evidence lines never start with
        // it, so the replacement rewrites just the first line. Any other QUAVIVEL state keeps its
        // status wording.
        var general = DetailText(quavivelState, groups)
            .Replace(StatusText("satisfied"), "Allgemeine Qualifikation bestätigt", StringComparison.Ordinal);
        // A null or unlisted instruction state falls to the last arm, matching how StatusText
        // handles unknown values.
        var vehicle = instructionState switch
        {
            "satisfied" => "Fahrzeugeinweisung bestätigt (aktueller Bestandsnachweis)",
            "unknown" => "Fahrzeugeinweisung nicht nachgewiesen",
            "not_configured" => "Keine Fahrzeugeinweisung erforderlich",
            "unassigned" => "Fahrzeugeinweisung: Position oder Fahrzeug noch offen",
            _ => "Nachweis nicht einsehbar"
        };
        // Lines are joined with "\n" whatever the platform, the same separator DetailText uses.
        return $"{general}\n{vehicle}";
    }

    /// <summary>
    /// The status text becomes the first line of DetailText and, through it, of CombinedDetailText.
    /// </summary>
    public static string StatusText(string? status) => status switch
    {
        "satisfied" => "Nachweise für die gesamte Schicht vorhanden",
        "unknown" => "Nachweise für die gesamte Schicht nicht vollständig belegt",
        "not_configured" => "Keine Qualifikationsanforderung konfiguriert",
        "unassigned" => "Position noch offen",
        _ => "Qualifikationsdetails nicht sichtbar"
    };

    public static string DetailText(string? status, System.Collections.Generic.IReadOnlyList<ShiftQualificationGroup>? groups)
    {
        // Null groups give an empty list, so the result is just the status line. Evidence reached
        // through several groups or alternatives with the same AssignmentId appears once, keeping
        // its first occurrence.
        var evidence = groups?.SelectMany(g => g.Alternatives).SelectMany(a => a.Evidence)
            .DistinctBy(e => e.AssignmentId).ToList() ?? [];
        // Evidence expiring during the shift is listed before still-valid evidence, each in
        // first-seen order. Dates are shown in the machine's local time; a null ValidUntil leaves
        // the date empty.
        var overlap = evidence.Where(e => e.ExpiresDuringShift)
            .Select(e => $"{e.DisplayName}: läuft während der Schicht aus ({e.ValidUntil?.ToLocalTime():dd.MM.yyyy HH:mm})");
        var validOnly = evidence.Where(e => !e.ExpiresDuringShift)
            .Select(e => $"{e.DisplayName}: gültig bis {e.ValidUntil?.ToLocalTime():dd.MM.yyyy HH:mm}");
        // The status line always comes first, even when there is no evidence.
        return string.Join("\n", new[] { StatusText(status) }.Concat(overlap).Concat(validOnly));
    }
}
