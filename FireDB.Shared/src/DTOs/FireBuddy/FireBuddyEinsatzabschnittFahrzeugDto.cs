/*
 * Immutable carrier for one vehicle's crew and status data within an operation section; with no
 * attributes, its JSON names follow the serializer options.
 */
namespace FireDB.Shared.DTOs.FireBuddy;

public sealed class FireBuddyEinsatzabschnittFahrzeugDto
{
    public string FahrzeugId { get; init; } = string.Empty;
    public string Kennung { get; init; } = string.Empty;
    public string Fahrzeugart { get; init; } = string.Empty;
    public string Standort { get; init; } = string.Empty;
    /// <summary>
    /// Staerke, Fuehrungskraefte and MannschaftStaerke are separate values; none is computed from
    /// the others here.
    /// </summary>
    public int Staerke { get; init; }
    public int Fuehrungskraefte { get; init; }
    public int MannschaftStaerke { get; init; }
    public int PaTraeger { get; init; }
    public string Fahrzeugfuehrer { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    /// <summary>
    /// Numeric status held alongside the text Status; nothing here links the two.
    /// </summary>
    public int FmsStatus { get; init; }
    public string? RolleImAbschnitt { get; init; }
}
