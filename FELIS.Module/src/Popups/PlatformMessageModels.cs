/*
 * Wraps messaging DTOs as list items that expose display text in German. FelisMessageListItem
 * decides whether a message is incoming by comparing the sender with the local participant id. It
 * then picks one recipient, StatusRecipient, whose delivery status and reply drive the status and
 * reply texts. For outgoing messages that pick follows DeliveryRank. FelisOutboxListItem turns a
 * pending outbox entry into a title and a shortened detail line that carries the retry count and
 * the last error.
 */
using System;
using System.Linq;
using FireDB.Shared.DTOs.Messaging;
using FireDB.Shared.Enums;

namespace FELIS.Module.Popups;

public sealed class FelisMessageListItem
{
    private readonly string _ownParticipantId;

    public FelisMessageListItem(PlatformMessageDto message, string ownParticipantId)
    {
        Message = message;
        _ownParticipantId = ownParticipantId;
    }

    public PlatformMessageDto Message { get; }

    /// <summary>
    /// A null or blank own id makes every message count as incoming; otherwise the sender id is
    /// compared ignoring case.
    /// </summary>
    public bool IsIncoming =>
        string.IsNullOrWhiteSpace(_ownParticipantId) ||
        !Message.SenderParticipantId.Equals(_ownParticipantId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True while any recipient is still Created, Queued, Delivered or Displayed; recipients that
    /// are Acknowledged, AcknowledgedWithReply or Failed do not count.
    /// </summary>
    public bool RequiresAcknowledgement =>
        Message.Recipients.Any(x => x.DeliveryStatus is PlatformDeliveryStatus.Created or PlatformDeliveryStatus.Queued or PlatformDeliveryStatus.Delivered or PlatformDeliveryStatus.Displayed);

    public string DirectionText => IsIncoming ? "Eingang" : "Ausgang";

    /// <summary>
    /// Bodies over 120 characters are cut, so a 150-character body shows its first 120 characters
    /// plus "...".
    /// </summary>
    public string BodyPreview => Message.BodyText.Length <= 120 ? Message.BodyText : Message.BodyText[..120] + "...";

    public string MetaText => $"{Message.SenderDisplayName} | {Message.CreatedAtUtc.ToLocalTime():dd.MM.yyyy HH:mm}";

    public string AttachmentText => Message.Attachments.Count > 0 ? "Foto vorhanden" : string.Empty;

    /// <summary>
    /// With no recipients, StatusRecipient is null and the message-level Status enum name is shown
    /// instead.
    /// </summary>
    public string StatusText => StatusRecipient is { } recipient
        ? FriendlyStatus(recipient.DeliveryStatus)
        : Message.Status.ToString();

    public string ReplyText
    {
        get
        {
            var reply = StatusRecipient?.ReplyText;
            return string.IsNullOrWhiteSpace(reply) ? string.Empty : $"Antwort: {reply}";
        }
    }

    public bool HasReply => !string.IsNullOrWhiteSpace(StatusRecipient?.ReplyText);

    public string RecipientText => Message.Recipients.Count == 0
        ? "Keine Empfaengerinformation"
        : "Empfaenger: " + string.Join(", ", Message.Recipients.Select(x => x.RecipientDisplayName));

    public string DetailStatusText => string.Join(
        "\n",
        Message.Recipients.Select(x =>
            $"{x.RecipientDisplayName}: {FriendlyStatus(x.DeliveryStatus)}" +
            (string.IsNullOrWhiteSpace(x.ReplyText) ? string.Empty : $"\nAntwort: {x.ReplyText}")));

    private PlatformMessageRecipientDto? StatusRecipient
    {
        get
        {
            // For outgoing messages the most advanced recipient represents the message: Displayed
            // (3) beats Delivered (2). Ties go to the latest timestamp, taking the first non-null
            // of acknowledged, displayed and delivered.
            if (!IsIncoming)
            {
                return Message.Recipients
                    .OrderByDescending(x => DeliveryRank(x.DeliveryStatus))
                    .ThenByDescending(x => x.AcknowledgedAtUtc ?? x.DisplayedAtUtc ?? x.DeliveredAtUtc ?? DateTimeOffset.MinValue)
                    .FirstOrDefault();
            }

            // For incoming messages the local participant's own entry is preferred, then the first
            // recipient; the result is null when the list is empty.
            return Message.Recipients.FirstOrDefault(x => x.RecipientParticipantId.Equals(_ownParticipantId, StringComparison.OrdinalIgnoreCase))
                ?? Message.Recipients.FirstOrDefault();
        }
    }

    /// <summary>
    /// Failed and any unlisted status rank 0, below pending (1), so a failed recipient is chosen
    /// only when no other recipient exists.
    /// </summary>
    private static int DeliveryRank(PlatformDeliveryStatus status)
    {
        return status switch
        {
            PlatformDeliveryStatus.AcknowledgedWithReply => 5,
            PlatformDeliveryStatus.Acknowledged => 4,
            PlatformDeliveryStatus.Displayed => 3,
            PlatformDeliveryStatus.Delivered => 2,
            PlatformDeliveryStatus.Created or PlatformDeliveryStatus.Queued => 1,
            PlatformDeliveryStatus.Failed => 0,
            _ => 0
        };
    }

    private static string FriendlyStatus(PlatformDeliveryStatus status)
    {
        return status switch
        {
            PlatformDeliveryStatus.Acknowledged => "Quittiert",
            PlatformDeliveryStatus.AcknowledgedWithReply => "Quittiert mit Antwort",
            PlatformDeliveryStatus.Displayed => "Angezeigt",
            PlatformDeliveryStatus.Delivered => "Zugestellt",
            PlatformDeliveryStatus.Created or PlatformDeliveryStatus.Queued => "Ausstehend",
            PlatformDeliveryStatus.Failed => "Fehlgeschlagen",
            _ => status.ToString()
        };
    }
}

public sealed class FelisOutboxListItem
{
    private readonly PlatformMessageOutboxItemDto _item;

    public FelisOutboxListItem(PlatformMessageOutboxItemDto item)
    {
        _item = item;
    }

    public string OutboxId => _item.OutboxId;

    public string Title => $"{OperationText} - {_item.State}";

    public string Detail
    {
        get
        {
            // Falls back from body to message id, client message id, then outbox id, and cuts the
            // result after 70 characters.
            var text = !string.IsNullOrWhiteSpace(_item.BodyText)
                ? _item.BodyText
                : _item.MessageId ?? _item.ClientMessageId ?? _item.OutboxId;
            if (text.Length > 70)
                text = text[..70] + "...";

            // "wartet" is shown when no error has been recorded.
            return $"{text} | Versuche: {_item.RetryCount} | {_item.LastErrorMessage ?? "wartet"}";
        }
    }

    /// <summary>
    /// Operation types not listed here show their enum name.
    /// </summary>
    private string OperationText => _item.OperationType switch
    {
        PlatformMessageOutboxOperationType.SendMessage => "Nachricht",
        PlatformMessageOutboxOperationType.SendMessageWithPhoto => "Nachricht mit Foto",
        PlatformMessageOutboxOperationType.MarkDisplayed => "Angezeigt",
        PlatformMessageOutboxOperationType.Acknowledge => "Quittierung",
        PlatformMessageOutboxOperationType.AcknowledgeWithReply => "Antwort",
        _ => _item.OperationType.ToString()
    };
}
