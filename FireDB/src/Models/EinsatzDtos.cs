/*
 * Data shapes for creating and reading an Einsatz record. The create shape pins each JSON key with
 * an attribute, while the read shape relies on the serializer's naming settings. Start and end are
 * each split into a nullable date and a nullable time of day.
 */
using System.Text.Json.Serialization;

namespace FireDB.Models;

public sealed class EinsatzCreateDto
{
    [JsonPropertyName("einsatzstartdatum")]
    public DateTime? einsatzstartdatum { get; set; }

    /// <summary>
    /// The time of day is a separate TimeSpan, so the full start moment is spread over this and
    /// einsatzstartdatum.
    /// </summary>
    [JsonPropertyName("einsatzstartuhrzeit")]
    public TimeSpan? einsatzstartuhrzeit { get; set; }

    [JsonPropertyName("einsatzenddatum")]
    public DateTime? einsatzenddatum { get; set; }

    [JsonPropertyName("einsatzenduhrzeit")]
    public TimeSpan? einsatzenduhrzeit { get; set; }

    /// <summary>
    /// Unlike the string fields below it, this one has no initializer, so it stays null unless the
    /// payload sends it.
    /// </summary>
    [JsonPropertyName("einsatzstrasse")]
    public string einsatzstrasse { get; set; }

    [JsonPropertyName("einsatzpostleitzahl")]
    public int? einsatzpostleitzahl { get; set; }

    [JsonPropertyName("einsatznummer")]
    public string einsatznummer { get; set; } = "";

    [JsonPropertyName("einsatzschadenart")]
    public string einsatzschadenart { get; set; } = "";

    [JsonPropertyName("einsatzort")]
    public string einsatzort { get; set; } = "";

    [JsonPropertyName("einsatzalarmart")]
    public string einsatzalarmart { get; set; } = "";

    [JsonPropertyName("einsatzleiter")]
    public string einsatzleiter { get; set; } = "";
}

public class EinsatzReadDto
{
    public DateTime? einsatzstartdatum { get; set; }
    public TimeSpan? einsatzstartuhrzeit { get; set; }
    public DateTime? einsatzenddatum { get; set; }
    public TimeSpan? einsatzenduhrzeit { get; set; }

    public string einsatz_id { get; set; } = "";
    public string einsatznummer { get; set; } = "";
    public string einsatzschadenart { get; set; } = "";

    public string einsatzstrasse { get; set; } = "";
    /// <summary>
    /// Nullable but preset to 0, so it reads 0 rather than null unless a null is assigned or
    /// deserialized.
    /// </summary>
    public int? einsatzpostleitzahl { get; set; } = 0;
    public string einsatzort { get; set; } = "";
    public string einsatzalarmart { get; set; } = "";
    public string einsatzleiter { get; set; } = "";
}
