/*
 * Defines the login request a client sends and the authenticated user state returned to it.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Auth;

/// <summary>
/// Client-visible authentication state.
/// </summary>
public sealed record AuthUserDto
{
    public string UserId { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public string? Role { get; init; }
}

public sealed record LoginRequestDto
{
    public string Username { get; init; } = string.Empty;

    /// <summary>
    /// Serialized to and from JSON under the key "pass" rather than "Password".
    /// </summary>
    [JsonPropertyName("pass")]
    public string Password { get; init; } = string.Empty;

    public string DeviceId { get; init; } = string.Empty;
}
