/*
 * Read model for an Ortswehr with its id, address, the obm and stvobm fields, and its vehicles.
 */
namespace FireDB.Models
{
    public class OrtswehrReadDto
    {
        /// <summary>
        /// ortswehr_id is read through FlexibleStringConverter instead of the default string
        /// handling.
        /// </summary>
        [System.Text.Json.Serialization.JsonConverter(typeof(AtemschutzModels.FlexibleStringConverter))]
        public string ortswehr_id { get; set; } = "";

        public string? ortswehr_name { get; set; }
        public string? ortswehr_strasse { get; set; }
        public int? ortswehr_plz { get; set; }
        public string? ortswehr_ort { get; set; }
        public string? ortswehr_obm { get; set; }
        public string? ortswehr_stvobm1 { get; set; }
        public string? ortswehr_stvobm2 { get; set; }

        /// <summary>
        /// Defaults to an empty list when the payload has no fahrzeuge key.
        /// </summary>
        public List<OrtswehrVehicleDto> fahrzeuge { get; set; }
            = new();
    }
}
