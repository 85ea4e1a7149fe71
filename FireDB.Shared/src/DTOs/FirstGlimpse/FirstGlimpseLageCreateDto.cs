using FireDB.Shared.Contracts;

namespace FireDB.Shared.DTOs.FirstGlimpse;

/// <summary>
/// Payload that a client sends to create a new Erste-Sichtung event.
/// </summary>
public sealed record FirstGlimpseLageCreateDto : IClientIdentified, IDeviceIdentified, IAuditableDto, IGeoTagged
{
    /// <summary>
    /// Together with ClientEventId, identifies the event as the client created it, before any
    /// server id exists.
    /// </summary>
    public string ClientId { get; init; } = string.Empty;

    public string ClientEventId { get; init; } = string.Empty;

    /// <summary>Einsatznummer or incident reference number.</summary>
    public string Einsatznummer { get; init; } = string.Empty;

    /// <summary>Brief situational report text (Kurzlage).</summary>
    public string Kurzlage { get; init; } = string.Empty;

    // IAuditableDto
    public string CreatedBy { get; init; } = string.Empty;

    // IDeviceIdentified
    public string DeviceId { get; init; } = string.Empty;
    /// <summary>
    /// Time on the device at creation, which can differ from when the server receives it.
    /// </summary>
    public DateTimeOffset ClientCreatedAtUtc { get; init; }

    // IGeoTagged
    public double? Latitude { get; init; }
    /// <summary>
    /// Latitude and Longitude are both null when the device had no position fix.
    /// </summary>
    public double? Longitude { get; init; }
    public double? AccuracyMeters { get; init; }
}
