/*
 * Defines the JSON shapes for vehicle trip log entries, each property pinned to a snake_case wire
 * name so the serializer's naming policy does not change them. FahrtenbuchReadDto carries a full
 * stored entry, including cancellation fields and a link to the entry it corrects. The create,
 * correction and cancellation DTOs carry only the input fields for those operations. The defaults
 * and driver DTOs carry lookup data for filling in a new entry.
 */
using System;
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Fahrtenbuch
{
    /// <summary>
    /// Non-nullable strings start as empty, so a field missing from the JSON reads back as ""
    /// rather than null.
    /// </summary>
    public sealed class FahrtenbuchReadDto
    {
        [JsonPropertyName("eintrag_id")]
        public string EintragId { get; set; } = string.Empty;

        [JsonPropertyName("fahrzeug_id")]
        public string FahrzeugId { get; set; } = string.Empty;

        [JsonPropertyName("datum_uhrzeit")]
        public DateTime DatumUhrzeit { get; set; }

        /// <summary>
        /// Start and end times are free strings kept apart from DatumUhrzeit; nothing here parses
        /// or checks their format.
        /// </summary>
        [JsonPropertyName("uhrzeit_start")]
        public string UhrzeitStart { get; set; } = string.Empty;

        [JsonPropertyName("uhrzeit_ende")]
        public string UhrzeitEnde { get; set; } = string.Empty;

        [JsonPropertyName("kilometer_beginn")]
        public int KilometerBeginn { get; set; }

        [JsonPropertyName("kilometer_ende")]
        public int KilometerEnde { get; set; }

        /// <summary>
        /// Stored as its own value; nothing here derives it from the two odometer readings. For
        /// 12345 and 12380 it holds 35 only if the sender wrote 35.
        /// </summary>
        [JsonPropertyName("gefahrene_kilometer")]
        public int GefahreneKilometer { get; set; }

        [JsonPropertyName("zweck")]
        public string Zweck { get; set; } = string.Empty;

        [JsonPropertyName("fahrtziel")]
        public string Fahrtziel { get; set; } = string.Empty;

        [JsonPropertyName("fahrer_mitglied_id")]
        public string? FahrerMitgliedId { get; set; }

        /// <summary>
        /// Non-nullable here but nullable in the create and correction DTOs, so an absent name on
        /// input reads back as empty.
        /// </summary>
        [JsonPropertyName("fahrer_name_snapshot")]
        public string FahrerNameSnapshot { get; set; } = string.Empty;

        [JsonPropertyName("einsatz_id")]
        public string? EinsatzId { get; set; }

        [JsonPropertyName("einsatz_snapshot")]
        public string? EinsatzSnapshot { get; set; }

        [JsonPropertyName("created_at")]
        public DateTime CreatedAt { get; set; }

        [JsonPropertyName("created_by")]
        public string? CreatedBy { get; set; }

        /// <summary>
        /// The flag and the three fields that follow are independent properties; nothing in this
        /// class keeps them consistent with each other.
        /// </summary>
        [JsonPropertyName("is_storniert")]
        public bool IsStorniert { get; set; }

        [JsonPropertyName("storniert_at")]
        public DateTime? StorniertAt { get; set; }

        [JsonPropertyName("storniert_by")]
        public string? StorniertBy { get; set; }

        [JsonPropertyName("storno_grund")]
        public string? StornoGrund { get; set; }

        /// <summary>
        /// Nullable; when set it holds the EintragId of another entry.
        /// </summary>
        [JsonPropertyName("korrektur_von_eintrag_id")]
        public string? KorrekturVonEintragId { get; set; }
    }

    /// <summary>
    /// Has no EintragId, CreatedAt, driven distance or cancellation fields, so those values must
    /// come from elsewhere.
    /// </summary>
    public sealed class FahrtenbuchCreateDto
    {
        [JsonPropertyName("fahrzeug_id")]
        public string FahrzeugId { get; set; } = string.Empty;

        [JsonPropertyName("datum_uhrzeit")]
        public DateTime DatumUhrzeit { get; set; }

        [JsonPropertyName("uhrzeit_start")]
        public string UhrzeitStart { get; set; } = string.Empty;

        [JsonPropertyName("uhrzeit_ende")]
        public string UhrzeitEnde { get; set; } = string.Empty;

        /// <summary>
        /// Plain ints with no check here that the end reading is at least the start reading.
        /// </summary>
        [JsonPropertyName("kilometer_beginn")]
        public int KilometerBeginn { get; set; }

        [JsonPropertyName("kilometer_ende")]
        public int KilometerEnde { get; set; }

        [JsonPropertyName("zweck")]
        public string Zweck { get; set; } = string.Empty;

        [JsonPropertyName("fahrtziel")]
        public string Fahrtziel { get; set; } = string.Empty;

        [JsonPropertyName("fahrer_mitglied_id")]
        public string? FahrerMitgliedId { get; set; }

        [JsonPropertyName("fahrer_name_snapshot")]
        public string? FahrerNameSnapshot { get; set; }

        [JsonPropertyName("einsatz_id")]
        public string? EinsatzId { get; set; }

        [JsonPropertyName("einsatz_snapshot")]
        public string? EinsatzSnapshot { get; set; }

        [JsonPropertyName("created_by")]
        public string? CreatedBy { get; set; }
    }

    /// <summary>
    /// Holds the same input fields as the create DTO except the vehicle, plus StornoGrund and
    /// StorniertBy, so one payload carries both the replacement values and the cancellation
    /// details.
    /// </summary>
    public sealed class FahrtenbuchKorrekturDto
    {
        [JsonPropertyName("uhrzeit_start")]
        public string UhrzeitStart { get; set; } = string.Empty;

        [JsonPropertyName("uhrzeit_ende")]
        public string UhrzeitEnde { get; set; } = string.Empty;

        [JsonPropertyName("kilometer_beginn")]
        public int KilometerBeginn { get; set; }

        [JsonPropertyName("kilometer_ende")]
        public int KilometerEnde { get; set; }

        [JsonPropertyName("zweck")]
        public string Zweck { get; set; } = string.Empty;

        [JsonPropertyName("fahrtziel")]
        public string Fahrtziel { get; set; } = string.Empty;

        [JsonPropertyName("fahrer_mitglied_id")]
        public string? FahrerMitgliedId { get; set; }

        [JsonPropertyName("fahrer_name_snapshot")]
        public string? FahrerNameSnapshot { get; set; }

        [JsonPropertyName("datum_uhrzeit")]
        public DateTime DatumUhrzeit { get; set; }

        [JsonPropertyName("einsatz_id")]
        public string? EinsatzId { get; set; }

        [JsonPropertyName("einsatz_snapshot")]
        public string? EinsatzSnapshot { get; set; }

        [JsonPropertyName("created_by")]
        public string? CreatedBy { get; set; }

        [JsonPropertyName("storno_grund")]
        public string? StornoGrund { get; set; }

        [JsonPropertyName("storniert_by")]
        public string? StorniertBy { get; set; }
    }

    /// <summary>
    /// Both fields are nullable, so an empty JSON object deserializes without error.
    /// </summary>
    public sealed class FahrtenbuchStornoDto
    {
        [JsonPropertyName("storno_grund")]
        public string? StornoGrund { get; set; }

        [JsonPropertyName("storniert_by")]
        public string? StorniertBy { get; set; }
    }

    public sealed class FahrtenbuchDefaultsDto
    {
        /// <summary>
        /// Defaults to 0 when the field is absent, which cannot be told apart from a real reading
        /// of 0.
        /// </summary>
        [JsonPropertyName("latest_kilometer_ende")]
        public int LatestKilometerEnde { get; set; }

        [JsonPropertyName("einsatz_id")]
        public string? EinsatzId { get; set; }

        [JsonPropertyName("einsatz_snapshot")]
        public string? EinsatzSnapshot { get; set; }

        [JsonPropertyName("fahrtziel")]
        public string? Fahrtziel { get; set; }
    }

    /// <summary>
    /// All three strings default to empty rather than null.
    /// </summary>
    public sealed class FahrtenbuchMaschinistDto
    {
        [JsonPropertyName("mitglied_id")]
        public string MitgliedId { get; set; } = string.Empty;

        [JsonPropertyName("anzeigename")]
        public string Anzeigename { get; set; } = string.Empty;

        [JsonPropertyName("fuehrerschein")]
        public string Fuehrerschein { get; set; } = string.Empty;
    }
}
