/*
 * Procurement bid details travel as records: an abstract base holds identity, status, row version
 * and timestamps, a sealed-bid record adds procedure, participant and reference context, and an
 * opened-bid version carries its totals, JSON content, lines and documents.
 */
using System.Text.Json;

namespace FireDB.Shared.DTOs.Procurement;

/// <summary>
/// This record cannot be created on its own; a derived record supplies its eight values.
/// </summary>
public abstract record ProcurementBidDetailDto(
    Guid BidId,
    string Number,
    string Title,
    string Status,
    Guid? LegalEntityId,
    int? RowVersion,
    DateTimeOffset? CreatedAt,
    DateTimeOffset? UpdatedAt)
{
}

/// <summary>
/// The first eight parameters are passed in order to the base record, and every added field may be
/// null.
/// </summary>
public sealed record SealedProcurementBidDetailDto(
    Guid BidId,
    string Number,
    string Title,
    string Status,
    Guid? LegalEntityId,
    int? RowVersion,
    DateTimeOffset? CreatedAt,
    DateTimeOffset? UpdatedAt,
    Guid? ProcedureId,
    Guid? ParticipantId,
    DateTimeOffset? ReceivedAt,
    string? ParticipantDisplayName,
    string? SolicitationNumber,
    string? SolicitationTitle,
    string? CaseNumber,
    string? CaseTitle,
    string? ExternalReference)
    : ProcurementBidDetailDto(BidId, Number, Title, Status, LegalEntityId, RowVersion, CreatedAt, UpdatedAt);

/// <summary>
/// Content and Provenance are raw JSON elements, so this type does not fix their shape.
/// </summary>
public sealed record OpenedProcurementBidVersionDto(
    Guid BidVersionId,
    int VersionNumber,
    string CurrencyCode,
    decimal? GrossTotal,
    JsonElement Content,
    JsonElement Provenance,
    IReadOnlyList<OpenedProcurementBidLineDto> Lines,
    IReadOnlyList<Guid> DocumentIds);
