/*
 * Takes a cash deposit amount and an optional note from the popup's two entries, checks the amount
 * and books it through the kasse store's deposit call. Save reads the amount with German-first
 * parsing and rejects values of zero or less. It then books the deposit, shows a confirmation
 * alert on the host page and closes. Any exception from the store is shown as an error alert, and
 * the popup stays open.
 */
using FireDB.Services.GetraenkeStore;
using System.Globalization;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace FireDB.Views.Popups.GetraenkePopups;

public partial class Popup_KasseEinzahlung : CommunityToolkit.Maui.Views.Popup
{
    private readonly GetraenkeKasseStore _store;

    public Popup_KasseEinzahlung(GetraenkeKasseStore store)
    {
        InitializeComponent();
        _store = store;
    }

    private void Cancel_Clicked(object sender, EventArgs e)
        => Dispatcher.Dispatch(async () => await CloseAsync());

    private async void Save_Clicked(object sender, EventArgs e)
    {
        try
        {
            var txt = (EnAmount.Text ?? "").Trim();
            // Text that cannot be parsed, zero and negatives all stop here. For example, "-5"
            // parses but fails the > 0 check, so nothing is booked.
            if (!TryParseDecimalDe(txt, out var amount) || amount <= 0m)
            {
                await ShowAlertAsync("Fehler", "Bitte einen gültigen Betrag > 0 eingeben (z.B. 12,50).");
                return;
            }

            var bem = (EnBem.Text ?? "").Trim();

            // A blank or whitespace-only note is passed as null, not as an empty string.
            await _store.KasseEinzahlungAsync(amount, string.IsNullOrWhiteSpace(bem) ? null : bem);

            await ShowAlertAsync("OK", "Einzahlung gebucht.");
            Dispatcher.Dispatch(async () => await CloseAsync());
        }
        catch (Exception ex)
        {
            await ShowAlertAsync("Fehler", ex.Message);
        }
    }

    private static bool TryParseDecimalDe(string s, out decimal value)
    {
        var de = CultureInfo.GetCultureInfo("de-DE");
        // The de-DE parse is tried first unless the text has a dot and no comma; the invariant
        // parse with commas turned into dots runs if it is skipped or fails.
        var dotOnly = s.Contains('.') && !s.Contains(',');
        // Dot-only text skips de-DE because "12.50" would read the dot as a thousands separator
        // and give 1250; the invariant parse gives 12.50.
        if (!dotOnly && decimal.TryParse(s, NumberStyles.Number, de, out value)) return true;
        return decimal.TryParse(s.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }

    private static Page? GetHostPage() => UiHost.GetHostPage();

    private static async Task ShowAlertAsync(string title, string message)
    {
        var page = GetHostPage();
        // With no host page the alert is skipped, so a failed check returns without showing any
        // message.
        if (page != null)
            await page.DisplayAlert(title, message, "OK");
    }
}
