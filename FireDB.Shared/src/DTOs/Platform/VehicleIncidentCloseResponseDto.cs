/*
 * Describes the server's reply to an incident close. It reports whether a documentation entry was
 * created and may include that entry. It also carries an optional vehicle tableau update, the
 * numeric felis status and the active Einsatznummer.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Platform
{
    public sealed record VehicleIncidentCloseResponseDto
    {
        [JsonPropertyName("created_documentation")]
        public bool CreatedDocumentation { get; init; }

        [JsonPropertyName("documentation_entry")]
        public IncidentDocumentationEntryDto? DocumentationEntry { get; init; }

        [JsonPropertyName("tableau")]
        public VehicleTableauUpdateResponseDto? Tableau { get; init; }

        /// <summary>
        /// As a plain int, an absent key deserializes to 0.
        /// </summary>
        [JsonPropertyName("felis_status")]
        public int FelisStatus { get; init; }

        [JsonPropertyName("active_einsatznummer")]
        public string? ActiveEinsatznummer { get; init; }
    }
}
