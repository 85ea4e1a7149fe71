/*
 * Builds a read-only, display-ready row for one vehicle on a status board and map, from a vehicle
 * record, a device record, an optional tableau snapshot and an optional incident. From picks the
 * identity text with fallbacks, then Create derives every display line, the marker text and the
 * color once, in a single object initializer. The computed properties (position, age, popup HTML)
 * only read those stored values. Text from records passes through Clean and FirstNonEmpty, which
 * treat placeholders such as "null", "0" or "N/A" as empty.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using FireDB.Shared.DTOs.Platform;

namespace FireDB.Views.Platform;

public sealed class VehicleTableauRow : INotifyPropertyChanged
{
    public string VehicleId { get; private init; } = string.Empty;
    public string VehicleTypeLine { get; private init; } = "Fahrzeug";
    public string VehicleIdentifierLine { get; private init; } = "Unbekanntes Fahrzeug";
    /// <summary>
    /// Trim drops the joining space when one of the two parts is empty.
    /// </summary>
    public string VehicleDisplayName => $"{VehicleTypeLine} {VehicleIdentifierLine}".Trim();
    public string VehicleStandortLine { get; private init; } = "Standort: -";

    public VehicleTableauDto? Tableau { get; private init; }
    /// <summary>
    /// With no tableau the row counts as not stale, so it gets status colors rather than the stale
    /// marker.
    /// </summary>
    public bool IsStale => Tableau?.IsStale == true;
    public bool HasEverReported => Tableau is not null;
    public bool HasGps => HasValidLocation;
    /// <summary>
    /// Needs both coordinates present, finite and within range; see IsValidGps.
    /// </summary>
    public bool HasValidLocation => IsValidGps(Latitude, Longitude);
    public bool HasActiveIncident => !string.IsNullOrWhiteSpace(Tableau?.IncidentId);
    public double? Latitude => Tableau?.Latitude;
    public double? Longitude => Tableau?.Longitude;
    /// <summary>
    /// "rueckfahrt" counts as an incident status here, but StatusMarker and StatusColor fall
    /// through to their defaults ("?" and gray) for it.
    /// </summary>
    public bool IsIncidentStatus => StatusCode is "alarm" or "auf_anfahrt" or "einsatzstelle_erreicht" or "rueckfahrt";

    public string VehicleIdentifierSort { get; private init; } = string.Empty;
    public string StatusCode { get; private init; } = string.Empty;
    public string StatusLine { get; private init; } = string.Empty;
    public string FuehrerLine { get; private init; } = string.Empty;
    public string StrengthLine { get; private init; } = "0/0";
    public string PaLine { get; private init; } = "PA: -";
    public string IncidentTitleLine { get; private init; } = string.Empty;
    public string IncidentAddressLine { get; private init; } = string.Empty;
    public string LastUpdateLine { get; private init; } = string.Empty;
    /// <summary>
    /// Strips the prefix that Create puts in front of the timestamp; for example "Letztes Update:
    /// vor 5 Sekunden" becomes "vor 5 Sekunden".
    /// </summary>
    public string AgeLine => Tableau is not null ? LastUpdateLine.Replace("Letztes Update: ", string.Empty, StringComparison.OrdinalIgnoreCase) : "Noch keine FireBuddy-Meldung empfangen";
    public string PositionHintLine { get; private init; } = string.Empty;
    public string PositionLine => HasValidLocation ? "Position verfügbar" : "Keine Position verfügbar";
    public string PopupHtml => BuildPopupHtml();
    public string MarkerText { get; private init; } = "?";
    public Color MarkerColor { get; private init; } = Colors.Gray;

    public static VehicleTableauRow From(
        FireDB.Models.FahrzeugReadDto? vehicle,
        FireDB.Models.FireBuddyPendingDeviceDto device,
        VehicleTableauDto? tableau,
        FireDB.Models.EinsatzReadDto? incident)
    {
        // The ?? chain skips only nulls, not empty strings, so an empty device id still wins over
        // the vehicle's id.
        var vehicleId = device.fahrzeug_id ?? vehicle?.fahrzeug_id ?? tableau?.VehicleId ?? string.Empty;
        var type = FirstNonEmpty(vehicle?.fahrzeug_typ, "Fahrzeug");
        // The short identifier is preferred over the plain name; placeholder values are skipped,
        // and the literal is the final default.
        var identifier = FirstNonEmpty(
            vehicle?.fahrzeug_kennung,
            vehicle?.fahrzeug_klarname,
            "Unbekanntes Fahrzeug");
        var standort = FirstNonEmpty(vehicle?.fahrzeug_standort, "Standort: -");
        return Create(vehicleId, type, identifier, standort, tableau, incident);
    }

    private static VehicleTableauRow Create(
        string vehicleId,
        string vehicleType,
        string vehicleIdentifier,
        string vehicleStandort,
        VehicleTableauDto? tableau,
        FireDB.Models.EinsatzReadDto? incident)
    {
        // A missing tableau maps to "keine_meldung", which yields the "-" marker and gray.
        var status = tableau?.StatusCode ?? "keine_meldung";
        var incidentText = BuildIncidentText(tableau, incident);
        // Counts default to 0, so a missing tableau ends in "Stärke: -".
        var forceCount = tableau?.Fuehrungskraefte ?? 0;
        var crewCount = tableau?.MannschaftStaerke ?? 0;
        var genericCount = tableau?.Staerke ?? 0;

        // The marker shows the FMS digit when it is 1 to 9, otherwise a status letter. Strength
        // prefers the leaders/crew split when either count is positive (1 and 8 give "Stärke:
        // 1/8"), then the total (9 gives "Stärke: 9"), then "-".
        return new VehicleTableauRow
        {
            VehicleId = vehicleId,
            VehicleTypeLine = vehicleType,
            VehicleIdentifierLine = vehicleIdentifier,
            VehicleStandortLine = vehicleStandort,
            VehicleIdentifierSort = string.IsNullOrWhiteSpace(vehicleIdentifier) ? vehicleId : vehicleIdentifier,
            Tableau = tableau,
            StatusCode = status,
            MarkerText = tableau?.FmsStatus is >= 1 and <= 9
                ? tableau.FmsStatus.ToString(CultureInfo.InvariantCulture)
                : StatusMarker(status, tableau?.IsStale == true),
            MarkerColor = StatusColor(status, tableau?.IsStale == true),
            StatusLine = string.IsNullOrWhiteSpace(tableau?.Einsatzabschnitt)
                ? "Einsatzabschnitt: -"
                : $"Einsatzabschnitt: {tableau.Einsatzabschnitt}",
            FuehrerLine = string.IsNullOrWhiteSpace(tableau?.Fahrzeugfuehrer)
                ? "Fahrzeugführer: -"
                : $"Fahrzeugführer: {tableau.Fahrzeugfuehrer}",
            StrengthLine = forceCount > 0 || crewCount > 0
                ? $"Stärke: {forceCount}/{crewCount}"
                : genericCount > 0
                    ? $"Stärke: {genericCount.ToString(CultureInfo.InvariantCulture)}"
                    : "Stärke: -",
            PaLine = tableau?.PaTraeger > 0
                ? $"PA: {tableau.PaTraeger}"
                : "PA: -",
            IncidentTitleLine = incidentText.Title,
            IncidentAddressLine = incidentText.Address,
            LastUpdateLine = tableau is null
                ? "Noch keine FireBuddy-Meldung empfangen"
                : $"Letztes Update: {FormatLastUpdate(tableau.LastSeenAtUtc, tableau.AgeSeconds)}",
            PositionHintLine = IsValidGps(tableau?.Latitude, tableau?.Longitude)
                ? string.Empty
                : "Keine Position verfügbar"
        };
    }

    /// <summary>
    /// Every record-derived text is escaped before the lines are joined with &lt;br/&gt;; the empty
    /// entries become blank lines in the popup.
    /// </summary>
    private string BuildPopupHtml()
    {
        var lines = new List<string>
        {
            $"<b>{EscapeHtml(VehicleTypeLine)}</b>",
            $"<b>{EscapeHtml(VehicleIdentifierLine)}</b>",
            string.Empty,
            $"Status: {EscapeHtml(StatusCode)}"
        };

        // Create stores the no-incident placeholder as the title, so it is matched here; this
        // keeps it from being treated as a real incident title.
        if (!string.IsNullOrWhiteSpace(IncidentTitleLine) && IncidentTitleLine != "Keinem Einsatz zugeordnet")
        {
            lines.Add(EscapeHtml(IncidentTitleLine));
            if (!string.IsNullOrWhiteSpace(IncidentAddressLine))
                lines.Add(EscapeHtml(IncidentAddressLine));
        }
        else
        {
            lines.Add("Keinem Einsatz zugeordnet");
        }

        lines.Add(string.Empty);
        lines.Add(EscapeHtml(LastUpdateLine));
        return string.Join("<br/>", lines);
    }

    /// <summary>
    /// Incident text appears only when the tableau carries an incident id. If the incident record
    /// is missing, the result is the generic "Einsatz" with "Adresse nicht verfügbar".
    /// </summary>
    private static (string Title, string Address) BuildIncidentText(VehicleTableauDto? tableau, FireDB.Models.EinsatzReadDto? incident)
    {
        if (tableau is null || string.IsNullOrWhiteSpace(tableau.IncidentId))
            return ("Keinem Einsatz zugeordnet", string.Empty);

        var title = FirstNonEmpty(incident?.einsatzschadenart, "Einsatz");
        var address = BuildAddress(incident);
        return (title, string.IsNullOrWhiteSpace(address) ? "Adresse nicht verfügbar" : address);
    }

    /// <summary>
    /// The address is built as street, then postcode and town. Street "Hauptstr. 1", postcode 12345
    /// and town "Musterstadt" give "Hauptstr. 1, 12345 Musterstadt"; a postcode of zero or less is
    /// left out.
    /// </summary>
    private static string BuildAddress(FireDB.Models.EinsatzReadDto? incident)
    {
        if (incident is null)
            return string.Empty;

        var street = Clean(incident.einsatzstrasse);
        var parts = new List<string>();
        if (incident.einsatzpostleitzahl is > 0)
            parts.Add(incident.einsatzpostleitzahl.Value.ToString(CultureInfo.InvariantCulture));
        var ort = Clean(incident.einsatzort);
        if (!string.IsNullOrWhiteSpace(ort))
            parts.Add(ort);
        var cityLine = string.Join(" ", parts);

        if (!string.IsNullOrWhiteSpace(street) && !string.IsNullOrWhiteSpace(cityLine))
            return $"{street}, {cityLine}";

        // With only one part present, that part is returned without a comma; with none, the result
        // is empty.
        return FirstNonEmpty(street, cityLine, string.Empty);
    }

    /// <summary>
    /// Ages under a minute are shown in seconds, and ages under an hour in whole minutes by integer
    /// division (150 gives "vor 2 Minuten"). A null or larger age falls back to the local
    /// timestamp: "heute, HH:mm" on the same calendar day, otherwise the full date.
    /// </summary>
    private static string FormatLastUpdate(DateTimeOffset value, int? ageSeconds)
    {
        if (ageSeconds is >= 0 and < 60)
            return $"vor {ageSeconds.Value} Sekunden";
        if (ageSeconds is >= 60 and < 3600)
            return $"vor {ageSeconds.Value / 60} Minuten";

        var local = value.ToLocalTime();
        var now = DateTimeOffset.Now;
        if (local.Date == now.Date)
            return $"heute, {local:HH:mm}";

        return local.ToString("dd.MM.yyyy, HH:mm", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Rejects nulls, NaN, infinities and out-of-range values; (0, 0) passes as a valid position.
    /// </summary>
    private static bool IsValidGps(double? latitude, double? longitude)
    {
        return latitude is not null
            && longitude is not null
            && double.IsFinite(latitude.Value)
            && double.IsFinite(longitude.Value)
            && latitude.Value is >= -90d and <= 90d
            && longitude.Value is >= -180d and <= 180d;
    }

    /// <summary>
    /// Staleness overrides the status letter with "!". This marker is used only when no FMS status
    /// of 1 to 9 is present.
    /// </summary>
    private static string StatusMarker(string status, bool stale)
    {
        if (stale) return "!";
        return status switch
        {
            "alarm" or "auf_anfahrt" or "einsatzstelle_erreicht" => "A",
            "einsatzbereit" => "E",
            "ruhe" => "R",
            "uebungsdienst" => "U",
            "ausser_dienst" or "nicht_einsatzbereit" => "N",
            "keine_meldung" => "-",
            _ => "?"
        };
    }

    /// <summary>
    /// A stale row and an "einsatzbereit" row share Goldenrod, so only the marker text tells them
    /// apart.
    /// </summary>
    private static Color StatusColor(string status, bool stale)
    {
        if (stale) return Colors.Goldenrod;
        return status switch
        {
            "alarm" or "auf_anfahrt" or "einsatzstelle_erreicht" => Colors.Red,
            "einsatzbereit" => Colors.Goldenrod,
            "ruhe" => Colors.Green,
            "uebungsdienst" => Colors.DodgerBlue,
            "ausser_dienst" or "nicht_einsatzbereit" => Colors.DimGray,
            _ => Colors.Gray
        };
    }

    /// <summary>
    /// Returns the first value that is non-blank after Clean, or empty when none is. Callers pass a
    /// literal last as the default.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            var clean = Clean(value);
            if (!string.IsNullOrWhiteSpace(clean))
                return clean;
        }

        return string.Empty;
    }

    /// <summary>
    /// Only "null" is matched case-insensitively; "0", "{}", "[]" and "N/A" must match exactly
    /// after trimming. An identifier that is literally "0" is therefore treated as missing.
    /// </summary>
    private static string Clean(string? value)
    {
        var trimmed = (value ?? string.Empty).Trim();
        return trimmed.Equals("null", StringComparison.OrdinalIgnoreCase)
            || trimmed is "0" or "{}" or "[]" or "N/A"
            ? string.Empty
            : trimmed;
    }

    private static string EscapeHtml(string value)
    {
        // The ampersand must be replaced first; doing it later would re-escape the entities
        // produced by the other replacements, e.g. "<" would end up as "&amp;lt;".
        return value
            .Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal)
            .Replace("'", "&#39;", StringComparison.Ordinal);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The caller's member name is filled in automatically when no name is passed.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
