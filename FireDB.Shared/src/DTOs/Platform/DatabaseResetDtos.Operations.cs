/*
 * Immutable records for database reset calls: a paged listing of one table's records, a
 * confirmation with reason, a deletion request naming record keys, and an operation's result.
 */
namespace FireDB.Shared.DTOs.Platform;

public sealed record DatabaseResetRecordPageDto(
    string TableName,
    IReadOnlyList<DatabaseResetRecordDto> Items,
    long Total,
    int Offset,
    int Limit);

public sealed record DatabaseResetConfirmationDto(string Confirmation, string Reason);

public sealed record DatabaseResetRecordDeleteDto(
    string Confirmation,
    string Reason,
    IReadOnlyList<string> RecordKeys);

/// <summary>
/// Affected row counts are keyed by string, reported alongside DryRun and any warnings.
/// </summary>
public sealed record DatabaseResetResultDto(
    string Operation,
    IReadOnlyDictionary<string, long> AffectedRows,
    string CorrelationId,
    bool DryRun,
    IReadOnlyList<string> Warnings);
