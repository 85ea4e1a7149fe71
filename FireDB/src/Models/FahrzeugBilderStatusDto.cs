/*
 * Carries three boolean slot flags, each with an optional path string, as JSON; every slotN and
 * pathN property uses its own lowercase name as the key.
 */
using System.Text.Json.Serialization;

namespace FireDB.Models;

public sealed class FahrzeugBilderStatusDto
{
    [JsonPropertyName("slot1")]
    public bool slot1 { get; set; }

    [JsonPropertyName("slot2")]
    public bool slot2 { get; set; }

    [JsonPropertyName("slot3")]
    public bool slot3 { get; set; }

    [JsonPropertyName("path1")]
    public string? path1 { get; set; }

    [JsonPropertyName("path2")]
    public string? path2 { get; set; }

    [JsonPropertyName("path3")]
    public string? path3 { get; set; }
}
