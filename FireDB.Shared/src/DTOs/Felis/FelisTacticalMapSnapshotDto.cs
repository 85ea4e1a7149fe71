/*
 * Accepts a map snapshot's path and creation time under either snake_case or C#-named JSON keys
 * and exposes one merged value for each.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Felis;

public sealed class FelisTacticalMapSnapshotDto
{
    [JsonPropertyName("einsatznummer")]
    public string Einsatznummer { get; set; } = string.Empty;

    [JsonPropertyName("map_snapshot_path")]
    public string? MapSnapshotPathSnake { get; set; }

    [JsonPropertyName("map_snapshot_created_utc")]
    public DateTimeOffset? MapSnapshotCreatedUtcSnake { get; set; }

    /// <summary>
    /// Has no attribute, so it binds under its C# name as set by the serializer options.
    /// </summary>
    public string? MapSnapshotPath { get; set; }
    public DateTimeOffset? MapSnapshotCreatedUtc { get; set; }

    /// <summary>
    /// The C#-named value wins: if both are set, the snake_case value is ignored.
    /// </summary>
    public string? SnapshotPath => MapSnapshotPath ?? MapSnapshotPathSnake;

    public DateTimeOffset? SnapshotCreatedUtc => MapSnapshotCreatedUtc ?? MapSnapshotCreatedUtcSnake;
}
