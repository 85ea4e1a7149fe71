/*
 * Read models for Rote Seiten: each bereich carries parent_id, ebene and sortierung, and each
 * contact points to its bereich by bereich_id. The contact also builds two strings for MAUI list
 * views by joining only its non-blank fields. For example, vorname "A" with a blank nachname gives
 * display_name "A", and two blank names give an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FELIS.Module.Models;

// ------------------------------------------------------------
// ROTE SEITEN – READ DTOs
// ------------------------------------------------------------

public class RoteSeitenBereichReadDto
{
    /// <summary>
    /// bereich_id and name start empty; parent_id stays null unless it is set.
    /// </summary>
    public string bereich_id { get; set; } = "";
    public string name { get; set; } = "";

    public string? parent_id { get; set; }
    public int ebene { get; set; }
    public int sortierung { get; set; }

    /// <summary>
    /// The contact count comes as sent; nothing in this class works it out from the contacts.
    /// </summary>
    public int kontakt_count { get; set; }
}

public class RoteSeitenKontaktReadDto
{
    public string kontakt_id { get; set; } = "";
    public string bereich_id { get; set; } = "";

    public string vorname { get; set; } = "";
    public string nachname { get; set; } = "";

    public string? organisation_firma { get; set; }
    public string? anrede { get; set; }

    /// <summary>
    /// A nullable date, so a missing birth date stays null rather than taking a default date.
    /// </summary>
    public DateTime? geburtsdatum { get; set; }

    public string? strasse_hausnummer { get; set; }
    public string? plz { get; set; }
    public string? ort { get; set; }

    public string? funktion { get; set; }

    public string? telefon_privat { get; set; }
    public string? telefon_arbeit { get; set; }
    public string? mobil_privat { get; set; }
    public string? mobil_arbeit { get; set; }

    public string? email_privat { get; set; }
    public string? email_arbeit { get; set; }

    public string? anmerkung_kontakt { get; set; }

    public string? prio_kontakt { get; set; }
    public string? fachbereich { get; set; }

    /// <summary>
    /// A nullable bool, so an unset value stays apart from an explicit false.
    /// </summary>
    public bool? alarmieren_ueber_ez { get; set; }

    public string? informationen { get; set; }

    /// <summary>
    /// A contact taken from another source is identified by source_type and source_id and is
    /// read-only; contacts created locally default to "rote_seiten".
    /// </summary>
    public string? source_id { get; set; }
    public string source_type { get; set; } = "rote_seiten";
    public bool is_readonly { get; set; }

    public DateTime? created_at { get; set; }
    public DateTime? updated_at { get; set; }

    // ------------------------------------------------------------
    // Convenience Properties für MAUI List Views
    // ------------------------------------------------------------

    public string display_name =>
        string.Join(
            " ",
            new[] { vorname, nachname }
            .Where(x => !string.IsNullOrWhiteSpace(x))
        );

    /// <summary>
    /// Joins organisation_firma, funktion and prio_kontakt with " • ", skipping null or blank
    /// parts. For example, firm "X", a null funktion and prio "1" give "X • 1", and when all three
    /// are blank the result is an empty string.
    /// </summary>
    public string display_detail =>
        string.Join(
            " • ",
            new[]
            {
            organisation_firma,
            funktion,
            prio_kontakt
            }
            .Where(x => !string.IsNullOrWhiteSpace(x))
        );
}
