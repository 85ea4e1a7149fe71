/*
 * Request body for one vehicle event within an operation, serialized under the snake_case names in
 * its attributes; unset string properties serialize as empty strings, not null.
 */
using System.Text.Json.Serialization;

namespace FireDB.Client.Api;

public sealed record FelisEinsatzFahrzeugEventCreateDto
{
    [JsonPropertyName("einsatznummer")]
    public string Einsatznummer { get; init; } = string.Empty;

    [JsonPropertyName("fahrzeug_id")]
    public string FahrzeugId { get; init; } = string.Empty;

    [JsonPropertyName("fahrzeug_kennung")]
    public string FahrzeugKennung { get; init; } = string.Empty;

    [JsonPropertyName("fahrzeug_typ")]
    public string FahrzeugTyp { get; init; } = string.Empty;

    [JsonPropertyName("fms_status")]
    public int FmsStatus { get; init; }

    [JsonPropertyName("event_utc")]
    public DateTimeOffset EventUtc { get; init; }

    /// <summary>
    /// An event created without setting this is sent as status_change.
    /// </summary>
    [JsonPropertyName("event_type")]
    public string EventType { get; init; } = "status_change";

    [JsonPropertyName("meta_json")]
    public Dictionary<string, object>? MetaJson { get; init; }
}
