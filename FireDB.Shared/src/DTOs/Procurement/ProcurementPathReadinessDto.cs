using System.Text.Json;

namespace FireDB.Shared.DTOs.Procurement;

/// <summary>
/// Server-owned, read-only decision for a complete Multistage Tendering
/// procurement-path action. This DTO exposes the canonical decision state it
/// observed; it does not give the Blazor client mutation rights or authority to
/// infer legal/procurement facts.
/// </summary>
public sealed record ProcurementPathReadinessDto(
    Guid CaseId,
    string CaseNumber,
    string Title,
    int CaseRowVersion,
    bool Ready,
    IReadOnlyList<ProcurementPathBlockerDto> Blockers,
    DateTimeOffset EvaluatedAt,
    Guid? RegulatorySnapshotId,
    string RegulatoryInputHash,
    JsonElement DecisionScope,
    JsonElement Facts,
    IReadOnlyList<ProcurementPathCandidateDto> CandidatePaths,
    ProcurementPathCandidateDto RequiredPath,
    IReadOnlyList<ProcurementPathSourceDto> Sources,
    ProcurementPathDecisionDto CurrentDecision,
    string Explanation,
    ProcurementControlProjectionDto ProcurementAuthorization,
    ProcurementControlProjectionDto Finance,
    ProcurementControlProjectionDto ExceptionApproval);

/// <summary>
/// Exact, optimistic user input for recording a complete procurement path.
/// Callers cannot declare the required path independently; the server
/// re-evaluates facts and registry rows before advancing the case.
/// </summary>
public sealed record ProcurementPathConfirmDto(
    string CandidateKey,
    int ExpectedCaseRowVersion,
    Guid RegulatorySnapshotId,
    string RegulatoryInputHash,
    string Reason);

/// <summary>
/// Authority handoff request for a recorded path. The server alone resolves
/// Multistage Tendering or SME exception, current snapshot, stakeholder set,
/// evidence requirements, and the existing role/finance/procurement gates.
/// </summary>
public sealed record ProcurementPathHandoffDto(Guid PathDecisionId);

/// <summary>
/// Entity kind, id, and exact retained dynamic-BoQ action context the UI must
/// open. It is a handoff to existing guarded controllers, not an authorization
/// bypass.
/// </summary>
public sealed record ProcurementPathHandoffResultDto(
    string Mode,
    string ResourceKind,
    Guid ResourceId,
    string? ActionContext = null);
