/*
 * Immutable request records for amending a solicitation, cancelling a procedure, and logging a
 * received bid.
 */
using System;

namespace FireDB.Shared.DTOs.Procurement;

public sealed record SolicitationAmendmentDto(string Reason);
public sealed record ProcedureCancelDto(int ExpectedRowVersion, string Reason);

/// <summary>
/// Only participant and document are required; currency defaults to EUR, and reference and total
/// may stay null.
/// </summary>
public sealed record SolicitationBidReceiptDto(
    Guid ParticipantId,
    Guid DocumentId,
    string? ExternalReference = null,
    string CurrencyCode = "EUR",
    decimal? GrossTotal = null);
