/*
 * Shows a list of Einsatz records in a popup and can hand one back as the popup result. Rows are
 * chosen either by CollectionView selection or by a tap gesture in the item template, and both
 * paths check the shared _isClosing flag so a row chosen during a pending close is ignored. In
 * PickOnly mode a choice raises Picked and closes with that item. Otherwise an action sheet offers
 * editing (close with the item), deleting through the data store, or a participant view loaded
 * from the API service. The participant and list views are swapped in place, and alerts go to the
 * page returned by UiHost.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Views;
using FireDB.Models;
using FireDB.Services;
using FireDB.Helpers;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace FireDB.Views.Popups
{
    public partial class EinsatzSuchePopup : Popup<EinsatzReadDto>
    {
        /// <summary>
        /// Set once a close with a result has been scheduled; the tap handler clears it again
        /// whenever no close follows, while the selection paths leave it set.
        /// </summary>
        private bool _isClosing;

        private readonly IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto> _store;
        private readonly IApiService _api;

        /// <summary>
        /// Records the Einsatz whose participants were last requested, set before the number is
        /// validated.
        /// </summary>
        private EinsatzReadDto? _currentEinsatzForTeilnehmer;

        public ObservableCollection<EinsatzReadDto> Einsaetze { get; } = new();
        public ObservableCollection<EinsatzteilnahmeRow> Teilnehmer { get; } = new();

        /// <summary>
        /// Set by the caller before showing; in both handlers the PickOnly branch returns first, so
        /// it wins over TeilnehmerOnly.
        /// </summary>
        public bool TeilnehmerOnly { get; set; }
        public bool PickOnly { get; set; }

        private string _teilnehmerHeader = "Teilnehmer";
        public string TeilnehmerHeader
        {
            get => _teilnehmerHeader;
            // Raises the change notification on every set, so the bound header label refreshes.
            set { _teilnehmerHeader = value; OnPropertyChanged(nameof(TeilnehmerHeader)); }
        }

        public EinsatzSuchePopup(IEnumerable<EinsatzReadDto>? einsaetze = null)
        {
            InitializeComponent();
            // The popup is its own binding source, so the XAML binds directly to Einsaetze,
            // Teilnehmer and TeilnehmerHeader.
            BindingContext = this;

            // Get the data store interface, not a concrete type.
            _store = ServiceHelper.GetRequiredService<IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto>>();

            // ApiService contains GetEinsatzteilnahmenByNummerAsync(nummer)
            _api = ServiceHelper.GetRequiredService<IApiService>();

            // A null argument gives an empty list; the given references are added in their
            // original order.
            foreach (var e in einsaetze ?? Array.Empty<EinsatzReadDto>())
                Einsaetze.Add(e);
        }

        // Launcher liest das
        public event EventHandler<EinsatzReadDto>? Picked;

        private void CloseButton_Clicked(object sender, EventArgs e)
        {
            // Closes with a null result and does not touch _isClosing.
            Dispatcher.Dispatch(async () => await CloseAsync(null));
        }

        // ------------------------------------------------------------
        // CollectionView (Popup-Liste + Teilnehmer-Liste)
        // ------------------------------------------------------------
        private void CollectionView_EinsatzSuche_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Clearing SelectedItem lets the same row be chosen again; the resulting
                // SelectionChanged with an empty selection stops at the null check below.
                var selected = e.CurrentSelection?.FirstOrDefault() as EinsatzReadDto;
                ((CollectionView)sender).SelectedItem = null;

                if (selected == null)
                    return;

                if (PickOnly)
                {
                    if (_isClosing)
                        return;

                    _isClosing = true;
                    // Listeners get the item through Picked before the close is queued, in
                    // addition to the popup result.
                    Picked?.Invoke(this, selected);

                    MainThread.BeginInvokeOnMainThread(async () =>
                    {
                        await CloseAsync(selected);
                    });

                    return;
                }

                var page = GetHostingPage();
                if (page is null) return;

                var buttons = TeilnehmerOnly
                    ? new[] { "Teilnehmer" }            // im Teilnehmer-Modus nur diese Option anbieten
                    : new[] { "Bearbeiten", "Löschen", "Teilnehmer" };

                // The task is discarded, so this catch only covers the code that runs before the
                // task's first await.
                _ = HandleActionSheetAsync(selected, page, buttons);
            }
            catch (Exception ex)
            {
                _ = ShowAlertAsync("Fehler", ex.Message);
            }
        }

        private async Task HandleActionSheetAsync(EinsatzReadDto selected, Page page, string[] buttons)
        {
            // Returns the chosen button text; cancelling yields the cancel text or null, which
            // matches no case and does nothing.
            var action = await page.DisplayActionSheet("Aktion wählen", "Abbrechen", null, buttons);

            switch (action)
            {
                case "Bearbeiten":
                    // Re-checked here even though the TeilnehmerOnly button list never offers this
                    // option.
                    if (TeilnehmerOnly) break;
                    if (_isClosing) break;
                    _isClosing = true;

                    MainThread.BeginInvokeOnMainThread(async () =>
                    {
                        await CloseAsync(selected);
                    });
                    break;

                case "Löschen":
                    if (TeilnehmerOnly) break;
                    await HandleDeleteAsync(selected, page);
                    break;

                case "Teilnehmer":
                    await ShowTeilnehmerAsync(selected);
                    break;
            }
        }

        /// <summary>
        /// Asks for confirmation, then deletes by einsatz_id; only when the store reports success
        /// is the row removed from the visible list, otherwise a not-found notice is shown.
        /// </summary>
        private async Task HandleDeleteAsync(EinsatzReadDto selected, Page page)
        {
            var confirm = await page.DisplayAlert("Löschen?",
                $"Einsatz „{selected.einsatznummer ?? "-"}“ wirklich löschen?",
                "Ja", "Nein");

            if (!confirm) return;

            var ok = await _store.DeleteAsync(selected.einsatz_id);

            if (ok)
            {
                Einsaetze.Remove(selected);
                await page.DisplayAlert("Erfolg", "Einsatz gelöscht.", "OK");
            }
            else
            {
                await page.DisplayAlert("Hinweis", "Eintrag nicht gefunden.", "OK");
            }
        }

        private async Task ShowTeilnehmerAsync(EinsatzReadDto einsatz)
        {
            try
            {
                _currentEinsatzForTeilnehmer = einsatz;
                // The header is updated before validation, so an invalid number still changes the
                // header while the list view stays visible.
                TeilnehmerHeader = $"Teilnehmer – #{einsatz.einsatznummer ?? "-"}";

                if (!TryNormalizeEinsatzNummer(einsatz.einsatznummer, out var nummer))
                    throw new InvalidOperationException("Ungültige Einsatznummer.");

                // Cleared before the fetch, so a failing request leaves an empty participant list
                // behind.
                Teilnehmer.Clear();

                var rows = await _api.GetEinsatzteilnahmenByNummerAsync(nummer);

                // Sorted by trimmed "first last" name; a row with no first name and last name
                // "Meier" sorts as "Meier".
                foreach (var r in rows.OrderBy(x => ((x.mitglied_vorname ?? "") + " " + (x.mitglied_nachname ?? "")).Trim()))
                    Teilnehmer.Add(r);

                // Switch views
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
        /// Strips surrounding whitespace and every leading '#': " #123 " gives "123", "##5" gives
        /// "5", while null or "#" give an empty string and return false.
        /// </summary>
        private static bool TryNormalizeEinsatzNummer(string? raw, out string nummer)
        {
            nummer = (raw ?? string.Empty).Trim().TrimStart('#');
            return !string.IsNullOrEmpty(nummer);
        }

        private void BtnTeilnehmerBack_Clicked(object sender, EventArgs e)
        {
            // Only swaps visibility; the participant list keeps its rows until the next
            // ShowTeilnehmerAsync clears them.
            ViewTeilnehmer.IsVisible = false;
            ViewEinsaetze.IsVisible = true;
            HeaderLabel.Text = "Einsätze";
        }

        // ------------------------------------------------------------
        // DataTemplate Tap
        // ------------------------------------------------------------
        private async void OnEinsatzItemTapped(object sender, TappedEventArgs e)
        {
            // Tells the finally block whether a close is queued, in which case the guard must stay
            // set.
            var scheduledClose = false;

            // Checked outside the try, so a tap ignored here does not run the finally block and
            // release the guard that the first tap still holds.
            if (_isClosing) return;

            try
            {
                // Set before any await so a second tap while the action sheet is open is ignored.
                _isClosing = true;

                // PRIMARY: parameter passed by TapGestureRecognizer from the row
                var selected = e.Parameter as EinsatzReadDto;

                // FALLBACK: if Parameter is null, derive from sender/BindingContext.
                if (selected is null && sender is BindableObject bo)
                {
                    selected = bo.BindingContext as EinsatzReadDto;
                }

                if (selected is null)
                {
                    _isClosing = false;
                    return;
                }

                if (PickOnly)
                {
                    Picked?.Invoke(this, selected);
                    scheduledClose = true;

                    MainThread.BeginInvokeOnMainThread(async () =>
                    {
                        await CloseAsync(selected);
                    });

                    return;
                }

                var page = GetHostingPage();
                if (page is null)
                {
                    _isClosing = false;
                    return;
                }

                var buttons = TeilnehmerOnly
                    ? new[] { "Teilnehmer" }            // im Teilnehmer-Modus nur diese Option anbieten
                    : new[] { "Bearbeiten", "Löschen", "Teilnehmer" };

                var action = await page.DisplayActionSheet("Aktion wählen", "Abbrechen", null, buttons);

                switch (action)
                {
                    case "Bearbeiten":
                        // Unlike the selection path, editing from a tap also raises Picked before
                        // closing.
                        Picked?.Invoke(this, selected);

                        MainThread.BeginInvokeOnMainThread(async () =>
                        {
                            await CloseAsync(selected);
                        });

                        scheduledClose = true;
                        break;

                    case "Löschen":
                        await HandleDeleteAsync(selected, page);
                        break;

                    case "Teilnehmer":
                        await ShowTeilnehmerAsync(selected);
                        break;
                }
            }
            catch (Exception ex)
            {
                await ShowAlertAsync("Fehler", ex.Message);
            }
            finally
            {
                // Releases the guard after delete, participant view, cancel or an exception, so
                // the list can be tapped again.
                if (!scheduledClose)
                    _isClosing = false;
            }
        }

        private Page? GetHostingPage()
        {
            return UiHost.GetHostPage(this);
        }

        private async Task ShowAlertAsync(string title, string message, string accept = "OK")
        {
            var page = GetHostingPage();
            if (page is null) return;

            // DisplayAlert is moved onto the page's dispatcher when called from another thread.
            if (page.Dispatcher.IsDispatchRequired)
            {
                await page.Dispatcher.DispatchAsync(() => page.DisplayAlert(title, message, accept));
                return;
            }

            await page.DisplayAlert(title, message, accept);
        }
    }
}
