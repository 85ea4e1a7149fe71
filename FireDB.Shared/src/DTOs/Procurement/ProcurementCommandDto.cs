/*
 * Record carrying the row version a caller expects, plus an optional reason.
 */
namespace FireDB.Shared.DTOs.Procurement
{
    public sealed record ProcurementCommandDto(
        int ExpectedRowVersion,
        string? Reason = null);
}
