/*
 * Flat record pairing one Dienst's fields with one participation, holding the member's names,
 * rolle, status and the ist_verantwortlich flag, so several records can share one dienst_id.
 */
namespace FireDB.Models
{
    public class JfDienstTeilnahmeExportDto
    {
        public string dienst_id { get; set; } = "";
        public string betreff { get; set; } = "";
        public string datum { get; set; } = "";
        public string start_time { get; set; }
        public string end_time { get; set; }
        public string ort { get; set; } = "";

        public string teilnahme_id { get; set; } = "";
        public string mitglied_id { get; set; } = "";
        public string vorname { get; set; }
        public string nachname { get; set; }
        public string rolle { get; set; } = "";
        public string status { get; set; } = "";
        public bool ist_verantwortlich { get; set; }
    }
}
