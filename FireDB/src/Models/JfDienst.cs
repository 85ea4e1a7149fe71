/*
 * Models Veranstaltung and Dienst entries for create, update and read, plus Betreuer links and
 * participant records. Update types inherit their create types unchanged, and read types add ids,
 * reservation counts and timestamps. Read types also compute display strings: a time span, a
 * location that switches to the address for external entries, a date formatted by
 * DateDisplay.Format, and a pipe-separated detail line. The Veranstaltung and Dienst types repeat
 * these fields and computed members rather than sharing a base.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using FireDB.Helpers;

namespace FireDB.Models
{
    /// <summary>
    /// Defaults gruppenart to "Jugendfeuerwehr" and ort to "Wache"; datum and the times are plain
    /// strings and are not parsed here.
    /// </summary>
    public class JfDienstVeranstaltungCreateDto
    {
        public string betreff { get; set; } = "";
        public string datum { get; set; } = "";
        public string? start_time { get; set; }
        public string? end_time { get; set; }
        public int? anzahl_teilnehmer { get; set; }
        public string gruppenart { get; set; } = "Jugendfeuerwehr";
        public string ort { get; set; } = "Wache";
        public string? adresse { get; set; }
    }

    /// <summary>
    /// Adds nothing, so an update sends the same fields and defaults as a create.
    /// </summary>
    public class JfDienstVeranstaltungUpdateDto : JfDienstVeranstaltungCreateDto
    {
    }

    public class JfDienstVeranstaltungReadDto : JfDienstVeranstaltungCreateDto
    {
        public string veranstaltung_id { get; set; } = "";
        public int fahrzeug_reservierungen_anzahl { get; set; }
        public DateTime? created_at { get; set; }
        public DateTime? updated_at { get; set; }
        /// <summary>
        /// Joins only non-blank start and end times with " - ". Both give "18:00 - 20:00", one
        /// alone gives just that time, and neither gives an empty string.
        /// </summary>
        public string Zeitraum => string.Join(" - ", new[] { start_time, end_time }.Where(x => !string.IsNullOrWhiteSpace(x)));
        /// <summary>
        /// Shows adresse instead of ort only when ort equals "Extern" in any case and adresse is
        /// non-blank; ort "extern" with no adresse yields "extern".
        /// </summary>
        public string AnzeigeOrt => string.Equals(ort, "Extern", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(adresse)
            ? adresse!
            : ort;
        public bool HatFahrzeugreservierung => fahrzeug_reservierungen_anzahl > 0;
        public string AnzeigeDatum => DateDisplay.Format(datum);
        /// <summary>
        /// Joins gruppenart, Zeitraum, the participant count and AnzeigeOrt with "  |  ", skipping
        /// blank parts. With default values and no times or count this is "Jugendfeuerwehr  |
        /// Wache"; a count of 0 still shows as "0 Teilnehmer".
        /// </summary>
        public string AnzeigeDetails => string.Join(
            "  |  ",
            new[]
            {
                gruppenart,
                Zeitraum,
                anzahl_teilnehmer.HasValue ? $"{anzahl_teilnehmer} Teilnehmer" : null,
                AnzeigeOrt
            }.Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    /// <summary>
    /// Has the same fields and defaults as the Veranstaltung create type but is a separate class,
    /// so a change to one does not carry over to the other.
    /// </summary>
    public class JfDienstDienstCreateDto
    {
        public string betreff { get; set; } = "";
        public string datum { get; set; } = "";
        public string? start_time { get; set; }
        public string? end_time { get; set; }
        public int? anzahl_teilnehmer { get; set; }
        public string gruppenart { get; set; } = "Jugendfeuerwehr";
        public string ort { get; set; } = "Wache";
        public string? adresse { get; set; }
    }

    public class JfDienstDienstUpdateDto : JfDienstDienstCreateDto
    {
    }

    public class JfDienstBetreuerZuordnungDto
    {
        public string teilnahme_id { get; set; } = "";
        public string mitglied_id { get; set; } = "";
        public string? vorname { get; set; }
        public string? nachname { get; set; }
        /// <summary>
        /// Joins non-blank vorname and nachname with a space; if both are missing, the result is an
        /// empty string.
        /// </summary>
        public string display_name => string.Join(" ", new[] { vorname, nachname }.Where(x => !string.IsNullOrWhiteSpace(x)));
        public string rolle { get; set; } = "Betreuer";
        public string status { get; set; } = "";
        public bool ist_verantwortlich { get; set; }
    }

    public class JfDienstDienstReadDto : JfDienstDienstCreateDto
    {
        public string dienst_id { get; set; } = "";
        public int fahrzeug_reservierungen_anzahl { get; set; }
        public List<JfDienstBetreuerZuordnungDto> betreuer_zuordnungen { get; set; } = new();
        public DateTime? created_at { get; set; }
        public DateTime? updated_at { get; set; }
        public string Zeitraum => string.Join(" - ", new[] { start_time, end_time }.Where(x => !string.IsNullOrWhiteSpace(x)));
        public string AnzeigeOrt => string.Equals(ort, "Extern", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(adresse)
            ? adresse!
            : ort;
        public bool HatFahrzeugreservierung => fahrzeug_reservierungen_anzahl > 0;
        public bool HatBetreuerZuordnung => betreuer_zuordnungen.Count > 0;
        /// <summary>
        /// Lists Betreuer names separated by commas and skips entries whose names are all blank, so
        /// HatBetreuerZuordnung can be true while this text is empty.
        /// </summary>
        public string BetreuerAnzeige => string.Join(", ", betreuer_zuordnungen
            .Select(x => x.display_name)
            .Where(x => !string.IsNullOrWhiteSpace(x)));
        public string AnzeigeDatum => DateDisplay.Format(datum);
        public string AnzeigeDetails => string.Join(
            "  |  ",
            new[]
            {
                gruppenart,
                Zeitraum,
                anzahl_teilnehmer.HasValue ? $"{anzahl_teilnehmer} Teilnehmer" : null,
                AnzeigeOrt
            }.Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    /// <summary>
    /// Takes a list of dienst ids and a separate verantwortlicher_dienst_ids list, and applies one
    /// rolle and status, which default to "JF-Mitglied" and "Zugeordnet".
    /// </summary>
    public class JfDienstTeilnahmeZuweisungDto
    {
        public List<string> dienst_ids { get; set; } = new();
        public List<string> verantwortlicher_dienst_ids { get; set; } = new();
        public string rolle { get; set; } = "JF-Mitglied";
        public string status { get; set; } = "Zugeordnet";
    }

    /// <summary>
    /// The profile image arrives as base64 text together with its mime type, both nullable;
    /// display_name joins names the same way as the Betreuer type.
    /// </summary>
    public class JfDienstTeilnahmePersonDto
    {
        public string teilnahme_id { get; set; } = "";
        public string mitglied_id { get; set; } = "";
        public string? vorname { get; set; }
        public string? nachname { get; set; }
        public string rolle { get; set; } = "";
        public string status { get; set; } = "";
        public string? profilbild_base64 { get; set; }
        public string? profilbild_mime { get; set; }
        public bool ist_verantwortlich { get; set; }
        public DateTime? created_at { get; set; }
        public DateTime? updated_at { get; set; }
        public string display_name => string.Join(" ", new[] { vorname, nachname }.Where(x => !string.IsNullOrWhiteSpace(x)));
    }
}
