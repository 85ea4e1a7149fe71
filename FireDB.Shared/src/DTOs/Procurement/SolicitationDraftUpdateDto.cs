/*
 * Holds a solicitation draft edit as one immutable record, along with the row version the caller
 * expects to be current. Besides single text fields, it carries string lists for submission and
 * publication choices, and loosely typed key-value item lists for eligibility, exclusion, award
 * criteria and contract terms.
 */
using System;
using System.Collections.Generic;

namespace FireDB.Shared.DTOs.Procurement;

/// <summary>
/// Callers must pass ExpectedRowVersion through Notes positionally. Every later member defaults to
/// null, so callers can name just the ones they set.
/// </summary>
public sealed record SolicitationDraftUpdateDto(
    int ExpectedRowVersion,
    string? Title,
    string? Description,
    DateTimeOffset? Deadline,
    string? Contact,
    string? Notes,
    Guid? ContactMemberId = null,
    string? ContactPhone = null,
    string? ContactEmail = null,
    string? SubmissionMethod = null,
    string? PublicationChannel = null,
    string? EligibilityRequirements = null,
    string? AwardCriteria = null,
    string? ContractTerms = null,
    string? StandardTexts = null,
    string? AdditionalInformation = null,
    IReadOnlyList<string>? SubmissionMethods = null,
    string? SubmissionOther = null,
    IReadOnlyList<string>? PublicationDetails = null,
    IReadOnlyList<IReadOnlyDictionary<string, object?>>? EligibilityItems = null,
    IReadOnlyList<IReadOnlyDictionary<string, object?>>? ExclusionItems = null,
    IReadOnlyList<IReadOnlyDictionary<string, object?>>? AwardCriteriaItems = null,
    IReadOnlyList<IReadOnlyDictionary<string, object?>>? ContractTermItems = null);
