/*
 * JSON reply to deleting a documentation entry: a deleted flag plus the affected entry.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Platform;

public sealed record IncidentDocumentationDeleteResponseDto
{
    [JsonPropertyName("deleted")]
    public bool Deleted { get; init; }

    [JsonPropertyName("entry")]
    public IncidentDocumentationEntryDto Entry { get; init; }
}
