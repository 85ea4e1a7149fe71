/*
 * Immutable set of optional, init-only filter values for querying vehicle tableau entries.
 */
namespace FireDB.Shared.DTOs.Platform;

public sealed record VehicleTableauQueryDto
{
    public string? StatusCode { get; init; }

    public string? IncidentId { get; init; }

    public bool? IsStale { get; init; }

    public DateTimeOffset? UpdatedSince { get; init; }

    public string? VehicleId { get; init; }
}
