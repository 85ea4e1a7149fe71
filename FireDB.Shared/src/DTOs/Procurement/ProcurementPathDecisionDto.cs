/*
 * Immutable record of one versioned path decision, tying the chosen candidate key to a regulatory
 * snapshot, the deciding identity and an offset-aware timestamp.
 */
using System;

namespace FireDB.Shared.DTOs.Procurement
{
    public sealed record ProcurementPathDecisionDto(
        Guid PathDecisionId,
        int DecisionVersion,
        string Status,
        string PathFamily,
        string ProcedureTypeReference,
        string CandidateKey,
        Guid RegulatorySnapshotId,
        string Reason,
        Guid DecidedByIdentityId,
        DateTimeOffset DecidedAt);
}
