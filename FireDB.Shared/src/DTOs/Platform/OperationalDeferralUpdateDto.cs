/*
 * Carries one operational deferral update as an immutable positional record; attributes fix each
 * camelCase JSON name independently of any serializer naming policy.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Platform;

public sealed record OperationalDeferralUpdateDto(
    [property: JsonPropertyName("accepted")] bool Accepted,
    [property: JsonPropertyName("candidateRevision")] string CandidateRevision,
    [property: JsonPropertyName("candidateSha256")] string CandidateSha256,
    [property: JsonPropertyName("expectedStateRevision")] long ExpectedStateRevision,
    [property: JsonPropertyName("comment")] string Comment);
