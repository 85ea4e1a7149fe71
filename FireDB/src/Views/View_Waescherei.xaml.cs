/*
 * Lists laundry items from the hub's Waschmaschine store in a CollectionView, filtered by the
 * member search text. Every reload clears and refills the shared row collection, then broadcasts
 * through WeakReferenceMessenger whether any rows remain. Selecting a row offers to mark it as
 * returned; on confirmation the item is deleted by barcode, a change message is sent and the list
 * reloads with the current filter. Store errors are shown as alerts instead of being thrown.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.Messaging;
using FireDB.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;
using static FireDB.Services.WaschmaschineStore;

namespace FireDB.Views
{
    public partial class View_Waescherei : ContentView
    {
        public const string MsgWaschmaschineHasItems = "Waschmaschine.HasItems";

        private readonly MainPage _mainPage;
        /// <summary>
        /// Source of the Waschmaschine store, which may be null, so each store access checks for
        /// that first.
        /// </summary>
        private readonly StoresHub _hub;

        // Backing-Liste für die CollectionView
        private readonly ObservableCollection<WaescheRow> _rows = new();

        public View_Waescherei(MainPage mainPage, StoresHub hub)
        {
            this.InitializeComponent();
            _mainPage = mainPage;
            _hub = hub;

            // Bound once. Later Clear and Add calls on _rows update the list in place.
            CvWaesche.ItemsSource = _rows;

            // The constructor cannot await, so the first load runs without waiting. ReloadAsync
            // shows its own failures as alerts.
            _ = ReloadAsync();
        }

        // --------------------------------------------------------------------
        // Laden
        // --------------------------------------------------------------------
        private async Task ReloadAsync(string? filterMitglied = null)
        {
            // A missing store leaves the rows untouched and publishes no has-items status.
            if (_hub.Waschmaschine == null)
            {
                await UiHost.DisplayAlertAsync("Hinweis", "Wäscherei-Store nicht registriert.", "OK");
                return;
            }

            try
            {
                var data = await _hub.Waschmaschine.GetAllAsync(filterMitglied);

                // Clearing happens only after the fetch succeeds, so the old rows stay visible if
                // GetAllAsync throws.
                _rows.Clear();
                foreach (var w in data)
                {
                    // UTC → lokale Zeit anzeigen
                    var created = w.created_at.Kind == DateTimeKind.Utc ? w.created_at.ToLocalTime() : w.created_at;

                    // Times with Kind Utc are converted to local time. Local or Unspecified values
                    // are shown unchanged.
                    _rows.Add(new WaescheRow
                    {
                        WaescheId = w.waesche_id,
                        KleidungTyp = w.kleidung_typ,
                        Barcode = w.barcode,
                        Hersteller = w.hersteller,
                        Modell = w.modell,
                        MitgliedVorname = w.mitgliedvorname,
                        MitgliedNachname = w.mitgliednachname,
                        CreatedAt = created
                    });
                }
                PublishHasItemsStatus();
            }
            catch (Exception ex)
            {
                // The status is still published on failure, based on whatever rows are left, which
                // may be a partial refill if building a row threw.
                PublishHasItemsStatus();
                await UiHost.DisplayAlertAsync("Fehler", ex.Message, "OK");
            }
        }

        // --------------------------------------------------------------------
        // Handler
        // --------------------------------------------------------------------
        private async void SbMitglied_TextChanged(object sender, TextChangedEventArgs e)
            => await ReloadAsync(e.NewTextValue);

        private async void BtnRefresh_Clicked(object sender, EventArgs e)
            => await ReloadAsync(SbMitglied.Text);

        private async void CvWaesche_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var sel = e.CurrentSelection?.FirstOrDefault() as WaescheRow;
            if (sel is null) return;

            // Clearing the selection lets the same row be tapped again. The SelectionChanged event
            // this raises has an empty selection and returns at the null check.
            CvWaesche.SelectedItem = null;

            var action = await UiHost.DisplayActionSheetAsync($"{sel.KleidungTyp} • {sel.Barcode}", "Schließen", null,
                "Als zurückgekommen markieren");
            if (action != "Als zurückgekommen markieren")
                return;
            // Without a store the action ends silently, after the user already chose it.
            if (_hub.Waschmaschine == null)
                return;

            bool ok = await UiHost.DisplayAlertAsync(
                "Bestätigung",
                $"Dieses Teil ist fertig und kommt aus der Wäscherei zurück?",
                "Ja", "Nein");

            if (!ok)
                return;

            try
            {
                // If the delete fails, the method returns before messaging, so there is no change
                // message and no reload.
                await _hub.Waschmaschine.DeleteByBarcodeAsync(sel.Barcode);
            }
            catch (Exception ex)
            {
                await UiHost.DisplayAlertAsync("Fehler", ex.Message, "OK");
                return;
            }
            // Listeners are notified before this view reloads. The reload then sends the updated
            // has-items status.
            WeakReferenceMessenger.Default.Send(new WaschmaschineChangedMessage());
            await ReloadAsync(SbMitglied.Text);
        }
        private void PublishHasItemsStatus()
        {
            var hasItems = _rows.Count > 0;
            WeakReferenceMessenger.Default.Send(new WaschmaschineHasItemsMessage(hasItems));
        }
        // --------------------------------------------------------------------
        // VM-Row für die CollectionView (ohne INotifyPropertyChanged nötig)
        // --------------------------------------------------------------------
        public sealed class WaescheRow
        {
            public string WaescheId { get; set; } = string.Empty;
            public string KleidungTyp { get; set; } = string.Empty;
            public string Barcode { get; set; } = string.Empty;
            public string? Hersteller { get; set; }
            public string? Modell { get; set; }
            public string? MitgliedVorname { get; set; }
            public string? MitgliedNachname { get; set; }
            public DateTime CreatedAt { get; set; }

            /// <summary>
            /// Trim drops the separating space when one part is missing: only a first name gives
            /// just that name, and both null give an empty string.
            /// </summary>
            public string MitgliedFull => $"{MitgliedVorname} {MitgliedNachname}".Trim();
        }
    }
}
