/*
 * Immutable records describe an opened procurement bid: its line items, and a detail record that
 * adds procedure, participant, solicitation, case and version data to the base bid detail.
 */
using System.Text.Json;

namespace FireDB.Shared.DTOs.Procurement;

/// <summary>
/// GrossUnitPrice may be null, and TechnicalData is a JsonElement, so this type does not fix the
/// shape of its JSON.
/// </summary>
public sealed record OpenedProcurementBidLineDto(
    int LineNumber,
    string Description,
    decimal Quantity,
    string Unit,
    decimal? GrossUnitPrice,
    JsonElement TechnicalData);

/// <summary>
/// BidId through UpdatedAt go to the base ProcurementBidDetailDto constructor; every field after
/// them is nullable and exists only on the opened form.
/// </summary>
public sealed record OpenedProcurementBidDetailDto(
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
    string? ExternalReference,
    OpenedProcurementBidVersionDto? Version)
    : ProcurementBidDetailDto(BidId, Number, Title, Status, LegalEntityId, RowVersion, CreatedAt, UpdatedAt);
