/*
 * Immutable location tree node nesting its child nodes recursively; unlike InventoryLocationDto,
 * it adds Path and omits LegalEntityId and IsActive.
 */
using System;
using System.Collections.Generic;

namespace FireDB.Shared.DTOs.Inventory;

public sealed record InventoryLocationTreeNodeDto(
    Guid LocationId,
    Guid? ParentLocationId,
    string Code,
    string Name,
    string LocationType,
    int? OrtswehrId,
    string Path,
    IReadOnlyList<InventoryLocationTreeNodeDto> Children);
