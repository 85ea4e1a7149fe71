/*
 * Response to a session claim that gives the device an access token, with the token type
 * defaulting to "bearer", plus its issue time, a vehicle id and an optional FahrzeugKennung.
 */
using System;

namespace FireDB.Shared.DTOs.Device
{
    public sealed class FireBuddyDeviceSessionClaimResponseDto
    {
        public string DeviceId { get; init; } = string.Empty;

        public string ClientId { get; init; } = string.Empty;

        public string AccessToken { get; init; } = string.Empty;

        public string TokenType { get; init; } = "bearer";

        public DateTimeOffset IssuedAtUtc { get; init; }

        public string FahrzeugId { get; init; } = string.Empty;

        public string? FahrzeugKennung { get; init; }
    }
}
