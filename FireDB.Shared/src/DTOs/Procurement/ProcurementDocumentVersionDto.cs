/*
 * Describes one stored version of a procurement document, with file metadata, SHA-256 hash,
 * workflow and scan status.
 */
namespace FireDB.Shared.DTOs.Procurement;

/// <summary>
/// Current and CurrentApproved are separate flags; creator and superseded-document ids may be null.
/// </summary>
public sealed record ProcurementDocumentVersionDto(
    Guid DocumentId,
    int VersionNumber,
    string OriginalFilename,
    string MimeType,
    long SizeBytes,
    string Sha256,
    string WorkflowState,
    string SecurityScanStatus,
    string ChangeReason,
    string Source,
    DateTimeOffset CreatedAt,
    Guid? CreatedByIdentityId,
    Guid? SupersedesDocumentId,
    bool Current,
    bool CurrentApproved);
