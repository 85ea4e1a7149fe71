/*
 * Defines the JSON shapes for JfDienst Lehrgang records, vehicle reservations, material loans and
 * calendar entries, plus display texts computed from them. Update and Read types inherit the
 * Create fields, so a Read object carries every editable field and adds ids, counts and
 * timestamps. Reservations and loans come in three parallel families that differ only in the id
 * they link to: veranstaltung_id, dienst_id or lehrgang_id. Most display texts drop blank parts
 * before joining, so missing times or counts leave no stray separators.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FireDB.Helpers;

namespace FireDB.Models
{
    /// <summary>
    /// When System.Text.Json reads a payload lacking betreff, datum, gruppenart or ort, the
    /// initializer values shown here remain.
    /// </summary>
    public class JfDienstLehrgangCreateDto
    {
        public string betreff { get; set; } = "";
        public string datum { get; set; } = "";
        /// <summary>
        /// start_time, end_time and adresse have no initializer and stay null unless set; the
        /// display texts treat null and blank alike.
        /// </summary>
        public string start_time { get; set; }
        public string end_time { get; set; }
        public string gruppenart { get; set; } = "Jugendfeuerwehr";
        public string ort { get; set; } = "Wache";
        /// <summary>
        /// Nullable so that an unknown count is left out of AnzeigeDetails instead of appearing as
        /// "0 Teilnehmer".
        /// </summary>
        public int? anzahl_teilnehmer { get; set; }
        public string adresse { get; set; }
    }

    /// <summary>
    /// Adds nothing, so an update sends exactly the fields of a create.
    /// </summary>
    public class JfDienstLehrgangUpdateDto : JfDienstLehrgangCreateDto
    {
    }

    /// <summary>
    /// The computed properties have only getters, so System.Text.Json writes them but never reads
    /// them back.
    /// </summary>
    public class JfDienstLehrgangReadDto : JfDienstLehrgangCreateDto
    {
        public string lehrgang_id { get; set; } = "";
        /// <summary>
        /// Only whether it exceeds zero matters to HatFahrzeugreservierung.
        /// </summary>
        public int fahrzeug_reservierungen_anzahl { get; set; }
        public DateTime? created_at { get; set; }
        public DateTime? updated_at { get; set; }

        /// <summary>
        /// Joins the non-blank times with " - ": "18:00" and "20:00" give "18:00 - 20:00", only a
        /// start gives "18:00", neither gives "".
        /// </summary>
        public string Zeitraum =>
            string.Join(" - ", new[] { start_time, end_time }.Where(x => !string.IsNullOrWhiteSpace(x)));

        /// <summary>
        /// Shows adresse only when ort equals "Extern" in any letter case and adresse is not blank;
        /// with a blank address the word "Extern" itself is shown.
        /// </summary>
        public string AnzeigeOrt =>
            string.Equals(ort, "Extern", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(adresse)
                ? adresse
                : ort;

        public bool HatFahrzeugreservierung => fahrzeug_reservierungen_anzahl > 0;

        public string AnzeigeDatum => DateDisplay.Format(datum);

        /// <summary>
        /// Joins gruppenart, Zeitraum, the count and AnzeigeOrt with "  |  ", skipping blanks;
        /// "Jugendfeuerwehr", only start_time "18:00", 12 participants and ort "Wache" give
        /// "Jugendfeuerwehr  |  18:00  |  12 Teilnehmer  |  Wache".
        /// </summary>
        public string AnzeigeDetails =>
            string.Join("  |  ", new[]
            {
                gruppenart,
                Zeitraum,
                anzahl_teilnehmer.HasValue ? $"{anzahl_teilnehmer} Teilnehmer" : null,
                AnzeigeOrt
            }.Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    /// <summary>
    /// Links fahrzeug_id to veranstaltung_id for a span given as four separate date and time
    /// strings.
    /// </summary>
    public class JfDienstFahrzeugReservierungCreateDto
    {
        public string fahrzeug_id { get; set; } = "";
        public string veranstaltung_id { get; set; } = "";
        public string start_date { get; set; } = "";
        public string start_time { get; set; } = "";
        public string end_date { get; set; } = "";
        public string end_time { get; set; } = "";
    }

    /// <summary>
    /// The read form adds reservation_id plus fahrzeug_typ and fahrzeug_kennung for display.
    /// </summary>
    public class JfDienstFahrzeugReservierungDto : JfDienstFahrzeugReservierungCreateDto
    {
        public string reservierung_id { get; set; } = "";
        public string fahrzeug_typ { get; set; } = "";
        public string fahrzeug_kennung { get; set; } = "";
    }

    /// <summary>
    /// Pairs a fahrzeug_id with another booking's bereich, referenz_id, betreff and time span.
    /// </summary>
    public class JfDienstFahrzeugKonfliktDto
    {
        public string fahrzeug_id { get; set; } = "";
        public string bereich { get; set; } = "";
        public string referenz_id { get; set; } = "";
        public string betreff { get; set; } = "";
        public string start_date { get; set; } = "";
        public string start_time { get; set; } = "";
        public string end_date { get; set; } = "";
        public string end_time { get; set; } = "";

        /// <summary>
        /// Unlike the other texts this does not skip blanks: bereich "X" and betreff "Y" give "X: Y
        /// (&lt;start date&gt; &lt;start_time&gt; - &lt;end date&gt; &lt;end_time&gt;)", with dates
        /// passed through DateDisplay.Format and empty fields leaving bare spaces.
        /// </summary>
        public string AnzeigeText => $"{bereich}: {betreff} ({DateDisplay.Format(start_date)} {start_time} - {DateDisplay.Format(end_date)} {end_time})";
    }

    /// <summary>
    /// Same fields as the Veranstaltung reservation, with dienst_id in place of veranstaltung_id.
    /// </summary>
    public class JfDienstDienstFahrzeugReservierungCreateDto
    {
        public string fahrzeug_id { get; set; } = "";
        public string dienst_id { get; set; } = "";
        public string start_date { get; set; } = "";
        public string start_time { get; set; } = "";
        public string end_date { get; set; } = "";
        public string end_time { get; set; } = "";
    }

    public class JfDienstDienstFahrzeugReservierungDto : JfDienstDienstFahrzeugReservierungCreateDto
    {
        public string reservierung_id { get; set; } = "";
        public string fahrzeug_typ { get; set; } = "";
        public string fahrzeug_kennung { get; set; } = "";
    }

    /// <summary>
    /// Same fields as the Veranstaltung reservation, with lehrgang_id in place of veranstaltung_id.
    /// </summary>
    public class JfDienstLehrgangFahrzeugReservierungCreateDto
    {
        public string fahrzeug_id { get; set; } = "";
        public string lehrgang_id { get; set; } = "";
        public string start_date { get; set; } = "";
        public string start_time { get; set; } = "";
        public string end_date { get; set; } = "";
        public string end_time { get; set; } = "";
    }

    public class JfDienstLehrgangFahrzeugReservierungDto : JfDienstLehrgangFahrzeugReservierungCreateDto
    {
        public string reservierung_id { get; set; } = "";
        public string fahrzeug_typ { get; set; } = "";
        public string fahrzeug_kennung { get; set; } = "";
    }

    /// <summary>
    /// anzahl_lend starts at 1, so a payload without a quantity asks for one item.
    /// </summary>
    public class JfDienstMaterialAusleiheCreateDto
    {
        public string gegenstand_id { get; set; } = "";
        public string veranstaltung_id { get; set; } = "";
        public string lend_start_date { get; set; } = "";
        public string lend_start_time { get; set; } = "";
        public string lend_end_date { get; set; } = "";
        public string lend_end_time { get; set; } = "";
        public int anzahl_lend { get; set; } = 1;
    }

    public class JfDienstMaterialAusleiheDto : JfDienstMaterialAusleiheCreateDto
    {
        public string ausleihe_id { get; set; } = "";
        public string bezeichnung { get; set; } = "";
        public string artikelnummer { get; set; }
        public string lend_to { get; set; } = "";
    }

    /// <summary>
    /// Mirrors the Veranstaltung loan with dienst_id instead, including the default quantity of 1.
    /// </summary>
    public class JfDienstDienstMaterialAusleiheCreateDto
    {
        public string gegenstand_id { get; set; } = "";
        public string dienst_id { get; set; } = "";
        public string lend_start_date { get; set; } = "";
        public string lend_start_time { get; set; } = "";
        public string lend_end_date { get; set; } = "";
        public string lend_end_time { get; set; } = "";
        public int anzahl_lend { get; set; } = 1;
    }

    public class JfDienstDienstMaterialAusleiheDto : JfDienstDienstMaterialAusleiheCreateDto
    {
        public string ausleihe_id { get; set; } = "";
        public string bezeichnung { get; set; } = "";
        public string artikelnummer { get; set; }
        public string lend_to { get; set; } = "";
    }

    /// <summary>
    /// Mirrors the Veranstaltung loan with lehrgang_id instead, including the default quantity of
    /// 1.
    /// </summary>
    public class JfDienstLehrgangMaterialAusleiheCreateDto
    {
        public string gegenstand_id { get; set; } = "";
        public string lehrgang_id { get; set; } = "";
        public string lend_start_date { get; set; } = "";
        public string lend_start_time { get; set; } = "";
        public string lend_end_date { get; set; } = "";
        public string lend_end_time { get; set; } = "";
        public int anzahl_lend { get; set; } = 1;
    }

    public class JfDienstLehrgangMaterialAusleiheDto : JfDienstLehrgangMaterialAusleiheCreateDto
    {
        public string ausleihe_id { get; set; } = "";
        public string bezeichnung { get; set; } = "";
        public string artikelnummer { get; set; }
        public string lend_to { get; set; } = "";
    }

    /// <summary>
    /// One calendar row whose kind is held as text in eintrag_typ, bundled with its material,
    /// vehicles and betreuer_zuordnungen.
    /// </summary>
    public class JfDienstKalenderEintragDto
    {
        public string eintrag_id { get; set; } = "";
        public string eintrag_typ { get; set; } = "";
        public string betreff { get; set; } = "";
        public string datum { get; set; } = "";
        public string start_time { get; set; }
        public string end_time { get; set; }
        public string gruppenart { get; set; } = "";
        public string ort { get; set; } = "";
        public int? anzahl_teilnehmer { get; set; }
        public string adresse { get; set; }
        public DateTime? created_at { get; set; }
        public DateTime? updated_at { get; set; }
        /// <summary>
        /// The three lists start empty, so the Count checks and joins below work on a freshly built
        /// object.
        /// </summary>
        public List<JfDienstKalenderMaterialDto> material { get; set; } = new();
        public List<JfDienstKalenderFahrzeugDto> fahrzeuge { get; set; } = new();
        public List<JfDienstBetreuerZuordnungDto> betreuer_zuordnungen { get; set; } = new();

        public string Zeitraum =>
            string.Join(" - ", new[] { start_time, end_time }.Where(x => !string.IsNullOrWhiteSpace(x)));

        public string AnzeigeOrt =>
            string.Equals(ort, "Extern", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(adresse)
                ? adresse
                : ort;

        public string AnzeigeDatum => DateDisplay.Format(datum);

        /// <summary>
        /// Derived from the fahrzeuge list here, whereas the Lehrgang read DTO uses a stored count.
        /// </summary>
        public bool HatFahrzeugreservierung => fahrzeuge.Count > 0;
        public bool HatBetreuerZuordnung => betreuer_zuordnungen.Count > 0;
        /// <summary>
        /// Joins the non-blank display_name values with ", "; an empty list gives "".
        /// </summary>
        public string BetreuerAnzeige =>
            string.Join(", ", betreuer_zuordnungen.Select(x => x.display_name).Where(x => !string.IsNullOrWhiteSpace(x)));

        public string AnzeigeDetails =>
            string.Join("  |  ", new[]
            {
                gruppenart,
                Zeitraum,
                anzahl_teilnehmer.HasValue ? $"{anzahl_teilnehmer} Teilnehmer" : null,
                AnzeigeOrt
            }.Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    /// <summary>
    /// Unlike the create DTOs, anzahl_lend here has no default and is 0 unless set.
    /// </summary>
    public class JfDienstKalenderMaterialDto
    {
        public string ausleihe_id { get; set; } = "";
        public string bezeichnung { get; set; } = "";
        public string artikelnummer { get; set; }
        public string lend_start_date { get; set; } = "";
        public string lend_start_time { get; set; } = "";
        public string lend_end_date { get; set; } = "";
        public string lend_end_time { get; set; } = "";
        public int anzahl_lend { get; set; }

        /// <summary>
        /// bezeichnung "Zelt" with anzahl_lend 3 gives "Zelt (3x)".
        /// </summary>
        public string AnzeigeText => $"{bezeichnung} ({anzahl_lend}x)";
        public string AnzeigeZeitraum => $"{DateDisplay.Format(lend_start_date)} {lend_start_time} - {DateDisplay.Format(lend_end_date)} {lend_end_time}";
    }

    public class JfDienstKalenderFahrzeugDto
    {
        public string reservierung_id { get; set; } = "";
        public string fahrzeug_id { get; set; } = "";
        public string fahrzeug_typ { get; set; } = "";
        public string fahrzeug_kennung { get; set; } = "";
        public string start_date { get; set; } = "";
        public string start_time { get; set; } = "";
        public string end_date { get; set; } = "";
        public string end_time { get; set; } = "";

        /// <summary>
        /// Joins type and kennung with " - ", dropping a blank one, so a vehicle without kennung
        /// shows just its type.
        /// </summary>
        public string AnzeigeText =>
            string.Join(" - ", new[] { fahrzeug_typ, fahrzeug_kennung }.Where(x => !string.IsNullOrWhiteSpace(x)));

        public string AnzeigeZeitraum => $"{DateDisplay.Format(start_date)} {start_time} - {DateDisplay.Format(end_date)} {end_time}";
    }
}
