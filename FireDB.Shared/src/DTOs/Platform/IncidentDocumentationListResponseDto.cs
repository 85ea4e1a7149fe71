/*
 * JSON page of documentation entries with a count and a next-page cursor; Items starts as an empty
 * list, not null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Platform;

public sealed record IncidentDocumentationListResponseDto
{
    [JsonPropertyName("items")]
    public List<IncidentDocumentationEntryDto> Items { get; init; } = new();

    [JsonPropertyName("count")]
    public int Count { get; init; }

    [JsonPropertyName("next_cursor")]
    public string NextCursor { get; init; }
}
