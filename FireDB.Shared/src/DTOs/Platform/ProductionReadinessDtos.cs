/*
 * Records carrying a production readiness summary and serialized with System.Text.Json under fixed
 * camelCase names set by JsonPropertyName. The summary nests lists of gates and owner decisions,
 * plus candidates keyed by string. Decisions point at a candidate through its revision and SHA-256
 * text.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Platform;

/// <summary>
/// The counts and flags are separate fields that nothing here computes from Gates or
/// OwnerDecisions. Configuration values stay as unparsed JsonElement. Revision is a long here,
/// while candidate revisions are strings.
/// </summary>
public sealed record ProductionReadinessSummaryDto(
    [property: JsonPropertyName("overallStatus")] string OverallStatus,
    [property: JsonPropertyName("releaseCandidate")] string ReleaseCandidate,
    [property: JsonPropertyName("environment")] string Environment,
    [property: JsonPropertyName("revision")] long Revision,
    [property: JsonPropertyName("gates")] IReadOnlyList<ProductionReadinessGateDto> Gates,
    [property: JsonPropertyName("ownerDecisions")] IReadOnlyList<ProductionReadinessDecisionDto> OwnerDecisions,
    [property: JsonPropertyName("blockingCount")] int BlockingCount,
    [property: JsonPropertyName("ownerPendingCount")] int OwnerPendingCount,
    [property: JsonPropertyName("readyForGoLiveDecision")] bool ReadyForGoLiveDecision,
    [property: JsonPropertyName("productionActivated")] bool ProductionActivated,
    [property: JsonPropertyName("phase7BStarted")] bool Phase7BStarted,
    [property: JsonPropertyName("configuration")] Dictionary<string, JsonElement> Configuration,
    [property: JsonPropertyName("candidates")] Dictionary<string, ProductionReadinessCandidateDto> Candidates);

/// <summary>
/// DecidedBy and DecidedAt are the only nullable members. Every other value must be passed to the
/// positional constructor.
/// </summary>
public sealed record ProductionReadinessDecisionDto(
    [property: JsonPropertyName("decisionKey")] string DecisionKey,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("candidateRevision")] string CandidateRevision,
    [property: JsonPropertyName("candidateSha256")] string CandidateSha256,
    [property: JsonPropertyName("owner")] string Owner,
    [property: JsonPropertyName("decidedBy")] string? DecidedBy,
    [property: JsonPropertyName("decidedAt")] DateTimeOffset? DecidedAt,
    [property: JsonPropertyName("comment")] string Comment,
    [property: JsonPropertyName("revision")] long Revision);

/// <summary>
/// Content holds the candidate as raw JSON, without mapping it to a typed shape.
/// </summary>
public sealed record ProductionReadinessCandidateDto(
    [property: JsonPropertyName("revision")] string Revision,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("content")] JsonElement Content);
