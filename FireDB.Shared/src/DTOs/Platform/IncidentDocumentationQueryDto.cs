/*
 * Bundles filter, time-range, media, paging and sort options for querying documentation entries,
 * without the JSON name attributes the response records use.
 */
using System;

namespace FireDB.Shared.DTOs.Platform;

public sealed record IncidentDocumentationQueryDto
{
    public string IncidentId { get; init; }

    public string IncidentNumber { get; init; }

    public string EventType { get; init; }

    public string EventCategory { get; init; }

    public string SourceApp { get; init; }

    public string SourceDeviceId { get; init; }

    public string ReferenceType { get; init; }

    public string ReferenceId { get; init; }

    public string GpsStatus { get; init; }

    public string MemberId { get; init; }

    public string VehicleId { get; init; }

    /// <summary>
    /// Both bounds are nullable, so either end can be left unset.
    /// </summary>
    public DateTimeOffset? OccurredFrom { get; init; }

    public DateTimeOffset? OccurredTo { get; init; }

    public bool? HasMedia { get; init; }

    /// <summary>
    /// Defaults to 100; nothing here checks its range.
    /// </summary>
    public int Limit { get; init; } = 100;

    public string Cursor { get; init; }

    /// <summary>
    /// Free text defaulting to "asc", unchecked here.
    /// </summary>
    public string Sort { get; init; } = "asc";

    public bool IncludeDeleted { get; init; }
}
