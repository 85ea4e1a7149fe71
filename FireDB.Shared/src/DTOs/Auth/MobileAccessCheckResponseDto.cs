using FireDB.Shared.Enums;

namespace FireDB.Shared.DTOs.Auth;

/// <summary>
/// Contract type for mobile access check response dto used by the Shared contract layer.
/// </summary>
public sealed class MobileAccessCheckResponseDto
{
    /// <summary>
    /// Gets or sets the value for access allowed.
    /// </summary>
    public bool AccessAllowed { get; init; }

    /// <summary>
    /// Gets or sets the value for requires login.
    /// </summary>
    public bool RequiresLogin { get; init; }

    /// <summary>
    /// Gets or sets the value for requires device registration.
    /// </summary>
    public bool RequiresDeviceRegistration { get; init; }

    /// <summary>
    /// Gets or sets the value for status.
    /// </summary>
    public MobileAccessStatus Status { get; init; }

    /// <summary>
    /// Gets or sets the value for user status.
    /// </summary>
    public MobileAccessUserStatus UserStatus { get; init; }

    /// <summary>
    /// Gets or sets the value for device status.
    /// </summary>
    public MobileAccessDeviceStatus DeviceStatus { get; init; }

    /// <summary>
    /// Gets or sets the value for client status.
    /// </summary>
    public MobileAccessClientStatus ClientStatus { get; init; }

    /// <summary>
    /// Gets or sets the value for user id.
    /// </summary>
    public string? UserId { get; init; }

    /// <summary>
    /// Gets or sets the value for display name.
    /// </summary>
    public string? DisplayName { get; init; }

    /// <summary>
    /// Gets or sets the value for roles.
    /// </summary>
    public IReadOnlyList<string> Roles { get; init; } = [];

    /// <summary>
    /// Gets or sets the value for device id.
    /// </summary>
    public string? DeviceId { get; init; }

    /// <summary>
    /// Gets or sets the value for client id.
    /// </summary>
    public string? ClientId { get; init; }

    /// <summary>
    /// Gets or sets the value for server time utc.
    /// </summary>
    public DateTimeOffset ServerTimeUtc { get; init; }

    /// <summary>
    /// Gets or sets the value for error code.
    /// </summary>
    public string? ErrorCode { get; init; }

    /// <summary>
    /// Gets or sets the value for message.
    /// </summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// Gets or sets the value for issues.
    /// </summary>
    public IReadOnlyList<MobileAccessIssueDto> Issues { get; init; } = [];
}

/// <summary>
/// Contract type for mobile access issue dto used by the Shared contract layer.
/// </summary>
public sealed class MobileAccessIssueDto
{
    /// <summary>
    /// Gets or sets the value for code.
    /// </summary>
    public string Code { get; init; } = string.Empty;

    /// <summary>
    /// Gets or sets the value for message.
    /// </summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// Gets or sets the value for severity.
    /// </summary>
    public string Severity { get; init; } = "info";
}
