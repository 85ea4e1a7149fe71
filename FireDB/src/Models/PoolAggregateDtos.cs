/*
 * Transfer objects for several API areas: table and column metadata, AbteilungInfo rules and their
 * evaluation result, app info key-value records, AtemschutzProFzg place counts, the Ausbildung
 * folder and file tree, FunkMelder devices and their groups, items with their placement, and pool
 * aggregation, batch creation and assignment from the pool. Classes with JsonPropertyName
 * attributes have fixed JSON names; the rest take their JSON names from the serializer options in
 * use, which matches the snake_case property names only when no naming policy renames them.
 * Create, update and read shapes are kept as separate classes per area.
 */
using System.Text.Json.Serialization;

namespace FireDB.Models;

/// <summary>
/// name has no initializer, so it stays null when the JSON lacks it.
/// </summary>
public class TableInfoDto
{
    public string name { get; set; }
}

public class ColumnInfoDto
{
    public string name { get; set; }
    public string type { get; set; }
}

// ------------------------------------------------------------
// ABTEILUNG_INFO
// ------------------------------------------------------------
public class AbteilungInfoRuleCreateDto
{
    public string mitgliedrolle { get; set; }
    public string trigger_tabelle { get; set; }
    public string trigger_attribut { get; set; }
    public string output_attribut { get; set; }
    public string trigger_mode { get; set; }
    public string trigger_value { get; set; }
    public string nachricht { get; set; }
    /// <summary>
    /// A new rule is active unless the body sends active as false.
    /// </summary>
    public bool active { get; set; } = true;
}

/// <summary>
/// Inherits every rule field of the create DTO and adds the database id, so a read rule can be sent
/// back where a create body is expected.
/// </summary>
public class AbteilungInfoRuleReadDto : AbteilungInfoRuleCreateDto
{
    public long id { get; set; }
}

public class EvaluateResultDto
{
    /// <summary>
    /// messages stays null, not empty, if the response omits it.
    /// </summary>
    public List<string> messages { get; set; }
}


/// <summary>
/// The body holds no key; the key has to reach the server some other way, and AppInfoReadDto
/// returns it alongside the value.
/// </summary>
public class AppInfoUpsertDto
{
    [JsonPropertyName("value")]
    public string value { get; set; } = "";

    [JsonPropertyName("updated_by")]
    public string? updated_by { get; set; }

    [JsonPropertyName("source")]
    public string? source { get; set; }
}

public class AppInfoReadDto
{
    [JsonPropertyName("key")]
    public string key { get; set; } = "";

    [JsonPropertyName("value")]
    public string value { get; set; } = "";

    /// <summary>
    /// updated_at is a DateTime here, while the Ausbildung DTOs carry timestamps as strings.
    /// </summary>
    [JsonPropertyName("updated_at")]
    public DateTime updated_at { get; set; }

    [JsonPropertyName("updated_by")]
    public string? updated_by { get; set; }

    [JsonPropertyName("source")]
    public string? source { get; set; }
}
/// <summary>
/// Four place counts returned as one result object.
/// </summary>
public sealed class AtemschutzProFzgResult
{
    public int PaGeraeteKabinePlaetze { get; set; }
    public int PaGeraeteReservePlaetze { get; set; }
    public int PaFlaschenPlaetze { get; set; }
    public int PaMaskenPlaetze { get; set; }
}
public class AusbildungOrdnerCreateDto
{
    public string name { get; set; } = "";
    public string? parent_id { get; set; }
}

/// <summary>
/// Both fields are nullable, so a body can carry either one alone.
/// </summary>
public class AusbildungOrdnerUpdateDto
{
    public string? name { get; set; }
    public int? sortierung { get; set; }
}

public class AusbildungOrdnerReadDto
{
    public string ordner_id { get; set; } = "";
    public string name { get; set; } = "";
    public string? parent_id { get; set; }
    public int sortierung { get; set; }
    /// <summary>
    /// Counts of child folders and files, delivered with the folder so a listing needs no extra
    /// request.
    /// </summary>
    public int ordner_count { get; set; }
    public int datei_count { get; set; }
    /// <summary>
    /// Timestamps stay strings here and are passed on without parsing.
    /// </summary>
    public string? created_at { get; set; }
    public string? updated_at { get; set; }
}

public class AusbildungDateiReadDto
{
    public string datei_id { get; set; } = "";
    public string name { get; set; } = "";
    public string original_filename { get; set; } = "";
    public string? ordner_id { get; set; }
    public string? content_type { get; set; }
    /// <summary>
    /// size_bytes is long, so sizes above the int range still fit.
    /// </summary>
    public long size_bytes { get; set; }
    public int sortierung { get; set; }
    public string? download_url { get; set; }
    public string? created_at { get; set; }
    public string? updated_at { get; set; }
}

/// <summary>
/// One folder view: the folder itself, the breadcrumbs list of folders, and its direct subfolders
/// and files; every list starts empty, never null.
/// </summary>
public class AusbildungOrdnerInhaltDto
{
    public AusbildungOrdnerReadDto? current_ordner { get; set; }
    public List<AusbildungOrdnerReadDto> breadcrumbs { get; set; } = [];
    public List<AusbildungOrdnerReadDto> ordner { get; set; } = [];
    public List<AusbildungDateiReadDto> dateien { get; set; } = [];
}
/// <summary>
/// Only the fields above mitglied_id carry JsonPropertyName; mitglied_id and the two name fields
/// follow the serializer's naming policy.
/// </summary>
public sealed class FunkMelderCreateDto
{
    [JsonPropertyName("funkmelder_id")]
    public string funkmelder_id { get; set; } = string.Empty;

    [JsonPropertyName("funkmelder_typ")]
    public string funkmelder_typ { get; set; } = string.Empty;

    [JsonPropertyName("ortswehr_name")]
    public string ortswehr_name { get; set; } = string.Empty;

    [JsonPropertyName("bereitschaftsgruppe")]
    public string? bereitschaftsgruppe { get; set; }

    [JsonPropertyName("tageseinzelalarmierung")]
    public bool tageseinzelalarmierung { get; set; }

    [JsonPropertyName("taucheralarmierung")]
    public bool taucheralarmierung { get; set; }

    [JsonPropertyName("versorgeralarmierung")]
    public bool versorgeralarmierung { get; set; }

    [JsonPropertyName("bvdalarmierung")]
    public bool bvdalarmierung { get; set; }

    [JsonPropertyName("obmalarmierung")]
    public bool obmalarmierung { get; set; }

    [JsonPropertyName("kbalarmierung")]
    public bool kbalarmierung { get; set; }

    [JsonPropertyName("zugewiesen_zu")]
    public string? zugewiesen_zu { get; set; }

    [JsonPropertyName("pool")]
    public bool pool { get; set; }

    public string? mitglied_id { get; set; }
    public string? mitgliedvorname { get; set; }
    public string? mitgliednachname { get; set; }
}

/// <summary>
/// No attributes at all, so every JSON name here depends on the serializer options matching these
/// property names.
/// </summary>
public sealed class FunkMelderReadDto
{
    public string funkmelder_id { get; set; } = string.Empty;
    public string funkmelder_typ { get; set; } = string.Empty;
    public string ortswehr_name { get; set; } = string.Empty;

    public string? bereitschaftsgruppe { get; set; }

    public bool tageseinzelalarmierung { get; set; }
    public bool taucheralarmierung { get; set; }
    public bool versorgeralarmierung { get; set; }
    public bool bvdalarmierung { get; set; }
    public bool obmalarmierung { get; set; }
    public bool kbalarmierung { get; set; }

    public string? zugewiesen_zu { get; set; }
    public bool pool { get; set; }

    public string? mitglied_id { get; set; }
    public string? mitgliedvorname { get; set; }
    public string? mitgliednachname { get; set; }
}

public sealed class FunkmelderGruppeCreateDto
{
    [JsonPropertyName("gruppe_typ")]
    public string gruppe_typ { get; set; } = string.Empty;
    [JsonPropertyName("gruppe_name")]
    public string gruppe_name { get; set; } = string.Empty;
    [JsonPropertyName("sort_order")]
    public int sort_order { get; set; }
    /// <summary>
    /// A new group is active unless the body says otherwise.
    /// </summary>
    [JsonPropertyName("active")]
    public bool active { get; set; } = true;
}

public sealed class FunkmelderGruppeReadDto
{
    [JsonPropertyName("gruppe_id")]
    public string gruppe_id { get; set; } = string.Empty;
    [JsonPropertyName("gruppe_typ")]
    public string gruppe_typ { get; set; } = string.Empty;
    [JsonPropertyName("gruppe_name")]
    public string gruppe_name { get; set; } = string.Empty;
    [JsonPropertyName("sort_order")]
    public int sort_order { get; set; }
    [JsonPropertyName("active")]
    public bool active { get; set; }
}

/// <summary>
/// Read and update selections share the same two id lists, so a selection read from the server can
/// be copied straight into an update body.
/// </summary>
public sealed class FunkmelderGruppenSelectionReadDto
{
    [JsonPropertyName("alarmierungsgruppe_ids")]
    public List<string> alarmierungsgruppe_ids { get; set; } = [];
    [JsonPropertyName("bereitschaftsgruppe_ids")]
    public List<string> bereitschaftsgruppe_ids { get; set; } = [];
}

public sealed class FunkmelderGruppenSelectionUpdateDto
{
    [JsonPropertyName("alarmierungsgruppe_ids")]
    public List<string> alarmierungsgruppe_ids { get; set; } = [];
    [JsonPropertyName("bereitschaftsgruppe_ids")]
    public List<string> bereitschaftsgruppe_ids { get; set; } = [];
}
public class ItemDto
{
    public Guid item_id { get; set; }
    public string gruppe { get; set; } = "";
    public string typ { get; set; } = "";
    public string? hersteller { get; set; }
    public string? modell { get; set; }
    public string? groesse { get; set; }
    public int? beschaffungsjahr { get; set; }
    public string? barcode { get; set; }
    public DateTime created_at { get; set; }
    public DateTime updated_at { get; set; }
    /// <summary>
    /// placement is null when the item is sent without placement data.
    /// </summary>
    public PlacementDto? placement { get; set; }
}

public class PlacementDto
{
    public Guid item_id { get; set; }
    public string location_type { get; set; } = "";
    /// <summary>
    /// location_id is nullable while location_type is always a string, so a placement may name a
    /// location type without an id.
    /// </summary>
    public string? location_id { get; set; }
    public DateTime updated_at { get; set; }
}

// --- Pool-Aggregation ---
public class PoolAggregateRowDto
{
    public string? hersteller { get; set; }
    public string? modell { get; set; }
    public string? groesse { get; set; }
    public string? barcode { get; set; }
    public string gruppe { get; set; } = "";
    public string typ { get; set; } = "";
    /// <summary>
    /// anzahl is the count of items sharing this combination of gruppe, typ, hersteller, modell,
    /// groesse and barcode.
    /// </summary>
    public int anzahl { get; set; }
}

// --- Anlegen ---
public class BatchCreateBody
{
    public string gruppe { get; set; } = "";
    public string typ { get; set; } = "";
    public string? hersteller { get; set; }
    public string? modell { get; set; }
    public string? groesse { get; set; }          // immer String für API
    public int? beschaffungsjahr { get; set; }
    public string? barcode { get; set; }
    /// <summary>
    /// count defaults to 1, so a body that omits it asks for a single item.
    /// </summary>
    public int count { get; set; } = 1;
    /// <summary>
    /// Each body gets its own dictionary with "type" set to "pool", so changing one body's start
    /// location never touches another's.
    /// </summary>
    public Dictionary<string, string> initial_location { get; set; } =
        new() { ["type"] = "pool" };
}

// --- Vergabe aus Pool ---
public class AssignFromPoolBody
{
    public string gruppe { get; set; } = "";
    public string typ { get; set; } = "";
    /// <summary>
    /// mitglied_id defaults to an empty string, not null, when it is not set.
    /// </summary>
    public string mitglied_id { get; set; } = "";
    public string? hersteller { get; set; }
    public string? modell { get; set; }
    public string? groesse { get; set; }
    public string? barcode { get; set; }
}
