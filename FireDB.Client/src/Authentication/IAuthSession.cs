/*
 * Read-only view of a session: its tokens, expiry, user, and an expiry check against a given time.
 */
using FireDB.Shared.DTOs.Auth;

namespace FireDB.Client.Authentication;

public interface IAuthSession
{
    string? AccessToken { get; }
    string? TokenType { get; }
    string? RefreshToken { get; }
    DateTimeOffset? ExpiresAtUtc { get; }
    AuthUserDto? User { get; }

    bool HasAccessToken { get; }

    bool IsExpired(DateTimeOffset nowUtc);
}
