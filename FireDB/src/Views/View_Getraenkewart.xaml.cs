/*
 * Hosts a set of buttons that each open a popup for beverage data, passing it the injected stores
 * it needs to read or change that data. Several stores are shared across popups: the article store
 * feeds three of them and the orders store three as well. Each click handler catches every
 * exception and shows its message as an alert on the host page. One handler runs a hard reset of
 * orders and invoices only after three separate confirmations.
 */
using CommunityToolkit.Maui.Extensions;
using FireDB.Helpers;
using FireDB.Models.GetraenkeModels;
using FireDB.Services;
using FireDB.Services.GetraenkeStore;
using FireDB.Views.Popups.GetraenkePopups;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using System;
using System.Threading.Tasks;

namespace FireDB.Views;

public partial class View_Getraenkewart : ContentView
{
    private readonly IDataStoreStringId<GetraenkeArtikelReadDto, GetraenkeArtikelCreateDto, GetraenkeArtikelUpdateDto> _storeGetraenkeArtikel;
    private readonly QuavivelMemberHttpStore _memberStore;
    private readonly IDataStoreStringId<GetraenkeLieferantReadDto, GetraenkeLieferantCreateDto, GetraenkeLieferantUpdateDto> _storeGetraenkeLieferant;
    private readonly GetraenkeBestellungenStore _bestellungenStore;
    private readonly GetraenkeRechnungenStore _storeGetraenkeRechnungen;
    private readonly GetraenkeLagerStore _lagerStore;
    private readonly GetraenkeVerbrauchStore _verbrauchStore;
    /// <summary>
    /// Used only by the hard reset handler below.
    /// </summary>
    private readonly GetraenkeWartungStore _wartungStore;

    public View_Getraenkewart(
        IDataStoreStringId<GetraenkeArtikelReadDto, GetraenkeArtikelCreateDto, GetraenkeArtikelUpdateDto> storeGetraenkeArtikel,
        IDataStoreStringId<GetraenkeLieferantReadDto, GetraenkeLieferantCreateDto, GetraenkeLieferantUpdateDto> storeGetraenkeLieferant,
        GetraenkeBestellungenStore bestellungenStore,
        GetraenkeRechnungenStore storeGetraenkeRechnungen,
        GetraenkeLagerStore lagerStore,
        GetraenkeVerbrauchStore verbrauchStore,
        GetraenkeWartungStore wartungStore)
    {
        InitializeComponent();
        _storeGetraenkeArtikel = storeGetraenkeArtikel;
        // QuavivelMemberHttpStore is not a constructor parameter, so it is looked up here;
        // GetRequiredService fails construction if it is not registered.
        _memberStore = ServiceHelper.GetRequiredService<QuavivelMemberHttpStore>();
        _storeGetraenkeLieferant = storeGetraenkeLieferant;
        _bestellungenStore = bestellungenStore;
        _storeGetraenkeRechnungen = storeGetraenkeRechnungen;
        _lagerStore = lagerStore;
        _verbrauchStore = verbrauchStore;
        _wartungStore = wartungStore;
    }

    /// <summary>
    /// All popups and alerts go through this page; it may be null, and the helpers below then skip
    /// the alert or popup without any message.
    /// </summary>
    private static Page? GetHostPage()
    {
        return UiHost.GetHostPage();
    }

    private static async Task ShowAlertAsync(string title, string message)
    {
        var page = GetHostPage();
        if (page is not null)
            await page.DisplayAlert(title, message, "OK");
    }

    /// <summary>
    /// Shared by every popup button, so a missing host page makes all of them do nothing.
    /// </summary>
    private static async Task ShowPopupAsync(CommunityToolkit.Maui.Views.Popup popup)
    {
        var page = GetHostPage();
        if (page is not null)
            await page.ShowPopupAsync(popup);
    }

    /// <summary>
    /// The handlers are async void, so an exception could not reach a caller; each one wraps its
    /// work in try/catch and turns any failure, including one thrown by the popup constructor, into
    /// a "Fehler" alert.
    /// </summary>
    async void BtnArtikel_Clicked(object? sender, EventArgs e)
    {
        try
        {
            var popup = new Popup_GetraenkeArtikel(_storeGetraenkeArtikel);
            await ShowPopupAsync(popup);
        }
        catch (Exception ex)
        {
            await ShowAlertAsync("Fehler", ex.Message);
        }
    }

    async void BtnLieferanten_Clicked(object? sender, EventArgs e)
    {
        try
        {
            var popup = new Popup_GetraenkeLieferanten(_storeGetraenkeLieferant);
            await ShowPopupAsync(popup);
        }
        catch (Exception ex)
        {
            await ShowAlertAsync("Fehler", ex.Message);
        }
    }

    async void BtnBestellungAnlegen_Clicked(object? sender, EventArgs e)
    {
        try
        {
            // Both lists are loaded one after the other before the popup is built, so the popup
            // gets ready data; if either load throws, no popup opens and only the alert appears.
            var artikel = await _storeGetraenkeArtikel.GetAllAsync();
            var mitglieder = await _memberStore.GetSummariesAsync();

            var popup = new Popup_GetraenkeBestellung(artikel, mitglieder, _bestellungenStore);
            await ShowPopupAsync(popup);
        }
        catch (Exception ex)
        {
            await ShowAlertAsync("Fehler", ex.Message);
        }
    }

    async void BtnRechnungErstellen_Clicked(object? sender, EventArgs e)
    {
        try
        {
            // The invoice popup gets four stores (invoices, articles, suppliers and orders), more
            // than any other popup here.
            var popup = new Popup_GetraenkeRechnung(_storeGetraenkeRechnungen, _storeGetraenkeArtikel, _storeGetraenkeLieferant, _bestellungenStore);
            await ShowPopupAsync(popup);
        }
        catch (Exception ex)
        {
            await ShowAlertAsync("Fehler", ex.Message);
        }
    }

    async void BtnLagerverwaltung_Clicked(object? sender, EventArgs e)
    {
        try
        {
            // Stock management is the only popup that gets both the stock store and the
            // consumption store.
            var popup = new Popup_GetraenkeLagerverwaltung(_lagerStore, _verbrauchStore);
            await ShowPopupAsync(popup);
        }
        catch (Exception ex)
        {
            await ShowAlertAsync("Fehler", ex.Message);
        }
    }

    async void BtnBestellungenVerwalten_Clicked(object? sender, EventArgs e)
    {
        try
        {
            var popup = new Popup_GetraenkeBestellungenLoeschen(_bestellungenStore);
            await ShowPopupAsync(popup);
        }
        catch (Exception ex)
        {
            await ShowAlertAsync("Fehler", ex.Message);
        }
    }

    async void BtnRechnungenVerwalten_Clicked(object? sender, EventArgs e)
    {
        try
        {
            var popup = new Popup_GetraenkeRechnungenLoeschen(_storeGetraenkeRechnungen);
            await ShowPopupAsync(popup);
        }
        catch (Exception ex)
        {
            await ShowAlertAsync("Fehler", ex.Message);
        }
    }

    /// <summary>
    /// Three gates must all pass before the reset runs: two yes/no dialogs and a typed
    /// confirmation; leaving any of them ends the handler with nothing deleted.
    /// </summary>
    private async void BtnHardReset_Clicked(object? sender, EventArgs e)
    {
        try
        {
            var page = GetHostPage();
            // Without a host page no confirmation can be shown, so the handler returns before
            // reaching the reset.
            if (page is null)
                return;

            var ok = await page.DisplayAlert(
                "Hard-Reset",
                "Dieser Vorgang löscht Bestellungen/Rechnungen und Positionstabellen HART aus der Datenbank.\n\nDas ist NICHT rückgängig zu machen.",
                "Weiter",
                "Abbrechen");

            if (!ok)
                return;

            var ok2 = await page.DisplayAlert(
                "Letzte Warnung",
                "Wirklich ALLES löschen und Sequenzen zurücksetzen?\n\nDanach startest du komplett neu mit Bestellungen/Rechnungen.",
                "Ja, ich will das",
                "Abbrechen");

            if (!ok2)
                return;

            var input = await page.DisplayPromptAsync(
                title: "Bestätigung erforderlich",
                message: "Tippe RESET ein, um fortzufahren:",
                accept: "OK",
                cancel: "Abbrechen",
                placeholder: "RESET",
                maxLength: 20);

            // A null result means the prompt was cancelled; this returns silently, unlike a wrong
            // entry, which gets an alert.
            if (input is null)
                return;

            // The check trims the input and ignores case, so " reset " passes while "RESETT"
            // fails; the prompt limits input to 20 characters.
            if (!string.Equals(input.Trim(), "RESET", StringComparison.OrdinalIgnoreCase))
            {
                await page.DisplayAlert("Abgebrochen", "Falsche Eingabe. Reset wurde nicht ausgeführt.", "OK");
                return;
            }

            // This is reached only after all three gates. If it throws, the catch shows the error
            // and the success message is not shown.
            await _wartungStore.ResetBestellungenUndRechnungenAsync();

            await page.DisplayAlert("OK", "Reset durchgeführt. Bestellungen/Rechnungen wurden geleert.", "OK");
        }
        catch (Exception ex)
        {
            await ShowAlertAsync("Fehler", ex.Message);
        }
    }
}
