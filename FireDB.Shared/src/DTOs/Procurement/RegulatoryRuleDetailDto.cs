/*
 * Carries one rule's detail as an immutable positional record: text fields, JSON-valued settings
 * and scope, source and role lists, effective window, and version metadata with its version list.
 */
namespace FireDB.Shared.DTOs.Procurement;

/// <summary>
/// Values and Scope keep raw JsonElement entries, so readers must check each entry's JSON kind.
/// </summary>
public sealed record RegulatoryRuleDetailDto(
    Guid RuleDefinitionId,
    string StableKey,
    string Name,
    string Description,
    string RuleFamily,
    string RuleTypeKey,
    int? ContractVersion,
    string AuthorityClass,
    string Summary,
    IReadOnlyDictionary<string, System.Text.Json.JsonElement> Values,
    IReadOnlyDictionary<string, System.Text.Json.JsonElement> Scope,
    string ScopeDisplayName,
    IReadOnlyList<RegulatoryRuleSourceProjectionDto> Sources,
    IReadOnlyList<RegulatoryRuleRoleProjectionDto> Roles,
    DateTimeOffset EffectiveFrom,
    DateTimeOffset? EffectiveTo,
    string Status,
    int VersionNumber,
    Guid RuleVersionId,
    long RowVersion,
    DateTimeOffset VersionCreatedAt,
    bool Immutable,
    IReadOnlyList<RegulatoryRuleVersionProjectionDto> Versions);
