/*
 * Immutable record for one case a person is involved in; PimPersonalDashboardDto holds a list of
 * these.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace FireDB.Shared.DTOs.Procurement
{
    /// <summary>
    /// Navigation is kept as raw JSON, so this type does not fix its shape.
    /// </summary>
    public sealed record PimInvolvedCaseDto(
        Guid CaseId,
        string CaseNumber,
        string Title,
        string Status,
        string CurrentStep,
        IReadOnlyList<string> InvolvementReasons,
        bool HasOpenTask,
        DateTimeOffset UpdatedAt,
        JsonElement Navigation);
}
