/*
 * Keeps procurement DTOs in a thread-safe in-memory map keyed by string, each tagged with the
 * revision it was stored under. StaticProcurementSessionRevision supplies a session revision that
 * stays at the value given on construction, zero by default.
 */
using System.Collections.Concurrent;
using FireDB.Shared.DTOs.Procurement;

namespace FireDB.Client.Procurement.Caching;

/// <summary>
/// Provides a fixed session revision for cache partitioning.
/// </summary>
public sealed class StaticProcurementSessionRevision(long revision = 0) : IProcurementSessionRevision { public long CurrentRevision { get; } = revision; }
/// <summary>
/// Stores revision-aware procurement DTOs.
/// </summary>
public sealed class ProcurementClientCache : IProcurementClientCache
{
    /// <summary>
    /// Holds one entry per key. A later Set replaces the entry whatever its revision, and a lookup
    /// with a different revision misses without removing the stale entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, (long Revision, ProcurementResourceDto Value)> entries = new();
    /// <inheritdoc />
    public bool TryGet(string key, long revision, out ProcurementResourceDto value) { if (entries.TryGetValue(key, out var entry) && entry.Revision == revision) { value = entry.Value; return true; } value = null!; return false; }
    /// <inheritdoc />
    public void Set(string key, long revision, ProcurementResourceDto value) => entries[key] = (revision, value);
    /// <inheritdoc />
    public void Invalidate(string? prefix = null) { if (prefix is null) entries.Clear(); else foreach (var k in entries.Keys.Where(x => x.StartsWith(prefix, StringComparison.Ordinal))) entries.TryRemove(k, out _); }
}
