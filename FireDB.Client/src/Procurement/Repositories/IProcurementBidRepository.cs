/*
 * Adds to the generic resource repository a bid read that returns the detailed bid DTO.
 */
using FireDB.Shared.DTOs.Procurement;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FireDB.Client.Procurement.Repositories
{
    public interface IProcurementBidRepository : IProcurementResourceRepository
    {
        Task<ProcurementBidDetailDto> GetBidAsync(Guid id, CancellationToken ct = default);
    }
}
