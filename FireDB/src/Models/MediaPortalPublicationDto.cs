/*
 * Maps a publication's snake_case JSON fields onto PascalCase properties via JsonPropertyName.
 */
using System;
using System.Text.Json.Serialization;

namespace FireDB.Models;

public sealed class MediaPortalPublicationDto
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("author")]
    public string Author { get; set; } = string.Empty;

    [JsonPropertyName("teaser")]
    public string Teaser { get; set; } = string.Empty;

    [JsonPropertyName("body")]
    public string Body { get; set; } = string.Empty;

    /// <summary>
    /// DateTimeOffset keeps the timestamp's offset; it is null when release_at is missing or JSON
    /// null.
    /// </summary>
    [JsonPropertyName("release_at")]
    public DateTimeOffset? ReleaseAt { get; set; }

    [JsonPropertyName("event_date")]
    public DateTimeOffset? EventDate { get; set; }

    [JsonPropertyName("contact")]
    public string Contact { get; set; } = string.Empty;

    [JsonPropertyName("copyright_notice")]
    public string CopyrightNotice { get; set; } = string.Empty;

    /// <summary>
    /// Unlike the other strings, which default to empty, this one may be null.
    /// </summary>
    [JsonPropertyName("preview_media_id")]
    public string? PreviewMediaId { get; set; }
}
