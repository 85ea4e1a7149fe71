/*
 * Models member data stored as sections of indexed records, each record holding a key-value map of
 * field values. The summary carries list columns and a scope-readiness string. The read model
 * groups records by section key and derives a display name from the first Personenstammdaten
 * record. The upsert model sends records back with the same grouping. The initial dictionaries use
 * OrdinalIgnoreCase comparers.
 */
using System.Text.Json.Serialization;

namespace FireDB.Models;

public sealed class QuavivelMemberRecordDto
{
    [JsonPropertyName("quavivel_record_id")]
    public string? QuavivelRecordId { get; set; }

    [JsonPropertyName("mitglied_id")]
    public string? MitgliedId { get; set; }

    [JsonPropertyName("section_key")]
    public string SectionKey { get; set; } = "";

    /// <summary>
    /// Orders the records within a section. GetSingle picks the record with the lowest index.
    /// </summary>
    [JsonPropertyName("record_index")]
    public int RecordIndex { get; set; }

    [JsonPropertyName("csv_prefix")]
    public string CsvPrefix { get; set; } = "";

    /// <summary>
    /// Field values of one record, keyed by field name. Individual values may be null.
    /// </summary>
    [JsonPropertyName("data_json")]
    public Dictionary<string, string?> DataJson { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    [JsonPropertyName("created_at")]
    public DateTime? CreatedAt { get; set; }

    [JsonPropertyName("updated_at")]
    public DateTime? UpdatedAt { get; set; }
}

public sealed class QuavivelMemberSummaryDto
{
    [JsonPropertyName("mitglied_id")]
    public string MitgliedId { get; set; } = "";

    [JsonPropertyName("display_name")]
    public string DisplayName { get; set; } = "";

    [JsonPropertyName("vorname")]
    public string? Vorname { get; set; }

    [JsonPropertyName("nachname")]
    public string? Nachname { get; set; }

    [JsonPropertyName("personalnummer")]
    public string? Personalnummer { get; set; }

    [JsonPropertyName("abteilung")]
    public string? Abteilung { get; set; }

    [JsonPropertyName("dienstgrad")]
    public string? Dienstgrad { get; set; }

    /// <summary>
    /// The Ortswehr id is an int here, whereas the Ortswehr DTOs hold it as a string.
    /// </summary>
    [JsonPropertyName("ortswehr_id")]
    public int? OrtswehrId { get; set; }

    [JsonPropertyName("ortswehr_name")]
    public string? OrtswehrName { get; set; }

    /// <summary>
    /// Defaults to true when the payload omits aktiv.
    /// </summary>
    [JsonPropertyName("aktiv")]
    public bool Aktiv { get; set; } = true;

    /// <summary>
    /// Defaults to the text ScopeMissing when the payload omits scope_readiness.
    /// </summary>
    [JsonPropertyName("scope_readiness")]
    public string ScopeReadiness { get; set; } = "ScopeMissing";
}

public sealed class QuavivelMemberReadDto
{
    [JsonPropertyName("mitglied_id")]
    public string MitgliedId { get; set; } = "";

    [JsonPropertyName("ortswehr_id")]
    public int? OrtswehrId { get; set; }

    [JsonPropertyName("ortswehr_name")]
    public string? OrtswehrName { get; set; }

    /// <summary>
    /// Maps each section key to its records. A section may hold several records, distinguished by
    /// RecordIndex.
    /// </summary>
    [JsonPropertyName("records")]
    public Dictionary<string, List<QuavivelMemberRecordDto>> Records { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    [JsonPropertyName("scope_readiness")]
    public string ScopeReadiness { get; set; } = "ScopeMissing";

    /// <summary>
    /// Not serialized. It reads VORNAME and NACHNAME from the first Personenstammdaten record. For
    /// example, a set first name with a missing last name yields just the first name, and a result
    /// that is empty or whitespace becomes "Mitglied".
    /// </summary>
    [JsonIgnore]
    public string DisplayName
    {
        get
        {
            var personal = GetSingle("Personenstammdaten");

            var first = Value(personal, "VORNAME");
            var last = Value(personal, "NACHNAME");
            // A null part interpolates as empty, so Trim removes the leftover space when either
            // name is missing.
            var name = $"{first} {last}".Trim();

            return string.IsNullOrWhiteSpace(name)
                ? "Mitglied"
                : name;
        }
    }

    /// <summary>
    /// Returns the DataJson of the section's record with the lowest RecordIndex. Ties keep list
    /// order, because OrderBy is stable. A missing section, an empty list or a null DataJson each
    /// yield a new empty case-insensitive dictionary, never null. Otherwise the record's own
    /// dictionary is returned, so changes to it change the record.
    /// </summary>
    public Dictionary<string, string?> GetSingle(string sectionKey)
    {
        if (!Records.TryGetValue(sectionKey, out var rows))
            return new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

        return rows
            .OrderBy(x => x.RecordIndex)
            .FirstOrDefault()
            ?.DataJson
            ?? new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps a missing key to null, so an absent field and a null-valued field read the same.
    /// </summary>
    private static string? Value(
        Dictionary<string, string?> values,
        string key)
    {
        return values.TryGetValue(key, out var value)
            ? value
            : null;
    }
}

public sealed class QuavivelMemberUpsertDto
{
    [JsonPropertyName("ortswehr_id")]
    public int? OrtswehrId { get; set; }

    /// <summary>
    /// Records are grouped by section key, the same way as in the read model.
    /// </summary>
    [JsonPropertyName("records")]
    public Dictionary<string, List<QuavivelMemberRecordDto>> Records { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}
