/*
 * Lets the signed-in member browse drink stock, fill a cart and book it against their own account,
 * and view that account's recent journal. Startup reads the session, makes sure the member's
 * account exists, loads its balance and then loads stock into a full list. The search text filters
 * that list into the bound collection. The cart lives in two structures that must stay in step:
 * the bound CartItems collection and a case-insensitive index by article id. Paying sends the cart
 * to the checkout store, clears both, then reloads stock and balance. Store results are read
 * through reflection against several candidate property names.
 */
using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using FireDB.Models.GetraenkeModels;
using FireDB.Services.GetraenkeStore;

namespace FireDB.Views
{
    public partial class View_GetraenkeKonto : ContentView, INotifyPropertyChanged
    {
        /// <summary>
        /// Used here only to show alerts; unlike the stores it is not null-checked.
        /// </summary>
        private readonly MainPage _mainPage;

        private readonly GetraenkeLagerStore _lagerStore;
        private readonly GetraenkeCheckoutStore _checkoutStore;
        private readonly GetraenkeKasseStore _kasseStore;

        /// <summary>
        /// Copied from the session in InitializeAsync; it stays null when no user is signed in, and
        /// Pay_Clicked then refuses to book.
        /// </summary>
        private string? _mitgliedId;
        private string? _mitgliedName;
        /// <summary>
        /// Set by EnsureKontoAndReloadSaldoAsync; while empty, the balance shows a dash and the
        /// journal will not open.
        /// </summary>
        private string? _mitgliedKontoId;

        /// <summary>
        /// Set true by OpenJournal_Clicked before loading and false by CloseJournal_Clicked.
        /// </summary>
        private bool _isJournalOpen;

        public bool IsJournalOpen
        {
            get => _isJournalOpen;
            set { _isJournalOpen = value; OnPropertyChanged(); }
        }

        private string _journalInfoText = "";
        public string JournalInfoText
        {
            get => _journalInfoText;
            set { _journalInfoText = value; OnPropertyChanged(); }
        }

        private string _rightHeaderText = "Warenkorb";
        public string RightHeaderText
        {
            get => _rightHeaderText;
            set { _rightHeaderText = value; OnPropertyChanged(); }
        }

        private string _saldoText = "Saldo: —";
        public string SaldoText
        {
            get => _saldoText;
            set { _saldoText = value; OnPropertyChanged(); }
        }

        private string _searchText = "";
        public string SearchText
        {
            get => _searchText;
            set
            {
                // Null becomes empty, and every change re-runs ApplyFilter, so each keystroke
                // rebuilds LagerItems.
                _searchText = value ?? "";
                OnPropertyChanged();
                ApplyFilter();
            }
        }

        private string _leftInfoText = "";
        public string LeftInfoText
        {
            get => _leftInfoText;
            set { _leftInfoText = value; OnPropertyChanged(); }
        }

        private decimal _totalEur;
        public decimal TotalEur
        {
            get => _totalEur;
            // TotalText is derived from this value, so both names are raised.
            set { _totalEur = value; OnPropertyChanged(); OnPropertyChanged(nameof(TotalText)); }
        }

        public string TotalText => $"{TotalEur:0.00} €";

        public ObservableCollection<LagerItemVm> LagerItems { get; } = new();
        public ObservableCollection<CartLineVm> CartItems { get; } = new();
        public ObservableCollection<JournalLineVm> JournalItems { get; } = new();

        /// <summary>
        /// Mirrors CartItems by article id so a repeated add finds its line without scanning; every
        /// add or remove must update both.
        /// </summary>
        private readonly Dictionary<string, CartLineVm> _cartIndex = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Unfiltered stock, replaced on every reload; ApplyFilter copies the matching subset from
        /// here into LagerItems.
        /// </summary>
        private List<LagerItemVm> _lagerAll = new();

        public View_GetraenkeKonto(
            MainPage mainPage,
            GetraenkeLagerStore lagerStore,
            GetraenkeCheckoutStore checkoutStore,
            GetraenkeKasseStore kasseStore)
        {
            InitializeComponent();
            // The XAML bindings resolve against this view's own properties.
            BindingContext = this;

            _mainPage = mainPage;

            _lagerStore = lagerStore ?? throw new ArgumentNullException(nameof(lagerStore));
            _checkoutStore = checkoutStore ?? throw new ArgumentNullException(nameof(checkoutStore));
            _kasseStore = kasseStore ?? throw new ArgumentNullException(nameof(kasseStore));

            // Fire-and-forget: the constructor returns before any data is loaded, and
            // InitializeAsync catches and shows its own errors.
            _ = InitializeAsync();
        }

        private async Task InitializeAsync()
        {
            try
            {
                // Without a user, nothing is loaded and the member fields stay null.
                if (!SessionState.IsAuthenticated || string.IsNullOrWhiteSpace(SessionState.UserUuid))
                {
                    await _mainPage.DisplayAlert("Hinweis", "Kein Benutzer angemeldet.", "OK");
                    return;
                }

                _mitgliedId = SessionState.UserUuid;
                // Falls back to the id when the session has no display name.
                _mitgliedName = SessionState.DisplayName ?? _mitgliedId;
                RightHeaderText = "Warenkorb – " + _mitgliedName;

                // The account must come first, because ReloadSaldoAsync needs _mitgliedKontoId.
                await EnsureKontoAndReloadSaldoAsync();
                await ReloadLagerAsync();
            }
            catch (Exception ex)
            {
                await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
            }
        }

        private async Task EnsureKontoAndReloadSaldoAsync()
        {
            if (string.IsNullOrWhiteSpace(_mitgliedId))
                throw new InvalidOperationException("MitgliedId fehlt in SessionState.");

            var konto = await _kasseStore.EnsureMitgliedKontoAsync(_mitgliedId, _mitgliedName);
            // Any of the listed names yielding a non-null string wins; otherwise the typed KontoId
            // property is used.
            _mitgliedKontoId = GetProp<string>(konto, "konto_id", "KontoId", "kontoId") ?? konto.KontoId;

            await ReloadSaldoAsync();
        }

        private async Task ReloadSaldoAsync()
        {
            if (string.IsNullOrWhiteSpace(_mitgliedKontoId))
            {
                SaldoText = "Saldo: —";
                return;
            }

            var s = await _kasseStore.GetSaldoAsync(_mitgliedKontoId);
            // A missing or null balance shows as zero; 12.5 is shown with two decimals, as 12.50
            // with the current culture's separator.
            var saldo = GetProp<decimal?>(s, "saldo_eur", "SaldoEur", "saldoEur", "saldo") ?? 0m;
            SaldoText = $"Saldo: {saldo:0.00} €";
        }

        private async Task ReloadLagerAsync()
        {
            LeftInfoText = "Lade…";

            var x = await _lagerStore.GetLagerArtikelAsync(null);

            // Cart lines keep the name and price copied when they were added; reloading stock does
            // not update them.
            _lagerAll = x.Select(a => new LagerItemVm
            {
                ArtikelId = a.GetraenkeArtikelId,
                Name = a.Name,
                Bestand = (decimal)a.Bestand,
                VkEur = a.VkPreisEffektiv
            }).ToList();

            ApplyFilter();
        }

        private void ApplyFilter()
        {
            // A blank or whitespace-only query shows every article; otherwise names are matched
            // case-insensitively as substrings.
            var q = (SearchText ?? "").Trim();
            IEnumerable<LagerItemVm> src = _lagerAll;

            if (!string.IsNullOrWhiteSpace(q))
                src = src.Where(x => x.Name.Contains(q, StringComparison.OrdinalIgnoreCase));

            // The collection is get-only and bound, so it is refilled in place rather than
            // replaced.
            LagerItems.Clear();
            foreach (var a in src)
                LagerItems.Add(a);

            LeftInfoText = $"Artikel: {LagerItems.Count}";
        }

        private void Search_TextChanged(object sender, TextChangedEventArgs e)
        {
            SearchText = e.NewTextValue ?? "";
        }

        private void AddToCart_Clicked(object sender, EventArgs e)
        {
            if (sender is not Button b) return;
            // The button's CommandParameter must carry the article id as a string.
            if (b.CommandParameter is not string artikelId || string.IsNullOrWhiteSpace(artikelId))
                return;

            // Only articles in the current stock list can be added; the exact id comparison here
            // is stricter than the case-insensitive cart index.
            var src = _lagerAll.FirstOrDefault(x => x.ArtikelId == artikelId);
            if (src == null)
                return;

            CartLineVm? line;

            if (_cartIndex.TryGetValue(artikelId, out line))
            {
                // Menge raises no change event itself, so RaiseAll refreshes the line's bindings.
                line.Menge += 1;
                line.RaiseAll();
            }
            else
            {
                line = new CartLineVm
                {
                    ArtikelId = src.ArtikelId,
                    Name = src.Name,
                    Menge = 1,
                    VkEur = src.VkEur
                };

                _cartIndex[artikelId] = line;
                CartItems.Add(line);
            }

            RecalcTotal();
        }

        private void RemoveFromCart_Clicked(object sender, EventArgs e)
        {
            if (sender is not Button b) return;
            if (b.CommandParameter is not string artikelId || string.IsNullOrWhiteSpace(artikelId))
                return;

            if (!_cartIndex.TryGetValue(artikelId, out var line))
                return;

            // At zero the line leaves both the index and the collection, keeping the two in step.
            line.Menge -= 1;

            if (line.Menge <= 0)
            {
                _cartIndex.Remove(artikelId);
                CartItems.Remove(line);
            }
            else
            {
                line.RaiseAll();
            }

            RecalcTotal();
        }

        private void RecalcTotal()
        {
            // Sums the per-line rounded totals; for example, 3 × 1.50 plus 2 × 0.95 gives 4.50 +
            // 1.90 = 6.40.
            TotalEur = CartItems.Sum(x => x.LineTotal);
        }

        /// <summary>
        /// Errors from an async void handler would escape, so everything runs inside try/catch.
        /// </summary>
        private async void Reload_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Reloading stock leaves the cart as it is.
                await ReloadLagerAsync();
                await ReloadSaldoAsync();
            }
            catch (Exception ex)
            {
                await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
            }
        }

        private async void Pay_Clicked(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_mitgliedId))
            {
                await _mainPage.DisplayAlert("Hinweis", "Kein Benutzer angemeldet.", "OK");
                return;
            }

            if (CartItems.Count == 0)
            {
                await _mainPage.DisplayAlert("Hinweis", "Warenkorb ist leer.", "OK");
                return;
            }

            var ok = await _mainPage.DisplayAlert(
                "Zahlen",
                "Warenkorb buchen?\nSumme: " + TotalText + "\nMitglied: " + _mitgliedName,
                "Ja",
                "Abbrechen");

            // DisplayAlert returns true only for the "Ja" button.
            if (!ok) return;

            try
            {
                var create = new GetraenkeCheckoutCreateDto
                {
                    MitgliedId = _mitgliedId,
                    MitgliedName = _mitgliedName,
                    VerkaufDatum = DateOnly.FromDateTime(DateTime.Now),
                    Beschreibung = "Kiosk-Verkauf an " + _mitgliedName
                };

                // One position per cart line carrying only id and quantity; the booked total shown
                // afterwards comes from the checkout result, not from TotalEur.
                foreach (var line in CartItems)
                {
                    create.Positionen.Add(new GetraenkeCheckoutPosCreateDto
                    {
                        ArtikelId = line.ArtikelId,
                        Menge = line.Menge
                    });
                }

                // The cart is cleared only after this succeeds, so a failed checkout leaves it
                // intact for another try.
                var result = await _checkoutStore.CheckoutAsync(create);

                _cartIndex.Clear();
                CartItems.Clear();
                RecalcTotal();

                // If a reload throws here, the cart is already cleared and the catch shows the
                // error instead of the receipt.
                await ReloadLagerAsync();
                await ReloadSaldoAsync();

                await _mainPage.DisplayAlert(
                    "Gebucht",
                    $"Verkauf gebucht.\nBeleg: {result.VerkaufId}\nJournal: {result.JournalId}\nSumme: {result.TotalEur:0.00} €",
                    "OK");
            }
            catch (Exception ex)
            {
                await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
            }
        }

        private async void OpenJournal_Clicked(object sender, EventArgs e)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_mitgliedKontoId))
                {
                    await _mainPage.DisplayAlert("Hinweis", "Konto nicht verfügbar.", "OK");
                    return;
                }

                // The panel is opened and emptied before fetching, so entries from an earlier load
                // do not show while loading.
                IsJournalOpen = true;
                JournalInfoText = "Lade…";
                JournalItems.Clear();

                // Spans 90 days back up to the start of tomorrow, so today's entries are included.
                var from = DateTime.Today.AddDays(-90);
                var to = DateTime.Today.AddDays(1);

                var list = await _kasseStore.GetKontoJournalAsync(_mitgliedKontoId, from, to, null);

                foreach (var z in list)
                {
                    var amount = GetProp<decimal?>(z, "amount_eur", "AmountEur", "amountEur", "amount") ?? 0m;
                    var typ = GetProp<string>(z, "typ", "Typ") ?? "";
                    var textRaw = GetProp<string>(z, "beschreibung", "Beschreibung") ?? "";
                    var created = GetProp<DateTime?>(z, "created_at", "CreatedAt", "createdAt") ?? default;

                    // The description is preferred; the entry type is used when the description is
                    // blank.
                    var text = !string.IsNullOrWhiteSpace(textRaw) ? textRaw : typ;
                    // A missing timestamp leaves the subtext empty; otherwise it is formatted with
                    // invariant culture.
                    var dt = created == default ? "" : created.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

                    JournalItems.Add(new JournalLineVm
                    {
                        Title = text,
                        SubText = dt,
                        AmountEur = amount
                    });
                }

                JournalInfoText = $"Einträge: {JournalItems.Count} (letzte 90 Tage)";
            }
            catch (Exception ex)
            {
                // The panel stays open and shows this text alongside the alert.
                JournalInfoText = "Fehler beim Laden.";
                await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
            }
        }

        private void CloseJournal_Clicked(object sender, EventArgs e)
        {
            IsJournalOpen = false;
        }

        /// <summary>
        /// Reads the first public instance property matching any of the names, ignoring case, so
        /// "SaldoEur" and "saldoEur" hit the same property. A null value returns default at once
        /// without trying later names. A failed conversion moves on to the next name. For example,
        /// a double 3.5 requested as decimal? is converted to 3.5m.
        /// </summary>
        private static T? GetProp<T>(object? obj, params string[] names)
        {
            if (obj == null) return default;

            var t = obj.GetType();

            foreach (var n in names)
            {
                var p = t.GetProperty(n, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (p is null) continue;

                var v = p.GetValue(obj);
                if (v is null) return default;

                try
                {
                    if (v is T typed) return typed;
                    // Convert.ChangeType cannot target Nullable<T>, so the underlying type is
                    // used.
                    return (T?)Convert.ChangeType(v, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
                }
                catch
                {
                    continue;
                }
            }

            return default;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Raises no change events; items are replaced wholesale on each filter or reload.
        /// </summary>
        public sealed class LagerItemVm
        {
            public string ArtikelId { get; set; } = "";
            public string Name { get; set; } = "";
            public decimal Bestand { get; set; }
            public decimal VkEur { get; set; }

            /// <summary>
            /// The "0" format rounds the stock value to a whole number for display.
            /// </summary>
            public string BestandText => $"Bestand: {Bestand:0}";
            public string PreisText => $"VK: {VkEur:0.00} €";
        }

        /// <summary>
        /// Menge has a plain setter, so callers must call RaiseAll after changing it.
        /// </summary>
        public sealed class CartLineVm : INotifyPropertyChanged
        {
            public string ArtikelId { get; set; } = "";
            public string Name { get; set; } = "";

            public int Menge { get; set; }
            public decimal VkEur { get; set; }

            /// <summary>
            /// Math.Round on decimal uses banker's rounding by default; for example, 0.335 × 3 =
            /// 1.005 rounds to 1.00.
            /// </summary>
            public decimal LineTotal => Math.Round(VkEur * Menge, 2);

            public string MengeText => $"x{Menge}";
            public string LineTotalText => $"{LineTotal:0.00} €";

            public event PropertyChangedEventHandler? PropertyChanged;

            public void RaiseAll()
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Menge)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MengeText)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LineTotal)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LineTotalText)));
            }
        }

        /// <summary>
        /// Built once per journal entry in OpenJournal_Clicked and never changed afterwards.
        /// </summary>
        public sealed class JournalLineVm
        {
            public string Title { get; set; } = "";
            public string SubText { get; set; } = "";
            public decimal AmountEur { get; set; }

            public string AmountText => $"{AmountEur:0.00} €";
        }
    }
}
