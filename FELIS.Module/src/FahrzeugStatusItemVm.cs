/*
 * Presents one vehicle's status tile: FMS status, its color, and text lines for section, leader,
 * strength and PA count. The status starts at 2, or at the DTO value if it is in 1..9. Later
 * changes go through SetFmsStatus, which ignores values outside 1..9. ApplyTableau rewrites all
 * text lines from a tableau snapshot. ApplyBoundIncident can then override the status and the body
 * text with the current incident.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using FELIS.Module.Models;
using FireDB.Shared.DTOs.Platform;
using Microsoft.Maui.Graphics;

namespace FELIS.Module;

public partial class FahrzeugStatusItemVm : ObservableObject
{
    private readonly FahrzeugListDto _dto;

    [ObservableProperty] private int fmsStatus = 2;
    [ObservableProperty] private string bodyText = "";
    [ObservableProperty] private string fahrzeugFuehrerLine = "Fahrzeugführer: -";
    [ObservableProperty] private string einsatzabschnittLine = "Einsatzabschnitt: -";
    [ObservableProperty] private string strengthLine = "Stärke: -";
    [ObservableProperty] private string paLine = "PA: -";

    public string FahrzeugId => _dto.FahrzeugId;
    public string FahrzeugKennung => _dto.FahrzeugKennung;
    public string FahrzeugTyp => _dto.FahrzeugTyp;

    public string HeaderText => FahrzeugTyp;
    public string HeaderRightText => FahrzeugKennung;

    public Color StatusBackground => GetColorForStatus(FmsStatus);

    public FahrzeugStatusItemVm(FahrzeugListDto dto)
    {
        _dto = dto;

        // Writes the backing field directly, so no change notification fires during construction;
        // null or out-of-range statuses keep the default 2.
        if (dto.FmsStatus is >= 1 and <= 9)
            fmsStatus = dto.FmsStatus.Value;
    }

    public void SetFmsStatus(int status)
    {
        if (status < 1 || status > 9) return;

        FmsStatus = status;
        // Raised even when the status is unchanged; on a real change the generated hook raises it
        // as well.
        OnPropertyChanged(nameof(StatusBackground));
    }

    public void ApplyTableau(VehicleTableauDto tableau)
    {
        ArgumentNullException.ThrowIfNull(tableau);

        // A numeric tableau status in 1..9 wins; otherwise the text code is mapped, e.g. FmsStatus
        // 0 with "Auf_Anfahrt" gives 3.
        if (tableau.FmsStatus is >= 1 and <= 9)
            SetFmsStatus(tableau.FmsStatus);
        else
            SetFmsStatus(MapTableauStatusToFms(tableau.StatusCode));

        // ApplyBoundIncident may later replace BodyText, so call order decides which text is
        // shown.
        BodyText = string.IsNullOrWhiteSpace(tableau.Einsatzabschnitt)
            ? "Keinem Einsatzabschnitt zugeordnet"
            : $"Einsatzabschnitt: {tableau.Einsatzabschnitt}";

        FahrzeugFuehrerLine = string.IsNullOrWhiteSpace(tableau.Fahrzeugfuehrer)
            ? "Fahrzeugführer: -"
            : $"Fahrzeugführer: {tableau.Fahrzeugfuehrer}";

        EinsatzabschnittLine = string.IsNullOrWhiteSpace(tableau.Einsatzabschnitt)
            ? "Einsatzabschnitt: -"
            : $"Einsatzabschnitt: {tableau.Einsatzabschnitt}";

        // The split counts take precedence over the total: 1 and 5 give "Stärke: 1/5"; both zero
        // with Staerke 6 gives "Stärke: 6"; all zero gives "Stärke: -".
        StrengthLine = (tableau.Fuehrungskraefte > 0 || tableau.MannschaftStaerke > 0)
            ? $"Stärke: {tableau.Fuehrungskraefte}/{tableau.MannschaftStaerke}"
            : (tableau.Staerke > 0 ? $"Stärke: {tableau.Staerke}" : "Stärke: -");

        PaLine = tableau.PaTraeger > 0 ? $"PA: {tableau.PaTraeger}" : "PA: -";
    }

    public void ApplyBoundIncident(string einsatznummer, int status)
    {
        // Status and body text apply independently: an out-of-range status keeps the current one,
        // and a blank number leaves the body text untouched.
        if (status is >= 1 and <= 9)
            SetFmsStatus(status);

        if (!string.IsNullOrWhiteSpace(einsatznummer))
            BodyText = $"Aktueller Einsatz: {einsatznummer}";
    }

    private static int MapTableauStatusToFms(string? statusCode)
    {
        // Matching ignores surrounding spaces and case, e.g. " ALARM " maps to 3; null, empty and
        // unknown codes fall back to 2, which passes SetFmsStatus's range check.
        return (statusCode ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "alarm" => 3,
            "auf_anfahrt" => 3,
            "einsatzstelle_erreicht" => 4,
            "rueckfahrt" => 1,
            "ausser_dienst" => 6,
            "nicht_einsatzbereit" => 6,
            "ruhe" => 2,
            "uebungsdienst" => 2,
            "einsatzbereit" => 2,
            _ => 2
        };
    }

    /// <summary>
    /// Statuses 1 and 2 share one color, 3 and 4 each have their own, and every other value gets
    /// the fallback color.
    /// </summary>
    private static Color GetColorForStatus(int status)
    {
        return status switch
        {
            1 => Color.FromArgb("#2E7D32"),
            2 => Color.FromArgb("#2E7D32"),
            3 => Color.FromArgb("#F9A825"),
            4 => Color.FromArgb("#C62828"),
            _ => Color.FromArgb("#546E7A")

        };
    }

    partial void OnFmsStatusChanged(int value)
        => OnPropertyChanged(nameof(StatusBackground));
}
