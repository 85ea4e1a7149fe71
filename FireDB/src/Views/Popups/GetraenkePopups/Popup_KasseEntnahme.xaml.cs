/*
 * Takes a cash withdrawal amount and an optional note, checks the amount and books it through the
 * kasse store's withdrawal call. The save path reads the amount with German-first parsing and
 * rejects values of zero or less. It sends a blank note as null, confirms with an alert and then
 * closes. Exceptions from the store appear as an error alert and leave the popup open.
 */
using FireDB.Services.GetraenkeStore;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace FireDB.Views.Popups.GetraenkePopups;

public partial class Popup_KasseEntnahme : CommunityToolkit.Maui.Views.Popup
{
    private readonly GetraenkeKasseStore _store;

    public Popup_KasseEntnahme(GetraenkeKasseStore store)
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
            if (!TryParseDecimalDe(txt, out var amount) || amount <= 0m)
            {
                await ShowAlertAsync("Fehler", "Bitte einen gültigen Betrag > 0 eingeben (z.B. 12,50).");
                return;
            }

            var bem = (EnBem.Text ?? "").Trim();

            await _store.KasseEntnahmeAsync(amount, string.IsNullOrWhiteSpace(bem) ? null : bem);

            await ShowAlertAsync("OK", "Entnahme gebucht.");
            // The confirmation alert is awaited first, so the popup closes only after the user
            // dismisses it, or at once if there is no host page.
            Dispatcher.Dispatch(async () => await CloseAsync());
        }
        catch (Exception ex)
        {
            // Only the exception message is shown. The entries are not cleared, so the user can
            // correct them and retry.
            await ShowAlertAsync("Fehler", ex.Message);
        }
    }

    private static bool TryParseDecimalDe(string s, out decimal value)
    {
        var de = CultureInfo.GetCultureInfo("de-DE");
        // Input with a dot and no comma is read with the dot as decimal separator. Otherwise the
        // de-DE parse wins when it succeeds. Only failing input gets the comma-to-dot
        // invariant attempt.
        if (s.Contains('.') && !s.Contains(','))
            return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
        // Mixed input such as "1.234,50" reaches this de-DE parse and gives 1234.50.
        if (decimal.TryParse(s, NumberStyles.Number, de, out value)) return true;
        return decimal.TryParse(s.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }

    private static Page? GetHostPage() => UiHost.GetHostPage();

    private static async Task ShowAlertAsync(string title, string message)
    {
        var page = GetHostPage();
        if (page != null)
            await page.DisplayAlert(title, message, "OK");
    }
}
