/*
 * Immutable record describing one queued messaging operation: its operation type and state, the
 * fields for sending, display or acknowledgement, retry and error tracking, and optional nested
 * message DTOs. Values are fixed at creation through initializers or with-expressions.
 */
using FireDB.Shared.Enums;

namespace FireDB.Shared.DTOs.Messaging;

public sealed record PlatformMessageOutboxItemDto
{
    public string OutboxId { get; init; } = string.Empty;

    public PlatformMessageOutboxOperationType OperationType { get; init; }

    public string ClientMessageId { get; init; }

    public string? MessageId { get; init; }

    /// <summary>
    /// Empty array by default, so callers can enumerate it without a null check when it is left
    /// unassigned.
    /// </summary>
    public IReadOnlyList<string> RecipientIds { get; init; } = Array.Empty<string>();

    public string? RecipientDisplayText { get; init; }

    public string? BodyText { get; init; }

    public string? AttachmentLocalPath { get; init; }

    public string? AttachmentContentType { get; init; }

    public string? AttachmentOriginalFilename { get; init; }

    public PlatformAcknowledgementType? AcknowledgementType { get; init; }

    public string? ReplyText { get; init; }

    public string? Einsatznummer { get; init; }

    /// <summary>
    /// Set from the clock when the record is created; a with-expression copy keeps the original
    /// time rather than taking a new one.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    public DateTimeOffset? LastAttemptAtUtc { get; init; }

    public DateTimeOffset? CompletedAtUtc { get; init; }

    public int RetryCount { get; init; }

    public string? LastErrorCode { get; init; }

    public string? LastErrorMessage { get; init; }

    public PlatformMessageOutboxState State { get; init; }

    public PlatformMessageCreateDto? Message { get; init; }

    public PlatformMessageDisplayedDto? Displayed { get; init; }

    public PlatformMessageAcknowledgementDto? Acknowledgement { get; init; }
}
