/*
 * Defines two immutable data shapes for platform messages. One holds what a sender supplies when
 * creating a message. The other describes a stored message with sender details, timestamps,
 * delivery status, recipients and attachments. Both use init-only properties, so instances are
 * filled through object initializers.
 */
using FireDB.Shared.Enums;

namespace FireDB.Shared.DTOs.Messaging;

public sealed record PlatformMessageCreateDto
{
    public PlatformMessageType MessageType { get; init; }
    public string? Einsatznummer { get; init; }
    public string? Subject { get; init; }
    public string BodyText { get; init; } = string.Empty;
    /// <summary>
    /// Lists and required strings default to empty rather than null, so an initializer that leaves
    /// them out still gives a non-null value.
    /// </summary>
    public IReadOnlyList<string> RecipientIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> FunctionGroupIds { get; init; } = Array.Empty<string>();
    public string ClientMessageId { get; init; } = string.Empty;
    public DateTimeOffset? CapturedAtUtc { get; init; }
    /// <summary>
    /// All location fields are nullable, and nothing here requires latitude and longitude to be set
    /// together.
    /// </summary>
    public double? Latitude { get; init; }
    public double? Longitude { get; init; }
    public double? AccuracyMeters { get; init; }
    public DateTimeOffset? LocationTimestampUtc { get; init; }
    public string? ReplyToMessageId { get; init; }
    /// <summary>
    /// Typed as object, so any value can be stored here and its shape is not checked by this type.
    /// </summary>
    public object? PayloadJson { get; init; }
}

public sealed record PlatformMessageDto
{
    public string MessageId { get; init; } = string.Empty;
    public string? Einsatznummer { get; init; }
    public PlatformMessageType MessageType { get; init; }
    public string? Subject { get; init; }
    public string BodyText { get; init; } = string.Empty;
    public string SenderParticipantId { get; init; } = string.Empty;
    public PlatformParticipantType SenderType { get; init; }
    public string? SenderDisplayName { get; init; }
    public string? SenderDeviceId { get; init; }
    public string? SenderFahrzeugId { get; init; }
    public string? SenderFahrzeugKennung { get; init; }
    public string? SenderUserId { get; init; }
    public string? SenderUserName { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; }
    /// <summary>
    /// SentAtUtc is nullable while CreatedAtUtc is not, so a message can exist without a send time.
    /// </summary>
    public DateTimeOffset? SentAtUtc { get; init; }
    public double? Latitude { get; init; }
    public double? Longitude { get; init; }
    public double? AccuracyMeters { get; init; }
    public DateTimeOffset? LocationTimestampUtc { get; init; }
    public string? CorrelationId { get; init; }
    /// <summary>
    /// Nullable here, unlike the creation record, where it defaults to an empty string.
    /// </summary>
    public string? ClientMessageId { get; init; }
    public string? ReplyToMessageId { get; init; }
    public object? PayloadJson { get; init; }
    public PlatformDeliveryStatus Status { get; init; }
    public IReadOnlyList<PlatformMessageRecipientDto> Recipients { get; init; } = Array.Empty<PlatformMessageRecipientDto>();
    public IReadOnlyList<PlatformMessageAttachmentDto> Attachments { get; init; } = Array.Empty<PlatformMessageAttachmentDto>();
}
