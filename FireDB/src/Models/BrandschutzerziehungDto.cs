/*
 * Data shapes for Veranstaltung records and what hangs off them: erzieher, lent material, vehicle
 * reservations, Unterlage entries and movements of those entries. No property has a
 * JsonPropertyName, so with default serializer options the JSON keys are the snake_case property
 * names as written. Create and update shapes refer to related records only by string ids, while
 * the read shape nests four lists of the other read shapes. Dates and times travel as plain
 * strings, and the Anzeige getters build display text from them, passing dates through
 * DateDisplay.Format.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FireDB.Models
{
    /// <summary>
    /// Adds no members, so each entry in a read event's erzieher list has exactly the JSON shape of
    /// MemberIdCardDto.
    /// </summary>
    public class BrandschutzerziehungErzieherDto : MemberIdCardDto
    {
    }

    public class BrandschutzerziehungVeranstaltungCreateDto
    {
        public string betreff { get; set; } = "";
        public string datum { get; set; } = "";
        /// <summary>
        /// start_time, end_time, gruppenart and adresse have no initializer, so each is null unless
        /// the JSON supplies it; ort falls back to "Wache" when omitted.
        /// </summary>
        public string start_time { get; set; }
        public string end_time { get; set; }
        public string ort { get; set; } = "Wache";
        public string gruppenart { get; set; }
        public int? anzahl_teilnehmer { get; set; }
        public string adresse { get; set; }
        /// <summary>
        /// Starts as an empty list, so an event without erzieher serializes as an empty array; an
        /// explicit JSON null replaces it with null.
        /// </summary>
        public List<string> erzieher_ids { get; set; } = new List<string>();
    }

    /// <summary>
    /// Inherits every create field unchanged, so a field added to the create shape is also sent on
    /// update.
    /// </summary>
    public class BrandschutzerziehungVeranstaltungUpdateDto : BrandschutzerziehungVeranstaltungCreateDto
    {
    }

    public class BrandschutzerziehungMaterialAusleiheDto
    {
        public string ausleihe_id { get; set; } = "";
        public string gegenstand_id { get; set; } = "";
        public string bezeichnung { get; set; } = "";
        public int anzahl_lend { get; set; }
        public string lend_start_date { get; set; } = "";
        public string lend_start_time { get; set; } = "";
        public string lend_end_date { get; set; } = "";
        public string lend_end_time { get; set; } = "";
        /// <summary>
        /// Computed getters: System.Text.Json writes public read-only properties when serializing
        /// and ignores them when reading. Example: bezeichnung "Helm" with anzahl_lend 3 gives
        /// "Helm (3)".
        /// </summary>
        public string AnzeigeText => $"{this.bezeichnung} ({this.anzahl_lend})";
        /// <summary>
        /// The raw date string goes through DateDisplay.Format; the matching time field is not
        /// folded into this text.
        /// </summary>
        public string AnzeigeStartDatum => FireDB.Helpers.DateDisplay.Format(this.lend_start_date);
        public string AnzeigeEndDatum => FireDB.Helpers.DateDisplay.Format(this.lend_end_date);
    }

    public class BrandschutzerziehungFahrzeugReservierungCreateDto
    {
        public string fahrzeug_id { get; set; } = "";
        /// <summary>
        /// Ties the reservation to an event by id; the read reservation shape below carries no such
        /// id.
        /// </summary>
        public string veranstaltung_id { get; set; } = "";
        public string start_date { get; set; } = "";
        public string start_time { get; set; } = "";
        public string end_date { get; set; } = "";
        public string end_time { get; set; } = "";
    }

    public class BrandschutzerziehungFahrzeugReservierungDto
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
        /// Plain concatenation with one space: typ "LF" and kennung "2" give "LF 2", and two empty
        /// fields give a single space.
        /// </summary>
        public string AnzeigeText => this.fahrzeug_typ + " " + this.fahrzeug_kennung;
        public string AnzeigeStartDatum => FireDB.Helpers.DateDisplay.Format(this.start_date);
        public string AnzeigeEndDatum => FireDB.Helpers.DateDisplay.Format(this.end_date);
    }

    public class BrandschutzerziehungUnterlageCreateDto
    {
        public string typ { get; set; } = "";
        public string name { get; set; } = "";
        public string hersteller { get; set; }
        public int anzahl { get; set; }
        public string beschreibung { get; set; }
    }

    public class BrandschutzerziehungUnterlageReadDto
    {
        public string unterlage_id { get; set; } = "";
        public string typ { get; set; } = "";
        public string name { get; set; } = "";
        public string hersteller { get; set; }
        public int anzahl { get; set; }
        public string beschreibung { get; set; }
        /// <summary>
        /// Example: typ "Buch", name "Flamme", anzahl 5 gives "Buch: Flamme (5)".
        /// </summary>
        public string AnzeigeText => $"{this.typ}: {this.name} ({this.anzahl})";
    }

    public class BrandschutzerziehungUnterlageUpdateDto : BrandschutzerziehungUnterlageCreateDto
    {
    }

    public class BrandschutzerziehungUnterlageBewegungCreateDto
    {
        public string unterlage_id { get; set; } = "";
        /// <summary>
        /// bewegung_typ is a free string that is not checked here; veranstaltung_id has no
        /// initializer and stays null when a movement is not tied to an event.
        /// </summary>
        public string bewegung_typ { get; set; } = "";
        public string veranstaltung_id { get; set; }
        public int anzahl { get; set; }
    }

    public class BrandschutzerziehungUnterlageVerbrauchConfirmDto
    {
        public int tatsaechliche_anzahl { get; set; }
    }

    public class BrandschutzerziehungUnterlageBewegungReadDto
    {
        public string bewegung_id { get; set; } = "";
        public string unterlage_id { get; set; } = "";
        public string bewegung_typ { get; set; } = "";
        public string veranstaltung_id { get; set; }
        public int anzahl { get; set; }
        public DateTime? created_at { get; set; }
    }

    public class BrandschutzerziehungUnterlageVeranstaltungDto
    {
        /// <summary>
        /// Pairs a movement's bewegung_id with the Unterlage's own fields, so one entry in an
        /// event's unterlagen list links a movement to the entry it moved.
        /// </summary>
        public string bewegung_id { get; set; } = "";
        public string unterlage_id { get; set; } = "";
        public string typ { get; set; } = "";
        public string name { get; set; } = "";
        public string hersteller { get; set; }
        public int anzahl { get; set; }
        public DateTime? created_at { get; set; }
        public string AnzeigeText => $"{this.typ}: {this.name} ({this.anzahl})";
    }

    public class BrandschutzerziehungVeranstaltungReadDto
    {
        public string veranstaltung_id { get; set; } = "";
        public string betreff { get; set; } = "";
        public string datum { get; set; } = "";
        public string start_time { get; set; }
        public string end_time { get; set; }
        public string ort { get; set; } = "Wache";
        public string gruppenart { get; set; }
        public int? anzahl_teilnehmer { get; set; }
        public string adresse { get; set; }

        /// <summary>
        /// The four nested lists start empty, so a read event whose JSON omits any of them still
        /// yields empty lists rather than null.
        /// </summary>
        public List<BrandschutzerziehungErzieherDto> erzieher { get; set; } = new List<BrandschutzerziehungErzieherDto>();
        public List<BrandschutzerziehungMaterialAusleiheDto> material_ausleihen { get; set; } = new List<BrandschutzerziehungMaterialAusleiheDto>();
        public List<BrandschutzerziehungUnterlageVeranstaltungDto> unterlagen { get; set; } = new List<BrandschutzerziehungUnterlageVeranstaltungDto>();
        public List<BrandschutzerziehungFahrzeugReservierungDto> fahrzeug_reservierungen { get; set; } = new List<BrandschutzerziehungFahrzeugReservierungDto>();
        /// <summary>
        /// Only datum is formatted; start_time and end_time remain raw strings.
        /// </summary>
        public string AnzeigeDatum => FireDB.Helpers.DateDisplay.Format(this.datum);
    }
}
