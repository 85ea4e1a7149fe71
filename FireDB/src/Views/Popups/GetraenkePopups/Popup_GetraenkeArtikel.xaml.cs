/*
 * A popup for maintaining drink articles. It loads every article from a string-keyed data store
 * into a collection view, filters the list by search text, and fills an entry form from the
 * selected item. From that form it creates, updates or deletes articles, or uploads a PNG icon for
 * the selected one. The shared state is `_selected`: when it has an id, save updates that article,
 * and without one save creates a new article; delete and icon upload require it. Number fields go
 * through parse helpers that throw on bad input, and each button handler's catch shows that error
 * as an alert.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

using CommunityToolkit.Maui.Views;
using FireDB.Models.GetraenkeModels;
using FireDB.Services;
using FireDB.Services.GetraenkeStore;
using FireDB.Views.Popups;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace FireDB.Views.Popups.GetraenkePopups;

public partial class Popup_GetraenkeArtikel : Popup
{
    /// <summary>
    /// Typed against the interface for CRUD, but icon upload needs the concrete
    /// `GetraenkeArtikelStore` and checks for it at runtime.
    /// </summary>
    private readonly IDataStoreStringId<
        GetraenkeArtikelReadDto,
        GetraenkeArtikelCreateDto,
        GetraenkeArtikelUpdateDto> _storeGetraenkeArtikel;

    /// <summary>
    /// Unfiltered snapshot from the last successful load; search filters against it and icon upload
    /// looks up the reloaded article here.
    /// </summary>
    private List<GetraenkeArtikelReadDto> _all = new();
    /// <summary>
    /// Null, or an item without an id, puts the form in create mode for `BtnSave_Clicked`.
    /// </summary>
    private GetraenkeArtikelReadDto? _selected;

    public Popup_GetraenkeArtikel(
        IDataStoreStringId<
            GetraenkeArtikelReadDto,
            GetraenkeArtikelCreateDto,
            GetraenkeArtikelUpdateDto> storeGetraenkeArtikel)
    {
        InitializeComponent();
        _storeGetraenkeArtikel = storeGetraenkeArtikel;

        // The first fetch waits for the Opened event; `LoadAsync` catches its own errors, so
        // nothing escapes this async lambda from the store call.
        Opened += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Alerts are shown on the page returned by `UiHost`; if there is none, this throws
    /// `InvalidOperationException`.
    /// </summary>
    private static Microsoft.Maui.Controls.Page GetHostPage()
        => UiHost.GetHostPage()
           ?? throw new InvalidOperationException("Keine Host-Page gefunden.");

    private Task ShowAlertAsync(string title, string message, string cancel = "OK")
        => GetHostPage().DisplayAlert(title, message, cancel);

    /// <summary>
    /// Resolves to true only when the accept button is pressed.
    /// </summary>
    private Task<bool> ShowConfirmAsync(string title, string message, string accept = "Ja", string cancel = "Nein")
        => GetHostPage().DisplayAlert(title, message, accept, cancel);

    // =========================
    // Load
    // =========================
    private async Task LoadAsync()
    {
        try
        {
            // `ToList` materializes the result so later filtering works on a fixed list. The view
            // gets the full list, so search text already typed is not reapplied after a reload.
            _all = (await _storeGetraenkeArtikel.GetAllAsync()).ToList();
            Cv.ItemsSource = _all;
        }
        catch (Exception ex)
        {
            // On failure `_all` and the view keep their previous contents.
            await ShowAlertAsync("Fehler (Laden)", ex.Message);
        }
    }

    /// <summary>
    /// Drops the selection so the next save creates a new article. If clearing `SelectedItem`
    /// raises `SelectionChanged`, that handler sees no item and returns without touching the
    /// fields.
    /// </summary>
    private void ClearForm()
    {
        _selected = null;
        Cv.SelectedItem = null;

        EntBarcode.Text = "";
        EntMarke.Text = "";
        EntName.Text = "";
        EntVariante.Text = "";
        EntGroesse.Text = "";
        EntEk.Text = "";
        EntVk.Text = "";
        EntMinimum.Text = "";
    }

    // =========================
    // UI Events
    // =========================
    private void Sb_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Trim plus lowercase gives a case-insensitive search. For example, "  Cola " becomes
        // "cola", which matches a brand "Coca-Cola".
        var q = (e.NewTextValue ?? "").Trim().ToLowerInvariant();

        // Blank text restores the full list rather than filtering with an empty string.
        if (string.IsNullOrWhiteSpace(q))
        {
            Cv.ItemsSource = _all;
            return;
        }

        // Null fields count as empty. An item matches when the term appears in brand, name,
        // variant or barcode; size is not searched.
        Cv.ItemsSource = _all.Where(x =>
            (x.getraenke_marke ?? "").ToLowerInvariant().Contains(q) ||
            (x.getraenke_name ?? "").ToLowerInvariant().Contains(q) ||
            (x.getraenke_variante ?? "").ToLowerInvariant().Contains(q) ||
            (x.getraenke_barcode ?? "").ToLowerInvariant().Contains(q)
        ).ToList();
    }

    private void Cv_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only the first selected item is used. A deselection sets `_selected` to null but leaves
        // the form fields as they were.
        _selected = e.CurrentSelection?.FirstOrDefault() as GetraenkeArtikelReadDto;
        if (_selected is null) return;

        EntBarcode.Text = _selected.getraenke_barcode;
        EntMarke.Text = _selected.getraenke_marke;
        EntName.Text = _selected.getraenke_name;
        EntVariante.Text = _selected.getraenke_variante;
        EntGroesse.Text = _selected.getraenke_groesse;
        // Prices are written with the invariant culture (for example "2.5"), which the parse
        // helpers' first attempt reads back unchanged. A missing purchase price shows as empty.
        EntEk.Text = _selected.getraenke_ekpreis?.ToString(CultureInfo.InvariantCulture) ?? "";
        EntVk.Text = _selected.getraenke_vkpreis.ToString(CultureInfo.InvariantCulture);
        EntMinimum.Text = _selected.minimum_bestand.ToString(CultureInfo.InvariantCulture);
    }

    private async void BtnSave_Clicked(object sender, EventArgs e)
    {
        try
        {
            var barcode = (EntBarcode.Text ?? "").Trim();
            var marke = (EntMarke.Text ?? "").Trim();
            var name = (EntName.Text ?? "").Trim();
            // A blank variant is stored as null, not as an empty string.
            var variante = string.IsNullOrWhiteSpace(EntVariante.Text) ? null : EntVariante.Text.Trim();
            var groesse = (EntGroesse.Text ?? "").Trim();
            // Parsing runs before the required-field check, so a bad price is reported before
            // missing text fields; the exceptions land in the catch below.
            var ekpreis = ParseOptionalDecimal(EntEk.Text);
            // An empty sale price fails both parse attempts and throws with this message.
            var vkpreis = ParseRequiredDecimal(EntVk.Text, "Bitte einen gültigen Abgabepreis eingeben.");
            var minimumBestand = ParseNonNegativeDecimalOrZero(
                EntMinimum.Text,
                "Bitte einen gültigen Mindestbestand eingeben.");

            if (string.IsNullOrWhiteSpace(barcode)
                || string.IsNullOrWhiteSpace(marke)
                || string.IsNullOrWhiteSpace(name)
                || string.IsNullOrWhiteSpace(groesse))
            {
                await ShowAlertAsync("Hinweis", "Bitte Barcode/Marke/Name/Größe ausfüllen.");
                return;
            }

            // The id of the selected item decides between create and update.
            var id = _selected?.getraenke_artikel_id;

            if (string.IsNullOrWhiteSpace(id))
            {
                await _storeGetraenkeArtikel.CreateAsync(new GetraenkeArtikelCreateDto
                {
                    getraenke_barcode = barcode,
                    getraenke_marke = marke,
                    getraenke_name = name,
                    getraenke_variante = variante,
                    getraenke_groesse = groesse,
                    getraenke_ekpreis = ekpreis,
                    getraenke_vkpreis = vkpreis,
                    minimum_bestand = minimumBestand
                });
            }
            else
            {
                await _storeGetraenkeArtikel.UpdateAsync(id, new GetraenkeArtikelUpdateDto
                {
                    getraenke_barcode = barcode,
                    getraenke_marke = marke,
                    getraenke_name = name,
                    getraenke_variante = variante,
                    getraenke_groesse = groesse,
                    getraenke_ekpreis = ekpreis,
                    getraenke_vkpreis = vkpreis,
                    minimum_bestand = minimumBestand
                });
            }

            // Reload first, then clear. If the reload fails it shows its own alert, and the form
            // is still cleared.
            await LoadAsync();
            ClearForm();
        }
        catch (Exception ex)
        {
            await ShowAlertAsync("Fehler (Speichern)", ex.Message);
        }
    }

    private async void BtnDelete_Clicked(object sender, EventArgs e)
    {
        try
        {
            // Deletion needs a selected item with an id; the form contents alone are not enough.
            var id = _selected?.getraenke_artikel_id;
            if (string.IsNullOrWhiteSpace(id))
            {
                await ShowAlertAsync("Hinweis", "Bitte zuerst einen Artikel auswählen.");
                return;
            }

            var ok = await ShowConfirmAsync(
                "Löschen",
                "Diesen Artikel wirklich löschen?",
                accept: "Löschen",
                cancel: "Abbrechen");

            // Cancelling leaves the article, list and form unchanged.
            if (!ok) return;

            await _storeGetraenkeArtikel.DeleteAsync(id);

            await LoadAsync();
            ClearForm();
        }
        catch (Exception ex)
        {
            await ShowAlertAsync("Fehler (Löschen)", ex.Message);
        }
    }

    private void BtnClose_Clicked(object sender, EventArgs e)
    {
        // Closing is queued on the dispatcher rather than awaited inside the click handler.
        Dispatcher.Dispatch(async () => await CloseAsync());
    }

    // Icon Upload
    private async void BtnIcon_Clicked(object sender, EventArgs e)
    {
        try
        {
            var id = _selected?.getraenke_artikel_id;
            if (string.IsNullOrWhiteSpace(id))
            {
                await ShowAlertAsync("Hinweis", "Bitte zuerst einen Artikel auswählen.");
                return;
            }

            // The picker allows any image type, so the PNG restriction is enforced afterwards by
            // file extension.
            var file = await FilePicker.PickAsync(new PickOptions
            {
                PickerTitle = "PNG Icon auswählen",
                FileTypes = FilePickerFileType.Images
            });

            if (file is null) return;

            // A null file name falls back to "icon.png", which passes the extension check.
            var fileName = file.FileName ?? "icon.png";
            if (!fileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            {
                await ShowAlertAsync("Hinweis", "Bitte eine .png Datei auswählen.");
                return;
            }

            // Store cast auf GetraenkeArtikelStore (enthält Upload-Methode)
            if (_storeGetraenkeArtikel is not GetraenkeArtikelStore store)
            {
                // Any other implementation of the store interface ends here without uploading.
                await ShowAlertAsync("Fehler", "Store unterstützt Icon-Upload nicht (GetraenkeArtikelStore erwartet).");
                return;
            }

            // The stream stays open until the method returns, covering the upload and the reload
            // after it.
            await using var stream = await file.OpenReadAsync();
            await store.UploadIconPngAsync(id, stream, fileName);

            await LoadAsync();

            // aktualisierten Artikel wieder auswählen
            var updated = _all.FirstOrDefault(x => x.getraenke_artikel_id == id);
            // After the reload, the article is looked up again by id in the replaced `_all`.
            // Setting `SelectedItem` raises `SelectionChanged`, which refills the form and
            // `_selected`.
            if (updated != null)
                Cv.SelectedItem = updated;

            await ShowAlertAsync("OK", "Icon wurde hochgeladen.");
        }
        catch (Exception ex)
        {
            await ShowAlertAsync("Fehler (Icon Upload)", ex.Message);
        }
    }

    /// <summary>
    /// Blank input means "no purchase price" and returns null instead of throwing.
    /// </summary>
    private static decimal? ParseOptionalDecimal(string? raw)
    {
        var text = (raw ?? "").Trim();
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // The invariant culture (without thousands separators) is tried first and de-DE only as a
        // fallback: "2.50" gives 2.50, and "1,50" is read by de-DE as 1.50 (not 150).
        if (decimal.TryParse(text, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var value))
            return value;

        var de = CultureInfo.GetCultureInfo("de-DE");
        if (decimal.TryParse(text, NumberStyles.Number, de, out value))
            return value;

        // The error message is fixed to the purchase price because this helper only serves that
        // field.
        throw new InvalidOperationException("Bitte einen gültigen Einkaufspreis eingeben.");
    }

    /// <summary>
    /// Unlike the optional variant, blank text is an error here. For example, "1.234,56" fails the
    /// invariant attempt, where the comma is not allowed, and de-DE reads it as 1234.56.
    /// </summary>
    private static decimal ParseRequiredDecimal(string? raw, string errorMessage)
    {
        var text = (raw ?? "").Trim();

        if (decimal.TryParse(text, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var value))
            return value;

        var de = CultureInfo.GetCultureInfo("de-DE");
        if (decimal.TryParse(text, NumberStyles.Number, de, out value))
            return value;

        throw new InvalidOperationException(errorMessage);
    }

    /// <summary>
    /// Blank input means a minimum stock of 0. For example, "2,5" gives 2.5 through the de-DE
    /// fallback.
    /// </summary>
    private static decimal ParseNonNegativeDecimalOrZero(string? raw, string errorMessage)
    {
        var text = (raw ?? "").Trim();
        if (string.IsNullOrWhiteSpace(text))
            return 0m;

        decimal value;
        if (decimal.TryParse(text, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value))
        {
            // The negative check is repeated in both culture branches, so "-1" is rejected
            // whichever parse accepts it.
            if (value < 0m)
                throw new InvalidOperationException("Mindestbestand darf nicht negativ sein.");
            return value;
        }

        var de = CultureInfo.GetCultureInfo("de-DE");
        if (decimal.TryParse(text, NumberStyles.Number, de, out value))
        {
            if (value < 0m)
                throw new InvalidOperationException("Mindestbestand darf nicht negativ sein.");
            return value;
        }

        throw new InvalidOperationException(errorMessage);
    }
}
