/*
 * Update body for a contact in which every field, bereich_id and the names included, is nullable.
 * Unlike OrtswehrUpdateDto it has no ignore conditions, so default serializer settings write unset
 * fields as JSON null.
 */
namespace FireDB.Models
{
    public class RoteSeitenKontaktUpdateDto
    {
        public string? bereich_id { get; set; }
        public string? organisation_firma { get; set; }
        public string? anrede { get; set; }
        public string? vorname { get; set; }
        public string? nachname { get; set; }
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
        public bool? alarmieren_ueber_ez { get; set; }
        public string? informationen { get; set; }
    }
}
