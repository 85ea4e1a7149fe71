/*
 * Maps the snake_case fahrzeug_id to the camelCase JSON key fahrzeugId; it defaults to an empty
 * string.
 */
using System.Text.Json.Serialization;

namespace FireDB.Models;

public sealed class FireBuddyAssignVehicleRequestDto
{
    [JsonPropertyName("fahrzeugId")]
    public string fahrzeug_id { get; set; } = "";
}
