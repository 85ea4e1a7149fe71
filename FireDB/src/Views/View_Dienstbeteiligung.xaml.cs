/*
 * Loads the list of services through the main page's API, shows it newest first, and lets the user
 * filter it by search text or by recent start date, scroll to the current service, or open a
 * search popup. The full list lives in Dienste, and each filter handler builds its result from
 * that full list and replaces the view's ItemsSource, so the most recent filter shown is the one
 * that last fired. Loading also stores the current service's number, which the scroll action later
 * looks up.
 */
using CommunityToolkit.Maui.Extensions;
using FireDB.Models;
using FireDB.Views.Popups;
using System.Collections.ObjectModel;
using System.Linq;

namespace FireDB.Views;

public partial class View_Dienstbeteiligung : ContentView
{
    private readonly MainPage _mainPage;

    /// <summary>
    /// Holds the current service's number from the API, or null if the API returned nothing or
    /// loading failed.
    /// </summary>
    public string? AktuellerDienstKey { get; set; }
    public ObservableCollection<DienstReadDto> Dienste { get; } = new();

    public View_Dienstbeteiligung(MainPage mainPage)
    {
        InitializeComponent();
        _mainPage = mainPage;

        CollectionView_Dienste.ItemsSource = Dienste;
        // The discarded task cannot surface load errors here, because LoadDiensteAsync catches
        // them itself and shows an alert.
        _ = SafeRun(LoadDiensteAsync);
    }

    private async Task LoadDiensteAsync()
    {
        try
        {
            SetBusy(true);
            // The list is cleared before the API call, so if the call fails the list stays empty
            // rather than showing old entries.
            Dienste.Clear();

            var list = await _mainPage.Api.GetDiensteAsync();
            // Services with no start date come last, because the default comparison ranks a null
            // date below every real date.
            foreach (var d in list.OrderByDescending(x => x.dienststartdatum))
                Dienste.Add(d);

            var feed = await _mainPage.Api.GetAktuellenDienstAsync();
            AktuellerDienstKey = feed?.dienstnummer;

            UpdateAnzahlLabel();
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

    //========================[ UI Helpers ]========================

    private void SetBusy(bool busy)
    {
        Busy.IsVisible = Busy.IsRunning = busy;
    }

    private void UpdateAnzahlLabel()
    {
        LblAnzahl.Text = $"{Dienste.Count} Dienste";
    }

    private static bool TryParseDienstNummer(string? raw, out int nummer)
    {
        // Leading '#' characters and surrounding spaces are removed before parsing, so " #042"
        // yields 42.
        return int.TryParse((raw ?? "").Trim().TrimStart('#'), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out nummer);
    }

    private static string? TryGetMitgliedUuid()
    {
        // Returns the session's user id without surrounding whitespace, or null when it is missing
        // or blank.
        if (!string.IsNullOrWhiteSpace(SessionState.UserUuid))
            return SessionState.UserUuid.Trim();
        return null;
    }

    private void OnSearch(object? sender, EventArgs e)
    {
        // Suche nur beim Tippen live
    }

    private void OnSearchTextChanged(object? sender, TextChangedEventArgs e)
    {
        // The query is lower-cased once here, and each field is lower-cased below, so matching
        // ignores case.
        var query = (e.NewTextValue ?? string.Empty).Trim().ToLowerInvariant();

        if (string.IsNullOrWhiteSpace(query))
        {
            CollectionView_Dienste.ItemsSource = Dienste;
            UpdateAnzahlLabel();
            return;
        }

        // A service matches if its number, topic or type contains the query text; a missing number
        // counts as an empty string.
        var filtered = Dienste.Where(x =>
            (x.dienstnummer ?? "").ToLowerInvariant().Contains(query) ||
            (x.dienstthema?.ToLowerInvariant().Contains(query) ?? false) ||
            (x.dienstart?.ToLowerInvariant().Contains(query) ?? false)
        ).ToList();

        CollectionView_Dienste.ItemsSource = filtered;
        LblAnzahl.Text = $"{filtered.Count} / {Dienste.Count} gefiltert";
    }

    private void OnFilterChanged(object? sender, CheckedChangedEventArgs e)
    {
        if (CbNurAktuelle.IsChecked)
        {
            // "Aktuell" = Startdatum ist heute oder in der Zukunft (oder max. 2 Tage zurück)
            var now = DateTime.Now;
            var cutoff = now.AddDays(-2);
            // A service with no start date is compared as now, so it is always kept. For example,
            // at noon on the 10th the cutoff is noon on the 8th, and a service starting at 9:00 on
            // the 8th is dropped.
            var filtered = Dienste.Where(x => (x.dienststartdatum ?? now) >= cutoff).ToList();
            CollectionView_Dienste.ItemsSource = filtered;
            LblAnzahl.Text = $"{filtered.Count} / {Dienste.Count} aktuell";
        }
        else
        {
            CollectionView_Dienste.ItemsSource = Dienste;
            UpdateAnzahlLabel();
        }
    }

    private void OnDienstSelected(object? sender, SelectionChangedEventArgs e)
    {
    }

    private async void OnEintragenClicked(object? sender, EventArgs e)
    {
        if ((sender as BindableObject)?.BindingContext is not DienstReadDto d) return;
        await _mainPage.DisplayAlert("Eintragen", "In dieser Ansicht wird kein Wizard geöffnet. (Funktion ohne Wizard ist hier noch nicht implementiert.)", "OK");
    }

    // Swipe-Aktionen ohne Wizard:
    private async void OnSwipeEintragen(object? sender, EventArgs e)
    {
        if ((sender as SwipeItem)?.BindingContext is not DienstReadDto dto) return;
        await _mainPage.DisplayAlert("Eintragen", "In dieser Ansicht wird kein Wizard geöffnet. (Funktion ohne Wizard ist hier noch nicht implementiert.)", "OK");
    }
    private async void OnSwipeDetails(object? sender, EventArgs e)
    {
        if ((sender as SwipeItem)?.BindingContext is not DienstReadDto dto) return;
        await _mainPage.DisplayAlert("Dienst", $"#{dto.dienstnummer}\n{dto.dienstthema}\n{dto.dienstart}", "OK");
    }

    private async void OnRefreshClicked(object? sender, EventArgs e)
    {
        await SafeRun(LoadDiensteAsync);
    }

    private async void OnOpenSuchePopupClicked(object? sender, EventArgs e)
    {
        try
        {
            // The popup gets the live Dienste collection, not a copy or the currently filtered
            // view.
            var popup = new DienstSuchePopup(Dienste)
            {
                 TeilnehmerOnly = true,
            };

            await _mainPage.ShowPopupAsync(popup);
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }

    private void OnScrollToAktuellenDienstClicked(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(AktuellerDienstKey)) return;

        // Only the items currently shown are searched, so if a filter has hidden the current
        // service, nothing scrolls.
        var items = CollectionView_Dienste.ItemsSource?.Cast<DienstReadDto>();
        var zielDienst = items?.FirstOrDefault(x =>
            string.Equals(x.dienstnummer, AktuellerDienstKey, StringComparison.OrdinalIgnoreCase));

        if (zielDienst != null)
        {
            CollectionView_Dienste.ScrollTo(zielDienst, position: ScrollToPosition.Start);
        }
    }

    private async Task SafeRun(Func<Task> action)
    {
        // SetBusy(false) runs in the finally block, so the busy indicator is hidden even when the
        // action throws.
        try { SetBusy(true); await action(); }
        finally { SetBusy(false); }
    }

    private sealed class PopupDiensteContext
    {
        public ObservableCollection<DienstReadDto> Dienste { get; }
        public PopupDiensteContext(ObservableCollection<DienstReadDto> source)
            => Dienste = source;
    }
}
