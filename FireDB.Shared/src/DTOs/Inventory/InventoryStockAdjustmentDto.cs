/*
 * Immutable record carrying a quantity change, its reason, an optional reference type and id, and
 * a correlation Guid.
 */
using System;

namespace FireDB.Shared.DTOs.Inventory;

public sealed record InventoryStockAdjustmentDto(
    decimal QuantityDelta,
    string Reason,
    string? ReferenceType,
    string? ReferenceId,
    Guid CorrelationId);
