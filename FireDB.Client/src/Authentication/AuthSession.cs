/*
 * Holds an immutable access token with optional refresh token, expiry, user and server address,
 * and builds one from a login response. Expiry is checked against a caller-supplied UTC time, and
 * a missing token type falls back to "bearer".
 */
using FireDB.Shared.DTOs.Auth;

namespace FireDB.Client.Authentication;

/// <summary>
/// Represents the current authenticated client session.
/// </summary>
public sealed record AuthSession : IAuthSession
{
    public string AccessToken
    {
        get;
        init;
    } = string.Empty;

    public string TokenType
    {
        get;
        init;
    } = "bearer";

    public string? RefreshToken
    {
        get;
        init;
    }

    public DateTimeOffset? ExpiresAtUtc
    {
        get;
        init;
    }

    public AuthUserDto? User
    {
        get;
        init;
    }

    public string? ServerAddress
    {
        get;
        init;
    }

    public bool HasAccessToken => !string.IsNullOrWhiteSpace(AccessToken);

    /// <summary>
    /// With no ExpiresAtUtc the session never expires; at the exact expiry instant it already
    /// counts as expired, since equality returns true.
    /// </summary>
    public bool IsExpired(DateTimeOffset nowUtc)
    {
        if (ExpiresAtUtc is null)
            return false;

        return nowUtc >= ExpiresAtUtc.Value;
    }

    /// <summary>
    /// FromLoginResponse leaves ServerAddress null; when the response carries no User, one is built
    /// from its flat fields instead.
    /// </summary>
    public static AuthSession FromLoginResponse(LoginResponseDto response)
        => new()
        {
            AccessToken = response.AccessToken,
            TokenType = string.IsNullOrWhiteSpace(response.TokenType) ? "bearer" : response.TokenType,
            RefreshToken = response.RefreshToken,
            ExpiresAtUtc = response.ExpiresAtUtc,
            User = response.User ?? CreateUser(response)
        };

    private static AuthUserDto? CreateUser(LoginResponseDto response)
    {
        // MemberId takes precedence over MitgliedId; no user is returned unless at least one of
        // id, display name or role is non-blank, and a missing id or name becomes an empty string.
        var userId = response.MemberId ?? response.MitgliedId;
        if (string.IsNullOrWhiteSpace(userId)
            && string.IsNullOrWhiteSpace(response.DisplayName)
            && string.IsNullOrWhiteSpace(response.Role))
            return null;
        return new AuthUserDto { UserId = userId ?? string.Empty, DisplayName = response.DisplayName ?? string.Empty, Role = response.Role };
    }
}
