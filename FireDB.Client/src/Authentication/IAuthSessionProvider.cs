/*
 * Exposes the current AuthSession, which may be null.
 */
namespace FireDB.Client.Authentication;

public interface IAuthSessionProvider
{
    AuthSession? CurrentSession { get; }
}
