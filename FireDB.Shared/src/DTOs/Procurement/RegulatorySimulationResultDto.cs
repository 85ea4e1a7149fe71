/*
 * Immutable simulation result that keeps outputs, conflicts, matches and diagnostics as raw JSON
 * elements, alongside a status string and a mutation flag.
 */
using System.Text.Json;

namespace FireDB.Shared.DTOs.Procurement;

public sealed record RegulatorySimulationResultDto(
    string Status,
    JsonElement Outputs,
    JsonElement Conflicts,
    JsonElement Matches,
    JsonElement Diagnostics,
    bool Mutated);
