/*
 * Small read-only interfaces that DTOs combine to expose client and event IDs, device ID, creator,
 * client creation time, an optional position with accuracy, and sync state.
 */
using FireDB.Shared.Enums;

namespace FireDB.Shared.Contracts;

public interface IClientIdentified
{
    string ClientId { get; }
    string ClientEventId { get; }
}

public interface IDeviceIdentified
{
    string DeviceId { get; }
}

public interface IAuditableDto
{
    string CreatedBy { get; }
    DateTimeOffset ClientCreatedAtUtc { get; }
}

public interface IGeoTagged
{
    double? Latitude { get; }
    double? Longitude { get; }
    double? AccuracyMeters { get; }
}

public interface ISyncable
{
    SyncState SyncState { get; }
}
