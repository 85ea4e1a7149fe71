using FireDB.Shared.Contracts;
using FireDB.Shared.DTOs.FirstGlimpse;
using FireDB.Shared.DTOs.Media;

namespace FireDB.Shared.DTOs.Sync;

/// <summary>
/// Offline sync upload batch from a mobile operations client.
/// Only LAGE metadata and media metadata are sent — no binary payloads.
/// </summary>
public sealed record SyncRequestDto
{
    /// <summary>
    /// Identifiers start as empty strings rather than null when the sender omits them.
    /// </summary>
    public string ClientId { get; init; } = string.Empty;
    public string DeviceId { get; init; } = string.Empty;
    /// <summary>
    /// Set by the client at request time, separate from the response's ProcessedAtUtc.
    /// </summary>
    public DateTimeOffset RequestedAtUtc { get; init; }

    /// <summary>LAGE items to create on the server.</summary>
    public List<FirstGlimpseLageCreateDto> LageItems { get; init; } = [];

    /// <summary>Media metadata items to register on the server.</summary>
    public List<FirstGlimpseMediaMetadataDto> MediaItems { get; init; } = [];
}
