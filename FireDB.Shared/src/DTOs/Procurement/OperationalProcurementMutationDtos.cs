namespace FireDB.Shared.DTOs.Procurement;

/// <summary>
/// Expected-version Leistungsbild metadata client request.
/// </summary>
public sealed record SpecificationUpdateDto(
    Guid CaseId,
    int ExpectedRowVersion,
    string Title,
    string Purpose,
    Guid? RequirementId = null,
    Guid? RequirementLineId = null,
    Guid? CategoryId = null,
    IReadOnlyDictionary<string, object?>? Provenance = null);

/// <summary>
/// Expected-version specification item create or replacement request.
/// </summary>
public sealed record SpecificationItemMutationDto(
    int ExpectedRowVersion,
    int SortOrder,
    string ItemKey,
    string Name,
    string Description,
    string RequirementValue,
    string Unit,
    bool IsMandatory = true);

/// <summary>
/// Expected-version specification criterion create or replacement request.
/// </summary>
public sealed record SpecificationCriterionMutationDto(
    int ExpectedRowVersion,
    int SortOrder,
    string Description,
    bool IsMandatory = true);

/// <summary>
/// Optimistic expected-version precondition for lifecycle actions.
/// </summary>
public sealed record VersionMutationDto(int ExpectedRowVersion);

/// <summary>
/// Client request for an append-only operational order line.
/// The tenant account, actor, sign and fingerprint are server owned.
/// </summary>
public sealed record OperationalOrderLineDto(
    Guid? ArticleId,
    string Description,
    decimal Quantity,
    string Unit,
    decimal GrossUnitPrice,
    Guid? RequirementLineId = null);
