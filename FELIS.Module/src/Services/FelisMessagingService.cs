/*
 * Keeps an outbox of messaging operations (sends, "displayed" marks and acknowledgements) as JSON
 * files under the app data directory and pushes them to the platform API. It also raises events
 * for new incoming messages and for acknowledgements. Each operation is written to the outbox
 * first and tried at once; on success ExecuteOutboxItemAsync deletes its file, and on failure it
 * stores a classified state. ProcessOutboxAsync retries the eligible files when a poll, a realtime
 * connect, a sync event or an explicit retry asks for it. Polling and realtime events share the
 * announced-id sets, so each item is raised at most once per process.
 */
using System.Net;
using System.Net.Http.Json;
using FireDB.Client.Api;
using FireDB.Client.Http;
using FireDB.Client.Json;
using FireDB.Shared;
using FireDB.Shared.DTOs.Messaging;
using FireDB.Shared.Enums;
using Microsoft.Maui.Storage;

namespace FELIS.Module.Services;

/// <summary>
/// Holds per-process state: re-entrancy flags, the sets of already announced items and the time of
/// the last outbox pass. Instance id, own participant id and the instance header on the shared
/// HttpClient are kept in step through Preferences.
/// </summary>
public sealed class FelisMessagingService : IFelisMessagingService
{
    /// <summary>
    /// Preference key under which RememberRegistration stores the server-assigned instance id; the
    /// constructor reads it on the next start.
    /// </summary>
    private const string InstanceIdPreferenceKey = "felis.messaging.instance_id";
    /// <summary>
    /// Stored after a successful registration and removed again by DeleteRegistrationAsync.
    /// </summary>
    private const string DisplayNamePreferenceKey = "felis.messaging.display_name";
    /// <summary>
    /// Sent as a default header on every HttpClient request and copied into the realtime connection
    /// headers whenever InstanceId is not blank.
    /// </summary>
    private const string InstanceHeaderName = "X-FELIS-Instance-Id";

    private readonly HttpClient _httpClient;
    private readonly PlatformMessagingApiClient _apiClient;
    private readonly PlatformMessagingRealtimeClient _realtimeClient;
    /// <summary>
    /// Re-entrancy guard for CheckIncomingAsync. A call that arrives while a check is running
    /// returns at once and does not poll.
    /// </summary>
    private bool _checkInProgress;
    /// <summary>
    /// Set while ProcessOutboxAsync runs. A second call returns at once instead of queueing, so
    /// RetryOutboxAsync does nothing while a pass is running.
    /// </summary>
    private bool _outboxInProgress;
    /// <summary>
    /// Static, so one provider serves every instance of this service. When it returns a non-blank
    /// token, that token replaces the HttpClient's own Authorization value in the realtime headers.
    /// </summary>
    public static Func<string>? AccessTokenProvider { get; set; }

    /// <summary>
    /// Ids of incoming messages already raised through IncomingMessageReceived, compared
    /// case-insensitively. The set lives only in memory, so after a restart an unread message can
    /// be raised again.
    /// </summary>
    private readonly HashSet<string> _announcedIncomingMessages = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys of acknowledgements already raised, built in CheckIncomingAsync from recipient id,
    /// delivery status and acknowledgement time.
    /// </summary>
    private readonly HashSet<string> _announcedAcknowledgements = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Admits one outbox pass at a time. Only ProcessOutboxAsync takes it; direct sends through
    /// SendViaOutboxAsync do not.
    /// </summary>
    private readonly SemaphoreSlim _outboxSemaphore = new(1, 1);
    /// <summary>
    /// Starts at MinValue, so the first CheckIncomingAsync call always starts an outbox pass.
    /// </summary>
    private DateTimeOffset _lastOutboxRun = DateTimeOffset.MinValue;
    /// <summary>
    /// Process start time in UTC. An InProgress item whose last attempt is older than this was left
    /// over from an earlier run, so ProcessOutboxAsync may resend it.
    /// </summary>
    private static readonly DateTimeOffset _appStartedAtUtc = System.Diagnostics.Process.GetCurrentProcess().StartTime.ToUniversalTime();

    /// <summary>
    /// Wires both realtime events before anything else. BuildRealtimeHeadersAsync is handed over as
    /// a callback, so the headers are built fresh on each connect.
    /// </summary>
    public FelisMessagingService(HttpClient httpClient)
    {
        _httpClient = httpClient;
        _apiClient = new PlatformMessagingApiClient(httpClient);
        _realtimeClient = new PlatformMessagingRealtimeClient(httpClient, BuildRealtimeHeadersAsync);
        _realtimeClient.RealtimeEventReceived += RealtimeClient_RealtimeEventReceived;
        _realtimeClient.ConnectionStateChanged += RealtimeClient_ConnectionStateChanged;
        // The workstation id comes from an X-Workstation-Id default header already set on the
        // HttpClient and falls back to the machine name when that header is missing or blank.
        var workstationId = httpClient.DefaultRequestHeaders.TryGetValues("X-Workstation-Id", out var values)
            ? values.FirstOrDefault()
            : null;
        WorkstationId = string.IsNullOrWhiteSpace(workstationId)
            ? Environment.MachineName
            : workstationId.Trim();
        // A stored registration id wins. Otherwise an id is derived from the workstation id; it is
        // not persisted here, so it is recomputed on each start until a registration is
        // remembered.
        InstanceId = Preferences.Get(InstanceIdPreferenceKey, CreateDefaultInstanceId(WorkstationId));
        // Puts the id on the HttpClient before any request is made.
        ApplyInstanceHeader();
        // With a non-blank instance id the own id is "felis:" plus that id. Only a blank instance
        // id falls back to the stored participant id.
        OwnParticipantId = string.IsNullOrWhiteSpace(InstanceId)
            ? Preferences.Get("felis_participant_id", string.Empty)
            : "felis:" + InstanceId;
    }

    public event EventHandler<PlatformMessageDto>? IncomingMessageReceived;
    public event EventHandler<PlatformMessageRecipientDto>? AcknowledgementReceived;
    public event EventHandler<PlatformMessagingRealtimeConnectionState>? RealtimeStateChanged;

    public PlatformMessagingRealtimeConnectionState RealtimeState => _realtimeClient.State;
    public string OwnParticipantId { get; private set; }
    public string InstanceId { get; private set; }
    public string WorkstationId { get; }

    /// <summary>
    /// Refreshes the instance header first, so the server resolves the registration for the current
    /// InstanceId. A null result leaves every local id unchanged.
    /// </summary>
    public async Task<FelisInstanceRegistrationReadDto?> GetCurrentRegistrationAsync(
        CancellationToken cancellationToken = default)
    {
        ApplyInstanceHeader();
        var registration = await _apiClient.GetCurrentFelisInstanceAsync(cancellationToken).ConfigureAwait(false);
        if (registration is not null)
        {
            RememberRegistration(registration);
        }

        return registration;
    }

    /// <summary>
    /// A blank or whitespace-only name throws ArgumentException before any request. The trimmed
    /// name is sent and, once the server answers, stored in Preferences.
    /// </summary>
    public async Task<FelisInstanceRegistrationReadDto> RegisterInstanceAsync(
        string displayName,
        CancellationToken cancellationToken = default)
    {
        var cleanDisplayName = (displayName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(cleanDisplayName))
        {
            throw new ArgumentException("Der Name der FELIS-Instanz ist erforderlich.", nameof(displayName));
        }

        // ClientId has the same "felis:"-plus-workstation form that BuildRealtimeHeadersAsync uses
        // for X-Client-Id.
        var registration = await _apiClient.RegisterFelisInstanceAsync(
            new FelisInstanceRegistrationDto
            {
                InstanceId = InstanceId,
                DisplayName = cleanDisplayName,
                WorkstationId = WorkstationId,
                ClientId = "felis:" + WorkstationId
            },
            cancellationToken).ConfigureAwait(false);

        // Adopts the server's instance and participant ids, which may differ from the locally
        // derived ones.
        RememberRegistration(registration);
        Preferences.Set(DisplayNamePreferenceKey, cleanDisplayName);
        return registration;
    }

    /// <summary>
    /// Clears the own participant id only in memory. Until it is set again, IsOwnMessage matches
    /// nothing, and the next message or participant list may adopt a FELIS id through
    /// RememberOwnParticipant. InstanceId and the stored participant id are left as they are.
    /// </summary>
    public async Task DeleteRegistrationAsync(CancellationToken cancellationToken = default)
    {
        ApplyInstanceHeader();
        await _apiClient.DeleteFelisInstanceAsync(InstanceId, cancellationToken).ConfigureAwait(false);
        Preferences.Remove(DisplayNamePreferenceKey);
        OwnParticipantId = string.Empty;
    }

    public async Task<IReadOnlyList<PlatformMessageParticipantDto>> GetParticipantsAsync(
        string? einsatznummer = null,
        CancellationToken cancellationToken = default)
    {
        // Each participant list may fill or confirm OwnParticipantId as a side effect.
        var participants = await _apiClient.GetParticipantsAsync(einsatznummer, cancellationToken)
            .ConfigureAwait(false);
        RememberOwnParticipant(participants);
        return participants;
    }

    public async Task<IReadOnlyList<PlatformMessageDto>> GetMessagesAsync(
        string? einsatznummer = null,
        bool unreadOnly = false,
        CancellationToken cancellationToken = default)
    {
        // Each message list may fill OwnParticipantId from a FELIS sender when none is known yet.
        var messages = await _apiClient.GetMessagesAsync(einsatznummer, unreadOnly, cancellationToken)
            .ConfigureAwait(false);
        RememberOwnParticipant(messages);
        return messages;
    }

    /// <summary>
    /// Goes through the outbox; the message is sent to the recipients already set in
    /// message.RecipientIds.
    /// </summary>
    public Task<PlatformMessageDto> SendAsync(
        PlatformMessageCreateDto message,
        Stream? photoStream = null,
        string? photoFileName = null,
        string? photoContentType = null,
        CancellationToken cancellationToken = default)
    {
        return SendViaOutboxAsync(message, null, photoStream, photoFileName, photoContentType, cancellationToken);
    }

    public Task<PlatformMessageDto> SendToAllAsync(
        PlatformMessageCreateDto message,
        IReadOnlyList<PlatformMessageParticipantDto> recipients,
        Stream? photoStream = null,
        string? photoFileName = null,
        string? photoContentType = null,
        CancellationToken cancellationToken = default)
    {
        // Duplicate participant ids are dropped case-insensitively, keeping the first occurrence.
        var recipientIds = recipients
            .Select(x => x.ParticipantId)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Display names are deduplicated the same way, so ["Alpha", "alpha", "Beta"] becomes
        // "Alpha, Beta". The text is kept only on the outbox item for listing.
        var recipientDisplayText = string.Join(", ", recipients
            .Select(x => x.DisplayName)
            .Distinct(StringComparer.OrdinalIgnoreCase));

        return SendViaOutboxAsync(
            message with { RecipientIds = recipientIds },
            recipientDisplayText,
            photoStream,
            photoFileName,
            photoContentType,
            cancellationToken);
    }

    /// <summary>
    /// Queued like a send so the mark survives a failed request. BodyText is only a label for the
    /// outbox list.
    /// </summary>
    public Task MarkDisplayedAsync(string messageId, CancellationToken cancellationToken = default)
    {
        var item = new PlatformMessageOutboxItemDto
        {
            OutboxId = Guid.NewGuid().ToString("N"),
            OperationType = PlatformMessageOutboxOperationType.MarkDisplayed,
            MessageId = messageId,
            Displayed = new PlatformMessageDisplayedDto(),
            BodyText = "Nachricht als angezeigt markieren",
            CreatedAtUtc = DateTimeOffset.UtcNow
        };
        return ExecuteOutboxOperationAsync(item, cancellationToken);
    }

    public Task AcknowledgeAsync(
        string messageId,
        PlatformMessageAcknowledgementDto acknowledgement,
        CancellationToken cancellationToken = default)
    {
        // Only VerstandenUndAntwort maps to AcknowledgeWithReply; every other type is queued as
        // Acknowledge. Both reach the same API call.
        var operationType = acknowledgement.AcknowledgementType == PlatformAcknowledgementType.VerstandenUndAntwort
            ? PlatformMessageOutboxOperationType.AcknowledgeWithReply
            : PlatformMessageOutboxOperationType.Acknowledge;
        var item = new PlatformMessageOutboxItemDto
        {
            OutboxId = Guid.NewGuid().ToString("N"),
            OperationType = operationType,
            MessageId = messageId,
            AcknowledgementType = acknowledgement.AcknowledgementType,
            ReplyText = acknowledgement.ReplyText,
            Acknowledgement = acknowledgement,
            BodyText = string.IsNullOrWhiteSpace(acknowledgement.ReplyText) ? "Quittierung" : acknowledgement.ReplyText,
            CreatedAtUtc = DateTimeOffset.UtcNow
        };
        return ExecuteOutboxOperationAsync(item, cancellationToken);
    }

    /// <summary>
    /// Not queued: a download needs a live connection and returns the API's stream directly.
    /// </summary>
    public Task<Stream> DownloadAttachmentAsync(
        string messageId,
        string attachmentId,
        CancellationToken cancellationToken = default)
    {
        return _apiClient.DownloadAttachmentAsync(messageId, attachmentId, cancellationToken);
    }

    /// <summary>
    /// At most one new incoming message is raised per call, the oldest unread one not sent by this
    /// instance. When one is raised, the acknowledgement scan is skipped until the next call.
    /// </summary>
    public async Task CheckIncomingAsync(string? einsatznummer = null, CancellationToken cancellationToken = default)
    {
        // The outbox pass is started without awaiting it. Its own flag and semaphore keep it from
        // overlapping another pass.
        if (DateTimeOffset.UtcNow - _lastOutboxRun >= TimeSpan.FromSeconds(10))
        {
            _ = ProcessOutboxAsync(null, false, cancellationToken);
        }

        if (_checkInProgress)
        {
            return;
        }

        _checkInProgress = true;
        try
        {
            var unreadMessages = await GetMessagesAsync(einsatznummer, unreadOnly: true, cancellationToken)
                .ConfigureAwait(false);
            // Sorting by creation time makes the oldest unannounced message the one that gets
            // raised.
            foreach (var message in unreadMessages.OrderBy(x => x.CreatedAtUtc))
            {
                if (IsOwnMessage(message))
                {
                    continue;
                }

                // Add returns false for an id already seen, so the same message is never raised
                // twice in this process, whether it came from polling or from realtime.
                if (_announcedIncomingMessages.Add(message.MessageId))
                {
                    IncomingMessageReceived?.Invoke(this, message);
                    return;
                }
            }

            // A second, full fetch is needed because unread-only results would omit this
            // instance's own sent messages.
            var sentMessages = await GetMessagesAsync(einsatznummer, unreadOnly: false, cancellationToken)
                .ConfigureAwait(false);
            // With OwnParticipantId blank, IsOwnMessage is false for every message, so no
            // acknowledgement is raised.
            var changedRecipients = sentMessages
                .Where(IsOwnMessage)
                .SelectMany(x => x.Recipients)
                .Where(x => x.DeliveryStatus is PlatformDeliveryStatus.Acknowledged or PlatformDeliveryStatus.AcknowledgedWithReply)
                .OrderBy(x => x.AcknowledgedAtUtc ?? DateTimeOffset.MinValue);
            foreach (var recipient in changedRecipients)
            {
                // The status is part of the key, so a recipient whose status moves from
                // Acknowledged to AcknowledgedWithReply produces a new key and is raised again.
                // Only one acknowledgement is raised per call.
                var key = $"{recipient.RecipientId}:{recipient.DeliveryStatus}:{recipient.AcknowledgedAtUtc:O}";
                if (_announcedAcknowledgements.Add(key))
                {
                    AcknowledgementReceived?.Invoke(this, recipient);
                    break;
                }
            }
        }
        catch
        {
            // Transient network failures are retried through the outbox and the next SignalR/poll cycle.
        }
        finally
        {
            // Reset in finally so a failed poll does not block every later check.
            _checkInProgress = false;
        }
    }

    /// <summary>
    /// Successful items are deleted from disk, so this lists what is still queued or failed, oldest
    /// first.
    /// </summary>
    public Task<IReadOnlyList<PlatformMessageOutboxItemDto>> GetOutboxItemsAsync(
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult<IReadOnlyList<PlatformMessageOutboxItemDto>>(
            ReadOutboxItems()
                .Where(x => x.State != PlatformMessageOutboxState.Completed)
                .OrderBy(x => x.CreatedAtUtc)
                .ToList());
    }

    /// <summary>
    /// Force also picks up NeedsLogin items, for example after a new login. DeliveryFailed items
    /// are never picked up again.
    /// </summary>
    public Task RetryOutboxAsync(string? outboxId = null, CancellationToken cancellationToken = default)
    {
        return ProcessOutboxAsync(outboxId, force: true, cancellationToken);
    }

    /// <summary>
    /// Refreshes the instance header before connecting. BuildRealtimeHeadersAsync applies it once
    /// more when the headers are built.
    /// </summary>
    public Task StartRealtimeAsync(string? einsatznummer = null, CancellationToken cancellationToken = default)
    {
        ApplyInstanceHeader();
        return _realtimeClient.StartAsync(cancellationToken);
    }

    public Task StopRealtimeAsync()
    {
        return _realtimeClient.StopAsync();
    }

    /// <summary>
    /// The item is saved to disk before the first attempt. If the request fails, the exception
    /// reaches the caller while the stored item stays for later passes.
    /// </summary>
    private async Task<PlatformMessageDto> SendViaOutboxAsync(
        PlatformMessageCreateDto message,
        string? recipientDisplayText,
        Stream? photoStream,
        string? photoFileName,
        string? photoContentType,
        CancellationToken cancellationToken)
    {
        // A missing ClientMessageId is generated once and stored inside Message, so every retry of
        // this item sends the same id.
        var preparedMessage = string.IsNullOrWhiteSpace(message.ClientMessageId)
            ? message with { ClientMessageId = Guid.NewGuid().ToString("N") }
            : message;
        var outboxId = Guid.NewGuid().ToString("N");
        // The photo is copied into the outbox so a retry can reopen it after the caller's stream
        // is gone. A file name without an extension is stored with ".jpg".
        var localAttachmentPath = photoStream is null
            ? null
            : await CopyAttachmentToOutboxAsync(outboxId, photoStream, photoFileName!, cancellationToken)
                .ConfigureAwait(false);
        var item = new PlatformMessageOutboxItemDto
        {
            OutboxId = outboxId,
            OperationType = localAttachmentPath is null
                ? PlatformMessageOutboxOperationType.SendMessage
                : PlatformMessageOutboxOperationType.SendMessageWithPhoto,
            ClientMessageId = preparedMessage.ClientMessageId,
            RecipientIds = preparedMessage.RecipientIds,
            RecipientDisplayText = recipientDisplayText,
            BodyText = preparedMessage.BodyText,
            AttachmentLocalPath = localAttachmentPath,
            AttachmentContentType = photoContentType,
            AttachmentOriginalFilename = photoFileName,
            Einsatznummer = preparedMessage.Einsatznummer,
            CreatedAtUtc = DateTimeOffset.UtcNow,
            Message = preparedMessage
        };

        await SaveOutboxItemAsync(item, cancellationToken).ConfigureAwait(false);
        var result = await ExecuteOutboxItemAsync(item, cancellationToken).ConfigureAwait(false);
        // Turns a missing server reply into an exception, so callers get either a message or an
        // error.
        return result ?? throw new InvalidOperationException("Nachricht wurde ohne Serverantwort verarbeitet.");
    }

    /// <summary>
    /// Same save-then-execute path as sends, for operations that return no message.
    /// </summary>
    private async Task ExecuteOutboxOperationAsync(
        PlatformMessageOutboxItemDto item,
        CancellationToken cancellationToken)
    {
        await SaveOutboxItemAsync(item, cancellationToken).ConfigureAwait(false);
        await ExecuteOutboxItemAsync(item, cancellationToken).ConfigureAwait(false);
    }

    private async Task<PlatformMessageDto?> ExecuteOutboxItemAsync(
        PlatformMessageOutboxItemDto item,
        CancellationToken cancellationToken)
    {
        // Each attempt is saved as Sending with RetryCount increased before the request goes out.
        // An item that stays in Sending after a crash is picked up again by ProcessOutboxAsync,
        // which selects Pending, Failed, Sending from before the app started and, when
        // forced, NeedsLogin.
        var inProgress = item with
        {
            State = PlatformMessageOutboxState.InProgress,
            LastAttemptAtUtc = DateTimeOffset.UtcNow,
            RetryCount = item.RetryCount + 1
        };
        // The InProgress state is written before the request, so a crash during the request leaves
        // a record that ProcessOutboxAsync can find through _appStartedAtUtc.
        await SaveOutboxItemAsync(inProgress, cancellationToken).ConfigureAwait(false);

        try
        {
            PlatformMessageDto? result = null;
            switch (inProgress.OperationType)
            {
                case PlatformMessageOutboxOperationType.SendMessage:
                    result = await _apiClient.SendMessageAsync(inProgress.Message!, cancellationToken: cancellationToken)
                        .ConfigureAwait(false);
                    break;
                case PlatformMessageOutboxOperationType.SendMessageWithPhoto:
                    // The attachment is reopened from the outbox copy on every attempt and closed
                    // before the file is deleted.
                    await using (var stream = File.OpenRead(inProgress.AttachmentLocalPath!))
                    {
                        result = await _apiClient.SendMessageAsync(
                            inProgress.Message!,
                            stream,
                            inProgress.AttachmentOriginalFilename,
                            inProgress.AttachmentContentType,
                            cancellationToken).ConfigureAwait(false);
                    }
                    break;
                case PlatformMessageOutboxOperationType.MarkDisplayed:
                    await _apiClient.MarkDisplayedAsync(
                        inProgress.MessageId!,
                        inProgress.Displayed ?? new PlatformMessageDisplayedDto(),
                        cancellationToken).ConfigureAwait(false);
                    break;
                case PlatformMessageOutboxOperationType.Acknowledge:
                case PlatformMessageOutboxOperationType.AcknowledgeWithReply:
                    await _apiClient.AcknowledgeAsync(
                        inProgress.MessageId!,
                        inProgress.Acknowledgement!,
                        cancellationToken).ConfigureAwait(false);
                    break;
            }

            // Success removes both the JSON file and any attachment copy. A successful item is
            // never stored as Completed.
            DeleteOutboxItem(inProgress);
            return result;
        }
        catch (Exception ex)
        {
            // Examples: 401 or 403 become NeedsLogin, 400, 404 or 409 become DeliveryFailed, and a
            // network error or a 500 stays Pending.
            var failedState = ClassifyState(ex);
            var failedItem = inProgress with
            {
                State = failedState,
                LastErrorCode = ClassifyErrorCode(ex),
                LastErrorMessage = FriendlyErrorMessage(ex)
            };
            // Saved with CancellationToken.None so the failure is recorded even when the caller's
            // token was cancelled. The rethrow then hands the error to the caller.
            await SaveOutboxItemAsync(failedItem, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    private async Task ProcessOutboxAsync(
        string? onlyOutboxId,
        bool force,
        CancellationToken cancellationToken)
    {
        if (_outboxInProgress)
        {
            return;
        }

        _outboxInProgress = true;
        // The timestamp is set before waiting, so CheckIncomingAsync does not start further passes
        // within 10 seconds, even if this pass is still waiting. The wait takes no token: a
        // cancelled one would throw before the try below and leave the flag set for good.
        _lastOutboxRun = DateTimeOffset.UtcNow;
        await _outboxSemaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            // Selection: Pending and Failed always, InProgress only when stale from an earlier
            // run, and NeedsLogin only when forced. DeliveryFailed is never chosen. A non-blank
            // onlyOutboxId narrows the list to that one item.
            var items = ReadOutboxItems()
                .Where(x => string.IsNullOrWhiteSpace(onlyOutboxId)
                    || x.OutboxId.Equals(onlyOutboxId, StringComparison.OrdinalIgnoreCase))
                .Where(x => x.State is PlatformMessageOutboxState.Pending or PlatformMessageOutboxState.Failed
                    || (x.State == PlatformMessageOutboxState.InProgress && x.LastAttemptAtUtc < _appStartedAtUtc)
                    || (force && x.State == PlatformMessageOutboxState.NeedsLogin))
                .OrderBy(x => x.CreatedAtUtc)
                .ToList();

            // Items run one after another in creation order. Each failure has already been saved
            // by ExecuteOutboxItemAsync, so the loop only needs to move on.
            foreach (var item in items)
            {
                try
                {
                    await ExecuteOutboxItemAsync(item, cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    // Keep the item and continue with the remaining queue.
                }
            }
        }
        finally
        {
            // Released before the flag is cleared, both inside finally, so an exception during the
            // read cannot block later passes.
            _outboxSemaphore.Release();
            _outboxInProgress = false;
        }
    }

    /// <summary>
    /// Login problems are checked first. Anything that is not a 400, 404 or 409 ApiException,
    /// including timeouts and network errors, stays Pending so it is retried.
    /// </summary>
    private static PlatformMessageOutboxState ClassifyState(Exception ex)
    {
        if (ex is FireBuddyDeviceCredentialRejectedException)
        {
            return PlatformMessageOutboxState.NeedsLogin;
        }

        if (ex is ApiException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden })
        {
            return PlatformMessageOutboxState.NeedsLogin;
        }

        return ex is ApiException { StatusCode: HttpStatusCode.BadRequest or HttpStatusCode.NotFound or HttpStatusCode.Conflict }
            ? PlatformMessageOutboxState.DeliveryFailed
            : PlatformMessageOutboxState.Pending;
    }

    /// <summary>
    /// The device-credential case is checked before the switch so it maps to
    /// authentication_required. An ApiException with a status not listed here, such as 429, gives
    /// unknown_error.
    /// </summary>
    private static string ClassifyErrorCode(Exception ex)
    {
        if (ex is FireBuddyDeviceCredentialRejectedException)
        {
            return "authentication_required";
        }

        return ex switch
        {
            TimeoutException or TaskCanceledException => "timeout",
            HttpRequestException => "network_error",
            ApiException { StatusCode: HttpStatusCode.Unauthorized } => "authentication_required",
            ApiException { StatusCode: HttpStatusCode.Forbidden } => "message_access_denied",
            ApiException { StatusCode: HttpStatusCode.NotFound } => "message_not_found",
            ApiException { StatusCode: HttpStatusCode.BadRequest } => "recipient_not_available",
            ApiException { StatusCode: HttpStatusCode.Conflict } => "acknowledgement_conflict",
            ApiException { StatusCode: HttpStatusCode.InternalServerError or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout } => "server_unavailable",
            _ => "unknown_error",
        };
    }

    /// <summary>
    /// Gives German text for the outbox list. A 404 has no case of its own and so reads
    /// "Serverfehler: 404". Any other exception type shows its own Message.
    /// </summary>
    private static string FriendlyErrorMessage(Exception ex)
    {
        if (ex is FireBuddyDeviceCredentialRejectedException
            || ex is ApiException { StatusCode: HttpStatusCode.Unauthorized })
        {
            return "FireDB-Anmeldung erforderlich. Nachrichten werden nach erfolgreicher Anmeldung uebertragen.";
        }

        return ex is ApiException api
            ? api.StatusCode switch
            {
                HttpStatusCode.Forbidden => "Nachricht ist fuer diese FELIS-Instanz nicht freigegeben.",
                HttpStatusCode.BadRequest => "Empfaenger oder Nachricht ist nicht mehr gueltig.",
                HttpStatusCode.Conflict => "Quittierung wurde bereits anders gespeichert.",
                _ => $"Serverfehler: {(int)api.StatusCode}"
            }
            : ex is HttpRequestException or TaskCanceledException or TimeoutException
                ? "Server nicht erreichbar. Uebertragung wird erneut versucht."
                : ex.Message;
    }

    /// <summary>
    /// Files that cannot be read or parsed are skipped rather than failing the whole read. The
    /// "*.json" pattern does not match the ".json.tmp" files or the attachment copies.
    /// </summary>
    private static List<PlatformMessageOutboxItemDto> ReadOutboxItems()
    {
        Directory.CreateDirectory(OutboxDirectory);
        var items = new List<PlatformMessageOutboxItemDto>();
        foreach (var path in Directory.EnumerateFiles(OutboxDirectory, "*.json"))
        {
            try
            {
                var item = JsonDefaults.Deserialize<PlatformMessageOutboxItemDto>(File.ReadAllText(path));
                if (item is not null)
                {
                    items.Add(item);
                }
            }
            catch
            {
                // Ignore a partially-written local queue file.
            }
        }

        return items;
    }

    /// <summary>
    /// Writing to a temporary file and then moving it over the target means readers see either the
    /// old or the new complete item. Each OutboxId maps to one file that every state change
    /// overwrites.
    /// </summary>
    private static async Task SaveOutboxItemAsync(
        PlatformMessageOutboxItemDto item,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(OutboxDirectory);
        var path = GetOutboxPath(item.OutboxId);
        var tmp = path + ".tmp";
        await File.WriteAllTextAsync(tmp, JsonDefaults.Serialize(item), cancellationToken).ConfigureAwait(false);
        File.Move(tmp, path, overwrite: true);
    }

    private static void DeleteOutboxItem(PlatformMessageOutboxItemDto item)
    {
        TryDelete(GetOutboxPath(item.OutboxId));
        if (!string.IsNullOrWhiteSpace(item.AttachmentLocalPath))
        {
            TryDelete(item.AttachmentLocalPath);
        }
    }

    /// <summary>
    /// The copy is named after the outbox id plus the original extension, so it sits next to its
    /// JSON file and is deleted with it.
    /// </summary>
    private static async Task<string> CopyAttachmentToOutboxAsync(
        string outboxId,
        Stream source,
        string originalFileName,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(OutboxDirectory);
        var extension = Path.GetExtension(originalFileName);
        if (string.IsNullOrWhiteSpace(extension))
        {
            extension = ".jpg";
        }

        var targetPath = Path.Combine(OutboxDirectory, outboxId + extension);
        await using var target = File.Create(targetPath);
        // A seekable source is rewound before copying and again afterwards, so the caller can
        // reuse it. A non-seekable source is copied from its current position.
        if (source.CanSeek)
        {
            source.Position = 0;
        }

        await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
        if (source.CanSeek)
        {
            source.Position = 0;
        }

        return targetPath;
    }

    /// <summary>
    /// Missing files and delete errors are both ignored.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Local cleanup is best effort.
        }
    }

    private static string OutboxDirectory =>
        Path.Combine(FileSystem.AppDataDirectory, "felis_message_pending");

    private static string GetOutboxPath(string outboxId) =>
        Path.Combine(OutboxDirectory, outboxId + ".json");

    /// <summary>
    /// A blank OwnParticipantId makes every message count as foreign.
    /// </summary>
    private bool IsOwnMessage(PlatformMessageDto message)
    {
        return !string.IsNullOrWhiteSpace(OwnParticipantId)
            && message.SenderParticipantId.Equals(OwnParticipantId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Besides not being its own, a message must list OwnParticipantId among its recipients.
    /// Messages that reach this instance only through other recipients are not raised.
    /// </summary>
    private bool IsIncomingForThisInstance(PlatformMessageDto message)
    {
        return !IsOwnMessage(message)
            && !string.IsNullOrWhiteSpace(OwnParticipantId)
            && message.Recipients.Any(x =>
                x.RecipientParticipantId.Equals(OwnParticipantId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The catch keeps exceptions from escaping this async void handler.
    /// </summary>
    private async void RealtimeClient_RealtimeEventReceived(
        object? sender,
        PlatformMessagingRealtimeEventDto realtimeEvent)
    {
        try
        {
            if (realtimeEvent.EventType == PlatformMessagingRealtimeEventType.SyncRequired)
            {
                // On SyncRequired the queued work is flushed first and incoming messages are
                // checked afterwards.
                await ProcessOutboxAsync(null, false, CancellationToken.None).ConfigureAwait(false);
                await CheckIncomingAsync(cancellationToken: CancellationToken.None).ConfigureAwait(false);
                return;
            }

            if (realtimeEvent.EventType == PlatformMessagingRealtimeEventType.MessageCreated
                && !string.IsNullOrWhiteSpace(realtimeEvent.MessageId))
            {
                var message = await _apiClient.GetMessageAsync(realtimeEvent.MessageId!, CancellationToken.None)
                    .ConfigureAwait(false);
                // A FELIS sender in the fetched message sets OwnParticipantId before the
                // own/incoming check below only while no own id is known.
                RememberOwnParticipant(new[] { message });
                // Shares the announced-id set with polling, so a message raised here is not raised
                // again by CheckIncomingAsync.
                if (IsIncomingForThisInstance(message)
                    && _announcedIncomingMessages.Add(message.MessageId))
                {
                    IncomingMessageReceived?.Invoke(this, message);
                }

                return;
            }

            // These events change acknowledgement state, so a regular check picks them up. That
            // check may also raise a pending unread message.
            if (realtimeEvent.EventType is PlatformMessagingRealtimeEventType.MessageAcknowledged
                or PlatformMessagingRealtimeEventType.MessageReplyAdded
                or PlatformMessagingRealtimeEventType.Expired)
            {
                await CheckIncomingAsync(cancellationToken: CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch
        {
            // Realtime is an optimization; polling and queued retries remain active.
        }
    }

    private void RealtimeClient_ConnectionStateChanged(
        object? sender,
        PlatformMessagingRealtimeConnectionState state)
    {
        // Forwarded first. Each change to Connected then starts an outbox pass without awaiting
        // it.
        RealtimeStateChanged?.Invoke(this, state);
        if (state == PlatformMessagingRealtimeConnectionState.Connected)
        {
            _ = ProcessOutboxAsync(null, false, CancellationToken.None);
        }
    }

    private Task<IReadOnlyDictionary<string, string>> BuildRealtimeHeadersAsync(
        CancellationToken cancellationToken)
    {
        // Refreshes the instance header before the default headers are copied, so the snapshot
        // carries the current InstanceId.
        ApplyInstanceHeader();
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var header in _httpClient.DefaultRequestHeaders)
        {
            // Multi-value headers are joined with commas into one string.
            headers[header.Key] = string.Join(",", header.Value);
        }

        if (_httpClient.DefaultRequestHeaders.Authorization is not null)
        {
            headers["Authorization"] = _httpClient.DefaultRequestHeaders.Authorization.ToString();
        }

        // An access token wins over any Authorization value from the HttpClient; " abc " becomes
        // "Bearer abc".
        var accessToken = AccessTokenProvider?.Invoke();
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            headers["Authorization"] = "Bearer " + accessToken.Trim();
        }

        // The workstation and client ids are added only when the HttpClient did not already carry
        // them.
        if (!headers.ContainsKey("X-Workstation-Id"))
        {
            headers["X-Workstation-Id"] = WorkstationId;
        }

        if (!headers.ContainsKey("X-Client-Id"))
        {
            headers["X-Client-Id"] = "felis:" + WorkstationId;
        }

        if (!string.IsNullOrWhiteSpace(InstanceId))
        {
            headers[InstanceHeaderName] = InstanceId;
        }

        return Task.FromResult<IReadOnlyDictionary<string, string>>(headers);
    }

    /// <summary>
    /// The participant whose id matches OwnParticipantId is preferred. Otherwise the first FELIS
    /// participant is taken only when no id is known yet; a known id is never replaced by another
    /// instance's.
    /// </summary>
    private void RememberOwnParticipant(
        IEnumerable<PlatformMessageParticipantDto> participants)
    {
        var own = participants.FirstOrDefault(x =>
                x.ParticipantId.Equals(OwnParticipantId, StringComparison.OrdinalIgnoreCase))
            ?? participants.FirstOrDefault(x =>
                x.ParticipantType == PlatformParticipantType.FELIS
                && string.IsNullOrWhiteSpace(OwnParticipantId));
        if (own is null)
        {
            return;
        }

        // Stored under the same key the constructor falls back to when InstanceId is blank.
        OwnParticipantId = own.ParticipantId;
        Preferences.Set("felis_participant_id", OwnParticipantId);
    }

    /// <summary>
    /// The server's ids replace the local ones and are persisted. The header is then reapplied so
    /// later requests carry the registered instance id.
    /// </summary>
    private void RememberRegistration(FelisInstanceRegistrationReadDto registration)
    {
        InstanceId = registration.InstanceId;
        OwnParticipantId = registration.ParticipantId;
        Preferences.Set(InstanceIdPreferenceKey, InstanceId);
        Preferences.Set("felis_participant_id", OwnParticipantId);
        ApplyInstanceHeader();
    }

    private void ApplyInstanceHeader()
    {
        // Removing before adding leaves at most one value. A blank InstanceId leaves the header
        // absent.
        if (_httpClient.DefaultRequestHeaders.Contains(InstanceHeaderName))
        {
            _httpClient.DefaultRequestHeaders.Remove(InstanceHeaderName);
        }

        if (!string.IsNullOrWhiteSpace(InstanceId))
        {
            _httpClient.DefaultRequestHeaders.TryAddWithoutValidation(InstanceHeaderName, InstanceId);
        }
    }

    /// <summary>
    /// Builds an id from a workstation name. For example, "WS 01/Nord" is split at the invalid "/"
    /// into "ws 01-nord", then non-alphanumerics become dashes, giving "ws-01-nord".
    /// </summary>
    private static string CreateDefaultInstanceId(string? workstationId)
    {
        var rawValue = string.IsNullOrWhiteSpace(workstationId)
            ? Environment.MachineName
            : workstationId;
        var normalized = string.Join(
            "-",
            rawValue
                .Trim()
                .ToLowerInvariant()
                .Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
        // char.IsLetterOrDigit also keeps non-ASCII letters such as "ü".
        normalized = new string(normalized.Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray());
        // Collapses runs of dashes and removes dashes at the ends.
        normalized = string.Join("-", normalized.Split('-', StringSplitOptions.RemoveEmptyEntries));
        // An input with no letters or digits, such as "###", ends empty and gets a random GUID
        // instead.
        return string.IsNullOrWhiteSpace(normalized) ? Guid.NewGuid().ToString("N") : normalized;
    }

    /// <summary>
    /// Only while no own id is known, the first message from any FELIS sender is taken as this
    /// instance's own; a known id is never replaced by another instance's.
    /// </summary>
    private void RememberOwnParticipant(IEnumerable<PlatformMessageDto> messages)
    {
        var own = messages.FirstOrDefault(x =>
            x.SenderType == PlatformParticipantType.FELIS && string.IsNullOrWhiteSpace(OwnParticipantId));
        if (own is null)
        {
            return;
        }

        // The message's sender id is adopted and persisted under the same key as the
        // participant-based overload uses.
        OwnParticipantId = own.SenderParticipantId;
        Preferences.Set("felis_participant_id", OwnParticipantId);
    }
}
