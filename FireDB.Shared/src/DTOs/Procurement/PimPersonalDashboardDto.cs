/*
 * Pairs a page of user tasks with a list of involved cases.
 */
using System.Collections.Generic;

namespace FireDB.Shared.DTOs.Procurement
{
    public sealed record PimPersonalDashboardDto(
        FireDB.Shared.DTOs.Platform.UserTaskPageDto Tasks,
        IReadOnlyList<PimInvolvedCaseDto> InvolvedCases);
}
