/*
 * Flat immutable location record; hierarchy is expressed only by the nullable ParentLocationId,
 * without nested children.
 */
using System;

namespace FireDB.Shared.DTOs.Inventory;

public sealed record InventoryLocationDto(
    Guid LocationId,
    Guid? ParentLocationId,
    string Code,
    string DisplayName,
    string LocationType,
    Guid? LegalEntityId,
    int? OrtswehrId,
    bool IsActive);
