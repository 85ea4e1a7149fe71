/*
 * Holds an incident number and when it was selected; both default to null.
 */
using System;

namespace FireDB.Shared.DTOs.Device
{
    /// <summary>
    /// Laufender Einsatzkontext (Disponent)
    /// </summary>
    public sealed class FireBuddyActiveIncidentSessionDto
    {
        public string? Einsatznummer { get; init; }

        public DateTimeOffset? SelectedAtUtc { get; init; }
    }
}
