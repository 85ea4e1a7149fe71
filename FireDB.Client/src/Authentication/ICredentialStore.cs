/*
 * Asynchronous storage for an AuthSession: load it (possibly null), save one, or clear it.
 */
namespace FireDB.Client.Authentication;

public interface ICredentialStore
{
    Task<AuthSession?> GetSessionAsync(CancellationToken cancellationToken = default);
    Task SaveSessionAsync(AuthSession session, CancellationToken cancellationToken = default);
    Task ClearSessionAsync(CancellationToken cancellationToken = default);
}
