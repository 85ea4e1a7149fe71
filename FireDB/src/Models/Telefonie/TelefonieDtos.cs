/*
 * Holds plain transfer objects for telephone devices, discovery results, adapter descriptions and
 * dial requests and results. Properties use snake_case names. The device and discovery types add
 * read-only display properties, computed from the stored values on each read, for list and picker
 * labels.
 */
using System;
using System.Linq;

namespace FireDB.Models.Telefonie;

/// <summary>
/// A configured telephone device. A new instance starts inactive and not default, with the
/// "SIP-URI" protocol preset.
/// </summary>
public sealed class TelefonDeviceDto
{
    /// <summary>
    /// Defaults to a fresh GUID in "N" format, which is 32 hex digits without hyphens, so each new
    /// device gets a distinct id unless one is assigned.
    /// </summary>
    public string device_id { get; set; } = Guid.NewGuid().ToString("N");
    public string name { get; set; } = "Neues Telefon";
    public string adapter_key { get; set; } = "sip_uri";
    public string protokoll { get; set; } = "SIP-URI";
    public string adaptertyp { get; set; } = "Telefon";
    public string? standort { get; set; }
    public string? hersteller { get; set; }
    public string? modell { get; set; }
    public string? firmware { get; set; }
    public string? seriennummer { get; set; }
    public string? ip_adresse { get; set; }
    public string? hostname { get; set; }
    public string? mac_adresse { get; set; }
    public string? nebenstelle { get; set; }
    public string? benutzername { get; set; }
    public string? secret_ref { get; set; }
    public string status { get; set; } = "Nicht geprueft";
    public bool ist_aktiv { get; set; }
    public bool ist_standard { get; set; }
    public DateTime? last_seen_at { get; set; }
    public string? notizen { get; set; }
    /// <summary>
    /// Falls back to manufacturer and model only when name is blank. A null part concatenates as
    /// empty, so with only modell "X" the Trim yields "X", and with neither part set it yields an
    /// empty string.
    /// </summary>
    public string display_name => !string.IsNullOrWhiteSpace(name) ? name : (hersteller + " " + modell).Trim();
    /// <summary>
    /// Skips blank parts before joining. With no IP or extension set, the defaults give "Telefon •
    /// SIP-URI".
    /// </summary>
    public string display_detail => string.Join(" • ", new[] { adaptertyp, protokoll, ip_adresse, nebenstelle }
        .Where(x => !string.IsNullOrWhiteSpace(x)));
    /// <summary>
    /// Shows "AKTIV" for an active device and otherwise the status text, which starts as "Nicht
    /// geprueft".
    /// </summary>
    public string active_marker => ist_aktiv ? "AKTIV" : status;
    public string active_picker_label => $"{(ist_aktiv ? "Aktiv: " : "")}{display_name} ({protokoll})";
}

public sealed class TelefonDiscoveryResultDto
{
    /// <summary>
    /// Same scheme as device_id: a new "N"-format GUID for every instance.
    /// </summary>
    public string discovery_id { get; set; } = Guid.NewGuid().ToString("N");
    public string quelle { get; set; } = "Manuell";
    public string? ip_adresse { get; set; }
    public string? hostname { get; set; }
    public string? mac_adresse { get; set; }
    public string? hersteller { get; set; }
    public string? modell { get; set; }
    public string? protokoll { get; set; }
    public string? adapter_key_vorschlag { get; set; }
    public int vertrauen { get; set; }
    public string status { get; set; } = "Gefunden";
    /// <summary>
    /// Uses local time, not UTC.
    /// </summary>
    public DateTime found_at { get; set; } = DateTime.Now;
    public string display_name => string.Join(" ", new[] { hersteller, modell, hostname, ip_adresse }
        .Where(x => !string.IsNullOrWhiteSpace(x)));
    /// <summary>
    /// The percentage is never blank, so the detail always ends with it. With vertrauen 0 and no
    /// protocol it reads "Manuell • 0%".
    /// </summary>
    public string display_detail => string.Join(" • ", new[] { quelle, protokoll, $"{vertrauen}%" }
        .Where(x => !string.IsNullOrWhiteSpace(x)));
}

public sealed class TelefonAdapterInfoDto
{
    public string adapter_key { get; set; } = "";
    public string name { get; set; } = "";
    public string kategorie { get; set; } = "";
    public string[] protokolle { get; set; } = Array.Empty<string>();
    public string[] capabilities { get; set; } = Array.Empty<string>();
    public string[] hersteller { get; set; } = Array.Empty<string>();
    public string[] geraeteklassen { get; set; } = Array.Empty<string>();
    public string status { get; set; } = "Geplant";
    public string beschreibung { get; set; } = "";
    public bool dial_supported { get; set; }
    public bool discovery_supported { get; set; }
}

public sealed class TelefonDialRequestDto
{
    public string? device_id { get; set; }
    public string telefonnummer { get; set; } = "";
    public string? kontext { get; set; }
}

public sealed class TelefonDialResultDto
{
    public bool success { get; set; }
    public string message { get; set; } = "";
    public string? normalized_number { get; set; }
    public string? adapter_key { get; set; }
    public string? device_id { get; set; }
}
