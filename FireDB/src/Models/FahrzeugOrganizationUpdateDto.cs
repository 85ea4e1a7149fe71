/*
 * Sends a single integer ortswehr_id; if the key is missing on deserialization, it stays 0.
 */
using System.Text.Json.Serialization;

namespace FireDB.Models;

public sealed class FahrzeugOrganizationUpdateDto
{
    [JsonPropertyName("ortswehr_id")]
    public int ortswehr_id { get; set; }
}
