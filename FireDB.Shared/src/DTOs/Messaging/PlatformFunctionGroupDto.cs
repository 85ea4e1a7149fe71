namespace FireDB.Shared.DTOs.Messaging;

/// <summary>
/// A function group that messages can be addressed to, with the number of its active members
/// (as listed and as resolved at send time).
/// </summary>
public sealed record PlatformFunctionGroupDto
{
    public string GroupId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public int MemberCount { get; init; }
}
