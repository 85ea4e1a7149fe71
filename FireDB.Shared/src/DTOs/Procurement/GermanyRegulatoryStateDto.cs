/*
 * Records that bundle the German regulatory selection data for a country: the selected state, a
 * revision number, readiness text, a composition list and one entry per state.
 */
namespace FireDB.Shared.DTOs.Procurement;

/// <summary>State payload for the German regulatory state selection.</summary>
public sealed record GermanyRegulatoryStateDto(
    string StableKey,
    string DisplayName,
    Guid JurisdictionId,
    bool Selected,
    string Maturity,
    bool ProductionReady,
    string CoverageMessage);

/// <summary>
/// ProductionReady defaults to false, so an item built without it counts as not production-ready.
/// </summary>
public sealed record GermanyRegulatoryCompositionItemDto(
    string Key,
    string DisplayName,
    string Maturity,
    bool ProductionReady = false);

public sealed record GermanyRegulatoryBootstrapDto(
    string CountryCode,
    string CountryDisplayName,
    string SelectedStateKey,
    string SelectedStateDisplayName,
    long Revision,
    string Readiness,
    IReadOnlyList<GermanyRegulatoryCompositionItemDto> Composition,
    IReadOnlyList<GermanyRegulatoryStateDto> States);
