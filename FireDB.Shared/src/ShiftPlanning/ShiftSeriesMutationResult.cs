/*
 * Pairs a shift series summary with counts of created, updated and skipped items, and defines a
 * request to extend a series.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.ShiftPlanning;

public sealed record ShiftSeriesMutationResult(
    ShiftSeriesSummary Series,
    int Created,
    int Updated,
    int Skipped);

/// <summary>
/// ExpectedVersion defaults to null, so an extend request can be built without a version.
/// </summary>
public sealed record ShiftSeriesExtendWrite(
    [property: JsonPropertyName("until_local_date")] DateOnly UntilLocalDate,
    [property: JsonPropertyName("expected_version")] int? ExpectedVersion = null);
