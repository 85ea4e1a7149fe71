/*
 * Declares a string-keyed cache of resource DTOs whose reads and writes carry a revision number,
 * and a source for the current session revision.
 */
using FireDB.Shared.DTOs.Procurement;

namespace FireDB.Client.Procurement.Caching
{
    public interface IProcurementClientCache
    {
        bool TryGet(string key, long revision, out ProcurementResourceDto value);
        void Set(string key, long revision, ProcurementResourceDto value);
        void Invalidate(string? prefix = null);
    }

    public interface IProcurementSessionRevision
    {
        long CurrentRevision { get; }
    }
}
