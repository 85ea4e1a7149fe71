/*
 * Positional records for a user's actionable tasks and a page of them; having no JsonPropertyName
 * attributes, their JSON names follow whatever serializer naming options are in use.
 */
namespace FireDB.Shared.DTOs.Platform;

public sealed record UserTaskNavigationDto(
    string ResourceKind,
    string ResourceId,
    string? ActionContext);

public sealed record UserTaskDto(
    string TaskId,
    string TaskType,
    string Title,
    string? Summary,
    string Module,
    string ResourceKind,
    string ResourceId,
    string? ActionKey,
    string RequiredRoleId,
    string RequiredRoleDisplayName,
    string? RequiredCapability,
    IReadOnlyDictionary<string, object?>? OrganizationalScope,
    int Priority,
    DateTimeOffset? DueAt,
    DateTimeOffset BecameActionableAt,
    string State,
    UserTaskNavigationDto Navigation);

/// <summary>
/// OpenCount is a separate value, not computed from Items, so it can differ from the number of
/// tasks in the list.
/// </summary>
public sealed record UserTaskPageDto(
    int OpenCount,
    IReadOnlyList<UserTaskDto> Items);
