/*
 * Immutable JSON summary of a vehicle, mapped to fahrzeug_-prefixed wire names.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Fahrzeug
{
    /// <summary>
    /// A record with init-only properties, so instances compare by value and cannot change after
    /// creation.
    /// </summary>
    public sealed record FahrzeugSummaryDto
    {
        [JsonPropertyName("fahrzeug_id")]
        public string FahrzeugId { get; init; } = string.Empty;

        [JsonPropertyName("fahrzeug_kennung")]
        public string Kennung { get; init; } = string.Empty;

        [JsonPropertyName("fahrzeug_klarname")]
        public string? Klarname { get; init; }

        /// <summary>
        /// The C# name differs from the wire name fahrzeug_typ.
        /// </summary>
        [JsonPropertyName("fahrzeug_typ")]
        public string? Fahrzeugart { get; init; }

        [JsonPropertyName("fahrzeug_kennzeichen")]
        public string? Kennzeichen { get; init; }

        [JsonPropertyName("fahrzeug_logo_url")]
        public string? LogoUrl { get; init; }

        [JsonPropertyName("fahrzeug_bild_url")]
        public string? BildUrl { get; init; }

        /// <summary>
        /// Nullable, so an absent field stays null instead of becoming false.
        /// </summary>
        [JsonPropertyName("fahrzeug_aktiv")]
        public bool? Aktiv { get; init; }
    }
}
