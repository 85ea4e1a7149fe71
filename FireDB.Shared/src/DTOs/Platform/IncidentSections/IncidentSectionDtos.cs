/*
 * Defines the JSON shapes for an incident's section board: a read model where a board holds
 * sections, each section holds vehicles, and a separate list holds unassigned vehicles. It also
 * defines a save request that lists sections with vehicle ids only, a finalize request and a
 * member search result. Each property maps to a fixed snake_case JSON name through
 * JsonPropertyName, so renaming a C# property leaves the wire format unchanged, while editing an
 * attribute string changes it. All properties are init-only, so an instance cannot change after it
 * is deserialized or built.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Platform.IncidentSections;

/// <summary>
/// Read model of a whole board; sections and unassigned vehicles default to empty lists, so a
/// payload that omits those fields still yields non-null collections.
/// </summary>
public sealed class IncidentSectionBoardDto
{
    [JsonPropertyName("incident_id")]
    public string IncidentId { get; init; } = string.Empty;

    [JsonPropertyName("einsatznummer")]
    public string Einsatznummer { get; init; } = string.Empty;

    [JsonPropertyName("incident_commander_display_name")]
    public string? IncidentCommanderDisplayName { get; init; }

    /// <summary>
    /// Plain integer with no checks here; the save request carries its own integer expected_version
    /// rather than reusing this property.
    /// </summary>
    [JsonPropertyName("version")]
    public int Version { get; init; }

    /// <summary>
    /// Nullable, so a missing or null timestamp stays null instead of becoming
    /// DateTimeOffset.MinValue.
    /// </summary>
    [JsonPropertyName("updated_at_utc")]
    public DateTimeOffset? UpdatedAtUtc { get; init; }

    [JsonPropertyName("updated_by")]
    public string? UpdatedBy { get; init; }

    [JsonPropertyName("is_finalized")]
    public bool IsFinalized { get; init; }

    [JsonPropertyName("sections")]
    public IReadOnlyList<IncidentSectionDto> Sections { get; init; } =
        [];

    [JsonPropertyName("unassigned_vehicles")]
    public IReadOnlyList<IncidentSectionVehicleDto> UnassignedVehicles { get; init; } =
        [];
}

/// <summary>
/// One section as read back; unlike the save shape, SectionId is a non-nullable string and vehicles
/// are embedded as full objects rather than ids.
/// </summary>
public sealed class IncidentSectionDto
{
    [JsonPropertyName("section_id")]
    public string SectionId { get; init; } = string.Empty;

    [JsonPropertyName("incident_id")]
    public string IncidentId { get; init; } = string.Empty;

    [JsonPropertyName("einsatznummer")]
    public string Einsatznummer { get; init; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("display_order")]
    public int DisplayOrder { get; init; }

    [JsonPropertyName("leader_member_id")]
    public string? LeaderMemberId { get; init; }

    [JsonPropertyName("leader_display_name")]
    public string? LeaderDisplayName { get; init; }

    [JsonPropertyName("radio_channel")]
    public string? RadioChannel { get; init; }

    [JsonPropertyName("assignment_text")]
    public string? AssignmentText { get; init; }

    /// <summary>
    /// Takes the literal "Aktiv" only when the JSON omits status; an explicit JSON null still sets
    /// null despite the non-nullable type.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; init; } = "Aktiv";

    [JsonPropertyName("vehicles")]
    public IReadOnlyList<IncidentSectionVehicleDto> Vehicles { get; init; } =
        [];
}

/// <summary>
/// Vehicle shape used both inside sections and in the board's unassigned list; each int field reads
/// as 0 when absent, and nothing here ties the counts to one another.
/// </summary>
public sealed class IncidentSectionVehicleDto
{
    [JsonPropertyName("vehicle_id")]
    public string VehicleId { get; init; } = string.Empty;

    [JsonPropertyName("kennung")]
    public string Kennung { get; init; } = string.Empty;

    [JsonPropertyName("fahrzeugart")]
    public string Fahrzeugart { get; init; } = string.Empty;

    [JsonPropertyName("klarname")]
    public string? Klarname { get; init; }

    [JsonPropertyName("standort")]
    public string? Standort { get; init; }

    [JsonPropertyName("fahrzeugfuehrer")]
    public string? Fahrzeugfuehrer { get; init; }

    [JsonPropertyName("staerke")]
    public int Staerke { get; init; }

    [JsonPropertyName("fuehrungskraefte")]
    public int Fuehrungskraefte { get; init; }

    [JsonPropertyName("mannschaft_staerke")]
    public int MannschaftStaerke { get; init; }

    [JsonPropertyName("pa_traeger")]
    public int PaTraeger { get; init; }

    [JsonPropertyName("fms_status")]
    public int FmsStatus { get; init; }

    [JsonPropertyName("status")]
    public string? Status { get; init; }

    [JsonPropertyName("assigned_at_utc")]
    public DateTimeOffset? AssignedAtUtc { get; init; }
}

/// <summary>
/// Write shape for a board; it has no is_finalized or unassigned list, and sections refer to
/// vehicles only by id.
/// </summary>
public sealed class IncidentSectionSaveRequestDto
{
    [JsonPropertyName("expected_version")]
    public int ExpectedVersion { get; init; }

    [JsonPropertyName("incident_commander_display_name")]
    public string? IncidentCommanderDisplayName { get; init; }

    [JsonPropertyName("updated_by")]
    public string? UpdatedBy { get; init; }

    [JsonPropertyName("sections")]
    public IReadOnlyList<IncidentSectionSaveSectionDto> Sections { get; init; } =
        [];
}

/// <summary>
/// SectionId is nullable here, so a section can be sent without an id, whereas the read model
/// always carries a string id.
/// </summary>
public sealed class IncidentSectionSaveSectionDto
{
    [JsonPropertyName("section_id")]
    public string? SectionId { get; init; }

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("display_order")]
    public int DisplayOrder { get; init; }

    [JsonPropertyName("leader_member_id")]
    public string? LeaderMemberId { get; init; }

    [JsonPropertyName("leader_display_name")]
    public string? LeaderDisplayName { get; init; }

    [JsonPropertyName("radio_channel")]
    public string? RadioChannel { get; init; }

    [JsonPropertyName("assignment_text")]
    public string? AssignmentText { get; init; }

    [JsonPropertyName("vehicle_ids")]
    public IReadOnlyList<string> VehicleIds { get; init; } =
        [];
}

/// <summary>
/// Carries only who finalized, with no version or section data.
/// </summary>
public sealed class IncidentSectionFinalizeRequestDto
{
    [JsonPropertyName("finalized_by")]
    public string? FinalizedBy { get; init; }
}

public sealed class IncidentSectionMemberSearchResultDto
{
    [JsonPropertyName("member_id")]
    public string MemberId { get; init; } = string.Empty;

    [JsonPropertyName("display_name")]
    public string DisplayName { get; init; } = string.Empty;

    [JsonPropertyName("dienstgrad")]
    public string? Dienstgrad { get; init; }
}
