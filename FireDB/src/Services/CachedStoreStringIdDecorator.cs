namespace FireDB.Services;

/// <summary>
/// Keeps the list a store returned for the given time, so repeated list reads within it reach the
/// server once. Any create, update or delete through the decorator drops the kept list; single
/// reads always go to the store.
/// </summary>
public sealed class CachedStoreStringIdDecorator<TRead, TCreate, TUpdate> : IDataStoreStringId<TRead, TCreate, TUpdate>
{
    private readonly IDataStoreStringId<TRead, TCreate, TUpdate> _inner;
    private readonly TimeSpan _ttl;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private IReadOnlyList<TRead>? _items;
    private DateTime _loadedUtc;

    public CachedStoreStringIdDecorator(IDataStoreStringId<TRead, TCreate, TUpdate> inner, TimeSpan ttl)
        => (_inner, _ttl) = (inner ?? throw new ArgumentNullException(nameof(inner)), ttl);

    public async Task<IEnumerable<TRead>> GetAllAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (_items is null || DateTime.UtcNow - _loadedUtc >= _ttl)
            {
                _items = (await _inner.GetAllAsync()).ToList();
                _loadedUtc = DateTime.UtcNow;
            }
            return _items;
        }
        finally { _gate.Release(); }
    }

    public Task<TRead> GetByIdAsync(string id) => _inner.GetByIdAsync(id);

    public async Task<TRead> CreateAsync(TCreate dto) { try { return await _inner.CreateAsync(dto); } finally { _items = null; } }

    public async Task<TRead> UpdateAsync(string id, TUpdate dto) { try { return await _inner.UpdateAsync(id, dto); } finally { _items = null; } }

    public async Task<bool> DeleteAsync(string id) { try { return await _inner.DeleteAsync(id); } finally { _items = null; } }
}
