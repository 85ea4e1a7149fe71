/*
 * Settings for fetching alarm emails over IMAP, sending over SMTP, recognising which messages
 * count as a Depesche, and extracting Einsatz fields with per-field regex profiles. CreateDefault
 * returns a fully populated instance, and AllowedKeys names the nine field keys a profile entry
 * may use. Each parser entry pairs one of those keys with a pattern whose single capture group
 * supplies the value.
 */
using System.Collections.Generic;

namespace FireDB.Models;

/// <summary>
/// Parser-Profil: welche Notation greift woraus werden welche Einsatzfelder gelesen.
/// Jeder Regex hat genau eine Capture-Group (...) = gefüllter Wert.
/// </summary>
public class EmailParserFieldDto
{
    /// <summary>
    /// Expected to be one of AllowedKeys; nothing in these classes checks it.
    /// </summary>
    public string key { get; set; }
    public string label { get; set; }
    public string pattern { get; set; }
    /// <summary>
    /// New entries are active unless switched off.
    /// </summary>
    public bool enabled { get; set; } = true;
}

public class EmailIngestSettingsDto
{
    public string inbox_email { get; set; }

    public string imap_host { get; set; }
    public int? imap_port { get; set; }
    public string imap_user { get; set; }
    public string imap_password { get; set; }
    /// <summary>
    /// Defaults to true even without CreateDefault; port 993 in the defaults is the standard IMAP
    /// port for implicit TLS.
    /// </summary>
    public bool imap_use_ssl { get; set; } = true;
    public string imap_folder_in { get; set; }
    public string imap_folder_processed { get; set; }
    public string imap_folder_failed { get; set; }

    public string smtp_host { get; set; }
    public int? smtp_port { get; set; }
    public string smtp_user { get; set; }
    public string smtp_password { get; set; }
    public string smtp_from_addr { get; set; }
    /// <summary>
    /// There are two separate TLS switches: the defaults turn on STARTTLS and leave implicit TLS
    /// off, which matches the submission port 587 they set.
    /// </summary>
    public bool smtp_starttls { get; set; }
    public bool smtp_use_tls { get; set; }

    /// <summary>
    /// Criteria for recognising a Depesche message by sender, subject text and body text; the
    /// defaults leave the body criterion null.
    /// </summary>
    public string depesche_sender { get; set; }
    public string depesche_subject_contains { get; set; }
    public string depesche_body_contains { get; set; }

    /// <summary>
    /// Starts as an empty list, so an object built without CreateDefault has no patterns rather
    /// than the default ones.
    /// </summary>
    public List<EmailParserFieldDto> parser_fields { get; set; } = new();

    /// <summary>
    /// Not set by CreateDefault, so defaults carry null here.
    /// </summary>
    public System.DateTime? updated_at { get; set; }

    /// <summary>
    /// Returns a new instance on every call, so callers may change it without touching other
    /// copies.
    /// </summary>
    public static EmailIngestSettingsDto CreateDefault()
    {
        // Date, time, number and PLZ make the separator after the label optional, while street,
        // address, place, damage type and alarm type require a colon or hyphen. For example,
        // "Einsatzuhrzeit 7.45" captures "7.45", and "Einsatz-Nr: 12345" captures "12345", while a
        // four-digit number does not match. "PLZ 123456" fails because \b must follow exactly five
        // digits. The Straße and Adresse patterns use (.+), which runs to the end of the line.
        return new EmailIngestSettingsDto
        {
            inbox_email               = "firedb@mailbox.example",
            imap_host                 = "imap.strato.de",
            imap_port                 = 993,
            imap_user                 = "firedb@mailbox.example",
            imap_password             = "",
            imap_use_ssl              = true,
            imap_folder_in            = "INBOX",
            imap_folder_processed     = "Processed",
            imap_folder_failed        = "Failed",
            smtp_host                 = "smtp.strato.de",
            smtp_port                 = 587,
            smtp_user                 = "firedb@mailbox.example",
            smtp_password             = "",
            smtp_from_addr            = "firedb@mailbox.example",
            smtp_starttls             = true,
            smtp_use_tls              = false,
            depesche_sender           = "depesche.sender@mailbox.example",
            depesche_subject_contains = "Depesche",
            depesche_body_contains    = null,
            parser_fields             = new()
            {
                new() { key = "einsatzstartdatum",      label = "Alarmierungsdatum",
                        pattern = @"(?:Alarmierungsdatum|Einsatzdatum)\s*[:\-]?\s*([0-3]?\d\.[0-1]?\d\.\d{4})",
                        enabled = true },
                new() { key = "einsatzstartuhrzeit",    label = "Alarmierungsuhrzeit",
                        pattern = @"(?:Alarmierungsuhrzeit|Einsatzuhrzeit)\s*[:\-]?\s*([0-2]?\d[:\.]?[0-5]\d)",
                        enabled = true },
                new() { key = "einsatznummer",          label = "Einsatznummer",
                        pattern = @"(?:Einsatz(?:\s*[-.]?\s*Nr|nummer))\s*[:\-]?\s*(\d{5,})",
                        enabled = true },
                new() { key = "einsatzstrasse",         label = "Straße",
                        pattern = @"(?:Einsatzstrasse|Strasse)\s*[:\-]\s*(.+)",
                        enabled = true },
                new() { key = "einsatzadresse",         label = "Adresse",
                        pattern = @"(?:Einsatzadresse|Adresse)\s*[:\-]\s*(.+)",
                        enabled = true },
                new() { key = "einsatzort",             label = "Ort",
                        pattern = @"(?:Einsatzort|Ort)\s*[:\-]\s*([^\r\n]+)",
                        enabled = true },
                new() { key = "einsatzpostleitzahl",    label = "PLZ",
                        pattern = @"\b(?:PLZ|Postleitzahl)\s*[:\-]?\s*(\d{5})\b",
                        enabled = true },
                new() { key = "einsatzschadenart",      label = "Schadenart",
                        pattern = @"(?:Schadenart|Einsatzart|Stichwort)\s*[:\-]\s*([^\r\n]+)",
                        enabled = true },
                new() { key = "einsatzalarmierungsart", label = "Alarmierungsart",
                        pattern = @"(?:Alarmierungsart|Alarmierungsweg)\s*[:\-]\s*([^\r\n]+)",
                        enabled = true },
            }
        };
    }

    /// <summary>Zulässige keys für parser_fields[].key.</summary>
    public static IReadOnlyList<string> AllowedKeys { get; } = new[]
    {
        "einsatznummer", "einsatzstartdatum", "einsatzstartuhrzeit",
        "einsatzadresse", "einsatzstrasse", "einsatzpostleitzahl", "einsatzort",
        "einsatzschadenart", "einsatzalarmierungsart",
    };
}
