/*
 * Mobile client status that combines registration flags, vehicle details and activity times.
 * Registered, Assigned and HasCredential are separate booleans that default to false, and Status
 * defaults to "unknown". Every vehicle, time, message and incident field is nullable, so readers
 * must handle each being absent.
 */
using System;

namespace FireDB.Shared.DTOs.Device
{
    /// <summary>
    /// Mobile-Client
    /// </summary>
    public sealed class FireBuddyDeviceStatusDto
    {
        public string DeviceId { get; init; } = string.Empty;

        public string ClientId { get; init; } = string.Empty;

        public bool Registered { get; init; }

        public bool Assigned { get; init; }

        public string Status { get; init; } = "unknown";

        public string? FahrzeugId { get; init; }

        public string? FahrzeugKennung { get; init; }

        public string? Fahrzeugart { get; init; }

        public string? FahrzeugKennzeichen { get; init; }

        public DateTimeOffset? LastSeenAtUtc { get; init; }

        public DateTimeOffset? ConfirmedAtUtc { get; init; }

        public string? Message { get; init; }

        public bool HasCredential { get; init; }

        public string? ActiveEinsatznummer { get; init; }
    }
}
