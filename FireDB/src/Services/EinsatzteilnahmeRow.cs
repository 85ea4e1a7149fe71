/*
 * Immutable record for one participation row, combining member, vehicle, function and the
 * pa_getragen flag, read from snake_case JSON.
 */
using System.Text.Json.Serialization;
using FireDB.Services;

namespace FireDB.Services;

public record EinsatzteilnahmeRow
{
    [JsonPropertyName("mitglied_id")]          public Guid   mitglied_id          { get; init; }
    [JsonPropertyName("mitglied_vorname")]     public string mitglied_vorname     { get; init; } = "";
    [JsonPropertyName("mitglied_nachname")]    public string mitglied_nachname    { get; init; } = "";
    /// <summary>
    /// fahrzeug_id is read through NullableIntLenientConverter instead of the default number
    /// handling. Null means the row has no fahrzeug_id.
    /// </summary>
    [JsonConverter(typeof(NullableIntLenientConverter))]
    [JsonPropertyName("fahrzeug_id")]          public int?   fahrzeug_id          { get; init; }
    [JsonPropertyName("fahrzeug_kennung")]     public string fahrzeug_kennung     { get; init; } = "";
    [JsonPropertyName("fahrzeug_typ")]         public string fahrzeug_typ         { get; init; } = "";
    [JsonPropertyName("funktion")]             public string funktion             { get; init; } = "";
    [JsonPropertyName("pa_getragen")]          public bool   pa_getragen          { get; init; }

    /// <summary>
    /// Derived display text: "Ja" when pa_getragen is true, otherwise "Nein".
    /// </summary>
    public string PaText => pa_getragen ? "Ja" : "Nein";
}
