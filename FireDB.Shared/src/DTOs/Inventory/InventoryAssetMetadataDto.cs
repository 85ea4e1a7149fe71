/*
 * Immutable record grouping an asset's metadata sections with its id and edit flag.
 */
using System;
using System.Collections.Generic;

namespace FireDB.Shared.DTOs.Inventory;

public sealed record InventoryAssetMetadataDto(
    Guid AssetId,
    bool CanEdit,
    IReadOnlyList<InventoryMetadataSectionDto> Sections);
