/*
 * Shows drink suppliers from a string-keyed data store, filters them in memory by a search text,
 * and edits one supplier in a form. Each time the popup opens, the full list is loaded into _all,
 * and the filtered subset is copied into _items, which the collection view displays. Selecting a
 * row copies its fields into the entries. Save creates or updates depending on whether the ID
 * entry holds text. After a save or delete, the list is reloaded and the form cleared, and errors
 * appear as alerts on the host page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Views;
using FireDB.Services;
using FireDB.Models.GetraenkeModels;
using Microsoft.Maui.Controls;

namespace FireDB.Views.Popups.GetraenkePopups;

public partial class Popup_GetraenkeLieferanten : Popup
{
    private readonly IDataStoreStringId<GetraenkeLieferantReadDto, GetraenkeLieferantCreateDto, GetraenkeLieferantUpdateDto> _storeGetraenkeLieferant;

    /// <summary>
    /// Bound once in the constructor and only ever cleared and refilled, so the view's ItemsSource
    /// stays valid.
    /// </summary>
    private readonly ObservableCollection<GetraenkeLieferantReadDto> _items = new();
    /// <summary>
    /// Unfiltered result of the last load, replaced wholesale on each reload; filtering always
    /// starts from it.
    /// </summary>
    private List<GetraenkeLieferantReadDto> _all = new();
    /// <summary>
    /// Set by the selection handler and cleared by ClearForm; save and delete read the ID entry
    /// instead.
    /// </summary>
    private GetraenkeLieferantReadDto? _selected;

    public Popup_GetraenkeLieferanten(IDataStoreStringId<GetraenkeLieferantReadDto, GetraenkeLieferantCreateDto, GetraenkeLieferantUpdateDto> storeGetraenkeLieferant)
    {
        InitializeComponent();
        _storeGetraenkeLieferant = storeGetraenkeLieferant;

        CvLieferanten.ItemsSource = _items;

        // Data is fetched on every opening rather than in the constructor, so reopening shows the
        // current store contents.
        Opened += async (_, __) =>
        {
            await ReloadAsync();
        };
    }

    /// <summary>
    /// Turns a missing host page into an InvalidOperationException, so the alert helpers below fail
    /// with a clear message.
    /// </summary>
    static Page GetHostPage()
        => UiHost.GetHostPage()
        ?? throw new InvalidOperationException("Keine Host-Page gefunden.");

    Task ShowAlertAsync(string title, string message, string cancel = "OK")
        => GetHostPage().DisplayAlert(title, message, cancel);

    Task<bool> ShowConfirmAsync(string title, string message, string accept = "Ja", string cancel = "Nein")
        => GetHostPage().DisplayAlert(title, message, accept, cancel);

    private async Task ReloadAsync()
    {
        try
        {
            var ord = await _storeGetraenkeLieferant.GetAllAsync();
            // A null store result becomes an empty list, so ApplyFilter never enumerates null.
            _all = ord?.ToList() ?? new List<GetraenkeLieferantReadDto>();
            // Re-applies the current search bar text, so a reload keeps the user's filter.
            ApplyFilter(SbFilter.Text);
        }
        catch (Exception ex)
        {
            await ShowAlertAsync("Fehler (Laden)", ex.Message, "OK");
        }
    }

    private void ApplyFilter(string? text)
    {
        // The match is case-insensitive over name, street, postal code and place, but not phone or
        // email. For example, "  Berg " becomes "berg" and matches the name "Bergbrauerei" or the
        // place "Bergheim".
        var q = (text ?? "").Trim().ToLowerInvariant();

        IEnumerable<GetraenkeLieferantReadDto> src = _all;

        // Empty or whitespace-only text leaves src as the whole list.
        if (!string.IsNullOrWhiteSpace(q))
        {
            src = _all.Where(x =>
                (x.getraenke_liefername ?? "").ToLowerInvariant().Contains(q) ||
                (x.getraenke_lieferstrasse ?? "").ToLowerInvariant().Contains(q) ||
                (x.getraenke_lieferplz ?? "").ToLowerInvariant().Contains(q) ||
                (x.getraenke_lieferort ?? "").ToLowerInvariant().Contains(q));
        }

        _items.Clear();
        foreach (var it in src)
            _items.Add(it);
    }

    private void ClearForm()
    {
        _selected = null;
        // If this raises SelectionChanged, the handler sees no item and returns before touching
        // the entries.
        CvLieferanten.SelectedItem = null;

        EntLieferId.Text = "";
        EntLieferName.Text = "";
        EntStrasse.Text = "";
        EntPlz.Text = "";
        EntOrt.Text = "";
        EntTelefon.Text = "";
        EntEmail.Text = "";
    }

    // ---------- Events ----------
    private void SbFilter_TextChanged(object sender, TextChangedEventArgs e)
        => ApplyFilter(e.NewTextValue);

    private void CvLieferanten_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selected = e.CurrentSelection?.FirstOrDefault() as GetraenkeLieferantReadDto;
        // A cleared selection leaves the entries as they are instead of blanking them.
        if (_selected is null) return;

        EntLieferId.Text = _selected.getraenke_lieferid;
        EntLieferName.Text = _selected.getraenke_liefername;
        EntStrasse.Text = _selected.getraenke_lieferstrasse;
        EntPlz.Text = _selected.getraenke_lieferplz;
        EntOrt.Text = _selected.getraenke_lieferort;
        EntTelefon.Text = _selected.getraenke_liefertelefon;
        EntEmail.Text = _selected.getraenke_lieferemail;
    }

    private async void BtnSave_Clicked(object sender, EventArgs e)
    {
        try
        {
            // Only name and place are mandatory. The other fields go through TrimOrNull, and the
            // ID text alone chooses update or create.
            var id = (EntLieferId.Text ?? "").Trim();
            var name = (EntLieferName.Text ?? "").Trim();
            var ort = (EntOrt.Text ?? "").Trim();

            if (string.IsNullOrWhiteSpace(name))
            {
                await ShowAlertAsync("Hinweis", "Liefername ist Pflicht.", "OK");
                return;
            }
            if (string.IsNullOrWhiteSpace(ort))
            {
                await ShowAlertAsync("Hinweis", "Ort ist Pflicht.", "OK");
                return;
            }

            // A non-empty ID means update, including an ID typed by hand into the entry rather
            // than taken from a selected row.
            if (!string.IsNullOrWhiteSpace(id))
            {
                // UPDATE
                var dto = new GetraenkeLieferantUpdateDto
                {
                    getraenke_liefername = name,
                    getraenke_lieferstrasse = (EntStrasse.Text ?? "").TrimOrNull(),
                    getraenke_lieferplz = (EntPlz.Text ?? "").TrimOrNull(),
                    getraenke_lieferort = ort,
                    getraenke_liefertelefon = (EntTelefon.Text ?? "").TrimOrNull(),
                    getraenke_lieferemail = (EntEmail.Text ?? "").TrimOrNull(),
                };

                await _storeGetraenkeLieferant.UpdateAsync(id, dto);
            }
            else
            {
                // CREATE
                var dto = new GetraenkeLieferantCreateDto
                {
                    getraenke_liefername = name,
                    getraenke_lieferstrasse = (EntStrasse.Text ?? "").TrimOrNull(),
                    getraenke_lieferplz = (EntPlz.Text ?? "").TrimOrNull(),
                    getraenke_lieferort = ort,
                    getraenke_liefertelefon = (EntTelefon.Text ?? "").TrimOrNull(),
                    getraenke_lieferemail = (EntEmail.Text ?? "").TrimOrNull(),
                };

                var created = await _storeGetraenkeLieferant.CreateAsync(dto);
                // The new ID is shown briefly, but ClearForm below empties the entry again after
                // the reload.
                if (created != null)
                    EntLieferId.Text = created.getraenke_lieferid;
            }

            // The reload runs before the form is cleared, and the store is awaited first, so the
            // list reflects the write.
            await ReloadAsync();
            ClearForm();
        }
        catch (Exception ex)
        {
            await ShowAlertAsync("Fehler (Speichern)", ex.Message, "OK");
        }
    }

    private async void BtnDelete_Clicked(object sender, EventArgs e)
    {
        try
        {
            // Delete also keys off the ID entry and asks for confirmation; "Abbrechen" returns
            // without calling the store.
            var id = (EntLieferId.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(id))
            {
                await ShowAlertAsync("Hinweis", "Bitte zuerst einen Lieferanten auswählen.", "OK");
                return;
            }

            var ok = await ShowConfirmAsync("Löschen", "Diesen Lieferanten wirklich löschen?", "Löschen", "Abbrechen");
            if (!ok) return;

            await _storeGetraenkeLieferant.DeleteAsync(id);

            await ReloadAsync();
            ClearForm();
        }
        catch (Exception ex)
        {
            await ShowAlertAsync("Fehler (Löschen)", ex.Message, "OK");
        }
    }

    private void BtnClose_Clicked(object sender, EventArgs e)
    {
        // CloseAsync is queued through the dispatcher onto the popup's UI thread.
        Dispatcher.Dispatch(async () => await CloseAsync());
    }
}
