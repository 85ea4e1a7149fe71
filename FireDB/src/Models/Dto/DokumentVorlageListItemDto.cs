/*
 * List row for a Dokument template: its type, version number, active flag, file name and path,
 * plus an exists flag.
 */
using System.Text.Json.Serialization;

namespace FireDB.Models.Dto
{
    public sealed class DokumentVorlageListItemDto
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";

        [JsonPropertyName("typ")]
        public string Typ { get; set; } = "";

        [JsonPropertyName("version")]
        public int Version { get; set; }

        [JsonPropertyName("active")]
        public bool Active { get; set; }

        [JsonPropertyName("filename")]
        public string Filename { get; set; } = "";

        [JsonPropertyName("path")]
        public string Path { get; set; } = "";

        /// <summary>
        /// Defaults to false when the key is missing.
        /// </summary>
        [JsonPropertyName("exists")]
        public bool Exists { get; set; }
    }
}
