/*
 * Immutable record for one metadata save: schema version, optional expected row version, keyed
 * values and correlation id.
 */
using System;
using System.Collections.Generic;

namespace FireDB.Shared.DTOs.Inventory;

public sealed record InventoryMetadataRecordSaveDto(
    int SchemaVersion,
    long? ExpectedRowVersion,
    IReadOnlyDictionary<string, object?> Data,
    Guid CorrelationId);
