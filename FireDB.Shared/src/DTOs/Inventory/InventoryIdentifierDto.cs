/*
 * One identifier of an article, where Namespace and Issuer may be null but Value may not.
 */
using System;
namespace FireDB.Shared.DTOs.Inventory;

public sealed record InventoryIdentifierDto(
    Guid IdentifierId,
    string IdentifierType,
    string? Namespace,
    string? Issuer,
    string Value,
    bool IsPrimary);
