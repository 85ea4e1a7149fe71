using FireDB.Shared.Enums;
using FireDB.Shared.Contracts;

namespace FireDB.Shared.DTOs.FirstGlimpse;

/// <summary>
/// Represents an Erste-Sichtung (first situational assessment) event.
/// </summary>
public sealed record FirstGlimpseLageReadDto : IClientIdentified, IDeviceIdentified, IAuditableDto, IGeoTagged, ISyncable
{
    /// <summary>Server-assigned identifier.</summary>
    public string ServerId { get; init; } = string.Empty;

    /// <summary>
    /// ClientId and ClientEventId are echoed from the create payload so a client can match this
    /// record to its local copy.
    /// </summary>
    public string ClientId { get; init; } = string.Empty;

    public string ClientEventId { get; init; } = string.Empty;

    /// <summary>Einsatznummer or operational reference number.</summary>
    public string Einsatznummer { get; init; } = string.Empty;

    /// <summary>
    /// Free-text situation summary (Kurzlage).
    /// </summary>
    public string Kurzlage { get; init; } = string.Empty;

    // IAuditableDto
    public string CreatedBy { get; init; } = string.Empty;

    // IDeviceIdentified
    public string DeviceId { get; init; } = string.Empty;
    /// <summary>
    /// Device clock at creation; ServerCreatedAtUtc stays null until the server has stored the
    /// event.
    /// </summary>
    public DateTimeOffset ClientCreatedAtUtc { get; init; }

    // ISyncable
    public DateTimeOffset? ServerCreatedAtUtc { get; init; }

    // IGeoTagged
    public double? Latitude { get; init; }
    public double? Longitude { get; init; }
    public double? AccuracyMeters { get; init; }

    /// <summary>
    /// Carries the sync progress of this event alongside the server timestamps.
    /// </summary>
    public SyncState SyncState { get; init; }
}
