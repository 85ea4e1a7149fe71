/*
 * Turns a vehicle's operational availability into a symbol, a short text, a severity level and a
 * screen-reader label. Map tests its cases in a fixed order and the first match wins: the blocker
 * lists outrank the EffectiveState string, and warnings show only when nothing blocks or limits
 * the vehicle.
 */
using FireDB.Shared.DTOs.Vehicle;

namespace FireDB.ViewModels.Aao;

public sealed record AvailabilityPresentation(string Symbol, string Text, string SemanticLevel, string AccessibleLabel);

public static class VehicleAvailabilityPresentationMapper
{
    public static AvailabilityPresentation Map(VehicleOperationalAvailabilityDto? value)
    {
        if (value is null) return new("?", "Status nicht ermittelt", "Information", "Fahrzeugstatus nicht ermittelt");
        // Hard blockers are tested first, so a vehicle that has both hard and soft blockers shows
        // as not available.
        if (value.HardBlockers.Count > 0) return new("⛔", "Nicht verfügbar", "Critical", Accessible(value, "Nicht verfügbar"));
        if (value.SoftBlockers.Count > 0) return new("⚠", "Eingeschränkt", "Warning", Accessible(value, "Eingeschränkt"));
        // The state is compared case-insensitively, so "unavailable" also matches.
        if (value.EffectiveState.Equals("Unavailable", StringComparison.OrdinalIgnoreCase)) return new("⛔", "Nicht verfügbar", "Critical", Accessible(value, "Nicht verfügbar"));
        if (value.EffectiveState.Equals("Limited", StringComparison.OrdinalIgnoreCase)) return new("⚠", "Eingeschränkt", "Warning", Accessible(value, "Eingeschränkt"));
        if (value.Warnings.Count > 0) return new("ⓘ", "Verfügbar · Hinweise", "Information", Accessible(value, "Verfügbar mit Hinweisen"));
        return new("✓", "Verfügbar", "Positive", "Fahrzeug verfügbar");
    }

    /// <summary>
    /// All hard blockers, then soft blockers, then warnings are joined. A soft blocker with message
    /// "A" and a warning with no message but code "B" give "Eingeschränkt. A. B".
    /// </summary>
    private static string Accessible(VehicleOperationalAvailabilityDto value, string state) =>
        $"{state}. {string.Join(". ", value.HardBlockers.Concat(value.SoftBlockers).Concat(value.Warnings).Select(x => x.Message ?? x.Code))}";
}
