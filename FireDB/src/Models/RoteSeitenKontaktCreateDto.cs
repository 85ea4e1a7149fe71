/*
 * Create body for a contact in a Bereich. bereich_id, vorname and nachname default to empty
 * strings, and every other field is nullable.
 */
namespace FireDB.Models
{
    public class RoteSeitenKontaktCreateDto
    {
        public string bereich_id { get; set; } = "";
        public string? organisation_firma { get; set; }
        public string? anrede { get; set; }
        public string vorname { get; set; } = "";
        public string nachname { get; set; } = "";
        public DateTime? geburtsdatum { get; set; }
        public string? strasse_hausnummer { get; set; }
        /// <summary>
        /// The postal code is text here, so leading zeros survive, unlike the int codes of the
        /// Ortswehr models.
        /// </summary>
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
        /// A nullable bool, so an unset value stays distinct from false.
        /// </summary>
        public bool? alarmieren_ueber_ez { get; set; }
        public string? informationen { get; set; }
    }
}
