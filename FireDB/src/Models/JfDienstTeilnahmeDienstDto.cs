/*
 * Describes one Dienst with its betreuer and jf_mitglieder participant lists and texts for showing
 * its date, times and place.
 */
using System.Collections.Generic;
using System.Linq;
using FireDB.Helpers;

namespace FireDB.Models
{
    public class JfDienstTeilnahmeDienstDto
    {
        public string dienst_id { get; set; } = "";
        public string betreff { get; set; } = "";
        public string datum { get; set; } = "";
        public string start_time { get; set; }
        public string end_time { get; set; }
        public string gruppenart { get; set; } = "";
        public string ort { get; set; } = "";

        public string Zeitraum =>
            string.Join(" - ", new[] { start_time, end_time }.Where(x => !string.IsNullOrWhiteSpace(x)));

        /// <summary>
        /// Shows only Zeitraum and ort, joined with "  |  " and skipping blanks; gruppenart is left
        /// out.
        /// </summary>
        public string AnzeigeDetails =>
            string.Join("  |  ", new[]
            {
                Zeitraum,
                ort
            }.Where(x => !string.IsNullOrWhiteSpace(x)));

        public string AnzeigeDatum => DateDisplay.Format(datum);

        public List<JfDienstTeilnahmePersonDto> betreuer { get; set; } = new();
        public List<JfDienstTeilnahmePersonDto> jf_mitglieder { get; set; } = new();
    }
}
