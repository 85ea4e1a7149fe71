/*
 * Adds to the generic resource contract one read that fetches the explanation for a snapshot id.
 */
using FireDB.Shared.DTOs.Procurement;

namespace FireDB.Client.Procurement.Repositories;

public interface IProcurementRegulatoryRepository : IProcurementResourceRepository
{
    Task<RegulatoryExplainabilityDto> ExplainAsync(Guid snapshotId, CancellationToken ct = default);
}
