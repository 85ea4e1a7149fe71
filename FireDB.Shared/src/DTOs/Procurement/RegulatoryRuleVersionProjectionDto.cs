/*
 * Immutable record of one rule version's number, status, creation time and optional review note.
 */
namespace FireDB.Shared.DTOs.Procurement
{
    public sealed record RegulatoryRuleVersionProjectionDto(
        Guid RuleVersionId,
        int VersionNumber,
        string Status,
        DateTimeOffset CreatedAt,
        string? ReviewNote);
}
