/*
 * Immutable category tree node that nests its child nodes recursively, with ParentCategoryId
 * linking upward.
 */
using System;
using System.Collections.Generic;

namespace FireDB.Shared.DTOs.Inventory;

public sealed record InventoryCategoryTreeNodeDto(
    Guid CategoryId,
    Guid? ParentCategoryId,
    string Code,
    string Name,
    string AssetMode,
    IReadOnlyList<InventoryCategoryTreeNodeDto> Children);
