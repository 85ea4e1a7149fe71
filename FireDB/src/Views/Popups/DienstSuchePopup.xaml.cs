/*
 * Lists the Dienst records passed to the constructor and lets the user either pick one, which
 * raises Picked and closes the popup with it as result, or act on it through an action sheet
 * offering edit, delete and participants. A choice arrives through either the CollectionView
 * selection handler or the tap handler, and both share the _isClosing flag so a second choice is
 * ignored while a close is pending. Deleting goes through the data store and removes the row from
 * Dienste. Showing participants loads rows from the API and swaps the visible view until the back
 * button restores the list.
 */
using CommunityToolkit.Maui.Views;
using FireDB.Helpers;
using FireDB.Models;
using FireDB.Services;
using System.Collections.ObjectModel;

using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace FireDB.Views.Popups;

public partial class DienstSuchePopup : Popup<DienstReadDto>
{
    /// <summary>
    /// When true, the action sheet offers only the participants option, and the selection path also
    /// refuses edit and delete.
    /// </summary>
    public bool TeilnehmerOnly { get; set; }

    /// <summary>
    /// When true, a choice skips the action sheet and closes the popup with the chosen Dienst as
    /// result.
    /// </summary>
    public bool PickOnly { get; set; }
    public event EventHandler<DienstReadDto>? Picked; // wird bei Auswahl gefeuert

    /// <summary>
    /// Set before a close is scheduled; the tap handler resets it in its finally block whenever no
    /// close was scheduled.
    /// </summary>
    private bool _isClosing = false;

     private readonly IDataStoreStringId<DienstReadDto, DienstCreateDto, DienstUpdateDto> _store;
     private readonly IApiService _api;
     private DienstReadDto? _currentDienstForTeilnehmer;

     /// <summary>
     /// Seeded once in the constructor and shrunk only by successful deletes.
     /// </summary>
     public ObservableCollection<DienstReadDto> Dienste { get; } = new();

     private string _teilnehmerHeader = "Teilnehmer";
     public string TeilnehmerHeader
     {
         get => _teilnehmerHeader;
         // Notifies bindings because BindingContext is the popup itself.
         set { _teilnehmerHeader = value; OnPropertyChanged(nameof(TeilnehmerHeader)); }
     }

     public DienstSuchePopup(IEnumerable<DienstReadDto>? dienste = null)
     {
         InitializeComponent();

        // >>> BindingContext für {Binding ...} im XAML
        BindingContext = this;

        // The store is used for deletes, the API for loading participants.
        _store = ServiceHelper.GetRequiredService<IDataStoreStringId<DienstReadDto, DienstCreateDto, DienstUpdateDto>>();
        _api = ServiceHelper.GetRequiredService<IApiService>();

        // A null argument yields an empty list.
        foreach (var d in dienste ?? Array.Empty<DienstReadDto>())
            Dienste.Add(d);
    }

    private void CloseButton_Clicked(object? sender, EventArgs e)
    {
        // Closes with a null result, dispatched to the UI thread.
        Dispatcher.Dispatch(async () => await CloseAsync(null!));
    }

    // ------------------- Handler -------------------

    private async void CollectionView_DienstSuche_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        try
        {
            // Only the first selected item counts; anything that is not a DienstReadDto becomes
            // null and returns below.
            var selected = e.CurrentSelection?.FirstOrDefault() as DienstReadDto;

            // WICHTIG: Auswahl sofort zurücksetzen, damit ItemTapped im Teilnehmer-Flow weiterhin feuert.
            ((CollectionView)sender!).SelectedItem = null;

            if (selected is null) return;

            // Falls PickOnly → Direkt schliessen mit Rückgabewert
            if (PickOnly)
            {
                // A second selection while a close is pending is ignored.
                if (_isClosing) return;
                _isClosing = true;

                // 1) Ergebnis sofort melden (Event)
                Picked?.Invoke(this, selected);

                // 2) Popup schließen – im UI-Thread
                Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
                {
                    // The close task is discarded, so the handler returns before the popup has
                    // closed.
                    _ = CloseAsync(selected);
                });

                return; // wichtig: DisplayActionSheet überspringen
            }

            // Ansonsten: normaler ActionSheet-Flow (Bearbeiten/Löschen/Teilnehmer)
            var page = GetHostingPage();
            // Without a hosting page no sheet can be shown, so the selection is dropped.
            if (page is null) return;

            var buttons = TeilnehmerOnly
                ? new[] { "Teilnehmer" }
                : new[] { "Bearbeiten", "Löschen", "Teilnehmer" };

            // Not awaited, so the sheet runs after this handler returns and outside its try block.
            _ = this.HandleActionSheetAsync(selected, page, buttons);
        }
        catch (Exception ex)
        {
            await ShowAlertAsync("Fehler", ex.Message, "OK");
        }
    }

    private async Task HandleActionSheetAsync(DienstReadDto selected, Page page, string[] buttons)
    {
        var action = await page.DisplayActionSheet("Aktion wählen", "Abbrechen", null, buttons);
        // Cancel or any unmatched result falls through the switch and does nothing.
        switch (action)
        {
            case "Bearbeiten":
                // Edit returns the selected Dienst as the popup result.
                if (TeilnehmerOnly || _isClosing) return;

                _isClosing = true;
                this.Picked?.Invoke(this, selected); // optional
                _ = this.CloseAsync(selected);
                break;

            case "Löschen":
                // Delete is ignored in participants-only mode.
                if (!TeilnehmerOnly)
                {
                    await this.HandleDeleteAsync(selected, page);
                }
                break;

            case "Teilnehmer":
                await this.ShowTeilnehmerAsync(selected);
                break;
        }
    }

    private async Task HandleDeleteAsync(DienstReadDto selected, Page page)
    {
        var confirm = await page.DisplayAlert("Löschen?", $"Dienst „{selected.dienstthema ?? "-"}“ wirklich löschen?", "Ja", "Nein");
        if (!confirm) return;

        // Deletes by dienst_id; a false result leaves the list unchanged and is reported as not
        // found.
        if (await _store.DeleteAsync(selected.dienst_id))
        {
            Dienste.Remove(selected);
            await page.DisplayAlert("Erfolg", "Dienst gelöscht.", "OK");
        }
        else
        {
            await page.DisplayAlert("Hinweis", "Eintrag nicht gefunden.", "OK");
        }
    }

    // ------------------- Teilnehmer -------------------

    private async Task ShowTeilnehmerAsync(DienstReadDto dienst)
    {
        try
        {
            _currentDienstForTeilnehmer = dienst;
            TeilnehmerHeader = $"Teilnehmer – #{dienst.dienstnummer ?? "-"}";

            // An empty number throws; the catch below shows it as an alert and the view stays on
            // the list.
            if (!TryNormalizeDienstNummer(dienst.dienstnummer, out var nummer))
                throw new InvalidOperationException("Ungültige Dienstnummer.");

            // Cleared first, so if the API call throws the list stays empty rather than showing
            // the previous Dienst's rows.
            Teilnehmer.Clear();
            // Sorted by "first last" with missing parts as empty and the result trimmed, so a row
            // with only a last name sorts by that name.
            foreach (var t in (await _api.GetDienstteilnahmenByNummerAsync(nummer))
                .OrderBy(x => ((x.mitgliedvorname ?? string.Empty) + " " + (x.mitgliednachname ?? string.Empty)).Trim()))
            {
                Teilnehmer.Add(t);
            }

            // Umschalten in der Ansicht
            ViewDienste.IsVisible = false;
            // The views are switched only after loading succeeded.
            ViewTeilnehmer.IsVisible = true;
            HeaderLabel.Text = "Teilnehmer";
        }
        catch (Exception ex)
        {
            await ShowAlertAsync("Fehler", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Strips every leading '#' after trimming: " ##42 " gives "42" and true, "#" gives "" and
    /// false.
    /// </summary>
    private static bool TryNormalizeDienstNummer(string? raw, out string nummer)
    {
        // entferne führende '#'
        nummer = (raw ?? string.Empty).Trim().TrimStart('#');
        return !string.IsNullOrEmpty(nummer);
    }

     public ObservableCollection<DienstteilnahmeRow> Teilnehmer { get; } = new();

     /// <summary>
     /// The Teilnehmer collection is kept until the next load replaces it.
     /// </summary>
     private void BtnTeilnehmerBack_Clicked(object? sender, EventArgs e)
    {
        ViewTeilnehmer.IsVisible = false;
        ViewDienste.IsVisible = true;
        HeaderLabel.Text = "Dienste";
    }

     // Einheitlicher Tap-Handler für die Dienst-Karten
     private async void OnDienstItemTapped(object? sender, TappedEventArgs e)
     {
         // Tells the finally block whether to keep _isClosing set; only a scheduled close keeps
         // it.
         bool scheduledClose = false;
         try
         {
             // The guard is held across the awaited action sheet, so taps during the sheet are
             // ignored.
             if (_isClosing) return;
             _isClosing = true;

             // 1) Datenobjekt robust holen: Parameter -> BindingContext
             var selected = e.Parameter as DienstReadDto
                           ?? (sender as BindableObject)?.BindingContext as DienstReadDto;

             // Neither the tap parameter nor the sender's BindingContext supplied a Dienst, so the
             // guard is released.
             if (selected is null)
             {
                 _isClosing = false;
                 return;
             }

            if (PickOnly)
            {
                this.Picked?.Invoke(this, selected);
                scheduledClose = true;
                Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
                {
                    _ = this.CloseAsync(selected);
                });
                return;
            }

             // 2) ActionSheet anzeigen
             var page = GetHostingPage();
             if (page is null) { _isClosing = false; return; }

             var buttons = TeilnehmerOnly
                 ? new[] { "Teilnehmer" }
                 : new[] { "Bearbeiten", "Löschen", "Teilnehmer" };

             var action = await page.DisplayActionSheet("Aktion wählen", "Abbrechen", null, buttons);
             switch (action)
             {
                 case "Bearbeiten":
                     // Not checked against TeilnehmerOnly here; the button is simply not offered
                     // in that mode.
                     this.Picked?.Invoke(this, selected); // Falls die Popup-Logik auf das Event angewiesen ist
                     Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
                     {
                         _ = this.CloseAsync(selected);
                     });
                     scheduledClose = true;
                     break;
                 case "Löschen":
                     await HandleDeleteAsync(selected, page);
                     break;
                 case "Teilnehmer":
                     // After delete or participants, the finally block releases the guard so the
                     // list stays tappable.
                     await ShowTeilnehmerAsync(selected);
                     break;
             }
         }
         catch (Exception ex)
         {
             await ShowAlertAsync("Fehler", ex.Message, "OK");
         }
         finally
         {
             if (!scheduledClose)
                 _isClosing = false;
         }
     }

    // ---------- Helper für sicheren Alert vom Hosting-Page ----------

    private Microsoft.Maui.Controls.Page? GetHostingPage()
    {
        // Callers treat a null page as having nowhere to report to.
        return UiHost.GetHostPage(this);
    }

    private async Task ShowAlertAsync(string title, string message, string accept = "OK")
    {
        var page = GetHostingPage();
        if (page is null) return;

        // DisplayAlert is marshalled to the page's dispatcher when called off its thread.
        if (page.Dispatcher.IsDispatchRequired)
            await page.Dispatcher.DispatchAsync(() => page.DisplayAlert(title, message, accept));
        else
            await page.DisplayAlert(title, message, accept);
    }
}
