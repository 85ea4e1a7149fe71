using System;
using System.Collections.Generic;
using System.Text.Json;

namespace FireDB.Shared.DTOs.Procurement;

/// <summary>
/// Frontend projection of one backend-evaluated procurement control requirement.
/// </summary>
public sealed record ProcurementControlRequirementDto(
    string RequirementKey,
    string ControlType,
    string Mode,
    string RequiredRoleId,
    Guid? RequiredMemberId,
    string RequiredCapability,
    int MinimumApprovals,
    bool SelfApprovalAllowed,
    string ScopeType,
    string ScopeReference,
    JsonElement RuleValue,
    string RequiredRoleDisplayName,
    int EligibleActorCount,
    bool CurrentActorEligible,
    bool CurrentActorConflict,
    int ApprovalCount,
    bool Satisfied,
    string Status);

/// <summary>
/// Frontend projection of a configured procurement control and its requirements.
/// </summary>
public sealed record ProcurementControlProjectionDto(
    string ControlType,
    bool Configured,
    bool Satisfied,
    bool CurrentActorEligible,
    IReadOnlyList<ProcurementControlRequirementDto> Requirements,
    string Status);
