/*
 * Reports the result of one media upload, linking the client's media id to server id, status and
 * error details.
 */
using FireDB.Shared.Enums;

namespace FireDB.Shared.DTOs.Media;

public sealed record FirstGlimpseMediaUploadResultDto
{
    public required string MediaId { get; init; }
    public string ClientMediaId { get; init; } = string.Empty;
    public string Einsatznummer { get; init; } = string.Empty;
    /// <summary>
    /// Starts as LocalPending unless the creator sets another state.
    /// </summary>
    public SyncState Status { get; init; } = SyncState.LocalPending;
    public string? ServerId { get; init; }
    public DateTimeOffset? UploadedAtUtc { get; init; }
    public string? ServerMessage { get; init; }
    public string? ErrorCode { get; init; }
    public string? ErrorMessage { get; init; }
}
