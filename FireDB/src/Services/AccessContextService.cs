using FireDB.Client.Api;

namespace FireDB.Services;

/// <summary>
/// The logged-in member's access as the server grants it (GET access/me): the targets allowed,
/// whether the member holds the system.admin role, and the policy revision. Until it is loaded,
/// and after Clear, nothing is accessible.
/// </summary>
public sealed class AccessContextService : IAccessContextService
{
    private readonly AccessControlApiClient _client;
    private HashSet<string> _allowed = new(StringComparer.Ordinal);

    public AccessContextService(AccessControlApiClient client) => _client = client;

    public event EventHandler Changed;

    public long PolicyRevision { get; private set; }
    public bool IsSystemAdmin { get; private set; }
    public bool IsLoaded { get; private set; }

    public bool CanAccess(string targetId) => IsLoaded && targetId is not null && _allowed.Contains(targetId);

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        var me = await _client.GetMeAsync(cancellationToken);
        if (me is null) { Clear(); return; }
        var allowed = new HashSet<string>(me.AllowedTargets ?? Array.Empty<string>(), StringComparer.Ordinal);
        var admin = me.Roles?.Contains("system.admin", StringComparer.Ordinal) == true;
        // The periodic refresh finds the same access most times; only a difference is a change.
        if (IsLoaded && allowed.SetEquals(_allowed) && admin == IsSystemAdmin && PolicyRevision == me.AccessPolicyRevision) return;
        _allowed = allowed;
        IsSystemAdmin = admin;
        PolicyRevision = me.AccessPolicyRevision;
        IsLoaded = true;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Clear()
    {
        _allowed = new HashSet<string>(StringComparer.Ordinal);
        IsSystemAdmin = false;
        PolicyRevision = 0;
        IsLoaded = false;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
