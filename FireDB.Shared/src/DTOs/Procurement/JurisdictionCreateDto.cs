/*
 * Immutable input for creating a jurisdiction; the parent id, region code and provenance map may
 * be null.
 */
namespace FireDB.Shared.DTOs.Procurement;

public sealed record JurisdictionCreateDto(
    string StableKey,
    string DisplayName,
    string JurisdictionType,
    string CountryCode,
    Guid? ParentJurisdictionId,
    string? RegionCode,
    IReadOnlyDictionary<string, object?>? Provenance);
