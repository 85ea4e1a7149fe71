/*
 * One piece of source evidence, with an optional reference and observation time.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Vehicle;

public sealed record VehicleSourceEvidenceDto(
    string Source,
    [property: JsonPropertyName("source_reference")] string? SourceReference,
    string Summary,
    [property: JsonPropertyName("observed_at")] DateTimeOffset? ObservedAt);
