using System;

namespace FireDB.Shared.DTOs.Device
{
    /// <summary>
    /// Tablet => Sendeanlage
    /// Minimale Registrierungsanfrage fuer die Sendeanlage.
    /// Dieses Paket kennt noch keine API-Key-Pruefung oder Fahrzeuglogik.
    /// </summary>
    public sealed class DeviceRegistrationRequestDto
    {
        /// <summary>
        /// Defaults to empty rather than null, so a request without this field still binds and must
        /// be checked for emptiness.
        /// </summary>
        public string DeviceId { get; init; } = string.Empty;

        public string ClientId { get; init; } = string.Empty;

        public string? AppVersion { get; init; }

        public string? Platform { get; init; }

        public string? Build { get; init; }

        public string? DeviceModel { get; init; }

        /// <summary>
        /// Non-nullable: a missing value arrives as DateTimeOffset.MinValue, not null.
        /// </summary>
        public DateTimeOffset ClientRegisteredAtUtc { get; init; }
    }
}
