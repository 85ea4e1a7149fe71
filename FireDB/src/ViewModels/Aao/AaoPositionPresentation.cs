/*
 * Wraps a resolved AAO position together with preformatted vehicle, strength and qualification
 * texts, and derives a replacement note and a multi-line availability detail from the source DTO.
 */
using System;
using System.Linq;
using FireDB.Shared.DTOs.Aao;

namespace FireDB.ViewModels.Aao;

public sealed class AaoPositionPresentation
{
    public required AaoResolvedPositionDto Source { get; init; }
    public required string VehicleText { get; init; }
    public required string StrengthText { get; init; }
    public required string QualificationText { get; init; }
    public required AvailabilityPresentation Availability { get; init; }

    /// <summary>
    /// Empty when the planned and effective vehicles match, including when both are null; otherwise
    /// it names the planned vehicle through Short.
    /// </summary>
    public string ReplacementText => Source.PlannedVehicleId == Source.EffectiveVehicleId ? ""
        : "Ersatz für " + Short(Source.PlannedVehicleId);

    public string DetailText
    {
        get
        {
            var evidence = Source.OperationalAvailability;
            if (evidence is null) return "Keine Availability-Evidenz geliefert.";

            // Lines run hard blockers, soft blockers, warnings and capability issues, then
            // sources, then the validity and resolution times. A missing message falls back to the
            // code.
            var reasons = evidence.HardBlockers
                .Concat(evidence.SoftBlockers).Concat(evidence.Warnings)
                .Concat(evidence.CapabilityIssues)
                .Select(x => $"{x.Severity}: {x.Message ?? x.Code}");
            var sources = evidence.SourceEvidence
                .Select(x => $"Quelle: {x.Source} · {x.Summary ?? "ohne Zusatzangabe"}");
            return string.Join(Environment.NewLine, reasons.Concat(sources)
                .Append($"Gültig: {evidence.ValidFrom:g} – {evidence.ValidUntil:g}")
                .Append($"Aufgelöst: {evidence.ResolvedAt:g}"));
        }
    }

    /// <summary>
    /// Takes the first eight hex digits of the dash-free form, uppercased, so 0f8fad5b-d9cb-… gives
    /// 0F8FAD5B; a null id yields ohne Fahrzeug.
    /// </summary>
    private static string Short(Guid? id) => id?.ToString("N")[..8].ToUpperInvariant() ?? "ohne Fahrzeug";
}
