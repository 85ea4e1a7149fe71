/*
 * Drives a MAUI view for service clothing that looks up items by barcode, lists grouped pool
 * stock, and opens overlays to create or edit records. A barcode search resets the detail overlay
 * and queries ItemsStore; a hit fills and shows the detail overlay, while a miss or a failed
 * lookup opens the create overlay. Grouped rows are loaded into _aggAll, then filtered and sorted
 * into _aggView, which the stock list shows. Picking a row offers a group delete or an item edit.
 * The barcode in use and the edit context are kept in fields between these steps.
 */
using FireDB.Models;
using FireDB.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using FireDB.Shared;

namespace FireDB.Views;

public partial class View_DienstkleidungOrga : ContentView
{
    private readonly MainPage _mainPage;
    /// <summary>
    /// Both stores are taken from the hub once, here in the constructor; later calls always use
    /// these references.
    /// </summary>
    private readonly AusruestungKatalogStore _storeKatalog;
    private readonly ItemsStore _items;
    private readonly StoresHub _hub;

    /// <summary>
    /// Trimmed barcode of the current flow, set by the barcode search, by the create button and by
    /// the edit action.
    /// </summary>
    private string? _enteredBarcode;
    /// <summary>
    /// Set together by OpenCreateOverlay; _editOld is the aggregate row being edited and is null
    /// when creating.
    /// </summary>
    private bool _isEditMode;
    private PoolAggregateRowDto? _editOld;
    private int? _editKatalogId;

    /// <summary>
    /// Each list has two collections: the All collection holds everything loaded, and the View
    /// collection is bound to the screen and rebuilt from All, so refiltering never loses rows.
    /// </summary>
    private readonly ObservableCollection<KatalogRow> _katalogAll = new();
    private readonly ObservableCollection<KatalogRow> _katalogView = new();
    private readonly ObservableCollection<PoolAggregateRowDto> _aggAll = new();
    private readonly ObservableCollection<PoolAggregateRowDto> _aggView = new();

    public View_DienstkleidungOrga(MainPage mainPage, StoresHub hub)
    {
        InitializeComponent();

        _mainPage = mainPage;
        _hub = hub;
        _storeKatalog = hub.AusruestungKatalog;
        _items = hub.Items;

        // Picker füllen (mehrere)
        PkUniform.ItemsSource = UNIFORM_TYPES;
        PkDienst.ItemsSource = DIENST_TYPES;
        PkAusruestung.ItemsSource = AUSRUeSTUNG_TYPES;

        // Standard: erstmal nichts ausgewählt (Nutzer wählt Reihe)
        PkUniform.SelectedIndex = -1;
        PkDienst.SelectedIndex = -1;
        PkAusruestung.SelectedIndex = -1;

        TxtSelTyp.Text = "";

        PkGroesse.ItemsSource = Array.Empty<string>();
        PkGroesse.SelectedItem = null;


        CvBestand.ItemsSource = _aggView;
        CvBestand.ItemTemplate = new DataTemplate(new PoolAggregateRowTemplate { root = this }.LoadDataTemplate);
        CvKatalog.ItemsSource = _katalogView;
        CvKatalog.ItemTemplate = new DataTemplate(new BindingScopeState().LoadDataTemplate);
        // The first category, "Mütze", becomes the default; the null and count guard only matters
        // if the source is empty.
        PkKatalogTyp.ItemsSource = new[] { "Mütze", "Dienstgrad", "Jacke", "Hemd", "Handschuhe", "Hose", "Schuhe" };
        var cat = PkKatalogTyp.ItemsSource;
        if (cat != null && cat.Count > 0) PkKatalogTyp.SelectedItem = cat[0];
        PkDienst.SelectedIndex = 0;
        DpBeschaffung.Date = DateTime.Today;
        // A constructor cannot await, so loads start fire-and-forget; ReloadAggregationAsync
        // reports its own errors by alert.
        _ = LoadHerstellerAsync();

        _ = ReloadKatalogAsync();
        _ = ReloadAggregationAsync();
    }

    /// <summary>
    /// The match ignores case, so "uniform-Mütze" with prefix "Uniform-" yields "Mütze"; a string
    /// without the prefix comes back unchanged.
    /// </summary>
    private static string StripPrefix(string s, string prefix)
    {
        if (s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return s.Substring(prefix.Length);
        return s;
    }

    /// <summary>
    /// Runs the action at once when already on the main thread, otherwise queues it, so updates to
    /// bound collections and labels land on the main thread wherever an await resumed.
    /// </summary>
    private static void RunOnUi(Action a)
    {
        if (MainThread.IsMainThread)
            a();
        else
            MainThread.BeginInvokeOnMainThread(a);
    }

    /// <summary>
    /// Nur eine Auswahl gleichzeitig: Wenn der User in einem Picker etwas wählt,
    /// werden die anderen Picker zurückgesetzt (SelectedIndex = -1).
    ///
    /// Hinweis: Wir ändern absichtlich NICHT die ItemsSource, weil manche Projekte/Controls
    /// mit dynamischen ItemsSource-Änderungen zickig sind.
    /// </summary>
    private void ResetOtherPickers(Picker keep)
    {
        // ReferenceEquals compares control identity, so only the picker passed as keep keeps its
        // selection.
        if (!ReferenceEquals(keep, PkUniform)) PkUniform.SelectedIndex = -1;
        if (!ReferenceEquals(keep, PkDienst)) PkDienst.SelectedIndex = -1;
        if (!ReferenceEquals(keep, PkAusruestung)) PkAusruestung.SelectedIndex = -1;
    }

    /// <summary>
    /// Liefert (gruppe, displayTyp, apiTyp)
    /// - raw: SelectedItem (z.B. "Uniform-Mütze")
    /// - prefix: "Uniform-" / "Dienst-" / "Ausrüstung-"
    /// - map: DisplayName -> apiTyp
    /// </summary>
    private static (string gruppe, string displayTyp, string apiTyp) ParseSelection(
        string raw,
        string prefix,
        IDictionary<string, string> map,
        string gruppe)
    {
        // With raw "Uniform-Gürtel" and prefix "Uniform-", display is "Gürtel"; if map has no
        // "Gürtel" key, apiTyp falls back to the lower-cased "gürtel".
        var display = StripPrefix(raw, prefix).Trim();
        var api = map.TryGetValue(display, out var a) ? a : display.ToLowerInvariant();
        return (gruppe, display, api);
    }

    // ==========================================================
    // Formatierung: API-Identifier -> Display (wichtig für Overlay)
    // ==========================================================
    private static string ApiTypToDisplay(string? apiTyp)
    {
        if (string.IsNullOrWhiteSpace(apiTyp))
            return "";

        // Matching is exact and case-sensitive: "jacke" maps to "Jacke", while an unknown "weste"
        // is title-cased by the current culture to "Weste".
        return apiTyp switch
        {
            "muetze" => "Mütze",
            "dienstgrad" => "Dienstgrad",
            "jacke" => "Jacke",
            "hemd" => "Hemd",
            "handschuhe" => "Handschuhe",
            "hose" => "Hose",
            "schuhe" => "Schuhe",
            "guertel" => "Gürtel",
            "krawatte" => "Krawatte",
            "abzeichen" => "Abzeichen",
            _ => CultureInfo.CurrentCulture.TextInfo.ToTitleCase(apiTyp.Trim())
        };
    }

    // ==========================================================
    // Root Overlay vorbereiten
    // ==========================================================

    private void ShowRootPage(string key)
    {
        // The key selects exactly one page; any key other than "overview" or "defekt" hides both.
        PageOverview.IsVisible = key == "overview";
        PageDefekt.IsVisible = key == "defekt";
    }

    private void ResetRootOverlayUi()
    {
        // Clears the previous item's data and disables the action buttons, so a failed lookup
        // shows nothing left over from an earlier barcode.
        OverlayTitle.Text = "Dienstkleidung";
        LblTyp.Text = "";
        TxtGroesse.Text = "";
        LblHerstellerfix.Text = "";
        LblModellfix.Text = "";
        TxtMenge.Text = "1";

        BtnWaesche.IsEnabled = false;
        BtnReparatur.IsEnabled = false;
        BtnDefekt.IsEnabled = false;
        BtnNeuAnlegen.IsVisible = false;

        ShowRootPage("overview");
    }

    private void ResetCreateOverlayUi()
    {
        // The form returns to its start state: the Dienst picker is preselected and the pool
        // checkbox is forced checked and locked.
        PkUniform.SelectedIndex = -1;
        PkDienst.SelectedIndex = 0;
        PkAusruestung.SelectedIndex = -1;

        TxtSelTyp.Text = "";

        PkGroesse.ItemsSource = Array.Empty<string>();
        PkGroesse.SelectedItem = null;

        CbPool.IsChecked = true;
        CbPool.IsEnabled = false;

        TxtMengeAnlegen.Text = "1";
        DpBeschaffung.Date = DateTime.Today;
    }

    /// <summary>
    /// Reloads both lists each time the view is loaded; as an async void handler, it leaves errors
    /// to the reload methods' own alerts.
    /// </summary>
    private async void ContentView_Loaded(object? sender, EventArgs e)
    {
        await ReloadKatalogAsync();
        await ReloadAggregationAsync();
    }
    // ==========================================================
    // Seite: Barcode-Suche / Overlay
    // ==========================================================
 
    private void BarcodeEntry_Completed(object? sender, EventArgs e)
    {
        _ = OpenByBarcodeAsync();
    }

    private void BtnBarcode_Clicked(object? sender, EventArgs e)
    {
        _ = OpenByBarcodeAsync();
    }

    private async Task OpenByBarcodeAsync()
    {
        // A null entry text counts as empty.
        var barcode = (EntBarcodeSearch.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(barcode))
        {
            await UiHost.DisplayAlertAsync("Hinweis", "Bitte zuerst einen Barcode eingeben.", "OK");
            return;
        }

        _enteredBarcode = barcode;
        LblBarcode.Text = barcode;

        // UI sofort reset
        ResetRootOverlayUi();

        // Bestehendes Item suchen
        var found = await FillRootOverlayByBarcodeAsync(barcode);
        // A miss, or a lookup error after its alert, opens the create overlay instead, and the
        // root overlay stays hidden.
        if (!found)
        {
            // Nicht vorhanden → "Neu anlegen" Overlay
            OpenCreateOverlay(editMode: false, oldContext: null);
            return;
        }

        OverlayRoot.IsVisible = true;
    }

    private async Task<bool> FillRootOverlayByBarcodeAsync(string barcode)
    {
        try
        {
            // All other filters are null, so only the barcode narrows the query; a null result is
            // treated as no match.
            var items = await _items.GetItemsAsync(null, null, null, null, null, null, barcode) ?? new List<ItemDto>();
            if (items.Count == 0)
            {
                BtnNeuAnlegen.IsVisible = true;
                return false;
            }

            // If several items share the barcode, only the first one returned is shown.
            var item = items[0];
            LblTyp.Text = ApiTypToDisplay(item.typ);
            TxtGroesse.Text = item.groesse ?? "";
            LblHerstellerfix.Text = (item.hersteller ?? "").Trim();
            LblModellfix.Text = (item.modell ?? "").Trim();

            BtnNeuAnlegen.IsVisible = false;
            BtnWaesche.IsEnabled = true;
            BtnReparatur.IsEnabled = true;
            BtnDefekt.IsEnabled = true;
            return true;
        }
        catch (Exception ex)
        {
            // Errors are reported here and turned into false, so the caller follows the not-found
            // path.
            await UiHost.DisplayAlertAsync("Fehler", "Barcode-Suche fehlgeschlagen: " + ex.Message, "OK");
            return false;
        }
    }

    private void BtnCloseOverlay_Clicked(object? sender, EventArgs e)
    {
        OverlayRoot.IsVisible = false;
    }

    private void BtnCloseRootX_Clicked(object s, EventArgs e)
    {
        OverlayRoot.IsVisible = false;
    }

    

    // ==========================================================
    // Seite: Gruppierte Liste
    // ==========================================================


    private async Task ReloadAggregationAsync()
    {
        try
        {
            // A null result counts as an empty stock list rather than an error.
            var rows = await _items.GetPoolAggregateAsync() ?? new List<PoolAggregateRowDto>();

            // Replaces all rows, then reapplies the current filter so the view matches the search
            // fields.
            RunOnUi(() =>
            {
                _aggAll.Clear();
                foreach (var r in rows) _aggAll.Add(r);
                ApplyBestandFilter();
            });
        }
        catch (Exception ex)
        {
            // After a failed load, both collections are emptied so no stale groups stay visible.
            await UiHost.DisplayAlertAsync("Ladefehler", ex.Message, "OK");
            RunOnUi(() =>
            {
                _aggAll.Clear();
                _aggView.Clear();
            });
        }
    }


    private void ApplyBestandFilter()
    {
        // Filters combine with AND, using case-insensitive substring matching through
        // lower-casing; the search box matches typ or modell. For example, search "ja" with typ
        // filter "hose" keeps a row only if its typ contains "hose" and its typ or modell contains
        // "ja".
        IEnumerable<PoolAggregateRowDto> src = _aggAll;

        // The null-conditional reads fall back to empty text if a control is null.
        var s = (SbBestandSearch?.Text ?? "").Trim();
        var typFilter = (FltBestandTyp?.Text ?? "").Trim();
        var modFilter = (FltBestandModell?.Text ?? "").Trim();

        if (!string.IsNullOrWhiteSpace(s))
        {
            var ql = s.ToLowerInvariant();
            src = src.Where(x =>
                (x.typ ?? "").ToLowerInvariant().Contains(ql) ||
                (x.modell ?? "").ToLowerInvariant().Contains(ql));
        }

        if (!string.IsNullOrWhiteSpace(typFilter))
        {
            var fl = typFilter.ToLowerInvariant();
            src = src.Where(x => (x.typ ?? "").ToLowerInvariant().Contains(fl));
        }

        if (!string.IsNullOrWhiteSpace(modFilter))
        {
            var fl = modFilter.ToLowerInvariant();
            src = src.Where(x => (x.modell ?? "").ToLowerInvariant().Contains(fl));
        }

        // Sortierung fix: Gruppe → Typ → Modell → Größe
        src = src.OrderBy(i => i.gruppe, StringComparer.CurrentCultureIgnoreCase)
                 .ThenBy(i => i.typ, StringComparer.CurrentCultureIgnoreCase)
                 .ThenBy(i => i.modell, StringComparer.CurrentCultureIgnoreCase)
                 .ThenBy(i => i.groesse, StringComparer.CurrentCultureIgnoreCase);

        // The LINQ query is deferred and only runs inside this action, so it reads _aggAll as it
        // is when the action executes.
        RunOnUi(() =>
        {
            _aggView.Clear();
            foreach (var x in src) _aggView.Add(x);
            // The count shows how many groups remain after filtering, not how many are loaded.
            LblBestandCount.Text = $"({_aggView.Count} Gruppen)";
        });
    }
    private void BestandFilter_Changed(object? sender, EventArgs e)
    {
        ApplyBestandFilter();
    }

    /// <summary>
    /// This overload shares its name with the one above, so the same handler name can be attached
    /// both to plain events and to text-changed events.
    /// </summary>
    private void BestandFilter_Changed(object? sender, TextChangedEventArgs e)
    {
        ApplyBestandFilter();
    }

    private async void CvBestand_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Only the first selected row is used; when the selection is cleared at the end, this
        // handler runs again with no selection and just returns through this branch.
        var sel = (e.CurrentSelection?.FirstOrDefault()) as PoolAggregateRowDto;
        if (sel is null)
        {
            CvBestand.SelectedItem = null;
            return;
        }

        // The chosen button label comes back as text; "Schließen" or a dismissal matches neither
        // branch and only clears the selection.
        var action = await UiHost.DisplayActionSheetAsync(
            $"{ApiTypToDisplay(sel.typ)} • {sel.modell} • {sel.groesse}",
            "Schließen",
            null,
            "Bearbeiten",
            "Löschen");

        if (action == "Löschen")
        {
            var confirm = await UiHost.DisplayAlertAsync(
                "Löschen?",
                $"Alle Pool-Items dieser Gruppe löschen?\n\nGruppe: {sel.gruppe}\nTyp: {sel.typ}\nModell: {sel.modell}\nGröße: {sel.groesse}",
                "Ja",
                "Nein");

            if (confirm)
            {
                try
                {
                    // Deletes pool items matching every key field of the group, including its
                    // barcode, and returns how many were removed.
                    var deleted = await _items.DeleteItemsAsync(
                        location: "pool",
                        gruppe: sel.gruppe,
                        typ: sel.typ,
                        hersteller: sel.hersteller,
                        modell: sel.modell,
                        groesse: sel.groesse,
                        barcode: sel.barcode);

                    await UiHost.DisplayAlertAsync(
                        "Ergebnis",
                        deleted > 0 ? $"Gelöscht: {deleted} Eintrag/Einträge." : "Keine passenden Einträge gefunden.",
                        "OK");

                    // Reloading afterwards removes or updates the deleted group in the list.
                    await ReloadAggregationAsync();
                }
                catch (Exception ex)
                {
                    await UiHost.DisplayAlertAsync("Fehler", ex.Message, "OK");
                }
            }
        }
        else if (action == "Bearbeiten")
        {
            try
            {
                // Bearbeiten von ITEMS, nicht vom Katalog.
                _enteredBarcode = (sel.barcode ?? "").Trim();
                if (string.IsNullOrWhiteSpace(_enteredBarcode))
                {
                    await UiHost.DisplayAlertAsync("Hinweis", "Kein Barcode vorhanden – Bearbeiten nicht möglich.", "OK");
                }
                else
                {
                    // Overlay auf (wie "Neu anlegen"), dann vorbelegen + Edit-Modus
                    OpenCreateOverlay(editMode: true, oldContext: sel);
                    await PrefillCreateOverlayFromAggregateAsync(sel);
                }
            }
            catch (Exception ex)
            {
                await UiHost.DisplayAlertAsync("Fehler", ex.Message, "OK");
            }
        }

        // Clearing the selection lets the same row be tapped again to reopen the menu.
        CvBestand.SelectedItem = null;
    }
    private async void BtnOpenBestandOverlay_Clicked(object? sender, EventArgs e)
    {
        var barcode = (EntBarcodeSearch.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(barcode))
        {
            await UiHost.DisplayAlertAsync("Hinweis", "Bitte zuerst einen Barcode eingeben.", "OK");
            return;
        }

        // Opens the create overlay straight away, without checking whether the barcode already
        // exists.
        _enteredBarcode = barcode;
        OpenCreateOverlay(editMode: false, oldContext: null);
    }

    // ==========================================================
    // Overlay: GruppeAnlegen
    // ==========================================================


    private void OpenCreateOverlay(bool editMode, PoolAggregateRowDto? oldContext)
    {
        // The mode and context are stored before the form reset, which does not touch these
        // fields.
        _isEditMode = editMode;
        _editOld = oldContext;

        ResetCreateOverlayUi();

        // Only the title and the confirm button text tell the edit mode apart from the create mode
        // here.
        if (_isEditMode)
        {
            LblCreateTitle.Text = "Datensatz bearbeiten";
            BtnAnlegen.Text = "Speichern";
        }
        else
        {
            LblCreateTitle.Text = "Neuen Datensatz anlegen";
            BtnAnlegen.Text = "Anlegen";
        }

        OverlayCreate.IsVisible = true;
    }
}
