/*
 * Immutable input records for a procurement case's control data, with a list of funding-source
 * records nested inside the case record.
 */
using System.Collections.Generic;

namespace FireDB.Shared.DTOs.Procurement;

public sealed record ProcurementFundingSourceInputDto(
    string SourceTypeReference,
    decimal? Amount,
    string Currency,
    string BudgetReferenceType,
    string BudgetReference,
    string ExternalSystemReference,
    Dictionary<string, object> Provenance);

/// <summary>
/// Both records hold amounts as nullable decimals, so a value may be absent.
/// </summary>
public sealed record ProcurementCaseControlInputDto(
    int ExpectedRowVersion,
    string SubjectType,
    decimal? EstimatedContractValue,
    string Currency,
    string ValueBasis,
    Dictionary<string, object> ValueProvenance,
    IReadOnlyList<ProcurementFundingSourceInputDto> FundingSources);
