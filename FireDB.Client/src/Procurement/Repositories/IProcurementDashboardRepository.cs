/*
 * Declares the overall and personal dashboard reads and a paged search whose offset and limit
 * default to 0 and 50.
 */
using FireDB.Shared.DTOs.Procurement;

namespace FireDB.Client.Procurement.Repositories
{
    public interface IProcurementDashboardRepository
    {
        Task<ProcurementDashboardDto> GetAsync(CancellationToken ct = default);
        Task<PimPersonalDashboardDto> GetPersonalAsync(CancellationToken ct = default);
        Task<ProcurementPageDto<ProcurementSearchResultDto>> SearchAsync(string query, int offset = 0, int limit = 50, CancellationToken ct = default);
    }
}
