/*
 * Three immutable records carry rule data, a summary with raw JSON, and role requirements, and
 * hold no logic.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
namespace FireDB.Shared.DTOs.Procurement;

/// <summary>
/// Record equality compares Scope, Values and SourceRefs by reference, not by their contents.
/// </summary>
public sealed record GuidedRegulatoryRuleDto(
    string RuleTypeKey,
    string StableKey,
    string Name,
    string Description,
    string AuthorityClass,
    IReadOnlyDictionary<string, object?> Scope,
    DateTimeOffset EffectiveFrom,
    DateTimeOffset? EffectiveTo,
    IReadOnlyList<string> SourceRefs,
    IReadOnlyDictionary<string, object?> Values);

/// <summary>
/// A JsonElement becomes unreadable if the JsonDocument it came from is disposed.
/// </summary>
public sealed record GuidedRegulatoryRulePreviewDto(
    string Summary,
    string RuleTypeKey,
    int ContractVersion,
    JsonElement TechnicalDetails);

public sealed record RegulatoryRuleRoleProjectionDto(
    string RoleId,
    string DisplayName,
    string Responsibility,
    string RequiredCapability,
    int MinimumActorCount,
    bool SelfActionAllowed);
