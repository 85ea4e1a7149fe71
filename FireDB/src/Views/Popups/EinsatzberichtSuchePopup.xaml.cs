/*
 * Lists Einsatz records in a popup and, on tap, offers an action sheet that either hands the
 * record back as the popup result for editing, deletes the Einsatz or its Einsatzbericht, or
 * switches to a participant list loaded from the API. The constructor fills the list from the
 * caller's sequence. Selection handling then routes to HandleDeleteAsync or ShowTeilnehmerAsync,
 * and the back button swaps the two views again. The caller sets TeilnehmerOnly and
 * DeleteEinsatzbericht to decide which actions appear and what a delete removes. Closing with null
 * means cancel.
 */
using CommunityToolkit.Maui.Views;
using FireDB.Helpers;
using FireDB.Models;
using FireDB.Services;
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Maui.Behaviors;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;


namespace FireDB.Views.Popups;

public partial class EinsatzberichtSuchePopup : CommunityToolkit.Maui.Views.Popup<EinsatzReadDto>
{
    private readonly IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto> _store;
    private readonly IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto> _einsatzStore;
    /// <summary>
    /// Report store; it is searched by einsatznummer only when DeleteEinsatzbericht is true.
    /// </summary>
    private readonly IDataStoreStringId<EinsatzberichtReadDto, EinsatzberichtCreateDto, EinsatzberichtUpdateDto> _berichtStore;
    private readonly IApiService _api;

    public ObservableCollection<EinsatzReadDto> Einsaetze { get; } =
        new ObservableCollection<EinsatzReadDto>();

    public ObservableCollection<EinsatzteilnahmeRow> Teilnehmer { get; } =
        new ObservableCollection<EinsatzteilnahmeRow>();

    /// <summary>Nur Teilnehmerliste anzeigen (z. B. von der Übersicht „Alle Einsätze“).</summary>
    public bool TeilnehmerOnly { get; set; }

    private string _teilnehmerHeader = "Teilnehmer";
    public string TeilnehmerHeader
    {
        get => _teilnehmerHeader;
        // Raising the change notification lets the bound header text update, because the popup is
        // its own binding context.
        set { _teilnehmerHeader = value; OnPropertyChanged(nameof(TeilnehmerHeader)); }
    }

    /// <summary>
    /// Records which Einsatz the currently shown participant list belongs to; it is set before the
    /// list is loaded.
    /// </summary>
    private EinsatzReadDto? _currentEinsatzForTeilnehmer;

    /// <summary>Beim Löschen: true = Einsatzbericht entfernen, false = Einsatz entfernen.</summary>
    public bool DeleteEinsatzbericht { get; set; }

    public EinsatzberichtSuchePopup(IEnumerable<EinsatzReadDto>? einsaetze = null)
    {
        InitializeComponent();
        // The popup binds to itself, so the XAML reads Einsaetze, Teilnehmer and TeilnehmerHeader
        // directly from these properties.
        BindingContext = this;

        _store = ServiceHelper.GetRequiredService<IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto>>();
        _einsatzStore = ServiceHelper.GetRequiredService<IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto>>();
        _berichtStore = ServiceHelper.GetRequiredService<IDataStoreStringId<EinsatzberichtReadDto, EinsatzberichtCreateDto, EinsatzberichtUpdateDto>>();
        _api = ServiceHelper.GetRequiredService<IApiService>();

        // A null argument yields an empty list instead of an exception.
        foreach (var b in einsaetze ?? Array.Empty<EinsatzReadDto>())
            Einsaetze.Add(b);
    }

    private void CloseButton_Clicked(object sender, EventArgs e)
    {
        // The close is dispatched, which keeps it on the UI thread.
        Dispatcher.Dispatch(async () =>
        {
            // Abbrechen: keine Auswahl
            await CloseAsync(null);
        });
    }

    private async void CollectionView_EinsatzSuche_SelectionChanged(
    object? sender, SelectionChangedEventArgs e)
    {
        // The first selected item, or null when the selection was cleared.
        var selected = e.CurrentSelection?.FirstOrDefault() as EinsatzReadDto;

        // Auswahl sofort zurücksetzen, damit Tap danach wieder selektiert
        ((CollectionView)sender!).SelectedItem = null;

        // Clearing SelectedItem above raises SelectionChanged again with an empty selection, and
        // this check ends that second call.
        if (selected is null)
            return;

        var page = GetHostingPage();
        if (page is null) return;
        // Teilnehmerliste von „Alle Einsätze“: nur „Teilnehmer“ anzeigen (keine Auswahl-Bearbeiten/Löschen).
        string[] actions = TeilnehmerOnly
            ? ["Teilnehmer"]
            : ["Bearbeiten", "Löschen", "Teilnehmer"];

        // Choosing "Abbrechen" or dismissing the sheet matches no case below, so nothing happens.
        string? action = await page.DisplayActionSheet(
            "Aktion wählen",
            "Abbrechen",
            null,
            actions);

        switch (action)
        {
            // The guards ignore edit and delete in TeilnehmerOnly mode, even if such a string came
            // back.
            case "Bearbeiten" when !TeilnehmerOnly:
                Dispatcher.Dispatch(async () =>
                {
                    // Closing with the record returns it to the caller as the popup result.
                    await CloseAsync(selected);
                });
                break;

            case "Löschen" when !TeilnehmerOnly:
                await HandleDeleteAsync(selected, page);
                break;

            case "Teilnehmer":
                await ShowTeilnehmerAsync(selected);
                break;
        }
    }

    private async Task HandleDeleteAsync(EinsatzReadDto selected, Page page)
    {
        var confirm = await page.DisplayAlert(
            "Löschen?",
            DeleteEinsatzbericht
                ? $"Einsatzbericht zu Einsatz „{selected.einsatznummer ?? "-"}“ wirklich löschen?"
                : $"Einsatz „{selected.einsatznummer ?? "-"}“ wirklich löschen?",
            "Ja",
            "Nein");

        if (!confirm) return;

        bool ok = false;

        if (DeleteEinsatzbericht)
        {
            // Einsatzbericht zum ausgewählten Einsatz per Einsatznummer suchen und löschen
            var berichte = await _berichtStore.GetAllAsync();
            // Loads every report and takes the first one whose einsatznummer matches, ignoring
            // case.
            var bericht = berichte.FirstOrDefault(b =>
                string.Equals(b.einsatznummer, selected.einsatznummer, StringComparison.OrdinalIgnoreCase));
            // If no report is found or its id is blank, a notice is shown and nothing is deleted.
            if (bericht == null || string.IsNullOrWhiteSpace(bericht.einsatzbericht_id))
            {
                await page.DisplayAlert("Hinweis", "Kein Einsatzbericht zu diesem Einsatz gefunden.", "OK");
                return;
            }
            ok = await _berichtStore.DeleteAsync(bericht.einsatzbericht_id!);
        }
        else
        {
            if (string.IsNullOrWhiteSpace(selected.einsatz_id))
            {
                await page.DisplayAlert("Fehler", "Einsatz-ID fehlt.", "OK");
                return;
            }
            ok = await _einsatzStore.DeleteAsync(selected.einsatz_id!);
        }

        if (ok)
        {
            // The row is removed from the observable list in both delete modes, so the
            // CollectionView updates at once.
            Einsaetze.Remove(selected);
            await page.DisplayAlert("Erfolg",
                DeleteEinsatzbericht ? "Einsatzbericht gelöscht." : "Einsatz gelöscht.",
                "OK");
        }
        else
        {
            await page.DisplayAlert("Hinweis",
                "Eintrag nicht gefunden oder konnte nicht gelöscht werden.",
                "OK");
        }
    }

    private async Task ShowTeilnehmerAsync(EinsatzReadDto einsatz)
    {
        try
        {
            _currentEinsatzForTeilnehmer = einsatz;
            // The header is set before parsing, so it shows the number even when parsing fails.
            TeilnehmerHeader = $"Teilnehmer – #{einsatz.einsatznummer ?? "-"}";

            // A parse failure is thrown into the catch below and shown as an error alert.
            if (!TryParseEinsatzNummer(einsatz.einsatznummer, out var nummer))
                throw new InvalidOperationException("Ungültige Einsatznummer.");

            // Cleared before the fetch so old rows never mix with new ones; if the API call fails,
            // the list stays empty.
            Teilnehmer.Clear();

            var rows = await _api.GetEinsatzteilnahmenByNummerAsync(nummer.ToString(CultureInfo.InvariantCulture));
            // Sorts by trimmed "first last"; a row with no first name sorts by its last name
            // alone.
            foreach (var row in rows.OrderBy(x => ((x.mitglied_vorname ?? "") + " " + (x.mitglied_nachname ?? "")).Trim()))
                Teilnehmer.Add(row);

            ViewEinsaetze.IsVisible = false;
            ViewTeilnehmer.IsVisible = true;
            HeaderLabel.Text = "Teilnehmer";
        }
        catch (Exception ex)
        {
            await ShowAlertAsync("Fehler", ex.Message);
        }
    }

    /// <summary>
    /// Trims and drops leading '#', so "#42 " parses to 42, while "abc" or null return false.
    /// </summary>
    private static bool TryParseEinsatzNummer(string? raw, out int nummer)
        => int.TryParse((raw ?? string.Empty).Trim().TrimStart('#'), NumberStyles.Integer, CultureInfo.InvariantCulture, out nummer);

    private void BtnTeilnehmerBack_Clicked(object sender, EventArgs e)
    {
        ViewTeilnehmer.IsVisible = false;
        ViewEinsaetze.IsVisible = true;
        HeaderLabel.Text = "Einsätze";
    }

    /// <summary>
    /// Yields null when no hosting page is found; callers then skip their dialogs.
    /// </summary>
    private Page? GetHostingPage()
        => UiHost.GetHostPage(this);

    private async Task ShowAlertAsync(string title, string message, string accept = "OK")
    {
        var page = GetHostingPage();
        if (page is null) return;
        // Marshals the alert to the page's UI thread when called from another thread.
        if (page.Dispatcher.IsDispatchRequired)
            await page.Dispatcher.DispatchAsync(() => page.DisplayAlert(title, message, accept));
        else
            await page.DisplayAlert(title, message, accept);
    }

}
