/*
 * Immutable, value-compared record pairing a state key with an expected revision number.
 */
namespace FireDB.Shared.DTOs.Procurement;

public sealed record GermanyRegulatorySelectionDto(string StateKey, long ExpectedRevision);
