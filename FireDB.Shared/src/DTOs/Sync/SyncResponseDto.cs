using FireDB.Shared.Contracts;

namespace FireDB.Shared.DTOs.Sync;

/// <summary>
/// Sync processing result, including per-item outcomes in <see cref="Results"/>.
/// </summary>
public sealed record SyncResponseDto
{
    public string ClientId { get; init; } = string.Empty;
    public DateTimeOffset ProcessedAtUtc { get; init; }
    /// <summary>
    /// Holds one entry per synced item, each tied back through its ClientEventId.
    /// </summary>
    public List<SyncItemResultDto> Results { get; init; } = [];
}
