/*
 * Lets the user pick a vehicle, lists that vehicle's logbook entries newest first, and offers new
 * entries, cancellation (storno), correction and PDF export for it. The selected vehicle is the
 * shared state: each store-backed handler checks it first, and SetSelectedFahrzeug keeps the three
 * header labels in step with it. Popups return DTOs to the handlers, which pass them to the
 * logbook store and then call LoadJournalAsync so the list shows the store's current state.
 * Closing a popup by tapping outside it, or getting no result, ends the action without a store
 * call.
 */
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Storage;

using Microsoft.Maui.Controls;

using FireDB.Models;
using FireDB.Services;
using FireDB.Views.Popups;

using System.Collections.ObjectModel;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FireDB.Views;

public partial class View_Fahrtenbuch : ContentView
{
    private readonly MainPage _mainPage;
    /// <summary>
    /// Used only to fetch the full vehicle list for the selection popup.
    /// </summary>
    private readonly IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto> _storeFahrzeug;
    private readonly FahrtenbuchStore _fahrtenbuchStore;

    /// <summary>
    /// Null means no vehicle is chosen. It is set only through SetSelectedFahrzeug, so the labels
    /// always show the current value.
    /// </summary>
    private FahrzeugReadDto? _selectedFahrzeug;

    /// <summary>
    /// Cleared and refilled in place rather than replaced, so CvJournal stays bound to this same
    /// instance.
    /// </summary>
    public ObservableCollection<FahrtenbuchReadDto> JournalEntries { get; } = new();

    public View_Fahrtenbuch(
        MainPage mainPage,
        IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto> storeFahrzeug,
        FahrtenbuchStore fahrtenbuchStore)
    {
        InitializeComponent();

        _mainPage = mainPage;
        _storeFahrzeug = storeFahrzeug;
        _fahrtenbuchStore = fahrtenbuchStore;

        CvJournal.ItemsSource = JournalEntries;

        // Starts with no selection, so each label shows "-" until a vehicle is picked.
        SetSelectedFahrzeug(null);
        SetJournalStatus("Kein Fahrzeug gewählt");
    }

    private void SetJournalStatus(string text)
    {
        LblJournalStatus.Text = text;
    }

    private void SetSelectedFahrzeug(FahrzeugReadDto? dto)
    {
        _selectedFahrzeug = dto;

        // Missing values fall back to "-", so a null dto gives "Kennung: -", "Typ: -" and
        // "Kennzeichen: -".
        LblFahrzeugKennung.Text = $"Kennung: {dto?.fahrzeug_kennung ?? "-"}";
        LblFahrzeugTyp.Text = $"Typ: {dto?.fahrzeug_typ ?? "-"}";
        LblFahrzeugKennzeichen.Text = $"Kennzeichen: {dto?.fahrzeug_kennzeichen ?? "-"}";
    }

    private Page? GetHostingPage()
    {
        // May return null while the view is not attached to a page; the handlers then return
        // without doing anything.
        return UiHost.GetHostPage(this);
    }

    private async Task LoadJournalAsync()
    {
        try
        {
            // Clearing before the check means a vehicle without an id also ends up with an empty
            // list.
            JournalEntries.Clear();

            if (_selectedFahrzeug == null || string.IsNullOrWhiteSpace(_selectedFahrzeug.fahrzeug_id))
            {
                SetJournalStatus("Kein Fahrzeug gewählt");
                return;
            }

            var entries = await _fahrtenbuchStore.GetByFahrzeugAsync(_selectedFahrzeug.fahrzeug_id, true, CancellationToken.None);

            // Sorted by datum_uhrzeit descending, so the newest entry comes first; entries with
            // equal timestamps keep the order the store returned them in.
            foreach (var item in entries.OrderByDescending(x => x.datum_uhrzeit))
                JournalEntries.Add(item);

            // Detaching and reattaching the same collection makes the CollectionView read the
            // whole list again.
            CvJournal.ItemsSource = null;
            CvJournal.ItemsSource = JournalEntries;

            SetJournalStatus($"{JournalEntries.Count} Einträge");
        }
        catch (Exception ex)
        {
            // Errors are caught here, so callers that reload after a save or storno never see an
            // exception from the reload itself.
            SetJournalStatus("Laden fehlgeschlagen");

            var page = GetHostingPage();
            if (page != null)
                await page.DisplayAlert("Fehler", $"Fahrtenbuch konnte nicht geladen werden: {ex.Message}", "OK");
        }
    }

    private async void BtnFahrzeugAuswaehlen_Clicked(object sender, EventArgs e)
    {
        var page = GetHostingPage();
        if (page == null)
            return;

        try
        {
            var fahrzeuge = await _storeFahrzeug.GetAllAsync();
            var popup = new FahrzeugSuchePopup(fahrzeuge);

            var result = await page.ShowPopupAsync<FahrzeugReadDto>(popup);
            if (result.WasDismissedByTappingOutsideOfPopup)
                return;

            // A null result returns early and keeps the previous vehicle selected.
            if (result.Result is not { } fahrzeug)
                return;

            SetSelectedFahrzeug(fahrzeug);
            await LoadJournalAsync();
        }
        catch (Exception ex)
        {
            await page.DisplayAlert("Fehler", $"Fahrzeugauswahl fehlgeschlagen: {ex.Message}", "OK");
        }
    }

    private async void BtnNeuerEintrag_Clicked(object sender, EventArgs e)
    {
        var page = GetHostingPage();
        if (page == null)
            return;

        if (_selectedFahrzeug == null || string.IsNullOrWhiteSpace(_selectedFahrzeug.fahrzeug_id))
        {
            await page.DisplayAlert("Hinweis", "Bitte zuerst ein Fahrzeug auswählen.", "OK");
            return;
        }

        try
        {
            // The defaults prefill the popup. For example, if the last trip ended at 12500 km, the
            // new entry starts at 12500; with no defaults it starts at 0 with an empty
            // destination.
            var defaults = await _fahrtenbuchStore.GetDefaultsAsync(_selectedFahrzeug.fahrzeug_id, CancellationToken.None);

            var popup = new Popup_FahrtenbuchMaschinist(
                fahrzeugId: _selectedFahrzeug.fahrzeug_id,
                defaultKmBeginn: defaults?.latest_kilometer_ende ?? 0,
                defaultFahrtziel: defaults?.fahrtziel ?? "",
                defaultEinsatzId: defaults?.einsatz_id,
                defaultEinsatzSnapshot: defaults?.einsatz_snapshot);

            var result = await page.ShowPopupAsync<FahrtenbuchCreateDto>(popup);
            if (result.WasDismissedByTappingOutsideOfPopup || result.Result == null)
                return;

            // Saves and then reloads. The success alert still shows if the reload fails, because
            // LoadJournalAsync handles its own errors.
            await _fahrtenbuchStore.CreateAsync(result.Result, CancellationToken.None);
            await LoadJournalAsync();

            await page.DisplayAlert("Erfolg", "Fahrtenbuch-Eintrag wurde gespeichert.", "OK");
        }
        catch (Exception ex)
        {
            await page.DisplayAlert("Fehler", $"Speichern fehlgeschlagen: {ex.Message}", "OK");
        }
    }

    private async void BtnExportPdf_Clicked(object sender, EventArgs e)
    {
        var page = GetHostingPage();
        if (page == null)
            return;

        if (_selectedFahrzeug == null || string.IsNullOrWhiteSpace(_selectedFahrzeug.fahrzeug_id))
        {
            await page.DisplayAlert("Hinweis", "Bitte zuerst ein Fahrzeug auswählen.", "OK");
            return;
        }

        try
        {
            // includeStorno is true, so cancelled entries are included in the PDF.
            var (bytes, fileName) = await _fahrtenbuchStore.DownloadExportPdfAsync(
                _selectedFahrzeug.fahrzeug_id,
                includeStorno: true,
                CancellationToken.None);

            if (bytes == null || bytes.Length == 0)
            {
                await page.DisplayAlert("Fehler", "Die exportierte PDF-Datei ist leer.", "OK");
                return;
            }

            // The stream is disposed when the method ends, after SaveAsync has finished.
            using var stream = new MemoryStream(bytes);

            var result = await FileSaver.Default.SaveAsync(
                fileName,
                stream,
                CancellationToken.None);

            // IsSuccessful is false when the user cancels the save dialog as well. Exception can
            // then be null, which leaves the message after the line break empty.
            if (result.IsSuccessful)
                await page.DisplayAlert("Erfolg", $"PDF gespeichert:\n{result.FilePath}", "OK");
            else
                await page.DisplayAlert("Hinweis", $"Speichern abgebrochen oder fehlgeschlagen:\n{result.Exception?.Message}", "OK");
        }
        catch (Exception ex)
        {
            await page.DisplayAlert("Fehler", $"PDF-Export fehlgeschlagen: {ex.Message}", "OK");
        }
    }

    private async void CvJournal_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            // Empty selections and items of other types are ignored. This covers the extra event
            // raised when the selection is cleared below.
            if (e.CurrentSelection?.FirstOrDefault() is not FahrtenbuchReadDto selected)
                return;

            // Clearing the selection lets the same entry be tapped again and fire the event again.
            CvJournal.SelectedItem = null;

            var page = GetHostingPage();
            if (page == null)
                return;

            var actions = new List<string>();
            // Cancelled entries offer only "Abbrechen", so they can be neither cancelled again nor
            // corrected.
            if (!selected.is_storniert)
            {
                actions.Add("Stornieren");
                actions.Add("Korrigieren");
            }
            actions.Add("Abbrechen");

            var action = await page.DisplayActionSheet(
                "Fahrtenbuch-Eintrag",
                "Abbrechen",
                null,
                actions.ToArray());

            // The sheet returns null or the cancel text when it is dismissed.
            if (string.IsNullOrWhiteSpace(action) || action == "Abbrechen")
                return;

            if (action == "Stornieren")
            {
                var grund = await page.DisplayPromptAsync(
                    "Storno",
                    "Grund für Storno:",
                    "OK",
                    "Cancel",
                    initialValue: "Korrektur erforderlich");

                // Null means the prompt was cancelled; an empty reason is still sent.
                if (grund == null)
                    return;

                // The cancelling user is always recorded as the fixed string "MAUI-Client".
                await _fahrtenbuchStore.StornoAsync(
                    selected.eintrag_id,
                    new FahrtenbuchStornoDto
                    {
                        storno_grund = grund,
                        storniert_by = "MAUI-Client"
                    },
                    CancellationToken.None);

                await LoadJournalAsync();
                return;
            }

            if (action == "Korrigieren")
            {
                // Defaults are fetched for the entry's own fahrzeug_id, not for _selectedFahrzeug.
                var defaults = await _fahrtenbuchStore.GetDefaultsAsync(
                    selected.fahrzeug_id,
                    CancellationToken.None);

                var popup = new Popup_FahrtenbuchKorrektur(
                    selected,
                    defaults?.einsatz_id,
                    defaults?.einsatz_snapshot);

                var result = await page.ShowPopupAsync<FahrtenbuchKorrekturDto>(popup);
                if (result.WasDismissedByTappingOutsideOfPopup || result.Result == null)
                    return;

                await _fahrtenbuchStore.KorrekturAsync(
                    selected.eintrag_id,
                    result.Result,
                    CancellationToken.None);

                await LoadJournalAsync();
            }
        }
        catch (Exception ex)
        {
            var page = GetHostingPage();
            if (page != null)
                await page.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }

    private void BtnFelderLeeren_Clicked(object sender, EventArgs e)
    {
        // Returns the view to its constructor state without calling any store.
        SetSelectedFahrzeug(null);
        JournalEntries.Clear();
        CvJournal.ItemsSource = null;
        CvJournal.ItemsSource = JournalEntries;
        SetJournalStatus("Kein Fahrzeug gewählt");
    }
}
