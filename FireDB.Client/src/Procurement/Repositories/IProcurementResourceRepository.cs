/*
 * Generic contract for one kind of procurement resource, named by ResourceKind: paged listing by
 * query, single reads with an optional forceRefresh, and a timeline paged from offset 0 in
 * 50-entry steps by default.
 */
using FireDB.Shared.DTOs.Procurement;

namespace FireDB.Client.Procurement.Repositories;

public interface IProcurementResourceRepository
{
    string ResourceKind { get; }
    Task<ProcurementPageDto<ProcurementResourceDto>> ListAsync(ProcurementQuery query, CancellationToken ct = default);
    Task<ProcurementResourceDto> GetAsync(Guid id, bool forceRefresh = false, CancellationToken ct = default);
    Task<ProcurementPageDto<ProcurementTimelineEntryDto>> TimelineAsync(Guid id, int offset = 0, int limit = 50, CancellationToken ct = default);
    /// <summary>
    /// Runs a named action, carrying the row version the caller last read, a reason and an
    /// idempotency key, and returns the resource afterwards.
    /// </summary>
    Task<ProcurementResourceDto> ExecuteAsync(Guid id, string action, int expectedRowVersion, string reason, Guid idempotencyKey, CancellationToken ct = default);
}
