/*
 * Immutable records describe function areas: catalog entries, role summaries with an assignment
 * count, and a role's detail pairing its assignment list with a revision number.
 */
using System.Collections.Generic;

namespace FireDB.Shared.DTOs.Platform;

public sealed record FunctionAreaCatalogItemDto(
    string NavigationId,
    string TargetId,
    string DisplayName,
    string Category,
    string IconKey,
    bool Assignable,
    bool SystemCritical);

public sealed record FunctionAreaRoleSummaryDto(
    string RoleId,
    string DisplayName,
    bool IsSystem,
    int AssignmentCount);

/// <summary>
/// Repeats the catalog item's identifying and display fields, adding a sort order and three flags.
/// </summary>
public sealed record FunctionAreaAssignmentDto(
    string NavigationId,
    string TargetId,
    string DisplayName,
    string Category,
    string IconKey,
    int SortOrder,
    bool HasPermission,
    bool IsLicensed,
    bool Effective);

public sealed record FunctionAreaRoleDto(
    string RoleId,
    string DisplayName,
    bool IsSystem,
    IReadOnlyList<FunctionAreaAssignmentDto> Items,
    long FunctionAreaRevision);
