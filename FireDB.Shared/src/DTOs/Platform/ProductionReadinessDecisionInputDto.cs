using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Platform;

/// <summary>
/// The owner's decision on one readiness candidate, bound to the revision and checksum shown.
/// </summary>
public sealed record ProductionReadinessDecisionInputDto(
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("candidateRevision")] string CandidateRevision,
    [property: JsonPropertyName("candidateSha256")] string CandidateSha256,
    [property: JsonPropertyName("decision")] string Decision,
    [property: JsonPropertyName("comment")] string Comment);
