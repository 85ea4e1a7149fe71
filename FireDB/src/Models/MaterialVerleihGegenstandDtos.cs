/*
 * Defines the create, update and read shapes of a material item, with defaults for lending and
 * ownership choices and read-side texts built from them.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FireDB.Models
{
    public class MaterialVerleihGegenstandCreateDto
    {
        public string bezeichnung { get; set; } = "";
        public string artikelnummer { get; set; }

        public string anschaffungsdatum { get; set; }

        // JSON Text oder Zahl
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public decimal? anschaffungspreis { get; set; }

        // JSON Text oder Zahl
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public decimal? leihgebuehr_tag { get; set; }

        // JSON Text oder Zahl
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public decimal? leihgebuehr_woche { get; set; }

        /// <summary>
        /// A payload omitting these choices keeps the defaults "Intern", "Nein", "Ja" and
        /// "Einsatzabteilung".
        /// </summary>
        public string ausleihbar_von { get; set; } = "Intern";
        public string lend_to { get; set; }
        public string lieferung { get; set; } = "Nein";
        public string selbstabholer { get; set; } = "Ja";
        public string besitzer { get; set; } = "Einsatzabteilung";
        public string besitzer_sonstige { get; set; }
        /// <summary>
        /// anzahl has no initializer and is 0 unless set, while available starts true.
        /// </summary>
        public int anzahl { get; set; }
        public bool available { get; set; } = true;
    }

    public class MaterialVerleihGegenstandUpdateDto : MaterialVerleihGegenstandCreateDto
    {
    }

    public class MaterialVerleihGegenstandReadDto : MaterialVerleihGegenstandCreateDto
    {
        public string gegenstand_id { get; set; } = "";
        public string created_at { get; set; }
        public string updated_at { get; set; }

        /// <summary>
        /// Starts empty, so an item read without loans exposes an empty list.
        /// </summary>
        public List<MaterialVerleihAusleiheReadDto> ausleihen { get; set; } = new();

        public string VerfuegbarkeitText => available ? "Verfuegbar" : "Verliehen";

        /// <summary>
        /// With the defaults this reads "Lieferung: Nein | Selbstabholer: Ja".
        /// </summary>
        public string AusgabeText => $"Lieferung: {lieferung} | Selbstabholer: {selbstabholer}";

        /// <summary>
        /// Uses besitzer_sonstige only when besitzer is exactly "Sonstige", case-sensitive, and the
        /// free text is not blank; otherwise shows besitzer.
        /// </summary>
        public string BesitzerText =>
            besitzer == "Sonstige" &&
            !string.IsNullOrWhiteSpace(besitzer_sonstige)
                ? besitzer_sonstige
                : besitzer;
    }
}
