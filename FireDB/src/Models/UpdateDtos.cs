using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FireDB.Models;

// Update payloads: the same fields and JSON names as the create payloads beside them
// (EinsatzDtos.cs, FahrzeugeDtos.cs, DienstDto.cs, BeladungItemDto.cs, PoolAggregateDtos.cs,
// EinsatzberichtDto.cs); the id travels in the path.

public sealed class EinsatzUpdateDto
{
    /// <summary>
    /// Date and time of day are separate fields, and either one may be null on its own.
    /// </summary>
    [JsonPropertyName("einsatzstartdatum")] public DateTime? einsatzstartdatum { get; set; }
    [JsonPropertyName("einsatzstartuhrzeit")] public TimeSpan? einsatzstartuhrzeit { get; set; }
    [JsonPropertyName("einsatzenddatum")] public DateTime? einsatzenddatum { get; set; }
    [JsonPropertyName("einsatzenduhrzeit")] public TimeSpan? einsatzenduhrzeit { get; set; }
    /// <summary>
    /// This string has no initializer. Unlike the other strings here, it stays null unless set.
    /// </summary>
    [JsonPropertyName("einsatzstrasse")] public string einsatzstrasse { get; set; }
    [JsonPropertyName("einsatzpostleitzahl")] public int? einsatzpostleitzahl { get; set; }
    [JsonPropertyName("einsatznummer")] public string einsatznummer { get; set; } = "";
    [JsonPropertyName("einsatzschadenart")] public string einsatzschadenart { get; set; } = "";
    [JsonPropertyName("einsatzort")] public string einsatzort { get; set; } = "";
    [JsonPropertyName("einsatzalarmart")] public string einsatzalarmart { get; set; } = "";
    [JsonPropertyName("einsatzleiter")] public string einsatzleiter { get; set; } = "";
}

public sealed class FahrzeugUpdateDto
{
    [JsonPropertyName("fahrzeug_typ")] public string fahrzeug_typ { get; set; } = "";
    [JsonPropertyName("fahrzeug_kennzeichen")] public string fahrzeug_kennzeichen { get; set; } = "";
    [JsonPropertyName("fahrzeug_kennung")] public string fahrzeug_kennung { get; set; } = "";
    [JsonPropertyName("fahrzeug_klarname")] public string fahrzeug_klarname { get; set; } = "";
    /// <summary>
    /// fahrzeug_aktiv defaults to true, so an update built without setting it sends true.
    /// </summary>
    [JsonPropertyName("fahrzeug_aktiv")] public bool fahrzeug_aktiv { get; set; } = true;
    [JsonPropertyName("fahrzeug_hu_ablauf")] public DateTime? fahrzeug_hu_ablauf { get; set; }
    [JsonPropertyName("ortswehr_id")] public int? ortswehr_id { get; set; }
    [JsonPropertyName("fahrzeug_standort")] public string? fahrzeug_standort { get; set; }
    /// <summary>
    /// This field is JSON text held in a string. It goes out as an escaped string value, not as a
    /// nested object.
    /// </summary>
    [JsonPropertyName("geraetefaecher_json")] public string? geraetefaecher_json { get; set; }
    /// <summary>
    /// The flag and the four slot counts are not nullable. When unset they are sent as false and 0,
    /// never omitted.
    /// </summary>
    [JsonPropertyName("fahrtenbuch_aktiv")] public bool fahrtenbuch_aktiv { get; set; }
    [JsonPropertyName("pa_geraete_kabine_plaetze")] public int pa_geraete_kabine_plaetze { get; set; }
    [JsonPropertyName("pa_geraete_reserve_plaetze")] public int pa_geraete_reserve_plaetze { get; set; }
    [JsonPropertyName("pa_flaschen_plaetze")] public int pa_flaschen_plaetze { get; set; }
    [JsonPropertyName("pa_masken_plaetze")] public int pa_masken_plaetze { get; set; }
}

public sealed class DienstUpdateDto
{
    [JsonPropertyName("dienstnummer")] public string dienstnummer { get; set; } = "";
    [JsonPropertyName("dienstthema")] public string dienstthema { get; set; } = "";
    [JsonPropertyName("dienstart")] public string dienstart { get; set; } = "";
    [JsonPropertyName("dienststartdatum")] public DateTime? dienststartdatum { get; set; }
    [JsonPropertyName("dienststartuhrzeit")] public TimeSpan? dienststartuhrzeit { get; set; }
    [JsonPropertyName("dienstenddatum")] public DateTime? dienstenddatum { get; set; }
    [JsonPropertyName("dienstenduhrzeit")] public TimeSpan? dienstenduhrzeit { get; set; }
    [JsonPropertyName("dienstzug")] public string dienstzug { get; set; } = "";
    [JsonPropertyName("dienstgruppe")] public string dienstgruppe { get; set; } = "";
    [JsonPropertyName("dienstleiter")] public string dienstleiter { get; set; } = "";
}

public sealed class BeladungItemUpdateDto
{
    [JsonPropertyName("beladung_name")] public string beladung_name { get; set; } = "";
    [JsonPropertyName("beladung_hersteller")] public string? beladung_hersteller { get; set; }
    [JsonPropertyName("beladung_typ")] public string? beladung_typ { get; set; }
    [JsonPropertyName("beladung_pruefdatum")] public DateTime? beladung_pruefdatum { get; set; }
    [JsonPropertyName("beladung_ablaufdatum")] public DateTime? beladung_ablaufdatum { get; set; }
    /// <summary>
    /// beladung_eb is sent as false when unset.
    /// </summary>
    [JsonPropertyName("beladung_eb")] public bool beladung_eb { get; set; }
    [JsonPropertyName("beladung_groesse")] public string? beladung_groesse { get; set; }
    [JsonPropertyName("beladung_farbe")] public string? beladung_farbe { get; set; }
    /// <summary>
    /// The count defaults to 1, not 0.
    /// </summary>
    [JsonPropertyName("beladung_anzahl")] public int beladung_anzahl { get; set; } = 1;
    [JsonPropertyName("beladung_geraetefach")] public string? beladung_geraetefach { get; set; }
    [JsonPropertyName("beladung_freitext")] public string? beladung_freitext { get; set; }
}

public sealed class FunkMelderUpdateDto
{
    [JsonPropertyName("funkmelder_typ")] public string funkmelder_typ { get; set; } = string.Empty;
    [JsonPropertyName("ortswehr_name")] public string ortswehr_name { get; set; } = string.Empty;
    [JsonPropertyName("bereitschaftsgruppe")] public string? bereitschaftsgruppe { get; set; }
    /// <summary>
    /// The alarm flags are not nullable, so each unset one is sent as false.
    /// </summary>
    [JsonPropertyName("tageseinzelalarmierung")] public bool tageseinzelalarmierung { get; set; }
    [JsonPropertyName("taucheralarmierung")] public bool taucheralarmierung { get; set; }
    [JsonPropertyName("versorgeralarmierung")] public bool versorgeralarmierung { get; set; }
    [JsonPropertyName("bvdalarmierung")] public bool bvdalarmierung { get; set; }
    [JsonPropertyName("obmalarmierung")] public bool obmalarmierung { get; set; }
    [JsonPropertyName("kbalarmierung")] public bool kbalarmierung { get; set; }
}

public sealed class EinsatzberichtUpdateDto
{
    /// <summary>
    /// Unlike the other update payloads, this one also carries its id in the body.
    /// </summary>
    [JsonPropertyName("einsatzbericht_id")] public string einsatzbericht_id { get; set; } = "";
    [JsonPropertyName("einsatznummer")] public string einsatznummer { get; set; } = "";
    [JsonPropertyName("einsatzschadenart")] public string einsatzschadenart { get; set; } = "";
    [JsonPropertyName("einsatzstrasse")] public string einsatzstrasse { get; set; }
    [JsonPropertyName("einsatzpostleitzahl")] public int? einsatzpostleitzahl { get; set; }
    [JsonPropertyName("einsatzort")] public string einsatzort { get; set; } = "";
    [JsonPropertyName("einsatzstartdatum")] public DateTime? einsatzstartdatum { get; set; }
    [JsonPropertyName("einsatzstartuhrzeit")] public TimeSpan? einsatzstartuhrzeit { get; set; }
    [JsonPropertyName("einsatzenddatum")] public DateTime? einsatzenddatum { get; set; }
    [JsonPropertyName("einsatzenduhrzeit")] public TimeSpan? einsatzenduhrzeit { get; set; }
    [JsonPropertyName("einsatzalarmart")] public string einsatzalarmart { get; set; } = "";
    [JsonPropertyName("einsatzberichttext")] public string einsatzberichttext { get; set; } = "";
    [JsonPropertyName("einsatzleiter")] public string einsatzleiter { get; set; } = "";
    /// <summary>
    /// A null list and an empty list are different JSON values (null versus []).
    /// </summary>
    [JsonPropertyName("teilnehmer_snapshot")] public List<EinsatzberichtTeilnehmerSnapshotDto>? teilnehmer_snapshot { get; set; }
    [JsonPropertyName("pa_snapshot")] public List<EinsatzberichtPaSnapshotDto>? pa_snapshot { get; set; }
    /// <summary>
    /// Vehicles are snapshotted as plain strings, not as DTOs.
    /// </summary>
    [JsonPropertyName("fahrzeuge_snapshot")] public List<string>? fahrzeuge_snapshot { get; set; }
}

/// <summary>
/// A stored report text, found by its incident number; the newest one wins.
/// </summary>
public class EinsatzberichtTextReadDto
{
    /// <summary>
    /// No JsonPropertyName is used, so reading relies on the names as written and on
    /// case-insensitive matching.
    /// </summary>
    public string einsatzberichttext_id { get; set; } = "";
    public string einsatznummer { get; set; } = "";
    public string bericht_text { get; set; } = "";
    public DateTime? created_at { get; set; }
    public DateTime? changed_at { get; set; }
}

/// <summary>
/// One source of the attribute catalogue (a table) with the fields a placeholder can take.
/// </summary>
public sealed class AttributeSourceDto
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("label")] public string Label { get; set; } = "";
    [JsonPropertyName("fields")] public List<AttributeFieldDto> Fields { get; set; } = new();
}

public sealed class AttributeFieldDto
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("label")] public string Label { get; set; } = "";
}

/// <summary>
/// A document template as the template list returns it (several versions per typ).
/// </summary>
public sealed class DokumentVorlageInfo
{
    public string id { get; set; } = "";
    public string typ { get; set; } = "";
    /// <summary>
    /// version is an int, so a missing value reads as 0.
    /// </summary>
    public int version { get; set; }
    public bool active { get; set; }
    public string filename { get; set; } = "";
    public string path { get; set; } = "";
    public bool exists { get; set; }
}
