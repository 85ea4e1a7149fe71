/*
 * Immutable record describing a rule type, nesting RegulatoryRuleFieldDto entries for its fields;
 * no member has a default, so every list must be supplied.
 */
using System.Collections.Generic;
namespace FireDB.Shared.DTOs.Procurement;

public sealed record RegulatoryRuleTypeDto(
    string Key,
    string Name,
    string Description,
    string Family,
    IReadOnlyList<string> AllowedTargets,
    IReadOnlyList<RegulatoryRuleFieldDto> Fields,
    IReadOnlyList<string> SupportedAuthorities,
    IReadOnlyList<string> AllowedScopeDimensions);
