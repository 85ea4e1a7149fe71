/*
 * Describes one structured specification version as a candidate; its purpose and publication time
 * may be absent.
 */
namespace FireDB.Shared.DTOs.Procurement;

public sealed record ProcurementStructuredSpecificationCandidateDto(
    Guid SpecificationVersionId,
    Guid SpecificationId,
    string Title,
    string? Purpose,
    int VersionNumber,
    DateTimeOffset? PublishedAt);
