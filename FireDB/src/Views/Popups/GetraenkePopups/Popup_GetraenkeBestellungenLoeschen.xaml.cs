/*
 * Shows a popup listing drink orders from the store, newest first, and lets the user view or
 * delete one. Opening the popup and the reload button both call LoadAsync, which clears Items and
 * refills it. Tapping a row opens an action sheet on the host page. "Ansehen" fetches the full
 * order and shows it in a preview popup. "Löschen" asks for confirmation, deletes the order and
 * reloads the list. Every failure is reported as an alert on the host page.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Maui.Extensions;
using FireDB.Models;
using FireDB.Services.GetraenkeStore;

namespace FireDB.Views.Popups.GetraenkePopups;

public partial class Popup_GetraenkeBestellungenLoeschen : CommunityToolkit.Maui.Views.Popup
{
    private readonly GetraenkeBestellungenStore _store;

    /// <summary>
    /// The bound list is cleared and refilled in place, never replaced, so the XAML binding keeps
    /// tracking the same collection.
    /// </summary>
    public ObservableCollection<BestellungListVm> Items { get; } = new();

    public Popup_GetraenkeBestellungenLoeschen(GetraenkeBestellungenStore store)
    {
        InitializeComponent();

        _store = store;
        // The popup is its own binding source, so the XAML binds directly to Items.
        BindingContext = this;

        Opened += Popup_Opened;
    }

    /// <summary>
    /// This is an async void handler, so nothing awaits it; exceptions must be caught here and
    /// shown as an alert.
    /// </summary>
    private async void Popup_Opened(object? sender, EventArgs e)
    {
        try
        {
            await LoadAsync();
        }
        catch (Exception ex)
        {
            await ShowAlertAsync("Fehler", ex.Message);
        }
    }

    private async Task LoadAsync()
    {
        // The list is cleared before the fetch, so it stays empty if the fetch throws.
        Items.Clear();

        var list = await _store.GetAllBestellungenAsync();
        // Sorting is descending by date, so an order dated the 3rd is listed above one dated the
        // 1st.
        var ordered = list.OrderByDescending(x => x.BestellDatum);

        foreach (var x in ordered)
            Items.Add(new BestellungListVm(x));
    }

    private async void Reload_Clicked(object sender, EventArgs e)
    {
        try { await LoadAsync(); }
        catch (Exception ex) { await ShowAlertAsync("Fehler", ex.Message); }
    }

    private void Close_Clicked(object sender, EventArgs e)
    {
        Dispatcher.Dispatch(async () => { await CloseAsync(CancellationToken.None); });
    }

    // ===============================================================
    // Auswahl: Ansehen / Löschen
    // ===============================================================
    private async void CvBestellungen_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            var item = e.CurrentSelection?.FirstOrDefault();
            // Resetting SelectedItem raises this event again with an empty selection, and this
            // branch ends that second call.
            if (item is not BestellungListVm vm)
            {
                CvBestellungen.SelectedItem = null;
                return;
            }

            // Selection wieder zurücksetzen (damit man dieselbe Bestellung erneut antippen kann)
            CvBestellungen.SelectedItem = null;

            var page = GetHostPage();
            if (page is null) return;

            var action = await page.DisplayActionSheet(
                $"Bestellung {(vm.Bestellnummer ?? "").Trim()}".Trim(),
                "Abbrechen",
                null,
                "Ansehen",
                "Löschen");

            if (action == "Ansehen")
            {
                var dto = await _store.GetBestellungAsync(vm.BestellungId);
                if (dto is null)
                {
                    await ShowAlertAsync("Fehler", "Keine Antwort vom Server.");
                    return;
                }

                await page.ShowPopupAsync(new Popup_GetraenkeBestellungenPreview(dto));
                return;
            }

            if (action == "Löschen")
            {
                var ok = await page.DisplayAlert(
                    "Löschen?",
                    $"Soll die Bestellung {vm.Bestellnummer ?? vm.BestellungId} wirklich gelöscht werden?\n\nDas kann nicht rückgängig gemacht werden.",
                    "Ja",
                    "Nein");

                if (!ok) return;

                await _store.DeleteBestellungAsync(vm.BestellungId);

                await ShowAlertAsync("OK", "Bestellung gelöscht.");
                // The list is reloaded so the deleted row disappears.
                await LoadAsync();
            }
        }
        catch (Exception ex)
        {
            await ShowAlertAsync("Fehler", ex.Message);
        }
    }

    private static Page? GetHostPage() => UiHost.GetHostPage();

    private static async Task ShowAlertAsync(string title, string message)
    {
        var page = GetHostPage();
        // Without a host page, the alert is silently dropped.
        if (page is not null)
            await page.DisplayAlert(title, message, "OK");
    }

    public sealed class BestellungListVm
    {
        public string BestellungId { get; }
        public string? Bestellnummer { get; }
        public string BestellerName { get; }
        public DateTime BestellDatum { get; }

        public string BestellDatumText => BestellDatum.ToString("dd.MM.yyyy");

        public BestellungListVm(GetraenkeBestellungListItemDto dto)
        {
            // A missing ID becomes an empty string. A blank order number becomes null, so the ??
            // fallbacks above can take effect.
            BestellungId = (dto.BestellungId ?? "").Trim();
            Bestellnummer = string.IsNullOrWhiteSpace(dto.Bestellnummer) ? null : dto.Bestellnummer.Trim();
            BestellerName = (dto.BestellerName ?? "").Trim();
            BestellDatum = dto.BestellDatum;
        }
    }
}
