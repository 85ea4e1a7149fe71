/*
 * Generic CRUD contracts over separate read, create and update DTO types. One is keyed by int and
 * accepts cancellation, and the other is keyed by string without it.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Declared outside any namespace, so it sits in the global namespace, unlike IDataStoreStringId.
/// </summary>
public interface IDataStore<TRead, TCreate, TUpdate>
{
    Task<IEnumerable<TRead>> GetAllAsync(CancellationToken ct = default);
    Task<TRead> GetByIdAsync(int id, CancellationToken ct = default);
    Task<TRead> CreateAsync(TCreate dto, CancellationToken ct = default);
    Task<TRead> UpdateAsync(int id, TUpdate dto, CancellationToken ct = default);
    Task<bool> DeleteAsync(int id, CancellationToken ct = default);
}

namespace FireDB.Services
{
    /// <summary>
    /// Data store for entities with string-based IDs.
    /// </summary>
    public interface IDataStoreStringId<TRead, TCreate, TUpdate>
    {
        Task<IEnumerable<TRead>> GetAllAsync();
        Task<TRead> GetByIdAsync(string id);
        Task<TRead> CreateAsync(TCreate dto);
        Task<TRead> UpdateAsync(string id, TUpdate dto);
        Task<bool> DeleteAsync(string id);
    }
}
