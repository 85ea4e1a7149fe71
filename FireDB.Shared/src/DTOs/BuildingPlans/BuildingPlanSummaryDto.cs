/*
 * Defines the record shapes for building plans. The summary record holds identity, type, status,
 * address and current-version fields. The detail record inherits the summary and adds free text
 * and child lists. The create record has the editable fields but no id, status, version or
 * timestamps.
 */
using FireDB.Shared.Enums;

namespace FireDB.Shared.DTOs.BuildingPlans;

public record BuildingPlanSummaryDto
{
    /// <summary>
    /// Defaults to an empty string rather than null.
    /// </summary>
    public string BuildingPlanId { get; init; } = string.Empty;

    public string Title { get; init; } = string.Empty;

    public BuildingPlanType PlanType { get; init; }

    public BuildingPlanStatus Status { get; init; }

    public string? ObjectName { get; init; }

    public string? ObjectNumber { get; init; }

    public string? Street { get; init; }

    public string? HouseNumber { get; init; }

    public string? PostalCode { get; init; }

    public string? City { get; init; }

    /// <summary>
    /// The version id and number are nullable independently of each other.
    /// </summary>
    public string? CurrentVersionId { get; init; }

    public int? CurrentVersionNumber { get; init; }

    public DateTimeOffset CreatedAtUtc { get; init; }

    public DateTimeOffset UpdatedAtUtc { get; init; }
}

/// <summary>
/// Record equality includes the runtime type, so a detail value never equals a plain summary with
/// the same fields.
/// </summary>
public sealed record BuildingPlanDetailDto : BuildingPlanSummaryDto
{
    public string? Description { get; init; }

    public string? Tags { get; init; }

    /// <summary>
    /// Both lists default to an empty array, so they can be enumerated without a null check unless
    /// null is assigned explicitly.
    /// </summary>
    public IReadOnlyList<BuildingPlanVersionDto> Versions { get; init; } = Array.Empty<BuildingPlanVersionDto>();

    public IReadOnlyList<BuildingPlanAssignmentDto> Assignments { get; init; } = Array.Empty<BuildingPlanAssignmentDto>();
}

public record BuildingPlanCreateDto
{
    public string Title { get; init; } = string.Empty;

    public BuildingPlanType PlanType { get; init; }

    public string? ObjectName { get; init; }

    public string? ObjectNumber { get; init; }

    public string? Street { get; init; }

    public string? HouseNumber { get; init; }

    public string? PostalCode { get; init; }

    public string? City { get; init; }

    public string? Description { get; init; }

    public string? Tags { get; init; }
}
