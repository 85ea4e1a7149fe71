/*
 * Immutable records that carry a procurement process's stages, blockers and actions, each pointing
 * at resources through ProcurementProcessResourceDto.
 */
namespace FireDB.Shared.DTOs.Procurement;

/// <summary>
/// Status is a plain string rather than an enum, and NextActionRefs holds strings rather than
/// ProcurementProcessActionDto instances.
/// </summary>
public sealed record ProcurementProcessStageDto(
    string StageKey,
    string LabelKey,
    string Status,
    string? Summary,
    int BlockingCount,
    int WarningCount,
    DateTimeOffset? CompletedAt,
    ProcurementProcessResourceDto? PrimaryResource,
    IReadOnlyList<ProcurementProcessResourceDto> RelatedResources,
    IReadOnlyList<string> NextActionRefs);

public sealed record ProcurementProcessBlockerDto(
    string Type,
    string Severity,
    string Title,
    string? Explanation,
    ProcurementProcessResourceDto? Source,
    Guid? RegulatorySnapshotId,
    Guid? DocumentRequirementId,
    ProcurementProcessResourceDto? Resolution);

/// <summary>
/// Available and Blocked are independent flags, so nothing here stops both from being true at once.
/// </summary>
public sealed record ProcurementProcessActionDto(
    string ActionKey,
    string Label,
    ProcurementProcessResourceDto? Target,
    string? RequiredCapability,
    bool Available,
    bool Blocked,
    string? Reason,
    string? Kind);
