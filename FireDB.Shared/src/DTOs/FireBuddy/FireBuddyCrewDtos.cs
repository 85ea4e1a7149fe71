/*
 * Defines the data shapes exchanged for vehicle crew assignments and operation sections, as
 * init-only property bags with no behaviour of their own. The create and update requests carry a
 * vehicle id and an optional Funktion and AtemschutzRolle. The assignment, availability and
 * release-result objects add display names, timestamps and release details. Non-nullable strings
 * default to empty and optional values stay null, so a freshly built object is never missing a
 * required string.
 */
namespace FireDB.Shared.DTOs.FireBuddy;

public sealed class FireBuddyCrewCreateRequestDto
{
    public string FahrzeugId { get; init; } = string.Empty;
    public string MitgliedId { get; init; } = string.Empty;
    public string? Funktion { get; init; }
    public string? AtemschutzRolle { get; init; }
}

/// <summary>
/// Unlike the create request, this one carries no MitgliedId, so only the vehicle, Funktion and
/// AtemschutzRolle can be supplied through it.
/// </summary>
public sealed class FireBuddyCrewUpdateRequestDto
{
    public string FahrzeugId { get; init; } = string.Empty;
    public string? Funktion { get; init; }
    public string? AtemschutzRolle { get; init; }
}

public sealed class FireBuddyCrewAssignmentDto
{
    public string Id { get; init; } = string.Empty;
    public string Einsatznummer { get; init; } = string.Empty;
    public string FahrzeugId { get; init; } = string.Empty;
    public string? FahrzeugKennung { get; init; }
    public string MitgliedId { get; init; } = string.Empty;
    public string Anzeigename { get; init; } = string.Empty;
    public string? Funktion { get; init; }
    public string? Dienstgrad { get; init; }
    public string? AtemschutzRolle { get; init; }
    /// <summary>
    /// Status defaults to "Aktiv" while IsActive defaults to false; they are separate properties
    /// and neither is derived from the other here.
    /// </summary>
    public string Status { get; init; } = "Aktiv";
    public bool IsActive { get; init; }
    public string? ReleaseReason { get; init; }
    public DateTimeOffset? ReleasedAtUtc { get; init; }
    public string? ReleasedByDeviceId { get; init; }
    public string? ReleasedFromDevice { get; init; }
    public DateTimeOffset? ClosedAtUtc { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
}

public sealed class FireBuddyCrewAvailabilityDto
{
    public string MitgliedId { get; init; } = string.Empty;
    public string Anzeigename { get; init; } = string.Empty;
    public string? Dienstgrad { get; init; }
    /// <summary>
    /// IsAvailable is a standalone flag; nothing in this class ties it to whether the Assigned*
    /// fields are filled.
    /// </summary>
    public bool IsAvailable { get; init; }
    public string? AssignedEinsatznummer { get; init; }
    public string? AssignedFahrzeugId { get; init; }
    public string? AssignedFahrzeugKennung { get; init; }
    public string? AssignedFunktion { get; init; }
    public DateTimeOffset? AssignedSinceUtc { get; init; }
}

public sealed class FireBuddyCrewReleaseRequestDto
{
    public string? Reason { get; init; }
    public string? DeviceId { get; init; }
}

public sealed class FireBuddyCrewReleaseResultDto
{
    public string FahrzeugId { get; init; } = string.Empty;
    public string? FahrzeugKennung { get; init; }
    /// <summary>
    /// These release fields are non-null strings defaulting to empty, unlike the nullable release
    /// fields on the assignment object.
    /// </summary>
    public string ReleaseReason { get; init; } = string.Empty;
    public string ReleasedBy { get; init; } = string.Empty;
    public string ReleasedByDeviceId { get; init; } = string.Empty;
    public string ReleasedFromDevice { get; init; } = string.Empty;
    public DateTimeOffset ReleasedAt { get; init; }
    /// <summary>
    /// Two independent counters; no relation between them or to a total is enforced here.
    /// </summary>
    public int ReleasedCount { get; init; }
    public int AlreadyInactiveCount { get; init; }
}

public sealed class FireBuddyEinsatzabschnittDto
{
    public string AbschnittId { get; init; } = string.Empty;
    public string Einsatznummer { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string? Beschreibung { get; init; }
    public string? LeiterMitgliedId { get; init; }
    public string? LeiterAnzeigename { get; init; }
    public string? Funkkanal { get; init; }
    /// <summary>
    /// The default is a readable German sentence rather than a short code like the assignment's
    /// "Aktiv".
    /// </summary>
    public string Status { get; init; } = "Noch kein Einsatzabschnitt zugewiesen";
    /// <summary>
    /// Initialised to an empty collection, so it is not null unless explicitly set to null.
    /// </summary>
    public IReadOnlyList<FireBuddyEinsatzabschnittFahrzeugDto> AssignedFahrzeuge { get; init; } = [];
    public DateTimeOffset? CreatedAtUtc { get; init; }
    public DateTimeOffset? UpdatedAtUtc { get; init; }
}
