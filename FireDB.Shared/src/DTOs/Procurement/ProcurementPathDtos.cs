/*
 * Immutable records for procurement path blockers and rule-version sources, with the source
 * details kept as raw JSON.
 */
using System.Text.Json;

namespace FireDB.Shared.DTOs.Procurement;

/// <summary>
/// AdminAction may be left out and then stays null.
/// </summary>
public sealed record ProcurementPathBlockerDto(
    string Code,
    string Title,
    string Explanation,
    string? AdminAction = null);

/// <summary>
/// EffectiveTo is nullable, unlike EffectiveFrom.
/// </summary>
public sealed record ProcurementPathSourceDto(
    Guid RuleVersionId,
    string Title,
    string AuthorityClass,
    DateTimeOffset EffectiveFrom,
    DateTimeOffset? EffectiveTo,
    JsonElement Sources);
