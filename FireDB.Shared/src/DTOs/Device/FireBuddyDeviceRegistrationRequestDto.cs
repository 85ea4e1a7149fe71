/*
 * Registration request from a mobile client with the same properties as
 * DeviceRegistrationRequestDto: ids default to empty strings, version and device details are
 * optional, and the registration time is non-nullable.
 */
using System;

namespace FireDB.Shared.DTOs.Device
{
    public sealed class FireBuddyDeviceRegistrationRequestDto
    {
        public string DeviceId { get; init; } = string.Empty;

        public string ClientId { get; init; } = string.Empty;

        public string? AppVersion { get; init; }

        public string? Platform { get; init; }

        public string? Build { get; init; }

        public string? DeviceModel { get; init; }

        public DateTimeOffset ClientRegisteredAtUtc { get; init; }

    }
}
