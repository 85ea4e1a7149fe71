using System.Text.Json.Serialization;
using FireDB.Shared.Enums;

namespace FireDB.Shared.DTOs.BuildingPlans;

public sealed record BuildingPlanListRequestDto
{
    public string? Query { get; init; }

    public string? Tag { get; init; }

    public BuildingPlanAssignmentType? AssignmentType { get; init; }

    public BuildingPlanSensitivityLevel? MaximumSensitivityLevel { get; init; }

    /// <summary>
    /// Defaults to false, so archived plans are left out unless the client asks for them.
    /// </summary>
    public bool IncludeArchived { get; init; }

    public int Skip { get; init; }

    /// <summary>
    /// Defaults to 50 when the field is absent from the JSON; Skip defaults to 0, so an empty
    /// request returns the first page of 50.
    /// </summary>
    public int Take { get; init; } = 50;
}

#if SECOND_COPY // second copy: callers use BuildingPlanSummaryDto.cs
/// <summary>
/// Left unsealed so BuildingPlanDto can derive from it; the full plan adds only the version list.
/// </summary>
public record BuildingPlanSummaryDto
{
    public string BuildingPlanId { get; init; } = string.Empty;

    public string Title { get; init; } = string.Empty;

    public string? Description { get; init; }

    public string? OwnerDisplayName { get; init; }

    public string? OwnerEmail { get; init; }

    public string? OwnerPhoneNumber { get; init; }

    public string? FireDepartment { get; init; }

    public string? ContactNotes { get; init; }

    public BuildingPlanSensitivityLevel SensitivityLevel { get; init; }

    public bool IsArchived { get; init; }

    /// <summary>
    /// Defaults to true when omitted from the JSON, unlike the other bool fields, which default to
    /// false.
    /// </summary>
    public bool RespectFeuerwehrplanInstructions { get; init; } = true;

    public BuildingPlanVersionDto? CurrentVersion { get; init; }

    /// <summary>
    /// Empty-list defaults mean clients never see null collections when the field is omitted.
    /// </summary>
    public IReadOnlyList<BuildingPlanAssignmentDto> Assignments { get; init; } = [];

    public IReadOnlyList<string> Tags { get; init; } = [];
}

public sealed record BuildingPlanDto : BuildingPlanSummaryDto
{
    public IReadOnlyList<BuildingPlanVersionDto> Versions { get; init; } = [];
}

public record BuildingPlanCreateDto
{
    public string Title { get; init; } = string.Empty;

    public string? Description { get; init; }

    public string? OwnerDisplayName { get; init; }

    public string? OwnerEmail { get; init; }

    public string? OwnerPhoneNumber { get; init; }

    public string? FireDepartment { get; init; }

    public string? ContactNotes { get; init; }

    /// <summary>
    /// A new plan is Internal unless the client sets another level.
    /// </summary>
    public BuildingPlanSensitivityLevel SensitivityLevel { get; init; } =
        BuildingPlanSensitivityLevel.Internal;

    public bool RespectFeuerwehrplanInstructions { get; init; } = true;

    public string? ChangeNote { get; init; }
}

#endif

/// <summary>
/// Update carries exactly the create fields, so any field added to create also becomes updatable.
/// </summary>
public sealed record BuildingPlanUpdateDto : BuildingPlanCreateDto;

public sealed record BuildingPlanVersionDto
{
    public string VersionId { get; init; } = string.Empty;

    public string BuildingPlanId { get; init; } = string.Empty;

    public int VersionNumber { get; init; }

    public bool IsCurrent { get; init; }

    public string OriginalFilename { get; init; } = string.Empty;

    /// <summary>
    /// Assumes a PDF when the content type is not supplied.
    /// </summary>
    public string ContentType { get; init; } = "application/pdf";

    public long SizeBytes { get; init; }

    /// <summary>
    /// Empty by default, so a missing hash arrives as an empty string rather than null.
    /// </summary>
    public string Sha256 { get; init; } = string.Empty;

    public string? ChangeNote { get; init; }

    public DateTimeOffset? ValidFromUtc { get; init; }

    public DateTimeOffset? ValidUntilUtc { get; init; }

    public DateTimeOffset CreatedAtUtc { get; init; }
}

public sealed record BuildingPlanAssignmentDto
{
    public string AssignmentId { get; init; } = string.Empty;

    public string BuildingPlanId { get; init; } = string.Empty;

    public BuildingPlanAssignmentType AssignmentType { get; init; }

    public string ReferenceValue { get; init; } = string.Empty;

    public string? DisplayText { get; init; }

    public bool IsActive { get; init; } = true;

    public DateTimeOffset CreatedAtUtc { get; init; }
}

public sealed record BuildingPlanAssignmentCreateDto
{
    public BuildingPlanAssignmentType AssignmentType { get; init; }

    public string ReferenceValue { get; init; } = string.Empty;

    public string? DisplayText { get; init; }
}

public sealed record BuildingPlanAlarmContextDto
{
    public string? Einsatznummer { get; init; }

    public IReadOnlyList<BuildingPlanSummaryDto> Plans { get; init; } = [];
}
