using System.Text.Json.Serialization;

namespace FELIS.Module.Models;

/// <summary>
/// Only einsatznummer is required; the address fields may be null.
/// </summary>
public sealed class FelisEinsatzGetOrCreateDto
{
    public string einsatznummer { get; set; } = "";
    public string? einsatzschadenart { get; set; }
    public string? einsatzstrasse { get; set; }
    public string? einsatzpostleitzahl { get; set; }
    public string? einsatzort { get; set; }
}

/// <summary>
/// Property names are the JSON keys as written, so the mix of felis_ and plain names must match the
/// server exactly; renaming one changes the key sent.
/// </summary>
public sealed class FelisEinsatzUpdateDto
{
    public string? felis_einsatzschadenart { get; set; }
    public string? felis_einsatzstrasse { get; set; }
    public string? einsatzort { get; set; }
    public string? einsatzpostleitzahl { get; set; }
    public string? einsatzleiter { get; set; }
    public string? einsatzlage { get; set; }
    public string? einsatzinfo { get; set; }
}

/// <summary>
/// Lower-case names bind by their literal spelling; only the action fields below use
/// JsonPropertyName because their C# names differ from the wire names.
/// </summary>
public sealed class FelisEinsatzReadDto
{
    public string id { get; set; } = "";
    public string einsatznummer { get; set; } = "";
    public string? felis_einsatzschadenart { get; set; }
    public string? felis_einsatzstrasse { get; set; }
    public string? einsatzort { get; set; }
    public string? einsatzpostleitzahl { get; set; }
    public string? einsatzleiter { get; set; }
    public string? einsatzlage { get; set; }
    public string? einsatzinfo { get; set; }

    public string? status { get; set; }

    /// <summary>
    /// Null while the incident is not marked closed.
    /// </summary>
    public DateTimeOffset? abgeschlossen_utc { get; set; }
    public DateTimeOffset? created_at { get; set; }
    public DateTimeOffset? updated_at { get; set; }


    // Aktionen
    [JsonPropertyName("action_a_started")]
    public bool ActionAStarted { get; set; }

    [JsonPropertyName("action_b_status4_seen")]
    public bool ActionBStatus4Seen { get; set; }

    [JsonPropertyName("action_c_completed")]
    public bool ActionCCompleted { get; set; }

    /// <summary>
    /// Each flag has a matching timestamp, null until that action is recorded.
    /// </summary>
    [JsonPropertyName("action_a_started_utc")]
    public DateTimeOffset? ActionAStartedUtc { get; set; }

    [JsonPropertyName("action_b_status4_seen_utc")]
    public DateTimeOffset? ActionBStatus4SeenUtc { get; set; }

    [JsonPropertyName("action_c_completed_utc")]
    public DateTimeOffset? ActionCCompletedUtc { get; set; }
}

public sealed class FelisEinsatzGetOrCreateResponseDto
{
    /// <summary>
    /// Initialized so record is never null even when the response omits it.
    /// </summary>
    public FelisEinsatzReadDto record { get; set; } = new();
    public bool created { get; set; }
}

public sealed class FelisEinsatzFahrzeugDetailsUpsertDto
{
    public string einsatznummer { get; set; } = "";
    public string fahrzeug_id { get; set; } = "";
    public string fahrzeug_kennung { get; set; } = "";
    public string fahrzeug_typ { get; set; } = "";
    public string fahrzeugfuehrer { get; set; } = "";
    public string abschnitt { get; set; } = "";
    public int staerke { get; set; }
    public int pa_traeger { get; set; }
}

#if SECOND_COPY
public sealed class FelisEinsatzFahrzeugEventCreateDto
{
    public string einsatznummer { get; set; } = "";
    public string fahrzeug_id { get; set; } = "";
    public string fahrzeug_kennung { get; set; } = "";
    public string fahrzeug_typ { get; set; } = "";
    /// <summary>
    /// Defaults to status_change, so callers sending a status update only need fms_status.
    /// </summary>
    public string event_type { get; set; } = "status_change";
    public int fms_status { get; set; }
    /// <summary>
    /// Left at DateTimeOffset.MinValue unless the caller assigns it.
    /// </summary>
    public DateTimeOffset event_utc { get; set; }
    /// <summary>
    /// Sent as a raw JSON string, while the journal read DTO receives meta_json as a dictionary.
    /// </summary>
    public string? meta_json { get; set; }
}
#endif

public sealed class FelisEinsatzBoundVehicleReadDto
{
    public string einsatznummer { get; set; } = "";
    public string fahrzeug_id { get; set; } = "";
    public string fahrzeug_kennung { get; set; } = "";
    public string fahrzeug_typ { get; set; } = "";

    /// <summary>
    /// Unlike FahrzeugListDto, the status here is non-nullable and reads as 0 when absent.
    /// </summary>
    public int fms_status { get; set; }
    public DateTimeOffset? bound_at_utc { get; set; }

    public string? fahrzeugfuehrer { get; set; }
    public int fuehrungskraefte { get; set; }
    public int mannschaft_staerke { get; set; }
    public int staerke { get; set; }
    public int pa_traeger { get; set; }
}
