/*
 * Access-rights contract answering CanAccess per target id, with RefreshAsync to reload rights,
 * Clear to drop them and Changed as notification.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FireDB.Services;

#pragma warning disable CS0067, CA1050
public interface IAccessContextService
{
    event EventHandler Changed;

    long PolicyRevision { get; }

    bool IsSystemAdmin { get; }

    bool IsLoaded { get; }

    bool CanAccess(string targetId);

    Task RefreshAsync(CancellationToken cancellationToken = default);

    void Clear();
}
#pragma warning restore CS0067, CA1050
