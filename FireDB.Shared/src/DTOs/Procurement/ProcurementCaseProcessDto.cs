/*
 * Holds one procurement case's process view as an immutable record: status values, typed lists of
 * stages, blockers, actions and resources, and several summaries kept as raw JSON.
 */
using System.Text.Json;

namespace FireDB.Shared.DTOs.Procurement;

/// <summary>
/// PathDecision is the only summary that may be null; the other JsonElement summaries, if left at
/// their default, have ValueKind Undefined.
/// </summary>
public sealed record ProcurementCaseProcessDto(
    Guid CaseId,
    string CaseNumber,
    string Title,
    string OverallStatus,
    string CurrentStage,
    int CompletionPercentage,
    IReadOnlyList<ProcurementProcessStageDto> Stages,
    IReadOnlyList<ProcurementProcessBlockerDto> Blockers,
    IReadOnlyList<ProcurementProcessActionDto> NextActions,
    IReadOnlyList<ProcurementProcessResourceDto> RelatedResources,
    JsonElement OutcomeSummary,
    JsonElement RegulatorySummary,
    JsonElement? PathDecision,
    JsonElement Phase3Controls,
    JsonElement DocumentGateSummary,
    JsonElement CompletionReadiness,
    DateTimeOffset LastUpdated);
