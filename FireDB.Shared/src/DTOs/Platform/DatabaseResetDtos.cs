/*
 * Records describing database tables for a reset feature: per-table keys, references, record count
 * and allowed operations; a catalog adding schema and catalog counts, unknown tables and a
 * confirmation string; and record rows holding column values as JSON elements.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Platform;

public sealed record DatabaseResetTableDto(
    string TableName,
    string DisplayName,
    string Domain,
    string Purpose,
    string Classification,
    IReadOnlyList<string> PrimaryKey,
    IReadOnlyList<string> ForeignKeys,
    IReadOnlyList<string> ReferencedBy,
    long RecordCount,
    bool RecordOperationsAllowed,
    bool TableClearAllowed,
    string Warning);

public sealed record DatabaseResetCatalogDto(
    IReadOnlyList<DatabaseResetTableDto> Tables,
    int SchemaTableCount,
    int CatalogTableCount,
    IReadOnlyList<string> UnknownTables,
    string FullResetConfirmation);

public sealed record DatabaseResetRecordDto(string Key, string Display, Dictionary<string, JsonElement> Values)
{
    /// <summary>
    /// Left out of JSON, so it is never sent or received and stays local state; being a record
    /// member, it still counts in equality checks.
    /// </summary>
    [JsonIgnore]
    public bool IsSelected { get; set; }
}
