/*
 * Carries procurement order template versions to callers, singly or as a page of versions with a
 * separate total count.
 */
namespace FireDB.Shared.DTOs.Procurement;

/// <summary>
/// Validation is kept as a raw JSON element, so its structure is not fixed by this record.
/// </summary>
public sealed record ProcurementOrderTemplateVersionDto(
    Guid TemplateId,
    Guid TemplateVersionId,
    string Purpose,
    Guid? LegalEntityId,
    bool InstallationDefault,
    string OrganizationScopeType,
    string OrganizationScopeReference,
    int Version,
    bool Active,
    string ContentHash,
    string ScanStatus,
    System.Text.Json.JsonElement Validation,
    DateTimeOffset CreatedAt);

/// <summary>
/// Total is a separate value and is not computed from Items.
/// </summary>
public sealed record ProcurementOrderTemplatePageDto(
    IReadOnlyList<ProcurementOrderTemplateVersionDto> Items,
    int Total);
