/*
 * Immutable records carry inventory data: an asset summary pairing ids with display names, and
 * metadata records and field descriptions whose loosely typed parts stay as JsonElement, so any
 * JSON shape passes through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace FireDB.Shared.DTOs.Inventory;

/// <summary>
/// The Ortswehr and location ids are nullable, while their name strings are not.
/// </summary>
public sealed record InventoryAssetSummaryDto(
    Guid AssetId,
    string InventoryNumber,
    Guid ArticleId,
    string ArticleName,
    Guid CategoryId,
    string CategoryName,
    string Status,
    Guid OwnerEntityId,
    string OwnerName,
    int? OrtswehrId,
    string OrtswehrName,
    Guid? LocationId,
    string LocationName,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

public sealed record InventoryMetadataRecordDto(
    string SectionKey,
    int SchemaVersion,
    int RecordIndex,
    IReadOnlyDictionary<string, JsonElement> Data);

/// <summary>
/// DefaultValue and Value are nullable, so a missing value (null) stays distinct from an explicit
/// JSON null element.
/// </summary>
public sealed record InventoryMetadataFieldDto(
    string Key,
    string Label,
    string Type,
    bool Required,
    bool Repeatable,
    IReadOnlyDictionary<string, JsonElement> Options,
    IReadOnlyDictionary<string, JsonElement> Validation,
    IReadOnlyDictionary<string, JsonElement> Visibility,
    JsonElement? DefaultValue,
    string Unit,
    string HelpText,
    JsonElement? Value);
