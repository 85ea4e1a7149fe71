/*
 * Immutable record types carry platform message data: attachment metadata, a recipient's
 * acknowledgement with optional location, a displayed timestamp, and a general event entry. All
 * properties are init-only, so values are fixed at construction or changed only through a copy
 * made with a `with` expression; non-nullable strings start as empty strings rather than null.
 */
using System;
using FireDB.Shared.Enums;

namespace FireDB.Shared.DTOs.Messaging;

public sealed record PlatformMessageAttachmentDto
{
    public string AttachmentId { get; init; } = string.Empty;

    public string MessageId { get; init; } = string.Empty;

    public FireDB.Shared.Enums.PlatformAttachmentType AttachmentType { get; init; }

    public string ContentType { get; init; } = string.Empty;

    public string OriginalFilename { get; init; } = string.Empty;

    public long SizeBytes { get; init; }

    public string Sha256 { get; init; } = string.Empty;

    public DateTimeOffset CreatedAtUtc { get; init; }

    public string DownloadUrl { get; init; } = string.Empty;
}

public sealed record PlatformMessageAcknowledgementDto
{
    public PlatformAcknowledgementType AcknowledgementType { get; init; }

    public string? ReplyText { get; init; }

    /// <summary>
    /// Filled with the current UTC time when the record is created, unless the initializer supplies
    /// a value.
    /// </summary>
    public DateTimeOffset AcknowledgedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Coordinates and accuracy are separately nullable, and nothing here requires them to be set
    /// together.
    /// </summary>
    public double? Latitude { get; init; }

    public double? Longitude { get; init; }

    public double? AccuracyMeters { get; init; }

    public DateTimeOffset? LocationTimestampUtc { get; init; }
}

public sealed record PlatformMessageDisplayedDto
{
    public DateTimeOffset DisplayedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}

public sealed record PlatformMessageEventDto
{
    public string EventId { get; init; } = string.Empty;

    public string MessageId { get; init; } = string.Empty;

    public string? RecipientId { get; init; }

    /// <summary>
    /// A plain string, unlike the enum-typed kinds used by attachments and acknowledgements.
    /// </summary>
    public string EventType { get; init; } = string.Empty;

    public string? ParticipantId { get; init; }

    public DateTimeOffset EventAtUtc { get; init; }

    public double? Latitude { get; init; }

    public double? Longitude { get; init; }

    public string? DetailsJson { get; init; }
}
