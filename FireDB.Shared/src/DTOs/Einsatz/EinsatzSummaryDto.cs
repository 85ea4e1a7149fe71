/*
 * Compact incident record that uses the same JSON names as EinsatzDetailDto for the fields they
 * share. It leaves out end date, end time, leader and remark, and adds an Adresse string.
 */
using System;
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Einsatz
{
    /// <summary>
    /// Kompakte Einsatzdarstellung fuer Liste und aehnliche mobile Views.
    /// </summary>
    public sealed record EinsatzSummaryDto
    {
        [JsonPropertyName("einsatz_id")]
        public string EinsatzId { get; init; } = string.Empty;

        [JsonPropertyName("einsatznummer")]
        public string Einsatznummer { get; init; } = string.Empty;

        [JsonPropertyName("einsatzschadenart")]
        public string? Schadenart { get; init; }

        public string? Alarmstichwort { get; init; }

        [JsonPropertyName("einsatzstrasse")]
        public string? Strasse { get; init; }

        /// <summary>
        /// Adresse has no JSON attribute and sits beside the separate Strasse, Postleitzahl and Ort
        /// fields; nothing here fills it from them.
        /// </summary>
        public string? Adresse { get; init; }

        /// <summary>
        /// Postleitzahl is an int?, so a leading zero in a postal code is not kept.
        /// </summary>
        [JsonPropertyName("einsatzpostleitzahl")]
        public int? Postleitzahl { get; init; }

        [JsonPropertyName("einsatzort")]
        public string? Ort { get; init; }

        [JsonPropertyName("einsatzalarmart")]
        public string? Alarmart { get; init; }

        [JsonPropertyName("einsatzstartdatum")]
        public DateOnly? Einsatzstartdatum { get; init; }

        [JsonPropertyName("einsatzstartuhrzeit")]
        public TimeOnly? Einsatzstartuhrzeit { get; init; }

        public DateTimeOffset? AlarmTimeUtc { get; init; }
    }
}
