using System;
using System.Linq;
using CommunityToolkit.Maui.Extensions;
using FireDB.Services;
using FireDB.Views.Popups;
using FireDB.Models;

namespace FireDB.Views;

public partial class View_Nachrichtendienst : ContentView
{
    private readonly MainPage _mainPage;
    private readonly IMessageService _msg;

    private Guid _me = Guid.Empty;

    public View_Nachrichtendienst(MainPage mainPage, IMessageService msg)
    {
        InitializeComponent();
        _mainPage = mainPage;
        _msg = msg;

        // The view loads its data every time Loaded fires, not only once when it is constructed.
        this.Loaded += async (_, __) =>
        {
            try { await LoadAsync(); }
            catch (Exception ex) { await UiHost.DisplayAlertAsync("Nachrichten", "Konnte nicht laden: " + ex.Message, "OK"); }
        };
    }

    private static bool TryResolveUserGuid(out Guid me)
    {
        me = Guid.Empty;

        var raw = SessionState.UserUuid;
        if (string.IsNullOrWhiteSpace(raw)) return false;

        return Guid.TryParse(raw, out me);
    }

    private async Task LoadAsync()
    {
        // The user GUID is resolved once and then cached in _me. If it is missing or does not
        // parse, _me stays Guid.Empty and the next call tries again, so a later login is picked
        // up.
        if (_me == Guid.Empty && !TryResolveUserGuid(out _me))
        {
            LastUnreadSubject.Text = "Nicht angemeldet";
            LastUnreadMeta.Text = "Bitte zuerst einloggen.";

            InboxList.ItemsSource = Array.Empty<MessageSummaryDto>();

            if (ReceiptList != null)
                ReceiptList.ItemsSource = Array.Empty<ReadReceiptDto>();

            return;
        }

        var last = await _msg.GetLastUnreadAsync(_me);
        if (last == null)
        {
            LastUnreadSubject.Text = "Keine ungelesenen Nachrichten";
            LastUnreadMeta.Text = "";
        }
        else
        {
            LastUnreadSubject.Text = last.subject;
            LastUnreadMeta.Text = $"{last.created_at:g} • {last.sender_name}";
        }

        var inbox = await _msg.GetInboxAsync(_me);
        InboxList.ItemsSource = (inbox ?? Enumerable.Empty<MessageSummaryDto>()).ToList();

        // Receipts are loaded inside their own try, so a failure there leaves an empty list. The
        // unread header and the inbox have already been filled by then.
        try
        {
            var receipts = await _msg.GetReceiptsAsync(_me);
            if (ReceiptList != null)
                ReceiptList.ItemsSource = (receipts ?? Enumerable.Empty<ReadReceiptDto>()).ToList();
        }
        catch
        {
            if (ReceiptList != null)
                ReceiptList.ItemsSource = Array.Empty<ReadReceiptDto>();
        }
    }

    private async void BtnNeueNachricht_Clicked(object sender, EventArgs e)
    {
        var popup = new NewMessagePopup(_msg);
        await _mainPage.ShowPopupAsync(popup);

        // The view reloads once the popup has closed, so a message that was just sent can show up
        // in the lists.
        try { await LoadAsync(); }
        catch (Exception ex) { await UiHost.DisplayAlertAsync("Nachrichten", "Konnte nicht laden: " + ex.Message, "OK"); }
    }

    private async void InboxList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection is cleared right after reading the item, so tapping the same message again
        // raises SelectionChanged once more. A cleared selection also raises the event, but it
        // carries no item and returns here.
        if (e.CurrentSelection?.FirstOrDefault() is not MessageSummaryDto item) return;

        // reset selection
        ((CollectionView)sender).SelectedItem = null;

        if (_me == Guid.Empty && !TryResolveUserGuid(out _me))
        {
            await UiHost.DisplayAlertAsync("Nachrichten", "Bitte zuerst anmelden.", "OK");
            return;
        }

        try
        {
            var full = await _msg.GetMessageAsync(item.message_id);

            var action = await UiHost.DisplayActionSheetAsync(
                $"{full.subject}\n\nVon: {full.sender_name}\nAm: {full.created_at:g}",
                "Schließen",
                null,
                "Text anzeigen", "Quittieren", "Löschen");

            switch (action)
            {
                case "Text anzeigen":
                    await UiHost.DisplayAlertAsync(full.subject, full.body, "OK");
                    // Viewing the text counts as acknowledging it. The ack is sent only after the
                    // alert is closed.
                    await _msg.AckAsync(full.message_id, _me);
                    break;
                case "Quittieren":
                    await _msg.AckAsync(full.message_id, _me);
                    break;
                case "Löschen":
                    await _msg.DeleteAsync(full.message_id, _me);
                    break;
            }

            // The view reloads after any choice, including "Schließen", so the header and inbox
            // reflect the change.
            await LoadAsync();
        }
        catch
        {
            await UiHost.DisplayAlertAsync("Nachrichten", "Die Nachricht konnte nicht verarbeitet werden.", "OK");
        }
    }

    private async void ClearReceipts_Clicked(object sender, EventArgs e)
    {
        var ok = await UiHost.DisplayAlertAsync(
            "Lesebestätigungen",
            "Alle Lesebestätigungen endgültig löschen?",
            "Ja", "Nein");

        // Confirmation comes before the login check, so a user who is not logged in is asked first
        // and only then told to log in.
        if (!ok) return;

        if (_me == Guid.Empty && !TryResolveUserGuid(out _me))
        {
            await UiHost.DisplayAlertAsync("Nachrichten", "Bitte zuerst anmelden.", "OK");
            return;
        }

        try
        {
            await _msg.ClearReceiptsAsync(_me);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            await UiHost.DisplayAlertAsync(
                "Lesebestätigungen",
                "Konnte nicht löschen: " + ex.Message,
                "OK");
        }
    }
}
