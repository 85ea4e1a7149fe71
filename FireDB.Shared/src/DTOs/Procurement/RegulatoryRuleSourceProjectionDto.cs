/*
 * Immutable record with value equality for one regulatory source's citation details; the link and
 * both effective dates may be null.
 */
namespace FireDB.Shared.DTOs.Procurement
{
    public sealed record RegulatoryRuleSourceProjectionDto(
        Guid SourceId,
        string Title,
        string Publisher,
        string SourceType,
        string CitationVersion,
        string? UriReference,
        DateTimeOffset? EffectiveFrom,
        DateTimeOffset? EffectiveTo);
}
