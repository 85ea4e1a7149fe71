/*
 * Data shapes for Einsatzbericht records and for the rules that fill report placeholders. An
 * attribute catalog lists sources; a mapping rule binds one placeholder either to Source.Field or,
 * when Source is "manual", to free input; a mapping is read together with its Typ but written back
 * with its Rules alone. Reports are created and read with three optional snapshot lists:
 * participants, PA entries and vehicle strings. Key naming is mixed, since some properties pin
 * lowercase keys with JsonPropertyName while others rely on their own names.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FireDB.Models
{
    public sealed class AttributeCatalogResponseDto
    {
        /// <summary>
        /// The property is PascalCase but its key is pinned to "sources"; AttributeSourceDto
        /// defines each entry.
        /// </summary>
        [JsonPropertyName("sources")]
        public List<AttributeSourceDto> Sources { get; set; } = new();
    }

    public class MappingRuleDto
    {
        /// <summary>
        /// No JsonPropertyName here, so with default serializer options the keys are the PascalCase
        /// names Placeholder, Source, Field and Editable.
        /// </summary>
        public string Placeholder { get; set; } = "";
        public string Source { get; set; } = "";
        public string Field { get; set; } = "";
        public bool Editable { get; set; }

        /// <summary>
        /// Case-sensitive compare against "manual". Example: Placeholder "{ORT}", Source "manual",
        /// Editable true gives "{ORT}  ←  freie Eingabe   (editierbar)"; Source "einsatz", Field
        /// "ort", Editable false gives "{ORT}  ←  einsatz.ort". A Source of "Manual" takes the
        /// second branch.
        /// </summary>
        public string Display =>
            Source == "manual"
                ? $"{Placeholder}  ←  freie Eingabe" + (Editable ? "   (editierbar)" : "")
                : $"{Placeholder}  ←  {Source}.{Field}" + (Editable ? "   (editierbar)" : "");
    }

    public sealed class MappingGetResponseDto
    {
        [JsonPropertyName("typ")]
        public string Typ { get; set; } = "";

        [JsonPropertyName("rules")]
        public List<MappingRuleDto> Rules { get; set; } = new();
    }

    /// <summary>
    /// The put body carries rules only; the Typ from the get response is not part of it.
    /// </summary>
    public sealed class MappingPutRequestDto
    {
        [JsonPropertyName("rules")]
        public List<MappingRuleDto> Rules { get; set; } = new();
    }

    public class EinsatzberichtTeilnehmerSnapshotDto
    {
        public Guid mitglied_id { get; set; }
        public string mitglied_vorname { get; set; } = string.Empty;
        public string mitglied_nachname { get; set; } = string.Empty;
        public string funktion { get; set; } = string.Empty;
        /// <summary>
        /// The vehicle id is an int? here, while EinsatzberichtFahrzeugSnapshotDto keeps it as a
        /// string, so moving a value between the two needs a conversion.
        /// </summary>
        public int? fahrzeug_id { get; set; }
        public string fahrzeug_kennung { get; set; }
        public string fahrzeug_typ { get; set; }
        public bool pa_getragen { get; set; }
    }

    public sealed class EinsatzberichtPaSnapshotDto
    {
        public Guid mitglied_id { get; set; }
        public string mitglied_vorname { get; set; }
        public string mitglied_nachname { get; set; }
        /// <summary>
        /// pageraet_id and pa_maske_id are plain ints, so a missing key deserializes as 0, not
        /// null.
        /// </summary>
        public int pageraet_id { get; set; }
        public int pa_maske_id { get; set; }
        public DateTime? created_at { get; set; }
    }

    /// <summary>
    /// A named List subclass; the second constructor copies the given sequence into the new list.
    /// </summary>
    public class EinsatzberichtTeilnehmerSnapshotListDto : List<EinsatzberichtTeilnehmerSnapshotDto>
    {
        public EinsatzberichtTeilnehmerSnapshotListDto() { }
        public EinsatzberichtTeilnehmerSnapshotListDto(IEnumerable<EinsatzberichtTeilnehmerSnapshotDto> collection) : base(collection) { }
    }

    public sealed class EinsatzberichtFahrzeugSnapshotDto
    {
        [JsonPropertyName("fahrzeug_id")]
        public string fahrzeug_id { get; set; }
        [JsonPropertyName("fahrzeug_typ")]
        public string fahrzeug_typ { get; set; }
        [JsonPropertyName("fahrzeug_kennung")]
        public string fahrzeug_kennung { get; set; }
    }

    public sealed class EinsatzberichtCreateDto
    {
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
        /// The three snapshot lists are nullable with no initializer, so an omitted key leaves
        /// null, which differs from an empty list. fahrzeuge_snapshot holds plain strings, not
        /// EinsatzberichtFahrzeugSnapshotDto objects.
        /// </summary>
        [JsonPropertyName("teilnehmer_snapshot")] public List<EinsatzberichtTeilnehmerSnapshotDto>? teilnehmer_snapshot { get; set; }
        [JsonPropertyName("pa_snapshot")] public List<EinsatzberichtPaSnapshotDto>? pa_snapshot { get; set; }
        [JsonPropertyName("fahrzeuge_snapshot")] public List<string>? fahrzeuge_snapshot { get; set; }
    }

    public class EinsatzberichtReadDto
    {
        /// <summary>
        /// Only the read shape has einsatzbericht_id; unlike the create shape, its scalar fields
        /// have no JsonPropertyName and rely on their names matching the keys.
        /// </summary>
        public string einsatzbericht_id { get; set; } = "";
        public string einsatznummer { get; set; } = "";
        public string einsatzschadenart { get; set; } = "";
        public string einsatzstrasse { get; set; } = "";
        /// <summary>
        /// Defaults to 0 here but to null in the create shape: an omitted key gives 0 on read,
        /// while an explicit JSON null still gives null.
        /// </summary>
        public int? einsatzpostleitzahl { get; set; } = 0;
        public string einsatzort { get; set; } = "";
        public DateTime? einsatzstartdatum { get; set; }
        public TimeSpan? einsatzstartuhrzeit { get; set; }
        public DateTime? einsatzenddatum { get; set; }
        public TimeSpan? einsatzenduhrzeit { get; set; }
        public string einsatzalarmart { get; set; } = "";
        public string einsatzberichttext { get; set; } = "";
        public string einsatzleiter { get; set; } = "";
        [JsonPropertyName("teilnehmer_snapshot")] public List<EinsatzberichtTeilnehmerSnapshotDto>? teilnehmer_snapshot { get; set; }
        [JsonPropertyName("pa_snapshot")] public List<EinsatzberichtPaSnapshotDto>? pa_snapshot { get; set; }
        [JsonPropertyName("fahrzeuge_snapshot")] public List<string>? fahrzeuge_snapshot { get; set; }
    }
}
