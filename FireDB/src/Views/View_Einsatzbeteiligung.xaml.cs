/*
 * A MAUI view that lists operations (Ereignis) from the XAF object space and opens a wizard popup
 * for the one picked. Search text, the "only current" checkbox and refresh all lead to
 * LoadEinsatzListAsync, which rebuilds the bound Einsaetze collection, updates the count label,
 * then scrolls to and selects the current operation. While loaded, the view listens for realtime
 * change notices; for EmergencyOperation or EbePersonal changes it reloads FirePage data on a
 * worker thread and then rebuilds the list on the main thread. A search popup can replace the list
 * with one operation fetched by key.
 */
using System.Collections.ObjectModel;
using FireDB.Client;
using FireDB.FELIS.Module.BusinessObjects;
using FireDB.KIAvatar;
using FireDB.Models;
using FireDB.Module.BusinessObjects;
using FireDB.Shared.Logging;
using FireDB.Views.Popups;
using FireDB.Module.Services.Realtime;
using CommunityToolkit.Maui.Views;

namespace FireDB.Views;

public partial class View_Einsatzbeteiligung : ContentView
{
    public ObservableCollection<Ereignis> Einsaetze { get; } = new();
    public ObservableCollection<EbePersonal> MeineTeilnahmen { get; } = new();

    public View_Einsatzbeteiligung()
    {
        InitializeComponent();
        CollectionView_Einsaetze.ItemsSource = Einsaetze;
        CollectionView_MeineEinsaetze.ItemsSource = MeineTeilnahmen;
        // Removing before adding keeps a single subscription when Loaded fires more than once; the
        // shared manager outlives the view, so Unloaded removes the handler again.
        this.Loaded += (_, _) =>
        {
            RealtimeClientManager.Shared.RemoteDataChanged -= Shared_RemoteDataChanged;
            RealtimeClientManager.Shared.RemoteDataChanged += Shared_RemoteDataChanged;
        };
        this.Unloaded += View_Einsatzbeteiligung_Unloaded;
        // The view starts with the two-day filter switched on.
        CbNurAktuelle.IsChecked = true;
    }

    private void View_Einsatzbeteiligung_Unloaded(object? sender, EventArgs e)
    {
        RealtimeClientManager.Shared.RemoteDataChanged -= Shared_RemoteDataChanged;
    }

    private void Shared_RemoteDataChanged(object? sender, FireDB.Module.RemoteDataChangedEventArgs e)
    {
        if (e.CollectionName == nameof(EmergencyOperation))
        {
            // Both branches do the same reload: FirePage data loads off the UI thread, and the
            // list rebuild is sent to the main thread because it changes the bound collection and
            // controls.
            Task.Run(async () =>
            {
                await FirePage.LoadDataAsync(XAFObjectSpace, false);
                await MainThread.InvokeOnMainThreadAsync(() => LoadEinsatzListAsync());
            });
        }
        else if (e.CollectionName == nameof(EbePersonal))
        {
            Task.Run(async () =>
            {
                await FirePage.LoadDataAsync(XAFObjectSpace, false);
                await MainThread.InvokeOnMainThreadAsync(() => LoadEinsatzListAsync());
            });
        }
    }

    #region Properties

    private void OnSearch(object sender, EventArgs e)
    {
        // The task is discarded; exceptions are caught and logged inside LoadEinsatzListAsync.
        _ = LoadEinsatzListAsync(SearchBar.Text, CbNurAktuelle.IsChecked);
    }

    private void OnFilterChanged(object? sender, CheckedChangedEventArgs e)
    {
        _ = LoadEinsatzListAsync(SearchBar.Text, CbNurAktuelle.IsChecked);
    }

    private void OnSearchTextChanged(object? sender, TextChangedEventArgs e)
    {
        _ = LoadEinsatzListAsync(SearchBar.Text, CbNurAktuelle.IsChecked);
    }

    private void OnToggleNurAktuelleTapped(object? sender, TappedEventArgs e)
    {
        CbNurAktuelle.IsChecked = !CbNurAktuelle.IsChecked;
    }

    private void OnScrollToAktuellenEinsatzClicked(object? sender, EventArgs e)
    {
        _ = ScrollToAktuellenEinsatzAsync();
    }
    #endregion Properties

    /// <summary>
    /// Every query and key lookup in this view goes through this object space from HandlerEx.
    /// </summary>
    private IObjectSpace XAFObjectSpace => HandlerEx.XAFObjectSpace;
    private async Task ScrollToAktuellenEinsatzAsync()
    {
        try
        {
            if (Einsaetze == null || Einsaetze.Count == 0)
                return;

            var now = DateTime.Now;
            // A running operation has no alarm time or one not in the future, and no end or one
            // not yet past. The list is ordered newest alarm first, so the first match is the
            // latest. At 14:00, an entry alarmed at 13:30 with no end matches; one alarmed at
            // 10:00 and ended at 12:00 does not.
            Ereignis? current = Einsaetze.FirstOrDefault(e =>
                (!e.Alarmierungszeit.HasValue || e.Alarmierungszeit.Value <= now) &&
                (!e.Einsatzuhr_Ende.HasValue || e.Einsatzuhr_Ende.Value >= now));

            if (current == null)
            {
                // Falls kein laufender Einsatz: neuester Alarm im Zeitraum oder der jüngste allgemein
                current = Einsaetze.FirstOrDefault(e =>
                    e.Alarmierungszeit.HasValue && (now - e.Alarmierungszeit!.Value).TotalHours <= 48)
                    ?? Einsaetze.FirstOrDefault();
            }

            if (current == null)
                return;

            CollectionView_Einsaetze.ScrollTo(current);
            CollectionView_Einsaetze.SelectedItem = current;
            // The work above is synchronous; this await only satisfies the async signature.
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, ex.Message);
        }
    }

    private async Task LoadEinsatzListAsync()
    {
        await LoadEinsatzListAsync(SearchBar.Text, CbNurAktuelle.IsChecked);
    }

    private async Task LoadEinsatzListAsync(string? filterText, bool? nurLetzte2Tage)
    {
        Busy.IsRunning = true;
        Busy.IsVisible = true;
        try
        {
            using var g = new Shared.Guide.Guide(Busy);
            await Task.Delay(0);

            // The list is cleared before querying, so a failed query leaves it empty and the label
            // shows 0.
            Einsaetze.Clear();
            try
            {
                // Only operations with a status are listed. The limit of 1000 comes after the
                // date and text filters and the ordering.
                var query = XAFObjectSpace.GetObjectsQuery<Ereignis>()
                    .Where(o => o.Status != null);

                // Null or false means no date filter. Run at 10:00, the cutoff is 10:00 two days
                // earlier, and entries without an alarm time are dropped.
                if (nurLetzte2Tage == true)
                {
                    var since = DateTime.Now.AddDays(-2);
                    query = query.Where(o => o.Alarmierungszeit.HasValue && o.Alarmierungszeit.Value >= since);
                }

                if (!string.IsNullOrWhiteSpace(filterText))
                {
                    query = query.Where(o =>
                        o.Nummer.Contains(filterText) ||
                        (o.Schadenart != null && o.Schadenart.Text.Contains(filterText)));
                }

                // Because ordering comes before Take, the kept entries are the 1000 with the
                // newest alarm times.
                var list = query.OrderByDescending(o => o.Alarmierungszeit).Take(1000).ToList();
                foreach (var item in list)
                {
                    Einsaetze.Add(item);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, ex.Message);
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, ex.Message);
        }
        finally
        {
            Busy.IsRunning = false;
            Busy.IsVisible = false;
            // Runs even after an error; N0 adds group separators, so 1234 shows as "1,234" under
            // an English culture.
            LblAnzahl.Text = $"{Einsaetze.Count:N0} Einsätze";
        }

        // Nach dem Laden zum aktuellsten Einsatz scrollen
        await ScrollToAktuellenEinsatzAsync();
    }

    private void OnOpenSuchePopupClicked(object? sender, EventArgs e)
    {
        var popup = new EinsatzSuchePopup();
        popup.Closed += (_, _) =>
        {
            if (popup?.Result != null)
            {
                // The list is replaced by at most one entry, looked up by the popup result's ID;
                // the count label is not updated here.
                var einsatz = XAFObjectSpace.GetObjectByKey<Ereignis>(popup.Result.ID);
                Einsaetze.Clear();
                if (einsatz != null) Einsaetze.Add(einsatz);
            }
        };
        this.ShowPopup(popup);
    }

    private void OnEinsatzSelected(object? sender, SelectionChangedEventArgs e)
    {
        // A cleared selection or an item that is not an Ereignis is ignored.
        if (e.CurrentSelection.FirstOrDefault() is not Ereignis einsatz) return;

        try
        {
            var popup = new Popups.EinsatzWizardPopup(einsatz);
            this.ShowPopup(popup);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, ex.Message);
        }
    }

    private void OnMeineEinsatzSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is not EbePersonal t) return;
        // The operation is reached through EBT; entries without that link open nothing.
        var einsatz = t.EBT?.Einsatz;
        if (einsatz == null) return;
        try
        {
            var popup = new Popups.EinsatzWizardPopup(einsatz);
            this.ShowPopup(popup);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, ex.Message);
        }
    }

    private void OnRefreshClicked(object? sender, EventArgs e)
    {
        _ = LoadEinsatzListAsync();
    }
}
