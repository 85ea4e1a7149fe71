/*
 * Defines the contract for a messaging client that registers the local instance, queries
 * participants and messages, and sends messages with an optional photo attachment. It also covers
 * marking messages displayed, acknowledging them, and reading or retrying an outbox. A realtime
 * connection is started and stopped explicitly, and its state is exposed both as a property and
 * through a change event. Incoming messages and acknowledgements are pushed to subscribers as
 * events carrying the relevant DTO.
 */
using FireDB.Shared.Enums;
using FireDB.Shared.DTOs.Messaging;

namespace FELIS.Module.Services;

public interface IFelisMessagingService
{
    event EventHandler<PlatformMessageDto>? IncomingMessageReceived;

    event EventHandler<PlatformMessageRecipientDto>? AcknowledgementReceived;

    event EventHandler<PlatformMessagingRealtimeConnectionState>? RealtimeStateChanged;

    /// <summary>
    /// Holds the current connection state; RealtimeStateChanged carries the new value as its
    /// argument.
    /// </summary>
    PlatformMessagingRealtimeConnectionState RealtimeState { get; }

    string OwnParticipantId { get; }
    string InstanceId { get; }
    string WorkstationId { get; }

    /// <summary>
    /// The result is nullable, so callers must handle the absence of a current registration.
    /// </summary>
    Task<FelisInstanceRegistrationReadDto?> GetCurrentRegistrationAsync(CancellationToken cancellationToken = default);

    Task<FelisInstanceRegistrationReadDto> RegisterInstanceAsync(
        string displayName,
        CancellationToken cancellationToken = default);

    Task DeleteRegistrationAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Passing no einsatznummer leaves the argument null, which is the default.
    /// </summary>
    Task<IReadOnlyList<PlatformMessageParticipantDto>> GetParticipantsAsync(
        string? einsatznummer = null,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PlatformMessageDto>> GetMessagesAsync(
        string? einsatznummer = null,
        bool unreadOnly = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// All three photo parameters default to null, and the nullable result means a send may yield
    /// no message DTO.
    /// </summary>
    Task<PlatformMessageDto?> SendAsync(
        PlatformMessageCreateDto message,
        Stream? photoStream = null,
        string? photoFileName = null,
        string? photoContentType = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike SendAsync, the recipients are passed as an explicit list of participant DTOs, the
    /// type that GetParticipantsAsync returns.
    /// </summary>
    Task<PlatformMessageDto?> SendToAllAsync(
        PlatformMessageCreateDto message,
        IReadOnlyList<PlatformMessageParticipantDto> recipients,
        Stream? photoStream = null,
        string? photoFileName = null,
        string? photoContentType = null,
        CancellationToken cancellationToken = default);

    Task MarkDisplayedAsync(string messageId, CancellationToken cancellationToken = default);

    Task AcknowledgeAsync(
        string messageId,
        PlatformMessageAcknowledgementDto acknowledgement,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The returned stream is nullable, so callers must check it before reading.
    /// </summary>
    Task<Stream?> DownloadAttachmentAsync(
        string messageId,
        string attachmentId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PlatformMessageOutboxItemDto>> GetOutboxItemsAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Without an outboxId the argument is null; passing an id names a single outbox item.
    /// </summary>
    Task RetryOutboxAsync(string? outboxId = null, CancellationToken cancellationToken = default);

    Task CheckIncomingAsync(string? einsatznummer = null, CancellationToken cancellationToken = default);

    Task StartRealtimeAsync(string? einsatznummer = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the other operations, this takes no cancellation token.
    /// </summary>
    Task StopRealtimeAsync();
}
