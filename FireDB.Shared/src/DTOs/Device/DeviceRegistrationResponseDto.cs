using System;

namespace FireDB.Shared.DTOs.Device
{
    /// <summary>
    /// Sendeanlage => Tablet
    /// Minimale Antwort fuer die testbare Registrierung eines mobilen FireBuddy-Clients.
    /// </summary>
    public sealed class DeviceRegistrationResponseDto
    {
        public bool Registered { get; init; }

        public string DeviceId { get; init; } = string.Empty;

        public string ClientId { get; init; } = string.Empty;

        /// <summary>
        /// "unknown" is sent whenever the server sets no status.
        /// </summary>
        public string Status { get; init; } = "unknown";

        /// <summary>
        /// Non-nullable, so an unset value serializes as DateTimeOffset.MinValue rather than being
        /// left out.
        /// </summary>
        public DateTimeOffset ServerReceivedAtUtc { get; init; }

        public string? Message { get; init; }
    }
}
