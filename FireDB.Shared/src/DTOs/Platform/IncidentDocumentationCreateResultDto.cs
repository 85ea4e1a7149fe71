/*
 * Holds a Created flag and the entry; Entry defaults to null despite its non-nullable type.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Platform;

public sealed record IncidentDocumentationCreateResultDto
{
    [JsonPropertyName("created")]
    public bool Created { get; init; }

    [JsonPropertyName("entry")]
    public IncidentDocumentationEntryDto Entry { get; init; } = null!;
}
