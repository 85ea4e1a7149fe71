using FireDB.Shared.Contracts;
using FireDB.Shared.DTOs.FirstGlimpse;
using FireDB.Shared.DTOs.Media;
using FireDB.Shared.Enums;

namespace FireDB.Shared.DTOs.Sync;

/// <summary>
/// Result entry for a single synced item (LAGE or media metadata).
/// </summary>
public sealed record SyncItemResultDto : IClientIdentified
{
    /// <summary>
    /// ClientId comes from IClientIdentified; the property initializers replace null with an empty
    /// string for ids the client leaves unset.
    /// </summary>
    public string ClientId { get; init; } = string.Empty;
    public string ClientEventId { get; init; } = string.Empty;
    public SyncState Status { get; init; }
    /// <summary>
    /// ServerId and the error fields are nullable, so an item may carry any mix of them depending
    /// on Status.
    /// </summary>
    public string? ServerId { get; init; }
    public string? ErrorCode { get; init; }
    public string? ErrorMessage { get; init; }
}
