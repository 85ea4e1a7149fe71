/*
 * Create and read shapes for Dienst records, each holding start and end as separate nullable date
 * and time-of-day values. The create shape pins its JSON keys with JsonPropertyName; the read
 * shape has none, so with default serializer options its keys are the property names themselves.
 */
using System;
using System.Text.Json.Serialization;

namespace FireDB.Models
{
    public sealed class DienstCreateDto
    {
        [JsonPropertyName("dienstnummer")] public string dienstnummer { get; set; } = "";
        [JsonPropertyName("dienstthema")] public string dienstthema { get; set; } = "";
        [JsonPropertyName("dienstart")] public string dienstart { get; set; } = "";
        /// <summary>
        /// Date and time are split: DateTime? carries the day and TimeSpan? the clock time, and
        /// either one may be null on its own.
        /// </summary>
        [JsonPropertyName("dienststartdatum")] public DateTime? dienststartdatum { get; set; }
        [JsonPropertyName("dienststartuhrzeit")] public TimeSpan? dienststartuhrzeit { get; set; }
        [JsonPropertyName("dienstenddatum")] public DateTime? dienstenddatum { get; set; }
        [JsonPropertyName("dienstenduhrzeit")] public TimeSpan? dienstenduhrzeit { get; set; }
        [JsonPropertyName("dienstzug")] public string dienstzug { get; set; } = "";
        [JsonPropertyName("dienstgruppe")] public string dienstgruppe { get; set; } = "";
        [JsonPropertyName("dienstleiter")] public string dienstleiter { get; set; } = "";
    }

    public class DienstReadDto
    {
        /// <summary>
        /// The read shape adds dienst_id and hinweis, both empty strings when the JSON omits them.
        /// </summary>
        public string dienst_id { get; set; } = "";
        public string dienstnummer { get; set; } = "";
        public string dienstthema { get; set; } = "";
        public string dienstart { get; set; } = "";
        public DateTime? dienststartdatum { get; set; }
        public TimeSpan? dienststartuhrzeit { get; set; }
        public DateTime? dienstenddatum { get; set; }
        public TimeSpan? dienstenduhrzeit { get; set; }
        public string dienstzug { get; set; } = "";
        public string dienstgruppe { get; set; } = "";
        public string dienstleiter { get; set; } = "";
        public string hinweis { get; set; } = "";
    }
}
