/*
 * Immutable request record holding a decision, its reason and a string-keyed evidence dictionary.
 */
using System.Collections.Generic;

namespace FireDB.Shared.DTOs.Procurement;

public sealed record ProcurementControlDecisionRequestDto(
    string Decision,
    string Reason,
    Dictionary<string, object> Evidence);
