/*
 * Builds an order from a list of articles, a chosen orderer and a date, then hands it to the store
 * together with a template type the user picks. When the popup opens, it loads the articles and
 * members, applies both search filters, loads the template types once and shows a preview of the
 * next order number. Tapping an article on the left adds a copy with quantity "1" to the
 * right-hand selection, and tapping it on the right removes it. Both taps re-run both filters, so
 * an article is never listed on both sides. Create validates the input and parks the order in a
 * pending DTO. The overlay's confirm button then sends that DTO to the store, reports the PDF
 * result and closes the popup.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Views;
using FireDB.Models;
using FireDB.Models.GetraenkeModels;
using FireDB.Services.GetraenkeStore;
using Microsoft.Maui.Controls;
using MauiTextChangedEventArgs = Microsoft.Maui.Controls.TextChangedEventArgs;
using MauiSelectionChangedEventArgs = Microsoft.Maui.Controls.SelectionChangedEventArgs;

namespace FireDB.Views.Popups.GetraenkePopups
{
    public partial class Popup_GetraenkeBestellung : CommunityToolkit.Maui.Views.Popup
    {
        /// <summary>
        /// Store used for three things: the order-number preview, the list of template types and
        /// the final creation call.
        /// </summary>
        private readonly GetraenkeBestellungenStore _bestellungenStore;

        /// <summary>
        /// The constructor replaces null inputs with empty arrays, so the load methods never
        /// enumerate null.
        /// </summary>
        private readonly IEnumerable<GetraenkeArtikelReadDto> _allArtikel;
        private readonly IEnumerable<QuavivelMemberSummaryDto> _allMitglieder;

        /// <summary>
        /// Set only after the template types have been fetched and added. If the fetch throws, the
        /// flag stays false and the next call retries.
        /// </summary>
        private bool _templateTypenLoaded;

        // ✅ aufbewahrt für den Template-Auswahl-Overlay
        private GetraenkeBestellungCreateDto? _pendingCreateDto;

        /// <summary>
        /// Raises a change notification only when the value actually differs. The text is "—" when
        /// no number is known and "…" while a lookup is running.
        /// </summary>
        public string BestellnummerText
        {
            get => _bestellnummerText;
            set
            {
                if (_bestellnummerText == value) return;
                _bestellnummerText = value;
                OnPropertyChanged(nameof(BestellnummerText));
            }
        }

        /// <summary>
        /// Master list of all loadable articles, sorted by Line1. The UI sees it only through
        /// FilteredAvailableArtikel, which leaves out anything already selected.
        /// </summary>
        private readonly ObservableCollection<ArtikelPickVm> _allAvailable = new();
        public ObservableCollection<ArtikelPickVm> FilteredAvailableArtikel { get; } = new();

        /// <summary>
        /// Holds copies made by CloneForSelection, each with its own quantity text.
        /// FilteredSelectedArtikel is the search-filtered view of this collection.
        /// </summary>
        public ObservableCollection<ArtikelPickVm> SelectedArtikel { get; } = new();
        public ObservableCollection<ArtikelPickVm> FilteredSelectedArtikel { get; } = new();

        public ObservableCollection<BestellerVm> Besteller { get; } = new();

        private string _bestellnummerText = "—";

        public ObservableCollection<TemplateTypVm> TemplateTypen { get; } = new();

        public Popup_GetraenkeBestellung(
            IEnumerable<GetraenkeArtikelReadDto> allArtikel,
            IEnumerable<QuavivelMemberSummaryDto> allMitglieder,
            GetraenkeBestellungenStore bestellungenStore)
        {
            // Must run before the constructor or the Opened handler touch the named controls such
            // as DpDatum or PkBesteller.
            InitializeComponent();

            _allArtikel = allArtikel ?? Array.Empty<GetraenkeArtikelReadDto>();
            _allMitglieder = allMitglieder ?? Array.Empty<QuavivelMemberSummaryDto>();
            _bestellungenStore = bestellungenStore;

            // The popup is its own binding source, so its public collections and BestellnummerText
            // are what the markup binds to.
            BindingContext = this;

            // All loading is deferred until the popup is actually shown.
            this.Opened += Popup_Opened;
        }

        /// <summary>
        /// This is an async void event handler, so no caller can await it. Any failure in loading
        /// is caught here and shown as an alert instead.
        /// </summary>
        private async void Popup_Opened(object? sender, EventArgs e)
        {
            try
            {
                // The date is reset to today on every open, and RefreshBestellnummerAsync below
                // reads it.
                DpDatum.Date = DateTime.Today;

                LoadArtikel();
                LoadBesteller();

                // The filters must run after the loads, because LoadArtikel empties the filtered
                // collections. Any search text already typed is kept.
                ApplyFilter(SbArtikel.Text);
                ApplyRightFilter(SbBestellung.Text);

                await EnsureTemplateTypenLoadedAsync();
                await RefreshBestellnummerAsync();
            }
            catch (Exception ex)
            {
                await ShowAlertAsync("Fehler", ex.Message);
            }
        }

        // --------------------------
        // Loads
        // --------------------------

        private void LoadArtikel()
        {
            // Clearing the selection here means that reopening the popup discards any earlier
            // picks and quantities.
            _allAvailable.Clear();
            FilteredAvailableArtikel.Clear();
            SelectedArtikel.Clear();
            FilteredSelectedArtikel.Clear();

            // Articles with a blank id are skipped, because the id is the key that matches
            // selected items against available ones.
            foreach (var a in _allArtikel
                         .Where(a => !string.IsNullOrWhiteSpace(a.getraenke_artikel_id))
                         .Select(a => new ArtikelPickVm(a))
                         .OrderBy(x => x.Line1)
                         .ToList())
            {
                _allAvailable.Add(a);
            }
        }

        private void LoadBesteller()
        {
            Besteller.Clear();

            // Members with a blank id are dropped, and the rest are sorted by their computed
            // display name.
            foreach (var b in _allMitglieder
                         .Where(m => !string.IsNullOrWhiteSpace(m.MitgliedId))
                         .Select(m => new BestellerVm(m))
                         .OrderBy(x => x.DisplayName)
                         .ToList())
            {
                Besteller.Add(b);
            }
        }

        // --------------------------
        // Left filter (alle)
        // --------------------------

        private void SbArtikel_TextChanged(object? sender, MauiTextChangedEventArgs e)
        {
            ApplyFilter(e.NewTextValue);
        }

        /// <summary>
        /// First builds the set of selected ids, then takes every article not in it and keeps those
        /// whose SearchText contains the trimmed query, ignoring case. For example, the query "
        /// light " becomes "light" and matches "X Light 0,33 l". The bound collection is then
        /// rebuilt in Line1 order.
        /// </summary>
        private void ApplyFilter(string? query)
        {
            query ??= "";
            var q = query.Trim();

            // The ids are compared case-insensitively, so "A1" and "a1" count as the same article
            // here and in the add/remove handlers.
            var selectedIds = new HashSet<string>(SelectedArtikel.Select(x => x.Id), StringComparer.OrdinalIgnoreCase);
            var pool = _allAvailable.Where(x => !selectedIds.Contains(x.Id)).ToList();

            IEnumerable<ArtikelPickVm> filtered = pool;

            if (!string.IsNullOrWhiteSpace(q))
                filtered = filtered.Where(x => x.SearchText.Contains(q, StringComparison.OrdinalIgnoreCase));

            var list = filtered.OrderBy(x => x.Line1).ToList();

            FilteredAvailableArtikel.Clear();
            foreach (var x in list)
                FilteredAvailableArtikel.Add(x);
        }

        // --------------------------
        // Right filter (bestellung)
        // --------------------------

        private void SbBestellung_TextChanged(object? sender, MauiTextChangedEventArgs e)
        {
            ApplyRightFilter(e.NewTextValue);
        }

        /// <summary>
        /// Unlike the left filter, nothing is excluded from the pool here. The add handler already
        /// keeps SelectedArtikel unique by id.
        /// </summary>
        private void ApplyRightFilter(string? query)
        {
            query ??= "";
            var q = query.Trim();

            var pool = SelectedArtikel.ToList();

            IEnumerable<ArtikelPickVm> filtered = pool;

            if (!string.IsNullOrWhiteSpace(q))
                filtered = filtered.Where(x => x.SearchText.Contains(q, StringComparison.OrdinalIgnoreCase));

            var list = filtered.OrderBy(x => x.Line1).ToList();

            FilteredSelectedArtikel.Clear();
            foreach (var x in list)
                FilteredSelectedArtikel.Add(x);
        }

        // --------------------------
        // Move left -> right
        // --------------------------

        private void Left_SelectionChanged(object? sender, MauiSelectionChangedEventArgs e)
        {
            // When the selection is cleared below, this event fires again with an empty selection,
            // and that call ends in this early-return branch.
            var item = e.CurrentSelection?.FirstOrDefault();
            if (item is not ArtikelPickVm vm)
            {
                CvLeft.SelectedItem = null;
                return;
            }

            // This guard prevents adding the same id twice. The right side gets a clone starting
            // at quantity "1", not the left instance itself.
            if (!SelectedArtikel.Any(x => x.Id.Equals(vm.Id, StringComparison.OrdinalIgnoreCase)))
            {
                SelectedArtikel.Add(vm.CloneForSelection());
                // Add appends the item at the end, so the collection is re-sorted to keep Line1
                // order.
                Resort(SelectedArtikel);
            }

            CvLeft.SelectedItem = null;

            // Re-running the left filter hides the article that was just added from the available
            // list.
            ApplyFilter(SbArtikel.Text);
            ApplyRightFilter(SbBestellung.Text);
        }

        // --------------------------
        // Remove right
        // --------------------------

        private void Right_SelectionChanged(object? sender, MauiSelectionChangedEventArgs e)
        {
            var item = e.CurrentSelection?.FirstOrDefault();
            if (item is not ArtikelPickVm vm)
            {
                CvRight.SelectedItem = null;
                return;
            }

            // The match is by id, not by reference. Once the item is removed, the next ApplyFilter
            // shows it on the left again, and the quantity entered for it is lost.
            var existing = SelectedArtikel.FirstOrDefault(x => x.Id.Equals(vm.Id, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
                SelectedArtikel.Remove(existing);

            CvRight.SelectedItem = null;

            ApplyFilter(SbArtikel.Text);
            ApplyRightFilter(SbBestellung.Text);
        }

        /// <summary>
        /// Re-sorts in place by clearing the collection and adding the sorted items back, so bound
        /// views get a reset followed by one add per item.
        /// </summary>
        private static void Resort(ObservableCollection<ArtikelPickVm> col)
        {
            var list = col.OrderBy(x => x.Line1).ToList();
            col.Clear();
            foreach (var x in list)
                col.Add(x);
        }

        // --------------------------
        // Buttons
        // --------------------------

        private void Cancel_Clicked(object? sender, EventArgs e)
        {
            // Closing is queued on the UI dispatcher rather than awaited inside the click handler.
            Dispatcher.Dispatch(async () =>
            {
                await CloseAsync();
            });
        }

        private async void DpDatum_DateSelected(object? sender, DateChangedEventArgs e)
        {
            await RefreshBestellnummerAsync();
        }

        /// <summary>
        /// The store call only takes the date, so changing the orderer asks again for the same
        /// date.
        /// </summary>
        private async void PkBesteller_SelectedIndexChanged(object? sender, EventArgs e)
        {
            await RefreshBestellnummerAsync();
        }

        /// <summary>
        /// Shows "…" while the store call runs. A blank result or any exception ends with "—". The
        /// number shown is only a preview, and the real one comes back from CreateAsync.
        /// </summary>
        private async Task RefreshBestellnummerAsync()
        {
            try
            {
                BestellnummerText = "…";

                var next = await _bestellungenStore.GetNextBestellnummerAsync(DpDatum.Date!.Value);
                BestellnummerText = string.IsNullOrWhiteSpace(next) ? "—" : next!;
            }
            catch
            {
                BestellnummerText = "—";
            }
        }

        private async void Create_Clicked(object? sender, EventArgs e)
        {
            try
            {
                // The orderer is checked before any positions are built.
                var selectedBesteller = PkBesteller.SelectedItem as BestellerVm;
                if (selectedBesteller == null)
                {
                    await ShowAlertAsync("Hinweis", "Bitte einen Besteller auswählen.");
                    return;
                }

                var positions = new List<GetraenkeBestellungPositionCreateDto>();

                // Rows with an unusable quantity are skipped silently. For example, rows with "3",
                // "" and "1000" produce a single position with quantity 3.
                foreach (var row in SelectedArtikel)
                {
                    var menge = row.GetMengeOrNull();
                    if (menge == null) continue;

                    positions.Add(new GetraenkeBestellungPositionCreateDto
                    {
                        GetraenkeArtikelId = row.Id,
                        GetraenkeMarke = row.Marke,
                        GetraenkeName = row.Name,
                        GetraenkeVariante = row.Variante,
                        GetraenkeGroesse = row.Groesse,
                        Menge = menge.Value
                    });
                }

                // This covers both cases: nothing was selected, or every selected row had an
                // invalid quantity.
                if (positions.Count == 0)
                {
                    await ShowAlertAsync("Hinweis", "Bitte mindestens einen Artikel mit Menge (1–999) hinzufügen.");
                    return;
                }

                // The DTO is kept until the overlay is confirmed or cancelled. The date is
                // captured now, so changing it while the overlay is open has no effect on this
                // order.
                _pendingCreateDto = new GetraenkeBestellungCreateDto
                {
                    BestellerId = selectedBesteller.Id,
                    BestellerName = selectedBesteller.DisplayName,
                    BestellDatum = DpDatum.Date!.Value,
                    Positionen = positions
                };

                // The template types are loaded again here in case loading failed when the popup
                // opened. If they are already loaded, this call does nothing.
                await EnsureTemplateTypenLoadedAsync();
                OverlayTemplate.IsVisible = true;
            }
            catch (Exception ex)
            {
                await ShowAlertAsync("Fehler", ex.Message);
            }
        }

        /// <summary>
        /// Cancelling discards the parked order, but the selections stay, so pressing Create
        /// rebuilds the order from the current form.
        /// </summary>
        private void OverlayCancel_Clicked(object? sender, EventArgs e)
        {
            _pendingCreateDto = null;
            OverlayTemplate.IsVisible = false;
        }

        private async void OverlayCreate_Clicked(object? sender, EventArgs e)
        {
            try
            {
                if (_pendingCreateDto == null)
                {
                    await ShowAlertAsync("Fehler", "Interner Zustand: keine Bestellung zum Erstellen vorhanden.");
                    OverlayTemplate.IsVisible = false;
                    return;
                }

                var selTyp = PkTemplateTyp.SelectedItem as TemplateTypVm;
                // The overlay stays open so the user can still pick a type.
                if (selTyp == null)
                {
                    await ShowAlertAsync("Hinweis", "Bitte einen Vorlage-Typ auswählen.");
                    return;
                }

                // The overlay is hidden before the store call. If CreateAsync throws, the catch
                // below shows the message and the popup stays open with the pending DTO still set.
                OverlayTemplate.IsVisible = false;

                var result = await _bestellungenStore.CreateAsync(_pendingCreateDto, selTyp.Typ);
                _pendingCreateDto = null;

                // A null result is treated as a failure, and the popup still closes after the
                // alert.
                if (result == null)
                {
                    await ShowAlertAsync("Fehler", "Unbekannter Fehler (keine Antwort).");
                    
                    Dispatcher.Dispatch(async () =>
                    {
                        await CloseAsync();
                    });
                    return;
                }

                // Replaces the preview with the number the store actually assigned.
                if (!string.IsNullOrWhiteSpace(result.Bestellnummer))
                    BestellnummerText = result.Bestellnummer!;

                // Either way, the popup closes after the alert, so the user cannot retry from this
                // popup.
                if (result.PdfOk)
                {
                    await ShowAlertAsync("Erfolg", $"PDF wurde erstellt.\nBestellnummer: {result.Bestellnummer}");
                }
                else
                {
                    var extra = string.IsNullOrWhiteSpace(result.ErrorMessage) ? "" : result.ErrorMessage!;
                    await ShowAlertAsync("Fehler", "PDF konnte nicht erstellt werden.\n\n" + extra);
                }

                Dispatcher.Dispatch(async () =>
                {
                    await CloseAsync();
                });
            }
            catch (Exception ex)
            {
                await ShowAlertAsync("Fehler", ex.Message);
            }
        }

        /// <summary>
        /// The types are sorted by Typ. The list is cleared first so that a retry after a partial
        /// failure does not add duplicates.
        /// </summary>
        private async Task EnsureTemplateTypenLoadedAsync()
        {
            if (_templateTypenLoaded) return;

            TemplateTypen.Clear();

            var list = await _bestellungenStore.GetTemplateTypesAsync();
            foreach (var dto in list.OrderBy(x => x.Typ))
                TemplateTypen.Add(new TemplateTypVm(dto));

            _templateTypenLoaded = true;
        }

        // --------------------
        // Host/Alert helpers
        // --------------------
        private static Page? GetHostPage() => UiHost.GetHostPage();

        /// <summary>
        /// If no host page is found, the alert is skipped without any message, and the caller
        /// carries on as if it had been shown.
        /// </summary>
        private static async Task ShowAlertAsync(string title, string message)
        {
            var page = GetHostPage();
            if (page != null)
                await page.DisplayAlert(title, message, "OK");
        }

        // --------------------------
        // VMs
        // --------------------------

        public sealed class ArtikelPickVm
        {
            /// <summary>
            /// All five fields are trimmed, with null turned into an empty string.
            /// </summary>
            public string Id { get; }
            public string Marke { get; }
            public string Name { get; }
            public string Variante { get; }
            public string Groesse { get; }

            /// <summary>
            /// Line1 is Marke and Name joined by a space, falling back to Id. Line2 is Variante and
            /// Groesse joined by " • ". SearchText is all five non-blank parts. For example, Marke
            /// "X", Name "", Variante "Light" and Groesse "0,33 l" give Line1 "X" and Line2 "Light
            /// • 0,33 l".
            /// </summary>
            public string Line1 { get; }
            public string Line2 { get; }
            public string SearchText { get; }

            /// <summary>
            /// Raw quantity text. It is parsed only when an order is built, by GetMengeOrNull.
            /// </summary>
            public string MengeText { get; set; } = "";

            public ArtikelPickVm(GetraenkeArtikelReadDto a)
            {
                Id = (a.getraenke_artikel_id ?? "").Trim();
                Marke = (a.getraenke_marke ?? "").Trim();
                Name = (a.getraenke_name ?? "").Trim();
                Variante = (a.getraenke_variante ?? "").Trim();
                Groesse = (a.getraenke_groesse ?? "").Trim();

                Line1 = string.Join(" ", new[] { Marke, Name }.Where(x => !string.IsNullOrWhiteSpace(x))).Trim();
                if (string.IsNullOrWhiteSpace(Line1)) Line1 = Id;

                Line2 = string.Join(" • ", new[] { Variante, Groesse }.Where(x => !string.IsNullOrWhiteSpace(x)));

                SearchText = string.Join(" ", new[] { Marke, Name, Variante, Groesse, Id }
                    .Where(x => !string.IsNullOrWhiteSpace(x)));
            }

            /// <summary>
            /// Used only by CloneForSelection. It takes values that are already trimmed and derives
            /// Line1, Line2 and SearchText exactly as the public constructor does.
            /// </summary>
            private ArtikelPickVm(string id, string marke, string name, string variante, string groesse, string mengeText)
            {
                Id = id;
                Marke = marke;
                Name = name;
                Variante = variante;
                Groesse = groesse;
                Line1 = string.Join(" ", new[] { Marke, Name }.Where(x => !string.IsNullOrWhiteSpace(x))).Trim();
                if (string.IsNullOrWhiteSpace(Line1)) Line1 = Id;
                Line2 = string.Join(" • ", new[] { Variante, Groesse }.Where(x => !string.IsNullOrWhiteSpace(x)));
                SearchText = string.Join(" ", new[] { Marke, Name, Variante, Groesse, Id }.Where(x => !string.IsNullOrWhiteSpace(x)));
                MengeText = mengeText;
            }

            public ArtikelPickVm CloneForSelection()
                => new(
                    id: Id,
                    marke: Marke,
                    name: Name,
                    variante: Variante,
                    groesse: Groesse,
                    mengeText: "1");

            /// <summary>
            /// Accepts whole numbers from 1 to 999 after trimming. For example, " 12 " gives 12,
            /// while "0", "1000", "abc" and "2.5" all give null.
            /// </summary>
            public int? GetMengeOrNull()
            {
                var t = (MengeText ?? "").Trim();
                if (string.IsNullOrWhiteSpace(t)) return null;

                if (!int.TryParse(t, out var n)) return null;
                if (n <= 0 || n > 999) return null;

                return n;
            }
        }

        /// <summary>
        /// DisplayName uses the member's own display name if it is non-blank (not trimmed).
        /// Otherwise it uses first and last name joined by a space and trimmed, and finally the id.
        /// </summary>
        public sealed class BestellerVm
        {
            public string Id { get; }
            public string DisplayName { get; }

            public BestellerVm(QuavivelMemberSummaryDto m)
            {
                Id = (m.MitgliedId ?? "").Trim();

                var fn = (m.Vorname ?? "").Trim();
                var ln = (m.Nachname ?? "").Trim();
                DisplayName = string.IsNullOrWhiteSpace(m.DisplayName)
                    ? (fn + " " + ln).Trim()
                    : m.DisplayName;

                if (string.IsNullOrWhiteSpace(DisplayName))
                    DisplayName = Id;
            }
        }

        /// <summary>
        /// DisplayName combines the type, its version and an active marker. For example, Typ "A",
        /// Version 3 and Active true give "A v3 (aktiv)".
        /// </summary>
        public sealed class TemplateTypVm
        {
            public string Typ { get; }
            public string DisplayName { get; }

            public TemplateTypVm(GetraenkeTemplateTypeDto dto)
            {
                Typ = (dto.Typ ?? "").Trim();
                var v = dto.Version;
                var act = dto.Active ? " (aktiv)" : "";
                DisplayName = $"{Typ} v{v}{act}";
            }
        }
    }
}
