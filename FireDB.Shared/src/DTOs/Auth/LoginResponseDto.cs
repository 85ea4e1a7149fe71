using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Auth;

/// <summary>
/// Contract type for login response dto used by the Shared contract layer.
/// </summary>
public sealed record LoginResponseDto
{
    /// <summary>
    /// Gets or sets the value for access token.
    /// </summary>
    [JsonPropertyName("access_token")]
    public string AccessToken { get; init; } = string.Empty;

    /// <summary>
    /// Gets or sets the value for token type.
    /// </summary>
    [JsonPropertyName("token_type")]
    public string TokenType { get; init; } = "bearer";

    /// <summary>
    /// Gets or sets the value for refresh token.
    /// </summary>
    [JsonPropertyName("refresh_token")]
    public string? RefreshToken { get; init; }

    /// <summary>
    /// Gets or sets the value for expires at utc.
    /// </summary>
    public DateTimeOffset? ExpiresAtUtc { get; init; }

    /// <summary>
    /// Gets or sets the value for user.
    /// </summary>
    public AuthUserDto? User { get; init; }

    /// <summary>
    /// Gets or sets the value for mitglied id.
    /// </summary>
    [JsonPropertyName("mitglied_id")]
    public string? MitgliedId { get; init; }

    /// <summary>
    /// Gets or sets the value for member id.
    /// </summary>
    [JsonPropertyName("member_id")]
    public string? MemberId { get; init; }

    /// <summary>
    /// Gets or sets the value for display name.
    /// </summary>
    [JsonPropertyName("display_name")]
    public string? DisplayName { get; init; }

    /// <summary>
    /// Gets or sets the value for role.
    /// </summary>
    public string? Role { get; init; }

    /// <summary>
    /// Gets or sets the value for username.
    /// </summary>
    public string? Username { get; init; }

    /// <summary>
    /// Gets or sets the value for auth source.
    /// </summary>
    [JsonPropertyName("auth_source")]
    public string? AuthSource { get; init; }
}
