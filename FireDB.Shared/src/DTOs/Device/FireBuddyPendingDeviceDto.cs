/*
 * Describes a device whose Status defaults to "pending" rather than "unknown" as in the other
 * status types. Platform, version, build, model, vehicle id and both timestamps are optional and
 * default to null.
 */
using System;

namespace FireDB.Shared.DTOs.Device
{
    public sealed class FireBuddyPendingDeviceDto
    {
        public string DeviceId { get; init; } = string.Empty;

        public string ClientId { get; init; } = string.Empty;

        public string Status { get; init; } = "pending";

        public string? Platform { get; init; }

        public string? AppVersion { get; init; }

        public string? Build { get; init; }

        public string? DeviceModel { get; init; }

        public string? FahrzeugId { get; init; }

        public DateTimeOffset? LastSeenAtUtc { get; init; }

        public DateTimeOffset? ConfirmedAtUtc { get; init; }
    }
}
