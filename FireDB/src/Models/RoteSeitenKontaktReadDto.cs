/*
 * Read model of one contact with its address, phone, email and priority fields, source metadata,
 * timestamps and two computed display strings.
 */
namespace FireDB.Models
{
    public class RoteSeitenKontaktReadDto
    {
        public string kontakt_id { get; set; } = "";
        public string bereich_id { get; set; } = "";

        public string? organisation_firma { get; set; }
        public string? anrede { get; set; }
        public string vorname { get; set; } = "";
        public string nachname { get; set; } = "";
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

        /// <summary>
        /// source_type defaults to rote_seiten when the payload omits it. source_id and is_readonly
        /// are sent alongside it.
        /// </summary>
        public string? source_id { get; set; }
        public string source_type { get; set; } = "rote_seiten";
        public bool is_readonly { get; set; }

        public DateTime? created_at { get; set; }
        public DateTime? updated_at { get; set; }

        /// <summary>
        /// Joins vorname and nachname with one space and skips blank parts. For example, an empty
        /// vorname gives just the nachname with no leading space, and two blank names give an empty
        /// string.
        /// </summary>
        public string display_name =>
            string.Join(" ",
                new[] { vorname, nachname }
                    .Where(x => !string.IsNullOrWhiteSpace(x)));

        /// <summary>
        /// Joins organisation_firma, funktion and prio_kontakt with a bullet separator and skips
        /// null or blank parts. For example, only funktion and prio_kontakt set gives "funktion •
        /// prio_kontakt", and none set gives an empty string.
        /// </summary>
        public string display_detail =>
            string.Join(" • ",
                new[]
                {
                    organisation_firma,
                    funktion,
                    prio_kontakt
                }.Where(x => !string.IsNullOrWhiteSpace(x)));
    }
}
