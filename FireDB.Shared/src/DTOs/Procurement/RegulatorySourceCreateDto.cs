/*
 * Immutable input record for creating a regulatory source; the jurisdiction and date members are
 * nullable.
 */
using System;
using System.Collections.Generic;
namespace FireDB.Shared.DTOs.Procurement;

/// <summary>
/// No member has a default, so callers must supply all thirteen, positionally or by name.
/// </summary>
public sealed record RegulatorySourceCreateDto(
    string SourceKey,
    string SourceType,
    string UriReference,
    string Title,
    string Publisher,
    Guid? JurisdictionId,
    IReadOnlyDictionary<string, object>? Jurisdiction,
    DateOnly? PublicationDate,
    DateTimeOffset? EffectiveFrom,
    DateTimeOffset? EffectiveTo,
    string CitationVersion,
    string ContentHash,
    string Notes);
