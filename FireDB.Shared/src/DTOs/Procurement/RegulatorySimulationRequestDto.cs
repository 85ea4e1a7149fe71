/*
 * Immutable request describing one regulatory simulation: a profile version, a target, a legal
 * entity, a point in time, and free-form facts and jurisdiction maps.
 */
using System.Collections.Generic;

namespace FireDB.Shared.DTOs.Procurement;

/// <summary>
/// The category, article class, amount, currency and value basis may be omitted and default to
/// null.
/// </summary>
public sealed record RegulatorySimulationRequestDto(
    Guid ProfileVersionId,
    string TargetType,
    Guid TargetId,
    Guid LegalEntityId,
    DateTimeOffset AsOf,
    IReadOnlyDictionary<string, object?> Facts,
    IReadOnlyDictionary<string, object?> Jurisdiction,
    Guid? CategoryId = null,
    string? ArticleClassReference = null,
    decimal? Amount = null,
    string? CurrencyCode = null,
    string? ValueBasis = null);
