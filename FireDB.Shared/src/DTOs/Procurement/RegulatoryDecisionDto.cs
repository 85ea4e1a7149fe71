/*
 * Declares the immutable result of one regulatory evaluation, stored as a snapshot.
 */
namespace FireDB.Shared.DTOs.Procurement;

/// <summary>
/// PreviousSnapshotId may be null and points to an earlier snapshot; outputs, conflicts and
/// explainability travel together.
/// </summary>
public sealed record RegulatoryDecisionDto(
    Guid SnapshotId,
    string EvaluationKey,
    string TargetType,
    string Status,
    Guid? LegalEntityId,
    Guid ProfileVersionId,
    string InputHash,
    DateTimeOffset EvaluatedAt,
    Guid? PreviousSnapshotId,
    int SnapshotVersion,
    IReadOnlyList<RegulatoryOutputDto> Outputs,
    IReadOnlyList<RegulatoryConflictDto> Conflicts,
    RegulatoryExplainabilityDto Explainability);
