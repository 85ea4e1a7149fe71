/*
 * Detail record for one incident, serialized with System.Text.Json. Most properties map to
 * lowercase JSON names such as "einsatz_id", while Alarmstichwort, AlarmTimeUtc and Bemerkung have
 * no attribute and use the serializer's default naming. As a record, two instances are equal when
 * all their property values match.
 */
using System;
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Einsatz
{
    /// <summary>
    /// Einsatzdetail-Payload fuer den Mobile-Viewer.
    /// </summary>
    public sealed record EinsatzDetailDto
    {
        [JsonPropertyName("einsatz_id")]
        public string EinsatzId { get; init; } = string.Empty;

        [JsonPropertyName("einsatznummer")]
        public string Einsatznummer { get; init; } = string.Empty;

        [JsonPropertyName("einsatzschadenart")]
        public string? Schadenart { get; init; }

        /// <summary>
        /// With no JsonPropertyName here, the JSON key follows the serializer's naming policy
        /// instead of the einsatz-prefixed scheme.
        /// </summary>
        public string? Alarmstichwort { get; init; }

        [JsonPropertyName("einsatzstrasse")]
        public string? Strasse { get; init; }

        [JsonPropertyName("einsatzpostleitzahl")]
        public int? Postleitzahl { get; init; }

        [JsonPropertyName("einsatzort")]
        public string? Ort { get; init; }

        [JsonPropertyName("einsatzalarmart")]
        public string? Alarmart { get; init; }

        [JsonPropertyName("einsatzleiter")]
        public string? Einsatzleiter { get; init; }

        /// <summary>
        /// Start and end are split into separate DateOnly and TimeOnly values, and each part can be
        /// null on its own.
        /// </summary>
        [JsonPropertyName("einsatzstartdatum")]
        public DateOnly? Einsatzstartdatum { get; init; }

        [JsonPropertyName("einsatzstartuhrzeit")]
        public TimeOnly? Einsatzstartuhrzeit { get; init; }

        [JsonPropertyName("einsatzenddatum")]
        public DateOnly? Einsatzenddatum { get; init; }

        [JsonPropertyName("einsatzenduhrzeit")]
        public TimeOnly? Einsatzenduhrzeit { get; init; }

        public DateTimeOffset? AlarmTimeUtc { get; init; }

        public string? Bemerkung { get; init; }
    }
}
