/*
 * Defines the create, update and read shapes of a material loan whose dates and times travel as
 * strings, with read-side texts that format them.
 */
using System;

namespace FireDB.Models
{
    public class MaterialVerleihAusleiheCreateDto
    {
        public string gegenstand_id { get; set; } = "";
        public string lend_to { get; set; } = "";
        public string lend_start_date { get; set; } = "";
        public string lend_start_time { get; set; } = "";
        public string lend_end_date { get; set; } = "";
        public string lend_end_time { get; set; } = "";
        public int anzahl_lend { get; set; } = 1;

        /// <summary>
        /// Optional links to a brandschutzerziehung Veranstaltung or a JfDienst Veranstaltung,
        /// Dienst or Lehrgang; without initializers, unset ones are null.
        /// </summary>
        public string brandschutzerziehung_veranstaltung_id { get; set; }
        public string jf_dienst_veranstaltung_id { get; set; }
        public string jf_dienst_dienst_id { get; set; }
        public string jf_dienst_lehrgang_id { get; set; }
    }

    public class MaterialVerleihAusleiheUpdateDto : MaterialVerleihAusleiheCreateDto
    {
    }

    public class MaterialVerleihAusleiheReadDto : MaterialVerleihAusleiheCreateDto
    {
        public string ausleihe_id { get; set; } = "";
        public string created_at { get; set; }
        public string updated_at { get; set; }

        public string ZeitraumText =>
            $"{FormatDate(lend_start_date)}, {FormatTime(lend_start_time)} - {FormatDate(lend_end_date)}, {FormatTime(lend_end_time)}";

        public string ZeitraumMitAnzahlText => $"{ZeitraumText} | Anzahl: {anzahl_lend}";

        /// <summary>
        /// Rewrites any string DateTime.TryParse accepts under the current culture as dd.MM.yyyy;
        /// unparsable text is returned unchanged and null becomes "-".
        /// </summary>
        private static string FormatDate(string value)
        {
            return DateTime.TryParse(value, out var date)
                ? date.ToString("dd.MM.yyyy")
                : value ?? "-";
        }

        /// <summary>
        /// Rewrites a parsable time as hours:minutes, so "14:30:00" becomes "14:30"; other text
        /// passes through and null becomes "-".
        /// </summary>
        private static string FormatTime(string value)
        {
            return TimeSpan.TryParse(value, out var time)
                ? time.ToString(@"hh\:mm")
                : value ?? "-";
        }
    }
}
