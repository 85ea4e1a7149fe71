/*
 * Loads every Einsatz and the signed-in member's own Einsätze from the API into two observable
 * collections, newest first. ApplyFilters then builds filtered, re-sorted lists from these and
 * sets them as the CollectionViews' item sources. Search text and the "nur aktuelle" checkbox
 * re-run that filter. Selecting or swiping an Einsatz validates its number and opens a wizard
 * popup, and a saved wizard triggers a full reload. State shared across handlers is the two
 * collections, AktuellerEinsatzKey and the session's UserUuid.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Extensions;
using FireDB.Models;
using FireDB.Services;
using FireDB.Views.Popups;
using Microsoft.Maui.Controls;

namespace FireDB.Views;
using static SessionState;

public partial class View_Einsatzbeteiligung : ContentView
{
    /// <summary>
    /// Supplies the API client, alert dialogs and the host for popups.
    /// </summary>
    private readonly MainPage _mainPage;

    /// <summary>
    /// Holds the number of the current Einsatz, or null when the API reports none; the scroll-to
    /// button depends on it.
    /// </summary>
    public string? AktuellerEinsatzKey { get; set; }

    public ObservableCollection<EinsatzReadDto> Einsaetze { get; } = new ObservableCollection<EinsatzReadDto>();
    public ObservableCollection<EinsatzReadDto> MeineEinsaetze { get; } = new ObservableCollection<EinsatzReadDto>();

    public View_Einsatzbeteiligung(MainPage mainPage)
    {
        InitializeComponent();
        _mainPage = mainPage;

        CollectionView_Einsaetze.ItemsSource = Einsaetze;
        CollectionView_MeineEinsaetze.ItemsSource = MeineEinsaetze;
        // Both lists hold EinsatzReadDto, which the card template binds; the markup's template binds another model.
        CollectionView_Einsaetze.ItemTemplate = CollectionView_MeineEinsaetze.ItemTemplate = new DataTemplate(new EinsatzCardTemplate().LoadDataTemplate);

        // The task is discarded; LoadAllAsync catches its own exceptions and shows them as an
        // alert.
        _ = SafeRun(LoadAllAsync);
    }

    private async Task LoadAllAsync()
    {
        try
        {
            SetBusy(true);

            // If a later API call throws, ApplyFilters is not reached, so the CollectionViews keep
            // whatever lists they showed before.
            Einsaetze.Clear();
            MeineEinsaetze.Clear();

            var all = await _mainPage.Api.GetEinsaetzeAsync();
            foreach (var einsatz in all.OrderByDescending(x => x.einsatzstartdatum))
                Einsaetze.Add(einsatz);

            var aktuell = await _mainPage.Api.GetAktuellenEinsatzAsync();
            AktuellerEinsatzKey = aktuell?.einsatznummer;

            // Without a session UUID the member query is skipped and MeineEinsaetze stays empty.
            var mitgliedUuid = TryGetMitgliedUuid();
            if (!string.IsNullOrWhiteSpace(mitgliedUuid))
            {
                var meine = await _mainPage.Api.GetEinsaetzeMitTeilnahmeByMitgliedAsync(mitgliedUuid);

                foreach (var einsatz in meine.OrderByDescending(x => x.einsatzstartdatum))
                    MeineEinsaetze.Add(einsatz);
            }

            ApplyFilters();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler beim Laden", ex.Message, "OK");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void ApplyFilters()
    {
        var query = (SearchBar.Text ?? string.Empty).Trim().ToLowerInvariant();
        var onlyAktuelle = CbNurAktuelle.IsChecked;

        IEnumerable<EinsatzReadDto> alleFiltered = Einsaetze.AsEnumerable();
        IEnumerable<EinsatzReadDto> meineFiltered = MeineEinsaetze.AsEnumerable();

        if (onlyAktuelle)
        {
            // For example, at 12:00 on the 10th the cutoff is 12:00 on the 8th; an Einsatz without
            // a start date is treated as starting now, so it is always kept.
            var now = DateTime.Now;
            var cutoff = now.AddDays(-2);

            alleFiltered = alleFiltered.Where(x => (x.einsatzstartdatum ?? now) >= cutoff);
            meineFiltered = meineFiltered.Where(x => (x.einsatzstartdatum ?? now) >= cutoff);
        }

        if (!string.IsNullOrWhiteSpace(query))
        {
            // Case-insensitive substring test over four fields, with null fields treated as empty;
            // "haupt" matches a street "Hauptstraße".
            bool Match(EinsatzReadDto x)
                => (x.einsatznummer ?? string.Empty).ToLowerInvariant().Contains(query)
                   || (x.einsatzschadenart ?? string.Empty).ToLowerInvariant().Contains(query)
                   || (x.einsatzstrasse ?? string.Empty).ToLowerInvariant().Contains(query)
                   || (x.einsatzort ?? string.Empty).ToLowerInvariant().Contains(query);

            alleFiltered = alleFiltered.Where(Match);
            meineFiltered = meineFiltered.Where(Match);
        }

        // ToList fixes the result, so later changes to the source collections do not appear until
        // ApplyFilters runs again.
        var alleList = alleFiltered.OrderByDescending(x => x.einsatzstartdatum).ToList();
        var meineList = meineFiltered.OrderByDescending(x => x.einsatzstartdatum).ToList();

        // This replaces the observable collections set in the constructor, so from here on the
        // views show these snapshots.
        CollectionView_Einsaetze.ItemsSource = alleList;
        CollectionView_MeineEinsaetze.ItemsSource = meineList;

        // With a filter active the label shows filtered/total, e.g. "Alle: 3/12 | Meine: 1/4".
        if (string.IsNullOrWhiteSpace(query) && !onlyAktuelle)
            LblAnzahl.Text = $"Alle: {Einsaetze.Count} | Meine: {MeineEinsaetze.Count}";
        else
            LblAnzahl.Text = $"Alle: {alleList.Count}/{Einsaetze.Count} | Meine: {meineList.Count}/{MeineEinsaetze.Count}";

    }

    private void OnSearch(object? sender, EventArgs e)
    {
    }

    private void OnSearchTextChanged(object? sender, TextChangedEventArgs e) => ApplyFilters();

    private void OnFilterChanged(object? sender, CheckedChangedEventArgs e) => ApplyFilters();

    private async void OnEinsatzSelected(object? sender, SelectionChangedEventArgs e)
    {
        // Also returns for the second SelectionChanged that clearing SelectedItem below raises
        // with an empty selection.
        if (e.CurrentSelection?.FirstOrDefault() is not EinsatzReadDto selected)
            return;

        // Clearing the selection lets the same card be tapped again.
        if (sender is CollectionView cv)
            cv.SelectedItem = null;

        if (!TryNormalizeEinsatznummer(selected.einsatznummer, out var nummer))
        {
            await _mainPage.DisplayAlert("Hinweis", "Ungültige Einsatznummer.", "OK");
            return;
        }

        await OpenWizardFor(nummer);
    }

    private void OnMeineEinsatzSelected(object? sender, SelectionChangedEventArgs e)
    {
    }

    private async void OnSwipeEintragen(object? sender, EventArgs e)
    {
        if (sender is not SwipeItem swipeItem) return;
        // The swipe item inherits the card's item as its BindingContext.
        if (swipeItem.BindingContext is not EinsatzReadDto selected) return;

        if (!TryNormalizeEinsatznummer(selected.einsatznummer, out var nummer))
        {
            await _mainPage.DisplayAlert("Hinweis", "Ungültige Einsatznummer.", "OK");
            return;
        }

        await OpenWizardFor(nummer);
    }

    private async void OnSwipeDetails(object? sender, EventArgs e)
    {
        if (sender is not SwipeItem swipeItem) return;
        if (swipeItem.BindingContext is not EinsatzReadDto selected) return;

        await _mainPage.DisplayAlert(
            "Einsatz",
            $"#{selected.einsatznummer}\n{selected.einsatzschadenart}\n{selected.einsatzstrasse}",
            "OK");
    }

    /// <summary>
    /// Requires a session UUID and a ten-digit number, loads the vehicle list, shows the wizard and
    /// waits for its Completion; only a saved result reloads both lists.
    /// </summary>
    private async Task OpenWizardFor(string einsatznummer)
    {
        try
        {
            var mitgliedUuid = TryGetMitgliedUuid();
            if (string.IsNullOrWhiteSpace(mitgliedUuid))
            {
                await _mainPage.DisplayAlert("Hinweis", "Kein Benutzer (UUID) angemeldet.", "OK");
                return;
            }

            // Exactly ten digits are accepted, so a "#" prefix must already be stripped by
            // TryNormalizeEinsatznummer.
            if (string.IsNullOrWhiteSpace(einsatznummer) ||
            einsatznummer.Length != 10 ||
            !einsatznummer.All(char.IsDigit))
            {
                await _mainPage.DisplayAlert("Hinweis", "Ungültige Einsatznummer.", "OK");
                return;
            }

            var fahrzeuge = await _mainPage.Api.GetFahrzeugAsync();

            var wizard = new EinsatzWizardPopup(
                _mainPage.Api,
                einsatznummer,
                mitgliedUuid,
                fahrzeuge);

            await _mainPage.ShowPopupAsync(wizard);

            // Awaited after ShowPopupAsync so the wizard's result can decide on the reload.
            var result = await wizard.Completion;

            if (result.Saved)
                await SafeRun(LoadAllAsync);
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }

    private async void OnRefreshClicked(object? sender, EventArgs e)
    {
        await SafeRun(LoadAllAsync);
    }

    private async void OnOpenSuchePopupClicked(object? sender, EventArgs e)
    {
        try
        {
            // The popup receives the unfiltered collection, not the list currently shown.
            var popup = new EinsatzSuchePopup(Einsaetze)
            {
                TeilnehmerOnly = true
            };

            await _mainPage.ShowPopupAsync(popup);
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }

    private void OnScrollToAktuellenEinsatzClicked(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(AktuellerEinsatzKey))
            return;

        // Searches the shown, filtered list, so an Einsatz hidden by the filter is not scrolled
        // to.
        var match = CollectionView_Einsaetze.ItemsSource?.Cast<EinsatzReadDto>()
            .FirstOrDefault(x => string.Equals(x.einsatznummer, AktuellerEinsatzKey, StringComparison.OrdinalIgnoreCase));

        if (match != null)
            CollectionView_Einsaetze.ScrollTo(match, position: ScrollToPosition.Start, animate: true);
    }

    private void SetBusy(bool busy)
    {
        // Drives both the indicator's visibility and its animation.
        Busy.IsVisible = Busy.IsRunning = busy;
    }

    /// <summary>
    /// Example: " #2024000123 " trims to "2024000123" and succeeds; "#123" fails with an empty
    /// result. char.IsDigit also accepts non-ASCII Unicode decimal digits.
    /// </summary>
    private static bool TryNormalizeEinsatznummer(string? raw, out string nummer)
    {
        var s = (raw ?? string.Empty).Trim().TrimStart('#');

        if (s.Length == 10 && s.All(char.IsDigit))
        {
            nummer = s;
            return true;
        }

        nummer = string.Empty;
        return false;
    }

    /// <summary>
    /// Resets the busy indicator even when the action throws; the exception itself still reaches
    /// the caller.
    /// </summary>
    private async Task SafeRun(Func<Task> action)
    {
        try
        {
            SetBusy(true);
            await action();
        }
        finally
        {
            SetBusy(false);
        }
    }
    /// <summary>
    /// Parses the trimmed, '#'-stripped text as an invariant Int32; ten-digit values above
    /// 2147483647 fail to parse.
    /// </summary>
    private static bool TryParseEinsatzNummer(string? raw, out int nummer)
    {
        var s = (raw ?? string.Empty).Trim().TrimStart('#');
        return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out nummer);
    }

    /// <summary>
    /// Returns the trimmed session UUID, or null when it is null, empty or whitespace.
    /// </summary>
    static string? TryGetMitgliedUuid()
    {
        if (!string.IsNullOrWhiteSpace(UserUuid))
            return UserUuid.Trim();

        return null;
    }

    private void OnToggleNurAktuelleTapped(object? sender, EventArgs e)
    {
        // Changing IsChecked raises CheckedChanged, which re-applies the filters through
        // OnFilterChanged.
        CbNurAktuelle.IsChecked = !CbNurAktuelle.IsChecked;
    }

}
