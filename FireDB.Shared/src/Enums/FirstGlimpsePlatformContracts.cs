namespace FireDB.Shared.Enums;

/// <summary>
/// Explicit values; SyncState is also exposed through ISyncable on shared DTOs.
/// </summary>
public enum SyncState
{
    Pending = 0,
    InProgress = 1,
    Synced = 2,
    Failed = 3,
    Blocked = 4,
    LocalPending = 5
}

public enum PlatformMessageType
{
    Information = 0,
    Task = 1,
    Question = 2,
    Reply = 3,
    Acknowledgement = 4,
    BuildingPlanReference = 5,
    GroupMessage = 6
}

public enum PlatformAcknowledgementType
{
    Verstanden = 0,
    VerstandenUndAntwort = 1
}

/// <summary>
/// Delivery steps are numbered in increasing order, while Failed comes last and is not a step in
/// that order.
/// </summary>
public enum PlatformDeliveryStatus
{
    Created = 0,
    Queued = 1,
    Delivered = 2,
    Displayed = 3,
    Acknowledged = 4,
    AcknowledgedWithReply = 5,
    Failed = 6
}

public enum PlatformParticipantType
{
    FireBuddy = 0,
    FELIS = 1,
    FireDBDesktop = 2,
    System = 3
}

/// <summary>
/// Photo is the only attachment kind, matching the SendMessageWithPhoto outbox operation.
/// </summary>
public enum PlatformAttachmentType
{
    Photo = 0
}

public enum PlatformMessageOutboxOperationType
{
    SendMessage = 0,
    SendMessageWithPhoto = 1,
    MarkDisplayed = 2,
    Acknowledge = 3,
    AcknowledgeWithReply = 4
}

/// <summary>
/// Mirrors SyncState's members but with Failed and Completed in swapped positions, so numbers
/// cannot be cast between the two.
/// </summary>
public enum PlatformMessageOutboxState
{
    Pending = 0,
    InProgress = 1,
    Failed = 2,
    Completed = 3,
    Blocked = 4,
    /// <summary>
    /// Waits for a FireDB login; retried only on an explicit retry.
    /// </summary>
    NeedsLogin = 5,
    /// <summary>
    /// Rejected by the server as final (bad request, not found, conflict); never retried.
    /// </summary>
    DeliveryFailed = 6
}

/// <summary>
/// Connected is zero, so a default value reads as connected.
/// </summary>
public enum PlatformMessagingRealtimeConnectionState
{
    Connected = 0,
    Connecting = 1,
    Reconnecting = 2,
    PollingFallback = 3,
    Offline = 4,
    AuthenticationRequired = 5,
    RegistrationInvalid = 6
}

public enum PlatformMessagingRealtimeEventType
{
    MessageCreated = 0,
    MessageDelivered = 1,
    MessageDisplayed = 2,
    MessageAcknowledged = 3,
    MessageReplyAdded = 4,
    ParticipantAvailabilityChanged = 5,
    ConnectionAccepted = 6,
    Heartbeat = 7,
    ServerShutdown = 8,
    /// <summary>
    /// The client should run its outbox and check for new messages.
    /// </summary>
    SyncRequired = 9,
    Expired = 10
}
