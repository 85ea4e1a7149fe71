/*
 * Carries one availability finding, with severity and source; multi-word members get explicit
 * snake_case JSON names.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Vehicle;

public sealed record VehicleAvailabilityFactDto(
    [property: JsonPropertyName("code")] string Code,
    string Message,
    string Severity,
    string Source,
    [property: JsonPropertyName("source_reference")] string? SourceReference,
    [property: JsonPropertyName("observed_at")] DateTimeOffset? ObservedAt);
