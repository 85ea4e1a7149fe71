/*
 * Records that make up a rule-builder catalog: a contract version plus lists of rule types and
 * roles.
 */
namespace FireDB.Shared.DTOs.Procurement;

/// <summary>
/// Rollengebundene Regeln: Die Rollenliste kommt aus dem Backend-Regellager.
/// </summary>
public sealed record RegulatoryRoleDto(
    string RoleId,
    string DisplayName,
    string RoleType,
    bool Active,
    string Description,
    IReadOnlyList<string> AllowedScopeTypes)
{
    /// <summary>
    /// Joins name, type and status with middle dots, e.g. an active role "A" of type "B" gives "A ·
    /// B · aktiv".
    /// </summary>
    public string PickerLabel => $"{DisplayName} · {RoleType} · {(Active ? "aktiv" : "inaktiv")}";
}

public sealed record RegulatoryRuleBuilderCatalogDto(
    int ContractVersion,
    IReadOnlyList<RegulatoryRuleTypeDto> RuleTypes,
    IReadOnlyList<RegulatoryRoleDto> Roles);
