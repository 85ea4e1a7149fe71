/*
 * Composes and sends a message either to one member or to a function group. When the popup opens,
 * it loads member summaries and function groups into two pickers, and the radio choice decides
 * which picker is shown through UpdateRecipientMode. Send checks the subject and body, then takes
 * one of two paths: a person message goes through IMessageService, and a group message goes
 * through the platform messaging client after the group is resolved again. Load and send failures
 * are shown in ErrorLabel. A successful send shows an alert on the hosting page and then closes
 * the popup.
 */
using FireDB.Client.Api;
using FireDB.Models;
using FireDB.Services;
using FireDB.Shared.DTOs.Messaging;
using FireDB.Shared.Enums;

namespace FireDB.Views.Popups;

public partial class NewMessagePopup : CommunityToolkit.Maui.Views.Popup
{
    private readonly IMessageService _msg;
    private readonly QuavivelMemberHttpStore _memberStore;
    private readonly PlatformMessagingApiClient _platformMessaging;

    public NewMessagePopup(IMessageService msg)
    {
        InitializeComponent();

        _msg = msg;
        _memberStore = FireDB.Helpers.ServiceHelper.GetRequiredService<QuavivelMemberHttpStore>();
        _platformMessaging = FireDB.Helpers.ServiceHelper.GetRequiredService<PlatformMessagingApiClient>();

        // Recipients are loaded on every Opened event rather than in the constructor, so the
        // pickers fill only once the popup is shown; failures are caught inside
        // LoadRecipientsAsync.
        Opened += async (_, __) =>
        {
            await LoadRecipientsAsync();
        };

        // Changing the selected group refreshes the info label with that group's name and member
        // count.
        GroupPicker.SelectedIndexChanged += (_, __) =>
        {
            UpdateRecipientMode();
        };
    }

    private async Task LoadRecipientsAsync()
    {
        try
        {
            ErrorLabel.IsVisible = false;

            var list = await _memberStore.GetSummariesAsync();

            // Members with a blank id are dropped because the id is the only way to address them.
            // A blank name falls back to the id, so a member with id "abc" and no name is listed
            // as "abc". IdInt stays null, so a person send depends on IdUuid parsing as a Guid.
            var items = list
                .Where(m => !string.IsNullOrWhiteSpace(m.MitgliedId))
                .Select(m => new RecipientOption
                {
                    Display = string.IsNullOrWhiteSpace(m.DisplayName) ? m.MitgliedId : m.DisplayName,
                    IdUuid = m.MitgliedId,
                    IdInt = null
                })
                .OrderBy(o => o.Display)
                .ToList();

            RecipientPicker.ItemsSource = items;

            var groups = await _platformMessaging.GetFunctionGroupsAsync();

            // Groups with a member count of zero are hidden; this count is a snapshot and is
            // checked again at send time.
            GroupPicker.ItemsSource = groups
                .Where(g => g.MemberCount > 0)
                .OrderBy(g => g.DisplayName)
                .ToList();

            // Runs after both sources are set, so picker visibility and label text match the
            // current radio state.
            UpdateRecipientMode();
        }
        catch (Exception ex)
        {
            ErrorLabel.Text = $"Fehler beim Laden der Empfänger: {ex.Message}";
            ErrorLabel.IsVisible = true;
        }
    }

    private void RecipientType_Changed(object? sender, CheckedChangedEventArgs e)
    {
        UpdateRecipientMode();
    }

    /// <summary>
    /// Called by the radio handler, the group picker handler and the loader; exactly one picker is
    /// visible. For example, a selected group "A" with MemberCount 5 shows "A - 5 Empfänger".
    /// </summary>
    private void UpdateRecipientMode()
    {
        var isGroup = GroupRadio.IsChecked;

        RecipientPicker.IsVisible = !isGroup;
        GroupPicker.IsVisible = isGroup;
        GroupInfoLabel.IsVisible = isGroup;

        if (isGroup && GroupPicker.SelectedItem is PlatformFunctionGroupDto group)
        {
            GroupInfoLabel.Text = $"{group.DisplayName} - {group.MemberCount} Empfänger";
            return;
        }

        GroupInfoLabel.Text = "Funktionsgruppe wählen.";
    }

    private async void OnCloseClicked(object sender, EventArgs e)
    {
        await CloseAsync();
    }

    private async void OnSendClicked(object sender, EventArgs e)
    {
        try
        {
            ErrorLabel.IsVisible = false;

            // The trimmed values are both checked and sent, so input made only of whitespace
            // counts as missing.
            var subject = (SubjectEntry.Text ?? string.Empty).Trim();
            var body = (BodyEditor.Text ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(subject))
            {
                ErrorLabel.Text = "Bitte einen Betreff eingeben.";
                ErrorLabel.IsVisible = true;
                return;
            }

            if (string.IsNullOrWhiteSpace(body))
            {
                ErrorLabel.Text = "Bitte einen Nachrichtentext eingeben.";
                ErrorLabel.IsVisible = true;
                return;
            }

            // The radio state at click time picks the path; whatever is selected in the hidden
            // picker is ignored.
            if (GroupRadio.IsChecked)
            {
                await SendGroupMessageAsync(subject, body);
                return;
            }

            await SendPersonMessageAsync(subject, body);
        }
        catch (Exception ex)
        {
            ErrorLabel.Text = $"Senden fehlgeschlagen: {ex.Message}";
            ErrorLabel.IsVisible = true;
        }
    }

    private async Task SendPersonMessageAsync(string subject, string body)
    {
        if (RecipientPicker.SelectedItem is not RecipientOption opt)
        {
            ErrorLabel.Text = "Bitte einen Empfänger wählen.";
            ErrorLabel.IsVisible = true;
            return;
        }

        // The sender comes from the session; an unparseable or all-zero value stops the send
        // before any request is made.
        if (!Guid.TryParse(SessionState.UserUuid, out var senderUuid) || senderUuid == Guid.Empty)
        {
            ErrorLabel.Text = "Absender-UUID fehlt/ungültig. Bitte neu anmelden.";
            ErrorLabel.IsVisible = true;
            return;
        }

        // Guid.Empty means "no UUID". The send goes ahead if either the UUID parses or IdInt is
        // positive; for example, IdUuid "x" with IdInt 7 sends recipient_uuid Guid.Empty and
        // recipient_id_int 7.
        Guid recipientUuid = Guid.Empty;

        if (!string.IsNullOrWhiteSpace(opt.IdUuid) && Guid.TryParse(opt.IdUuid, out var rid))
        {
            recipientUuid = rid;
        }

        if (recipientUuid == Guid.Empty && (opt.IdInt is null || opt.IdInt <= 0))
        {
            ErrorLabel.Text = "Empfänger hat weder eine gültige UUID noch eine int-ID.";
            ErrorLabel.IsVisible = true;
            return;
        }

        var dto = new MessageCreateDto
        {
            sender_uuid = senderUuid,
            recipient_uuid = recipientUuid,
            recipient_id_int = opt.IdInt,
            subject = subject,
            body = body
        };

        // The send cannot be cancelled; if it throws, OnSendClicked shows the error and the popup
        // stays open.
        await _msg.SendAsync(dto, CancellationToken.None);

        await ShowAlertAsync("Nachricht", "Nachricht gesendet.");
        await CloseAsync();
    }

    private async Task SendGroupMessageAsync(string subject, string body)
    {
        if (GroupPicker.SelectedItem is not PlatformFunctionGroupDto group)
        {
            ErrorLabel.Text = "Bitte eine Funktionsgruppe wählen.";
            ErrorLabel.IsVisible = true;
            return;
        }

        // The group is resolved again so that a group emptied since loading is caught; the error
        // message uses the freshly resolved name.
        var resolution = await _platformMessaging.ResolveFunctionGroupAsync(group.GroupId);

        if (resolution.MemberCount <= 0)
        {
            ErrorLabel.Text = $"Der Funktionsgruppe '{resolution.DisplayName}' sind aktuell keine aktiven Mitglieder zugeordnet.";
            ErrorLabel.IsVisible = true;
            return;
        }

        // Each click gets a new ClientMessageId, so two clicks produce two distinct messages; the
        // payload records the group id, name and resolved count.
        var dto = new PlatformMessageCreateDto
        {
            MessageType = PlatformMessageType.GroupMessage,
            Subject = subject,
            BodyText = body,

            FunctionGroupIds = new[]
            {
                group.GroupId
            },

            ClientMessageId = Guid.NewGuid().ToString("N"),
            CapturedAtUtc = DateTimeOffset.UtcNow,

            PayloadJson = new
            {
                target = "function_group_message",
                group_id = group.GroupId,
                group_name = group.DisplayName,
                recipient_count = resolution.MemberCount
            }
        };

        await _platformMessaging.SendMessageAsync(
            dto,
            file: null,
            fileName: null,
            contentType: null);

        await ShowAlertAsync(
            "Nachricht",
            $"Nachricht an Gruppe {group.DisplayName} gesendet.");

        await CloseAsync();
    }

    private Page? GetHostingPage()
    {
        return UiHost.GetHostPage(this);
    }

    /// <summary>
    /// Returns without showing anything when no hosting page is found, and the callers close the
    /// popup anyway. DisplayAlert is dispatched when the caller is off the page's dispatcher
    /// thread.
    /// </summary>
    private async Task ShowAlertAsync(string title, string message, string accept = "OK")
    {
        var p = GetHostingPage();
        if (p is null)
            return;

        if (p.Dispatcher.IsDispatchRequired)
        {
            await p.Dispatcher.DispatchAsync(() =>
                p.DisplayAlert(title, message, accept));
        }
        else
        {
            await p.DisplayAlert(title, message, accept);
        }
    }

    /// <summary>
    /// Picker item for a person send; a usable option needs either an IdUuid that parses as a Guid
    /// or a positive IdInt.
    /// </summary>
    public class RecipientOption
    {
        public string Display { get; set; } = string.Empty;
        public string? IdUuid { get; set; }
        public int? IdInt { get; set; }
    }
}
