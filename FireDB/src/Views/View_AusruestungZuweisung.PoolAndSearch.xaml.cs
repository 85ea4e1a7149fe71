/*
 * Drives an equipment-assignment view. It loads pool aggregate rows from the items store and
 * filters them in memory, looks up items by barcode and counts which owner ids hold them, and
 * offers member search lists plus an overlay listing the items placed at a member's location. Each
 * filtered list keeps a full backing collection and a separate bound collection that is cleared
 * and refilled on every filter change, so the bindings keep pointing at the same instances. On
 * load the pool is fetched first, then the member caches are filled. Choosing a member in the live
 * list or the picker records its id and name and opens the assignment overlay.
 */
using CommunityToolkit.Maui.Views;
using FireDB.Helpers;
using FireDB.Models;
using FireDB.Services;
using Microsoft.Maui.Controls;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace FireDB.Views
{
    public partial class View_AusruestungZuweisung : ContentView
    {
        private readonly MainPage _mainPage;

        private readonly StoresHub _hub;
        private readonly ItemsStore _items;

        private readonly QuavivelMemberHttpStore _memberStore;

        private List<QuavivelMemberSummaryDto> _memberSummaries = new();

        /// <summary>
        /// _poolAll holds every row from the last reload; _poolView is the filtered subset bound to
        /// CvPool and is rebuilt from _poolAll on each filter change.
        /// </summary>
        private readonly ObservableCollection<PoolAggregateRowDto> _poolAll = new();
        private readonly ObservableCollection<PoolAggregateRowDto> _poolView = new();

        /// <summary>
        /// Bound to CvBarcodeResult; holds at most one item, the first match of the last barcode
        /// search.
        /// </summary>
        private readonly ObservableCollection<ItemDto> _barcodeItems = new();

        // Live / Picker Quellen
        private readonly ObservableCollection<MitgliedListItem> _mitgliederLive = new();
        /// <summary>
        /// Sorted member entries for the assignment picker overlay; _memberPickView is the
        /// name-filtered subset bound to CvMemberPick.
        /// </summary>
        private readonly ObservableCollection<MitgliedListItem> _memberPickAll = new();
        private readonly ObservableCollection<MitgliedListItem> _memberPickView = new();

        /// <summary>
        /// One row per owning id for the scanned barcode, together with the number of matching
        /// items held there.
        /// </summary>
        private readonly ObservableCollection<OwnerRow> _barcodeOwners = new();

        /// <summary>
        /// Set while the picker's ItemsSource and SelectedIndex are reassigned, so the
        /// SelectedIndexChanged handler ignores those programmatic changes.
        /// </summary>
        private bool _suppressPickerEvent = false;

        /// <summary>
        /// Each CollectionView is bound once to its collection here; later updates change those
        /// collections rather than reassigning ItemsSource, except for the overlay item list.
        /// </summary>
        public View_AusruestungZuweisung(MainPage mainPage, StoresHub hub)
        {
            InitializeComponent();

            _mainPage = mainPage;

            _hub = hub;
            _items = hub.Items;

            _memberStore = ServiceHelper.GetRequiredService<QuavivelMemberHttpStore>();

            // Bindings
            CvPool.ItemsSource = _poolView;
            CvBarcodeResult.ItemsSource = _barcodeItems;
            CvMitgliederLive.ItemsSource = _mitgliederLive;
            CvBarcodeOwners.ItemsSource = _barcodeOwners;
            CvMemberPick.ItemsSource = _memberPickView;

            CvBarcodeResult.SelectionChanged += CvBarcodeResult_SelectionChanged;
        }

        /// <summary>
        /// All three overlays are hidden before any data arrives; the member caches start loading
        /// only after the pool load has finished.
        /// </summary>
        private async void ContentView_Loaded(object sender, EventArgs e)
        {
            OverlayHost.IsVisible = false;
            OverlayMemberPick.IsVisible = false;
            OverlayBarcodeOwners.IsVisible = false;
            await ReloadPoolAsync();
            await LoadMitgliederCachesAsync();
        }

        // -------------------------
        // POOL
        // -------------------------
        private async Task ReloadPoolAsync()
        {
            // A null result is treated like an empty list, so the pool view ends up empty rather
            // than failing.
            var rows = await _items.GetPoolAggregateAsync() ?? new List<PoolAggregateRowDto>();

            _poolAll.Clear();
            foreach (var r in rows)
                _poolAll.Add(r);

            ApplyPoolFilter();
        }

        private void PoolFilter_Changed(object s, EventArgs e) => ApplyPoolFilter();

        /// <summary>
        /// Filters combine with AND; each is a case-insensitive substring match on trimmed,
        /// lower-cased input, and empty filters are skipped. Example: search text "jacke" with size
        /// "xl" keeps only rows whose typ, modell or hersteller contains "jacke" and whose groesse
        /// contains "xl".
        /// </summary>
        private void ApplyPoolFilter()
        {
            IEnumerable<PoolAggregateRowDto> q = _poolAll;

            var text = (SbPoolSearch.Text ?? "").Trim().ToLowerInvariant();
            var typ = (FltPoolTyp.Text ?? "").Trim().ToLowerInvariant();
            var modell = (FltPoolModell.Text ?? "").Trim().ToLowerInvariant();
            var groesse = (FltPoolGroesse.Text ?? "").Trim().ToLowerInvariant();

            if (!string.IsNullOrWhiteSpace(text))
                q = q.Where(x => (x.typ ?? "").ToLowerInvariant().Contains(text)
                              || (x.modell ?? "").ToLowerInvariant().Contains(text)
                              || (x.hersteller ?? "").ToLowerInvariant().Contains(text));

            if (!string.IsNullOrWhiteSpace(typ))
                q = q.Where(x => (x.typ ?? "").ToLowerInvariant().Contains(typ));

            // The model filter matches manufacturer and model joined by a space, so "nord x"
            // matches hersteller "Nord" with modell "X2", and a null hersteller simply contributes
            // nothing.
            if (!string.IsNullOrWhiteSpace(modell))
                q = q.Where(x => ((x.hersteller + " " + x.modell).Trim().ToLowerInvariant()).Contains(modell));

            if (!string.IsNullOrWhiteSpace(groesse))
                q = q.Where(x => (x.groesse ?? "").ToLowerInvariant().Contains(groesse));

            // The query is evaluated once into a list, and the bound collection is then refilled
            // in one pass.
            var arr = q.ToList();
            _poolView.Clear();
            foreach (var x in arr) _poolView.Add(x);
        }

        // -------------------------
        // BARCODE SUCHE (global)
        // -------------------------
        private async void BarcodeSearch_Completed(object s, EventArgs e) => await DoBarcodeSearchAsync();
        private async void BarcodeSearch_Clicked(object s, EventArgs e) => await DoBarcodeSearchAsync();

        private async Task DoBarcodeSearchAsync()
        {
            // An empty or whitespace code clears the result list instead of querying the store.
            var code = (EntBarcode.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(code))
            {
                _barcodeItems.Clear();
                return;
            }

            var rows = await _items.GetItemsAsync(barcode: code) ?? new List<ItemDto>();

            _barcodeItems.Clear();

            // Only the first match is shown; the owners overlay queries the same barcode again to
            // count every match.
            var first = rows.FirstOrDefault();
            if (first is not null)
                _barcodeItems.Add(first);
        }

        // Barcode Treffer Auswahl -> Besitzer-Overlay
        private async void CvBarcodeResult_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // The selection is reset before and after the work so the same result can be tapped
            // again. Errors go to an alert, because an async void handler has no caller to observe
            // them.
            try
            {
                // Reset CollectionView selection
                CvBarcodeResult.SelectedItem = null;

                // The owners overlay uses the current entry text, not the selected item, so an
                // edited entry changes which barcode is shown.
                var barcode = (EntBarcode.Text ?? "").Trim();
                if (string.IsNullOrWhiteSpace(barcode))
                    return;

                await ShowBarcodeOwnersOverlayAsync(barcode);
            }
            catch (Exception ex)
            {
                await UiHost.DisplayAlertAsync("Fehler", ex.Message, "OK");
            }
            finally
            {
                CvBarcodeResult.SelectedItem = null;
            }
        }

        /// <summary>
        /// Resolves an owner id from an item's placement. A "mitglied:" prefix on location_id is
        /// checked first, then on location_type; Split with a limit of 2 keeps any later colons in
        /// the id. Example: type "mitglied" with id "123" gives "123", and id "mitglied:12:a" gives
        /// "12:a". Any other type also yields the trimmed location_id.
        /// </summary>
        private static string? ExtractMitgliedId(ItemDto i)
        {
            var lt = (i.placement?.location_type ?? "").Trim();
            var lid = (i.placement?.location_id ?? "").Trim();

            // typische Formate:
            // location_type="mitglied", location_id="123"
            // oder location_type="mitglied:123" (falls so geführt)
            if (lid.StartsWith("mitglied:", StringComparison.OrdinalIgnoreCase))
                return lid.Split(':', 2)[1];

            if (lt.StartsWith("mitglied:", StringComparison.OrdinalIgnoreCase))
                return lt.Split(':', 2)[1];

            if (lt.Equals("mitglied", StringComparison.OrdinalIgnoreCase))
                return lid;

            return lid;
        }

        private async Task ShowBarcodeOwnersOverlayAsync(string barcode)
        {
            // All items carrying the barcode are fetched again here rather than reusing the single
            // search hit.
            var rows = await _items.GetItemsAsync(barcode: barcode) ?? new List<ItemDto>();

            // Keeps items with a non-blank location type other than "pool" (case-insensitive) and
            // a non-blank location id; blank extracted ids are dropped before grouping.
            var ownedRows = rows
                .Where(i =>
                {
                    var lt = i.placement?.location_type;
                    return !string.IsNullOrWhiteSpace(lt)
                           && !lt.Equals("pool", StringComparison.OrdinalIgnoreCase)
                           && !string.IsNullOrWhiteSpace(i.placement?.location_id);
                })
                .ToList();

            // nach owner_id gruppieren
            var grouped = ownedRows
                .Select(i => ExtractMitgliedId(i))
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .GroupBy(id => id!, StringComparer.OrdinalIgnoreCase)
                .Select(g => new { Id = g.Key, Count = g.Count() })
                .ToList();

            // Ids are grouped case-insensitively, so "ABC" and "abc" count as one owner; the
            // member summaries then supply the display names.
            var mitglieder = await GetMemberSummariesAsync();

            // ToDictionary throws if two members share an id under case-insensitive comparison;
            // that exception reaches the selection handler, which shows it in an alert.
            var lookup = mitglieder
                .Where(m => !string.IsNullOrWhiteSpace(m.MitgliedId))
                .ToDictionary(m => m.MitgliedId, m => MakeName(m), StringComparer.OrdinalIgnoreCase);

            // Labels and bound collections are changed only on the main thread, since the
            // continuation after the awaits may run elsewhere.
            if (MainThread.IsMainThread)
                ShowOverlay();
            else
                MainThread.BeginInvokeOnMainThread(ShowOverlay);

            void ShowOverlay()
            {
                LblOwnersTitle.Text = $"Barcode: {barcode}";
                _barcodeOwners.Clear();

                // Owners are sorted by resolved name, falling back to the raw id when no member
                // matches, in culture-aware case-insensitive order.
                foreach (var g in grouped.OrderBy(x =>
                             lookup.TryGetValue(x.Id, out var name) ? name : x.Id,
                             StringComparer.CurrentCultureIgnoreCase))
                {
                    var name = lookup.TryGetValue(g.Id, out var n) ? n : g.Id;
                    _barcodeOwners.Add(new OwnerRow { Name = name, Count = g.Count, MitgliedId = g.Id });
                }

                OverlayBarcodeOwners.IsVisible = true;
            }
        }
        private void OverlayOwners_Close(object s, EventArgs e)
        {
            OverlayBarcodeOwners.IsVisible = false;
        }

        /// <summary>
        /// Falls back to the literal "Mitglied" when there is no display name, so several unnamed
        /// members show the same label.
        /// </summary>
        private static string MakeName(QuavivelMemberSummaryDto m)
        {
            if (!string.IsNullOrWhiteSpace(m.DisplayName)) return m.DisplayName.Trim();
            return "Mitglied";
        }

        // -------------------------
        // MITGLIEDER LIVE (SearchBar)
        // -------------------------
        private async void CvMitgliederLive_SelectionChanged(object s, SelectionChangedEventArgs e)
        {
            // The chosen member is remembered and the overlay load starts without being awaited;
            // clearing the selection afterwards lets the same entry be tapped again.
            var sel = e.CurrentSelection?.FirstOrDefault() as MitgliedListItem;
            if (sel is not null)
            {
                _selectedMitgliedId = sel.Id;
                _selectedMitgliedName = sel.Name;

                LblOverlayTitle.Text = $"Zuweisungen – {sel.Name}";
                _ = LoadMitgliedOverlayAsync(sel.Id, sel.Name);
            }
            (s as CollectionView)!.SelectedItem = null;
        }

        private string? _selectedMitgliedId;
        private string? _selectedMitgliedName;

        /// <summary>
        /// Runs on every text change. It matches the trimmed query against six name and service
        /// fields, drops entries without a MitgliedId, and shows at most 50, ordered by surname and
        /// then first name.
        /// </summary>
        private async void MitgliedQuery_TextChanged(object s, TextChangedEventArgs e)
        {
            var q = (EntMitgliedQuery.Text ?? "").Trim();
            IEnumerable<QuavivelMemberSummaryDto> mitglieder = await GetMemberSummariesAsync();

            if (!string.IsNullOrWhiteSpace(q))
                mitglieder = mitglieder.Where(m =>
                    Contains(m.Vorname, q) ||
                    Contains(m.Nachname, q) ||
                    Contains(m.DisplayName, q) ||
                    Contains(m.Personalnummer, q) ||
                    Contains(m.Abteilung, q) ||
                    Contains(m.Dienstgrad, q));

            // Live-Dropdown (max 50)
            var top = mitglieder
                .Where(m => !string.IsNullOrWhiteSpace(m.MitgliedId))
                .OrderBy(m => m.Nachname, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(m => m.Vorname, StringComparer.CurrentCultureIgnoreCase)
                .Take(50)
                .Select(m => new MitgliedListItem { Id = m.MitgliedId, Name = MakeName(m) })
                .ToList();

            _mitgliederLive.Clear();
            foreach (var t in top) _mitgliederLive.Add(t);
        }

        /// <summary>
        /// Culture-aware, case-insensitive substring test; blank fields never match.
        /// </summary>
        private static bool Contains(string? haystack, string needle)
        {
            if (string.IsNullOrWhiteSpace(haystack)) return false;
            return haystack.IndexOf(needle, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        // -------------------------
        // PICKER (komplette Liste)
        // -------------------------
        private async Task LoadMitgliederCachesAsync()
        {
            // forceRefresh refreshes the shared summary cache on load, so later searches and the
            // owner lookup use fresh data.
            var mitglieder = await GetMemberSummariesAsync(forceRefresh: true);

            var all = mitglieder
                .Where(m => !string.IsNullOrWhiteSpace(m.MitgliedId))
                .Select(m => new MitgliedListItem { Id = m.MitgliedId, Name = MakeName(m) })
                .OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // Picker (falls genutzt)
            _suppressPickerEvent = true;
            try
            {
                // The picker is looked up by name and skipped when the layout contains none.
                if (this.FindByName<Picker>("PkMitglieder") is Picker pk)
                {
                    pk.ItemsSource = all;
                    pk.SelectedIndex = -1;
                }
            }
            finally
            {
                _suppressPickerEvent = false;
            }

            // Zuweisung-Suchliste
            _memberPickAll.Clear();
            foreach (var x in all) _memberPickAll.Add(x);
            // An empty query shows every cached member.
            FilterMemberPick("");
        }

        private void MitgliedPicker_SelectedIndexChanged(object s, EventArgs e)
        {
            // Ignored while LoadMitgliederCachesAsync reassigns the picker's items.
            if (_suppressPickerEvent) return;
            if ((s as Picker ?? this.FindByName<Picker>("PkMitglieder")) is not Picker pk) return;
            if (pk.SelectedItem is MitgliedListItem sel)
            {
                _selectedMitgliedId = sel.Id;
                _selectedMitgliedName = sel.Name;
                LblOverlayTitle.Text = $"Zuweisungen – {sel.Name}";
                LoadMitgliedOverlayAsync(sel.Id, sel.Name);
            }
        }

        private async Task LoadMitgliedOverlayAsync(string mitgliedId, string name)
        {
            // Items for a member are fetched by the location key "mitglied:" plus the id, the same
            // prefix that ExtractMitgliedId strips.
            var rows = await _items.GetItemsAsync(location: $"mitglied:{mitgliedId}") ?? new List<ItemDto>();
            // The overlay list gets a new source on each load instead of using a shared
            // collection.
            CvOverlayItems.ItemsSource = rows;

            LblOverlayTitle.Text = $"Zuweisungen – {name}";
            OverlayHost.IsVisible = true;
        }

        private void OverlayClose_Clicked(object s, EventArgs e)
        {
            OverlayHost.IsVisible = false;
        }

        // -------------------------
        // POOL -> ASSIGN
        // -------------------------
        private PoolAggregateRowDto? _pendingAssignRow;

        /// <summary>
        /// The pool row comes from the tapped button's BindingContext and is stored in
        /// _pendingAssignRow before the member overlay opens; the member cache is loaded first if
        /// it is still empty.
        /// </summary>
        private async void PoolAssign_Clicked(object s, EventArgs e)
        {
            var row = (s as ImageButton)?.BindingContext as PoolAggregateRowDto;
            if (row is null) return;

            _pendingAssignRow = row;

            // Mitglied-Auswahl vorbereiten
            if (_memberPickAll.Count == 0)
                await LoadMitgliederCachesAsync();

            // Whatever text is still in the overlay's search bar is applied again, so an earlier
            // filter carries over.
            var sb = this.FindByName<SearchBar>("SbMemberPickSearch");
            FilterMemberPick(sb?.Text ?? "");

            OverlayMemberPick.IsVisible = true;
        }

        private void SbMemberPickSearch_TextChanged(object s, TextChangedEventArgs e)
        {
            var sb = s as SearchBar ?? this.FindByName<SearchBar>("SbMemberPickSearch");
            FilterMemberPick(sb?.Text ?? "");
        }

        /// <summary>
        /// Filters by display name only and then sorts; a null query is treated as empty.
        /// </summary>
        private void FilterMemberPick(string query)
        {
            query = (query ?? "").Trim();
            IEnumerable<MitgliedListItem> q = _memberPickAll;

            if (!string.IsNullOrWhiteSpace(query))
                q = q.Where(m => m.Name.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0);

            var arr = q.OrderBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            _memberPickView.Clear();
            foreach (var x in arr) _memberPickView.Add(x);
        }

    }
}
