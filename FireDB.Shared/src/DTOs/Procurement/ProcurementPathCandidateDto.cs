/*
 * Immutable record describing one candidate procurement path with its preconditions, next step and
 * sources; MinimumBidCount is nullable, so an absent value differs from zero.
 */
using System.Collections.Generic;

namespace FireDB.Shared.DTOs.Procurement
{
    public sealed record ProcurementPathCandidateDto(
        string CandidateKey,
        string PathFamily,
        string Label,
        string ProcedureTypeReference,
        string Explanation,
        string Status,
        IReadOnlyList<string> Preconditions,
        string NextStep,
        int? MinimumBidCount,
        IReadOnlyList<ProcurementPathSourceDto> Sources);
}
