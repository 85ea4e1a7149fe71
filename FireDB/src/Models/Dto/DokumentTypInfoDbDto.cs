/*
 * Dokument type as stored, with a label, an active flag and a list of required-field descriptions.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FireDB.Models.Dto
{
    public sealed class DokumentTypInfoDbDto
    {
        [JsonPropertyName("typ")]
        public string Typ { get; set; } = "";

        [JsonPropertyName("label")]
        public string Label { get; set; } = "";

        [JsonPropertyName("active")]
        public bool Active { get; set; }

        /// <summary>
        /// Each entry is a loose key/value map; System.Text.Json fills its object values as
        /// JsonElement.
        /// </summary>
        [JsonPropertyName("required_fields")]
        public List<Dictionary<string, object>> RequiredFields { get; set; } = new();
    }
}
