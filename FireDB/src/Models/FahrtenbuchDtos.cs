/*
 * Request and response shapes for the vehicle logbook: creating an entry, reading it back with
 * cancellation and correction data, cancelling, correcting, prefill defaults, selectable drivers
 * and a PDF export result. Each property's JSON key is fixed by an attribute. The read shape adds
 * display-only text properties that format the date and the start and end times; these are marked
 * JsonIgnore, so they never go over the wire.
 */
using System.Text.Json.Serialization;

namespace FireDB.Models;

public sealed class FahrtenbuchCreateDto
{
    /// <summary>
    /// Non-nullable, so a payload without it deserializes to DateTime.MinValue.
    /// </summary>
    [JsonPropertyName("datum_uhrzeit")]
    public DateTime datum_uhrzeit { get; set; }

    [JsonPropertyName("fahrzeug_id")]
    public string fahrzeug_id { get; set; } = "";

    /// <summary>
    /// Times of day travel as strings here, unlike the TimeSpan fields of the Einsatz shapes;
    /// NormalizeTime in the read shape shortens them for display.
    /// </summary>
    [JsonPropertyName("uhrzeit_start")]
    public string uhrzeit_start { get; set; } = "";

    [JsonPropertyName("uhrzeit_ende")]
    public string uhrzeit_ende { get; set; } = "";

    [JsonPropertyName("kilometer_beginn")]
    public int kilometer_beginn { get; set; }

    [JsonPropertyName("kilometer_ende")]
    public int kilometer_ende { get; set; }

    [JsonPropertyName("zweck")]
    public string zweck { get; set; } = "";

    [JsonPropertyName("fahrtziel")]
    public string fahrtziel { get; set; } = "";

    /// <summary>
    /// The driver appears twice, as an optional member id and as a name snapshot; the Einsatz link
    /// is likewise an optional id plus a snapshot text.
    /// </summary>
    [JsonPropertyName("fahrer_mitglied_id")]
    public string? fahrer_mitglied_id { get; set; }

    [JsonPropertyName("fahrer_name_snapshot")]
    public string? fahrer_name_snapshot { get; set; }

    [JsonPropertyName("einsatz_id")]
    public string? einsatz_id { get; set; }

    [JsonPropertyName("einsatz_snapshot")]
    public string? einsatz_snapshot { get; set; }

    [JsonPropertyName("created_by")]
    public string? created_by { get; set; }
}

public sealed class FahrtenbuchReadDto
{
    [JsonPropertyName("eintrag_id")]
    public string eintrag_id { get; set; } = "";

    [JsonPropertyName("datum_uhrzeit")]
    public DateTime datum_uhrzeit { get; set; }

    [JsonPropertyName("fahrzeug_id")]
    public string fahrzeug_id { get; set; } = "";

    [JsonPropertyName("uhrzeit_start")]
    public string uhrzeit_start { get; set; } = "";

    [JsonPropertyName("uhrzeit_ende")]
    public string uhrzeit_ende { get; set; } = "";

    [JsonPropertyName("kilometer_beginn")]
    public int kilometer_beginn { get; set; }

    [JsonPropertyName("kilometer_ende")]
    public int kilometer_ende { get; set; }

    /// <summary>
    /// Present only on the read shape; the create and correction shapes send only the two odometer
    /// readings.
    /// </summary>
    [JsonPropertyName("gefahrene_kilometer")]
    public int gefahrene_kilometer { get; set; }

    [JsonPropertyName("zweck")]
    public string zweck { get; set; } = "";

    [JsonPropertyName("fahrtziel")]
    public string fahrtziel { get; set; } = "";

    [JsonPropertyName("fahrer_mitglied_id")]
    public string? fahrer_mitglied_id { get; set; }

    [JsonPropertyName("fahrer_name_snapshot")]
    public string fahrer_name_snapshot { get; set; } = "";

    [JsonPropertyName("einsatz_id")]
    public string? einsatz_id { get; set; }

    [JsonPropertyName("einsatz_snapshot")]
    public string? einsatz_snapshot { get; set; }

    [JsonPropertyName("created_at")]
    public DateTime created_at { get; set; }

    [JsonPropertyName("created_by")]
    public string? created_by { get; set; }

    /// <summary>
    /// Cancellation state: the flag plus when, by whom and why, each of the three nullable.
    /// </summary>
    [JsonPropertyName("is_storniert")]
    public bool is_storniert { get; set; }

    [JsonPropertyName("storniert_at")]
    public DateTime? storniert_at { get; set; }

    [JsonPropertyName("storniert_by")]
    public string? storniert_by { get; set; }

    [JsonPropertyName("storno_grund")]
    public string? storno_grund { get; set; }

    [JsonPropertyName("korrektur_von_eintrag_id")]
    public string? korrektur_von_eintrag_id { get; set; }

    /// <summary>
    /// Converts with ToLocalTime before formatting, so a value whose Kind is Unspecified is treated
    /// as UTC and shifted to the machine's zone. The output is day, month and four-digit year.
    /// </summary>
    [JsonIgnore]
    public string datum_text => datum_uhrzeit.ToLocalTime().ToString("dd.MM.yyyy");

    /// <summary>
    /// Both ends pass through NormalizeTime; for example, start "07:45:00" and a blank end give
    /// "07:45 - --:--".
    /// </summary>
    [JsonIgnore]
    public string uhrzeit_text => $"{NormalizeTime(uhrzeit_start)} - {NormalizeTime(uhrzeit_ende)}";

    [JsonIgnore]
    public string datum_uhrzeit_text => $"{datum_text} {NormalizeTime(uhrzeit_start)}";

    /// <summary>
    /// Returns the snapshot text, not a name looked up from fahrer_mitglied_id.
    /// </summary>
    [JsonIgnore]
    public string fahrer_name => fahrer_name_snapshot;

    /// <summary>
    /// Blank or null yields the placeholder "--:--". Otherwise the trimmed text is cut to its first
    /// five characters, so "07:45:00" becomes "07:45" while "7:45" stays as is.
    /// </summary>
    private static string NormalizeTime(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "--:--";

        var trimmed = value.Trim();
        return trimmed.Length >= 5 ? trimmed[..5] : trimmed;
    }
}

/// <summary>
/// Cancellation request: a reason and an optional name of who cancels.
/// </summary>
public sealed class FahrtenbuchStornoDto
{
    [JsonPropertyName("storno_grund")]
    public string storno_grund { get; set; }

    [JsonPropertyName("storniert_by")]
    public string? storniert_by { get; set; }
}

/// <summary>
/// Carries the replacement values of an entry together with storno_grund and storniert_by, so one
/// request holds both the new data and the cancellation details; it has no fahrzeug_id.
/// </summary>
public sealed class FahrtenbuchKorrekturDto
{
    [JsonPropertyName("datum_uhrzeit")]
    public DateTime datum_uhrzeit { get; set; }

    [JsonPropertyName("uhrzeit_start")]
    public string uhrzeit_start { get; set; } = "";

    [JsonPropertyName("uhrzeit_ende")]
    public string uhrzeit_ende { get; set; } = "";

    [JsonPropertyName("kilometer_beginn")]
    public int kilometer_beginn { get; set; }

    [JsonPropertyName("kilometer_ende")]
    public int kilometer_ende { get; set; }

    [JsonPropertyName("zweck")]
    public string zweck { get; set; } = "";

    [JsonPropertyName("fahrtziel")]
    public string fahrtziel { get; set; } = "";

    [JsonPropertyName("fahrer_mitglied_id")]
    public string? fahrer_mitglied_id { get; set; }

    [JsonPropertyName("fahrer_name_snapshot")]
    public string fahrer_name_snapshot { get; set; }

    [JsonPropertyName("einsatz_id")]
    public string? einsatz_id { get; set; }

    [JsonPropertyName("einsatz_snapshot")]
    public string einsatz_snapshot { get; set; }

    [JsonPropertyName("created_by")]
    public string? created_by { get; set; }

    [JsonPropertyName("storno_grund")]
    public string? storno_grund { get; set; }

    [JsonPropertyName("storniert_by")]
    public string? storniert_by { get; set; }
}

/// <summary>Vorbefüllungs-Defaults: letzter Zählerstand
/// des Fahrzeugs + Einsatzwerte.</summary>
public sealed class FahrtenbuchDefaultsDto
{
    /// <summary>
    /// Plain int, so it reads 0 when the response omits it.
    /// </summary>
    [JsonPropertyName("latest_kilometer_ende")]
    public int latest_kilometer_ende { get; set; }

    [JsonPropertyName("einsatz_id")]
    public string? einsatz_id { get; set; }

    [JsonPropertyName("einsatz_snapshot")]
    public string? einsatz_snapshot { get; set; }

    /// <summary>
    /// Suggested destination for prefilling, next to the Einsatz link fields above.
    /// </summary>
    [JsonPropertyName("fahrtziel")]
    public string fahrtziel { get; set; }
}

/// <summary>Mitglied mit Führerscheinklasse.</summary>
public sealed class FahrtenbuchMaschinistDto
{
    [JsonPropertyName("mitglied_id")]
    public string mitglied_id { get; set; } = "";

    [JsonPropertyName("anzeigename")]
    public string anzeigename { get; set; } = "";

    [JsonPropertyName("fuehrerschein")]
    public string fuehrerschein { get; set; } = "";

    /// <summary>
    /// A missing licence class falls back to "C" and a blank name to "Unbenanntes Mitglied", and
    /// both values are trimmed. For example, name " A " with class "" gives "A (C)".
    /// </summary>
    public override string ToString()
    {
        var klasse = string.IsNullOrWhiteSpace(fuehrerschein) ? "C" : fuehrerschein.Trim();
        return $"{(string.IsNullOrWhiteSpace(anzeigename) ? "Unbenanntes Mitglied" : anzeigename.Trim())} ({klasse})";
    }
}

public sealed class FahrtenbuchPdfExportDto
{
    [JsonPropertyName("filename")]
    public string filename { get; set; } = "";

    /// <summary>
    /// Nullable, so a result may hold a filename without a download link.
    /// </summary>
    [JsonPropertyName("download_url")]
    public string? download_url { get; set; }
}
