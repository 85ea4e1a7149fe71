/*
 * Declares two immutable messaging records with init-only properties and no behavior. One holds a
 * single recipient's delivery, acknowledgement and reply state for a message. The other describes
 * sharing one page of a building plan version from one participant to another.
 */
using System.ComponentModel.DataAnnotations;
using FireDB.Shared.Enums;

namespace FireDB.Shared.DTOs.Messaging;

/// <summary>
/// String identifiers default to empty rather than null, while optional data uses nullable types.
/// </summary>
public sealed record PlatformMessageRecipientDto
{
    public string RecipientId { get; init; } = string.Empty;
    public string MessageId { get; init; } = string.Empty;
    public string RecipientParticipantId { get; init; } = string.Empty;
    public PlatformParticipantType RecipientType { get; init; }
    public string RecipientDisplayName { get; init; } = string.Empty;
    public string? RecipientDeviceId { get; init; }
    public string? RecipientFahrzeugId { get; init; }
    public PlatformDeliveryStatus DeliveryStatus { get; init; }
    public DateTimeOffset? QueuedAtUtc { get; init; }
    public DateTimeOffset? DeliveredAtUtc { get; init; }
    public DateTimeOffset? DisplayedAtUtc { get; init; }
    public PlatformAcknowledgementType? AcknowledgementType { get; init; }
    public DateTimeOffset? AcknowledgedAtUtc { get; init; }
    public string? AcknowledgedByParticipantId { get; init; }
    public string? AcknowledgedByDisplayName { get; init; }
    /// <summary>
    /// The acknowledgement position fields are nullable, so an acknowledgement without a location
    /// keeps null here rather than zero.
    /// </summary>
    public double? AckLatitude { get; init; }
    public double? AckLongitude { get; init; }
    public double? AckAccuracyMeters { get; init; }
    public DateTimeOffset? AckLocationTimestampUtc { get; init; }
    public string? ReplyText { get; init; }
    public DateTimeOffset? ReplyCreatedAtUtc { get; init; }
    public string? LastError { get; init; }
    public int RetryCount { get; init; }
}

public sealed record PlatformBuildingPlanSharePayloadDto
{
    public string ShareId { get; init; } = string.Empty;
    public string BuildingPlanId { get; init; } = string.Empty;
    public string BuildingPlanVersionId { get; init; } = string.Empty;
    /// <summary>
    /// The page defaults to 1 when an initializer does not set it.
    /// </summary>
    public int PageNumber { get; init; } = 1;
    public string SenderParticipantId { get; init; } = string.Empty;
    public string RecipientParticipantId { get; init; } = string.Empty;
    public string Einsatznummer { get; init; } = string.Empty;
    /// <summary>
    /// Without an explicit value, this takes the current UTC time at which the instance is
    /// constructed.
    /// </summary>
    public DateTimeOffset SentAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public string ClientShareId { get; init; } = string.Empty;
    public string? PlanTitle { get; init; }
    public string? ObjectName { get; init; }
    public string? AddressSummary { get; init; }
}
