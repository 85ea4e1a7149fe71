/*
 * Immutable records listing a regulatory catalog: fact keys with their value type names, operator
 * and output type names, an interval string and a boolean flag.
 */
using System.Collections.Generic;

namespace FireDB.Shared.DTOs.Procurement;

public sealed record RegulatoryCatalogItemDto(string Key, string ValueType);

public sealed record RegulatoryAdminCatalogDto(
    IReadOnlyList<RegulatoryCatalogItemDto> FactKeys,
    IReadOnlyList<string> Operators,
    IReadOnlyList<string> OutputTypes,
    string EffectiveInterval,
    bool ArbitraryCode);
