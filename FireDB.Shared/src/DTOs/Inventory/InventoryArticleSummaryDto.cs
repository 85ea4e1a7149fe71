/*
 * Immutable record with the article fields also in the detail record, but without metadata,
 * identifiers or stock figures.
 */
using System;
namespace FireDB.Shared.DTOs.Inventory;

public sealed record InventoryArticleSummaryDto(
    Guid ArticleId,
    string ArticleNumber,
    string Name,
    Guid CategoryId,
    string CategoryName,
    string AssetMode,
    bool Archived,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
