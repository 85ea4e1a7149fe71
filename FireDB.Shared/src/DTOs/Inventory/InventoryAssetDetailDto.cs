/*
 * Holds one inventory asset's full detail as an immutable record, pairing each referenced article,
 * category, owner, unit and location id with its display name, plus the asset's identifier and
 * metadata lists.
 */
using System;
using System.Collections.Generic;

namespace FireDB.Shared.DTOs.Inventory;

/// <summary>
/// Record equality compares every member, and the two lists use their own Equals, which for
/// ordinary lists means the same instance.
/// </summary>
public sealed record InventoryAssetDetailDto(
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
    DateTimeOffset UpdatedAt,
    string LocationPath,
    string Condition,
    string Note,
    string LifecycleStatus,
    DateTimeOffset LastChangedAt,
    long RowVersion,
    IReadOnlyList<InventoryIdentifierDto> Identifiers,
    IReadOnlyList<InventoryMetadataRecordDto> Metadata);
