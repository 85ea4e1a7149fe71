/*
 * Reply to an update request: whether it was applied, a reason string, and the current tableau
 * entry.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Platform;

public sealed record VehicleTableauUpdateResponseDto
{
    [JsonPropertyName("applied")]
    public bool Applied { get; init; }

    [JsonPropertyName("reason")]
    public string Reason { get; init; } = default!;

    [JsonPropertyName("current")]
    public VehicleTableauDto Current { get; init; } = default!;
}
