/*
 * Immutable record carrying a quantity, a reason, an optional reference type and id, and a
 * correlation Guid.
 */
using System;

namespace FireDB.Shared.DTOs.Inventory;

public sealed record InventoryStockMovementDto(
    decimal Quantity,
    string Reason,
    string? ReferenceType,
    string? ReferenceId,
    Guid CorrelationId);
