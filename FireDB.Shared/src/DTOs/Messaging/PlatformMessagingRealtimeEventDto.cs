/*
 * Immutable record for one realtime messaging event, with its type, time and optional identifiers,
 * sender name and preview text.
 */
using FireDB.Shared.Enums;

namespace FireDB.Shared.DTOs.Messaging;

public sealed record PlatformMessagingRealtimeEventDto
{
    public string EventId { get; init; } = string.Empty;

    public PlatformMessagingRealtimeEventType EventType { get; init; }

    public string? MessageId { get; init; }

    public string? RecipientId { get; init; }

    public string? ParticipantId { get; init; }

    public string? Einsatznummer { get; init; }

    /// <summary>
    /// Has no default, so an unassigned value is DateTimeOffset.MinValue.
    /// </summary>
    public DateTimeOffset OccurredAtUtc { get; init; }

    public string? CorrelationId { get; init; }

    public string? SenderDisplayName { get; init; }

    public string? MessagePreview { get; init; }
}
