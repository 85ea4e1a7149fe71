/*
 * Immutable record reporting a mode string, organization readiness, and per-key observe-denial
 * counts.
 */
using System.Collections.Generic;

namespace FireDB.Shared.DTOs.Platform;

public sealed record QuavivelScopeStatusDto(
    string Mode,
    OrganizationReadinessDto Readiness,
    IReadOnlyDictionary<string, int> ObserveDenialsLast24h);
