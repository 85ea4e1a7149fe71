/*
 * Immutable records for procurement documents: a page of document families with a total count, an
 * upload carrying raw file bytes with metadata, and a download result.
 */
namespace FireDB.Shared.DTOs.Procurement;

public sealed record ProcurementDocumentFamilyPageDto(
    IReadOnlyList<ProcurementDocumentFamilyDto> Items,
    int Total);

public sealed record ProcurementDocumentUploadDto(
    string Title,
    string? Description,
    string DocumentType,
    string TargetType,
    Guid TargetId,
    Guid LegalEntityId,
    string OriginalFilename,
    string? MimeType,
    byte[] Content,
    Guid? DocumentFamilyId = null,
    string? ChangeReason = null,
    Guid? RequirementInstanceId = null,
    string Confidentiality = "Internal",
    string? RetentionProfileReference = null);

public sealed record ProcurementDocumentDownloadDto(
    string Filename,
    string? MimeType,
    byte[] Content,
    string? ETag);
