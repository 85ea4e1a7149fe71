/*
 * Carries the input for creating an inventory asset, with an optional list of identifiers to
 * attach.
 */
namespace FireDB.Shared.DTOs.Inventory;

public sealed record InventoryAssetCreateDto(
    Guid ArticleId,
    Guid OwnerEntityId,
    int? OrtswehrId,
    Guid? LocationId,
    string? Condition,
    string? Note,
    IReadOnlyList<InventoryAssetIdentifierCreateDto>? Identifiers);
