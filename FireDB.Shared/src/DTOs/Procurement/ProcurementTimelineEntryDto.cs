/*
 * Immutable record for one timeline event, which has a type and a time and belongs to an
 * aggregate.
 */
using System;
using System.Collections.Generic;

using System.Text.Json;

namespace FireDB.Shared.DTOs.Procurement
{
    /// <summary>
    /// Actor and correlation ids may be null, and Details maps keys to raw JSON values whose shape
    /// is not fixed here.
    /// </summary>
    public sealed record ProcurementTimelineEntryDto(
        Guid EventId,
        string AggregateType,
        Guid AggregateId,
        string EventType,
        DateTimeOffset OccurredAt,
        Guid? ActorIdentityId,
        Guid? CorrelationId,
        IReadOnlyDictionary<string, JsonElement> Details);
}
