/*
 * Immutable result record giving a control type, its decision, a list of decision Guids and a case
 * status.
 */
using System;
using System.Collections.Generic;

namespace FireDB.Shared.DTOs.Procurement;

public sealed record ProcurementControlDecisionResultDto(
    string ControlType,
    string Decision,
    IReadOnlyList<Guid> DecisionIds,
    string CaseStatus);
