/*
 * Request body naming a new Dokument type, sent under the JSON key name.
 */
using System.Text.Json.Serialization;

namespace FireDB.Models.Dto
{
    public sealed class DokumentTypCreateRequestDto
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";
    }
}
