/*
 * Carries a new condition and note for an asset, together with the row version the caller expects.
 */
namespace FireDB.Shared.DTOs.Inventory;

public sealed record InventoryAssetUpdateDto(
    long ExpectedRowVersion,
    string? Condition,
    string? Note);
