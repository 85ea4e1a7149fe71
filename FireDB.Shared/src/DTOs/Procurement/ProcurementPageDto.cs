/*
 * Holds one page of items plus a total, an offset and a limit.
 */
namespace FireDB.Shared.DTOs.Procurement;

public sealed record ProcurementPageDto<T>(
    IReadOnlyList<T> Items,
    int Total,
    int Offset,
    int Limit);
