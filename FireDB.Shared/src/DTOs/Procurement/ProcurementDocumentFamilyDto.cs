/*
 * Carries one procurement document family: its target, legal entity, confidentiality and retention
 * settings, plus latest-version summaries and the full version list.
 */
namespace FireDB.Shared.DTOs.Procurement;

/// <summary>
/// Latest and latest-approved version numbers and ids are nullable, so either can be absent.
/// </summary>
public sealed record ProcurementDocumentFamilyDto(
    Guid DocumentFamilyId,
    string Title,
    string Description,
    string DocumentType,
    string TargetType,
    Guid TargetId,
    Guid LegalEntityId,
    string Confidentiality,
    string RetentionProfileReference,
    bool LegalHold,
    long RowVersion,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    int? LatestVersion,
    Guid? LatestVersionId,
    string LatestState,
    int? LatestApprovedVersion,
    Guid? LatestApprovedVersionId,
    IReadOnlyList<ProcurementDocumentVersionDto> Versions);
