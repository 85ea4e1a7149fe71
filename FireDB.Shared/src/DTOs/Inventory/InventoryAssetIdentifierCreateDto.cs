/*
 * One identifier to attach to a new asset; the issuer and primary flag may be omitted.
 */
namespace FireDB.Shared.DTOs.Inventory;

public sealed record InventoryAssetIdentifierCreateDto(
    string IdentifierType,
    string Namespace,
    string Value,
    string? Issuer = null,
    bool IsPrimary = false);
