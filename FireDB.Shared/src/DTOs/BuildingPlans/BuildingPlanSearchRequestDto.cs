/*
 * Carries the filter values for a building plan search. Every criterion except ActiveOnly is
 * nullable and unset by default.
 */
using FireDB.Shared.Enums;

namespace FireDB.Shared.DTOs.BuildingPlans;

public sealed record BuildingPlanSearchRequestDto
{
    public string? Query { get; init; }

    public string? Einsatznummer { get; init; }

    public string? Street { get; init; }

    public string? HouseNumber { get; init; }

    public string? PostalCode { get; init; }

    public string? City { get; init; }

    public string? ObjectName { get; init; }

    public string? ObjectNumber { get; init; }

    public BuildingPlanType? PlanType { get; init; }

    /// <summary>
    /// Defaults to true, so a request that never sets it asks for active plans only.
    /// </summary>
    public bool ActiveOnly { get; init; } = true;
}
