/*
 * Body for recording Getraenke consumption: an optional date, a type, an optional source reference
 * and label, a remark and the item positions, all under camelCase JSON keys.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FireDB.Models.GetraenkeModels;

public class GetraenkeVerbrauchCreateDto
{
    [JsonPropertyName("verbrauchDatum")]
    public DateOnly? VerbrauchDatum { get; set; }

    [JsonPropertyName("verbrauchTyp")]
    public string VerbrauchTyp { get; set; } = ""; // event|dienst|sonstiges

    [JsonPropertyName("quelleRefId")]
    public string? QuelleRefId { get; set; } // uuid_v7 string

    [JsonPropertyName("quelleLabel")]
    public string? QuelleLabel { get; set; }

    [JsonPropertyName("bemerkung")]
    public string? Bemerkung { get; set; }

    /// <summary>
    /// Initialized empty, so a new body without positions holds an empty list.
    /// </summary>
    [JsonPropertyName("positionen")]
    public List<GetraenkeVerbrauchPositionCreateDto> Positionen { get; set; } = new();
}
