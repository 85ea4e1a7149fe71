/*
 * Immutable record for one metadata section: key, label, schema version, repeat and edit flags,
 * record index, optional record id and row version, and fields.
 */
using System;
using System.Collections.Generic;

namespace FireDB.Shared.DTOs.Inventory;

public sealed record InventoryMetadataSectionDto(
    string SectionKey,
    string Label,
    int SchemaVersion,
    bool Repeatable,
    int RecordIndex,
    Guid? RecordId,
    long? RowVersion,
    bool Editable,
    IReadOnlyList<InventoryMetadataFieldDto> Fields);
