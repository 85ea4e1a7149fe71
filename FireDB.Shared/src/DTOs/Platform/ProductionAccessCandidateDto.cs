/*
 * Reports a production access candidate: State is always present, while the identifier, version
 * and untyped candidate payload are nullable, so a response can carry a state with no candidate.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Platform;

public sealed record ProductionAccessCandidateDto(
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("candidateId")] string? CandidateId,
    [property: JsonPropertyName("version")] int? Version,
    [property: JsonPropertyName("candidate")] Dictionary<string, JsonElement>? Candidate,
    [property: JsonPropertyName("applied")] bool Applied);
