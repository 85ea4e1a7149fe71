/*
 * Maps an internal availability code to a fixed German label; a null or unrecognized code falls
 * through to the not-visible label.
 */
namespace FireDB.Shared.ShiftPlanning;

public static class ShiftInternalAvailabilityText
{
    public static string Status(string value) => value switch
    {
        "available" => "Intern verfügbar (keine Dienstzusage)",
        "unavailable" => "Intern nicht verfügbar",
        "not_declared" => "Intern nicht angegeben",
        _ => "Interne Verfügbarkeit nicht sichtbar"
    };
}
