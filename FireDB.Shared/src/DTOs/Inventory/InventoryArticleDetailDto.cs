/*
 * Immutable record giving a full read view of one inventory article: the summary fields plus
 * optional product details, identifiers and aggregate counts.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
namespace FireDB.Shared.DTOs.Inventory;

/// <summary>
/// Metadata values are JsonElement, so each key can hold any JSON value, and TotalStockQuantity is
/// decimal, so it allows fractional amounts.
/// </summary>
public sealed record InventoryArticleDetailDto(
    Guid ArticleId,
    string ArticleNumber,
    string Name,
    Guid CategoryId,
    string CategoryName,
    string AssetMode,
    bool Archived,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    string? Manufacturer,
    string? Model,
    string? Variant,
    string? Unit,
    IReadOnlyDictionary<string, JsonElement> Metadata,
    IReadOnlyList<InventoryIdentifierDto> Identifiers,
    int AssetCount,
    int StockPositionCount,
    decimal TotalStockQuantity);
