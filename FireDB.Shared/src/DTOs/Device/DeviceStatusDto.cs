/*
 * Read-only snapshot of a registered tablet: two ids, a status text defaulting to "unknown" and an
 * optional last contact time.
 */
using System;

namespace FireDB.Shared.DTOs.Device
{
    /// <summary>
    /// Minimaler lesbarer Status eines registrierten Tablets.
    /// </summary>
    public sealed class DeviceStatusDto
    {
        public string DeviceId { get; init; } = string.Empty;

        public string ClientId { get; init; } = string.Empty;

        public string Status { get; init; } = "unknown";

        public DateTimeOffset? LastContactUtc { get; init; }
    }
}
