/*
 * Immutable flat record pairing each id with its display name for article, category, owner and
 * location, plus a nullable Ortswehr pair, a quantity with its unit, and timestamps, where the
 * last receipt and issue times may be null.
 */
using System;

namespace FireDB.Shared.DTOs.Inventory;

public sealed record InventoryStockSummaryDto(
    Guid StockId,
    Guid ArticleId,
    string ArticleName,
    Guid CategoryId,
    string CategoryName,
    Guid OwnerEntityId,
    string OwnerName,
    int? OrtswehrId,
    string? OrtswehrName,
    Guid LocationId,
    string LocationName,
    decimal Quantity,
    string Unit,
    DateTimeOffset? LastReceiptAt,
    DateTimeOffset? LastIssueAt,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
