/*
 * Immutable records carrying a requirement request (header fields plus item lines) for creation
 * and update; both request records share the line record.
 */
namespace FireDB.Shared.DTOs.Procurement;

/// <summary>
/// Only Quantity is non-nullable; article, texts, unit and estimated value may be absent.
/// </summary>
public sealed record OperationalRequirementLineDto(
    Guid? ArticleId,
    string? Title,
    string? Description,
    decimal Quantity,
    string? Unit,
    decimal? EstimatedGrossValue);

/// <summary>
/// Trailing contact and approval members are optional, defaulting to null and ApprovalMode
/// "Automatic".
/// </summary>
public sealed record OperationalRequirementCreateDto(
    Guid LegalEntityId,
    int? OrtswehrId,
    string? Beneficiary,
    string? Reason,
    DateOnly? DesiredDate,
    IReadOnlyList<OperationalRequirementLineDto> Lines,
    Guid? ContactMemberId = null,
    string ApprovalMode = "Automatic",
    string? ApprovalRoleId = null,
    Guid? ApprovalMemberId = null);

/// <summary>
/// Same members as the create record plus a required ExpectedRowVersion, placed before the optional
/// ones.
/// </summary>
public sealed record OperationalRequirementUpdateDto(
    Guid LegalEntityId,
    int? OrtswehrId,
    string? Beneficiary,
    string? Reason,
    DateOnly? DesiredDate,
    IReadOnlyList<OperationalRequirementLineDto> Lines,
    int ExpectedRowVersion,
    Guid? ContactMemberId = null,
    string ApprovalMode = "Automatic",
    string? ApprovalRoleId = null,
    Guid? ApprovalMemberId = null);
