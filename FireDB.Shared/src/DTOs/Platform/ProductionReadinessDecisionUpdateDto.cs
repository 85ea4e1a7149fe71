/*
 * Carries one production readiness decision update as an immutable record with attribute-fixed
 * JSON names.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Platform;

/// <summary>
/// Unlike the configuration update, ExpectedRevision is nullable, so a payload may omit it and it
/// deserializes to null.
/// </summary>
public sealed record ProductionReadinessDecisionUpdateDto(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("candidateRevision")] string CandidateRevision,
    [property: JsonPropertyName("candidateSha256")] string CandidateSha256,
    [property: JsonPropertyName("ownerRole")] string OwnerRole,
    [property: JsonPropertyName("expectedRevision")] long? ExpectedRevision,
    [property: JsonPropertyName("comment")] string Comment);
