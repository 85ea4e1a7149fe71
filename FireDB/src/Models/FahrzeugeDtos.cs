/*
 * Vehicle shapes: a create request whose JSON keys are pinned by attributes, and a read result
 * that adds the id and the Ortswehr name and relies on the serializer's naming settings.
 */
using System.Text.Json.Serialization;

namespace FireDB.Models;

public sealed class FahrzeugCreateDto
{
    [JsonPropertyName("fahrzeug_typ")]
    public string fahrzeug_typ { get; set; } = "";

    [JsonPropertyName("fahrzeug_kennzeichen")]
    public string fahrzeug_kennzeichen { get; set; } = "";

    [JsonPropertyName("fahrzeug_kennung")]
    public string fahrzeug_kennung { get; set; } = "";

    [JsonPropertyName("fahrzeug_klarname")]
    public string fahrzeug_klarname { get; set; } = "";

    /// <summary>
    /// New vehicles default to active unless the payload sends false.
    /// </summary>
    [JsonPropertyName("fahrzeug_aktiv")]
    public bool fahrzeug_aktiv { get; set; } = true;

    [JsonPropertyName("fahrzeug_hu_ablauf")]
    public DateTime? fahrzeug_hu_ablauf { get; set; }

    /// <summary>
    /// Optional link to an Ortswehr by number; the read shape adds its name next to it.
    /// </summary>
    [JsonPropertyName("ortswehr_id")]
    public int? ortswehr_id { get; set; }

    [JsonPropertyName("fahrzeug_standort")]
    public string? fahrzeug_standort { get; set; }

    /// <summary>
    /// The compartment layout is kept as a raw JSON string; neither shape parses it.
    /// </summary>
    [JsonPropertyName("geraetefaecher_json")]
    public string? geraetefaecher_json { get; set; }

    /// <summary>
    /// The logbook switch is off by default, so it has to be turned on per vehicle.
    /// </summary>
    [JsonPropertyName("fahrtenbuch_aktiv")]
    public bool fahrtenbuch_aktiv { get; set; } = false;

    /// <summary>
    /// Four PA slot counts, as plain ints that read 0 when the payload omits them.
    /// </summary>
    [JsonPropertyName("pa_geraete_kabine_plaetze")]
    public int pa_geraete_kabine_plaetze { get; set; } = 0;

    [JsonPropertyName("pa_geraete_reserve_plaetze")]
    public int pa_geraete_reserve_plaetze { get; set; } = 0;

    [JsonPropertyName("pa_flaschen_plaetze")]
    public int pa_flaschen_plaetze { get; set; } = 0;

    [JsonPropertyName("pa_masken_plaetze")]
    public int pa_masken_plaetze { get; set; } = 0;
}

public class FahrzeugReadDto
{
    /// <summary>
    /// Only the read shape has fahrzeug_id, so the create request never carries an id.
    /// </summary>
    public string fahrzeug_id { get; set; } = "";
    public string fahrzeug_typ { get; set; } = "";
    public string fahrzeug_kennzeichen { get; set; } = "";
    public string fahrzeug_kennung { get; set; } = "";
    public string fahrzeug_klarname { get; set; } = "";
    public DateTime? fahrzeug_hu_ablauf { get; set; }
    public bool fahrzeug_aktiv { get; set; }

    public int? ortswehr_id { get; set; }
    public string? ortswehr_name { get; set; }
    public string? fahrzeug_standort { get; set; }

    public string? geraetefaecher_json { get; set; }
    public bool fahrtenbuch_aktiv { get; set; }

    public int pa_geraete_kabine_plaetze { get; set; }
    public int pa_geraete_reserve_plaetze { get; set; }
    public int pa_flaschen_plaetze { get; set; }
    public int pa_masken_plaetze { get; set; }
}
