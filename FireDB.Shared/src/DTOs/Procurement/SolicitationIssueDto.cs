/*
 * Carries a single int: the row version the caller expects.
 */
namespace FireDB.Shared.DTOs.Procurement;

public sealed record SolicitationIssueDto(int ExpectedRowVersion);
