/*
 * Describes an asset after creation: the create fields plus its asset id, inventory number,
 * status, identifier list, and creation and update timestamps.
 */
namespace FireDB.Shared.DTOs.Inventory;

public sealed record InventoryAssetCreateResultDto(
    Guid AssetId,
    Guid ArticleId,
    string InventoryNumber,
    string? Status,
    string? Condition,
    string? Note,
    Guid OwnerEntityId,
    int? OrtswehrId,
    Guid? LocationId,
    IReadOnlyList<InventoryIdentifierDto> Identifiers,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
