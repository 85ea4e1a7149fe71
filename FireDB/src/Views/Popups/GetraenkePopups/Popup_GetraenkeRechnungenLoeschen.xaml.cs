/*
 * Shows the stored drink invoices, newest first, and lets the user view, book, cancel or delete
 * one through an action sheet on the host page. Opening the popup and pressing reload both run
 * LoadAsync, which empties and refills the bound Items list. A successful book, cancel or delete
 * refills it too. The choices offered depend on each row's state, which RechnungListVm derives
 * from the read DTO after turning placeholder strings into null. Errors from these steps are shown
 * as an alert on the host page.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using FireDB.Services.GetraenkeStore;

using Microsoft.Maui.Controls;

namespace FireDB.Views.Popups.GetraenkePopups
{
    public partial class Popup_GetraenkeRechnungenLoeschen : Popup
    {
        /// <summary>
        /// Serves the list, the full invoice for the preview, and the book, cancel and delete
        /// calls. It is set once in the constructor.
        /// </summary>
        private readonly GetraenkeRechnungenStore _store;

        /// <summary>
        /// The getter is read-only, so XAML stays bound to one instance. LoadAsync changes its
        /// contents in place rather than replacing it.
        /// </summary>
        public ObservableCollection<RechnungListVm> Items { get; } = new();

        public Popup_GetraenkeRechnungenLoeschen(GetraenkeRechnungenStore store)
        {
            InitializeComponent();

            _store = store;
            // Binds XAML to the popup itself, so bindings resolve to Items on this object.
            BindingContext = this;

            // The first load waits for Opened, so the constructor never calls the store.
            Opened += Popup_Opened;
        }

        /// <summary>
        /// Because this is an async void event handler, the try/catch here is what turns a failed
        /// load into an alert.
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
            // Clearing happens before the await, so the list is empty while fetching and stays
            // empty if GetAllAsync throws.
            Items.Clear();

            var rows = await _store.GetAllAsync();

            // Sorting uses created_at, not Rechnungsdatum, so the newest entries come first
            // whatever their invoice date.
            foreach (var x in rows.OrderByDescending(x => x.created_at))
                Items.Add(new RechnungListVm(x));
        }

        private async void Reload_Clicked(object? sender, EventArgs e)
        {
            try { await LoadAsync(); }
            catch (Exception ex) { await ShowAlertAsync("Fehler", ex.Message); }
        }

        private void Close_Clicked(object? sender, EventArgs e)
        {
            // CloseAsync is queued on the dispatcher, so this handler returns before the popup has
            // closed.
            Dispatcher.Dispatch(async () =>
            {
                await CloseAsync();
            });
        }

        private async void CvRechnungen_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            try
            {
                var vm = e.CurrentSelection?.FirstOrDefault() as RechnungListVm;
                if (vm is null)
                {
                    // Setting SelectedItem to null raises SelectionChanged again with an empty
                    // selection. That event lands in this branch and ends without effect.
                    CvRechnungen.SelectedItem = null;
                    return;
                }

                // Clearing the selection lets the same row be tapped again later and still raise
                // this event.
                CvRechnungen.SelectedItem = null;

                var page = GetHostPage();
                // Without a host page nothing is shown, and the selection has already been
                // cleared.
                if (page is null) return;

                // For example, a Rechnungsnummer of "R-17" gives the title "Rechnung R-17".
                var title = string.IsNullOrWhiteSpace(vm.Rechnungsnummer)
                    ? "Rechnung"
                    : $"Rechnung {vm.Rechnungsnummer}";

                string[] options;
                // IsStorniert is checked first, so a row that has both a journal and the cancelled
                // flag only offers view and journal.
                if (vm.IsStorniert)
                    options = new[] { "Ansehen", "Journal anzeigen" };
                else if (vm.IsGebucht)
                    options = new[] { "Ansehen", "Journal anzeigen", "Storno" };
                else
                    options = new[] { "Ansehen", "Buchen", "Löschen" };

                // The returned button text is matched against the option strings below, so
                // renaming an option means changing both places. Cancelling matches none of them
                // and falls through.
                var action = await page.DisplayActionSheet(title.Trim(), "Abbrechen", null, options);

                if (action == "Ansehen")
                {
                    // The preview gets the full invoice loaded by id, not the list row.
                    var rechnung = await _store.GetRechnungAsync(vm.RechnungId);
                    await page.ShowPopupAsync(new Popup_GetraenkeRechnungenPreview(rechnung));
                    return;
                }

                if (action == "Journal anzeigen")
                {
                    await page.DisplayAlert("Info",
                        string.IsNullOrWhiteSpace(vm.JournalId)
                            ? "Kein Journal hinterlegt."
                            : $"Journal: {vm.JournalId}",
                        "OK");
                    return;
                }

                if (action == "Buchen")
                {
                    // These guards repeat the menu's state filter for the Buchen branch.
                    if (vm.IsGebucht)
                    {
                        await page.DisplayAlert("Info", "Rechnung ist bereits gebucht.", "OK");
                        return;
                    }
                    if (vm.IsStorniert)
                    {
                        await page.DisplayAlert("Hinweis", "Stornierte Rechnungen können nicht gebucht werden.", "OK");
                        return;
                    }

                    // Rechnungsnummer is null when it was blank or a placeholder, so the id is
                    // shown instead.
                    var ok = await page.DisplayAlert(
                        "Rechnung buchen?",
                        $"Soll die Rechnung {(vm.Rechnungsnummer ?? vm.RechnungId)} jetzt gebucht werden?",
                        "Ja", "Nein");

                    if (!ok) return;

                    var dto = await _store.BucheRechnungAsync(vm.RechnungId);
                    // If the reply has no journal, the message shows "(unbekannt)".
                    var journalId = dto?.Journal?.JournalId;

                    await page.DisplayAlert("OK", $"Rechnung wurde gebucht.\nJournal: {journalId ?? "(unbekannt)"}", "OK");
                    // Reloading rebuilds the rows, so JournalId, and with it IsGebucht and the
                    // status text, match the store.
                    await LoadAsync();
                    return;
                }

                if (action == "Storno")
                {
                    if (!vm.IsGebucht)
                    {
                        await page.DisplayAlert("Hinweis", "Storno ist nur möglich, wenn die Rechnung gebucht ist.", "OK");
                        return;
                    }
                    if (vm.IsStorniert)
                    {
                        await page.DisplayAlert("Hinweis", "Rechnung ist bereits storniert.", "OK");
                        return;
                    }

                    // Bemerkung abfragen (optional)
                    var bemerkung = await page.DisplayPromptAsync(
                        "Rechnung stornieren",
                        $"Bemerkung (optional) für Storno von {(vm.Rechnungsnummer ?? vm.RechnungId)}:",
                        accept: "Stornieren",
                        cancel: "Abbrechen",
                        placeholder: "z.B. Falsch gebucht / Doppelrechnung",
                        maxLength: 200,
                        keyboard: null,
                        initialValue: "");

                    // A null result means the prompt was cancelled. An empty or blank remark is
                    // still accepted and is sent as null below.
                    if (bemerkung is null)
                        return;

                    var ok = await page.DisplayAlert(
                        "Storno wirklich durchführen?",
                        "Das Storno bucht den Lagerzugang aus der Rechnung wieder zurück.\n\nDas kann nicht rückgängig gemacht werden.",
                        "Ja", "Nein");

                    if (!ok) return;

                    await _store.StornoAsync(vm.RechnungId, string.IsNullOrWhiteSpace(bemerkung) ? null : bemerkung.Trim());

                    await page.DisplayAlert("OK", "Rechnung wurde storniert.", "OK");
                    await LoadAsync();
                    return;
                }

                if (action == "Löschen")
                {
                    if (vm.IsGebucht)
                    {
                        await page.DisplayAlert("Hinweis", "Gebuchte Rechnungen dürfen nicht gelöscht werden. Bitte STORNO verwenden.", "OK");
                        return;
                    }
                    if (vm.IsStorniert)
                    {
                        await page.DisplayAlert("Hinweis", "Stornierte Rechnungen dürfen nicht gelöscht werden.", "OK");
                        return;
                    }

                    var ok = await page.DisplayAlert(
                        "Löschen?",
                        $"Soll die Rechnung {(vm.Rechnungsnummer ?? vm.RechnungId)} wirklich gelöscht werden?\n\nDas kann nicht rückgängig gemacht werden.",
                        "Ja", "Nein");

                    if (!ok) return;

                    // The row disappears only after the delete call succeeds and the reload that
                    // follows runs.
                    await _store.DeleteAsync(vm.RechnungId);
                    await ShowAlertAsync("OK", "Rechnung gelöscht.");
                    await LoadAsync();
                    return;
                }
            }
            catch (Exception ex)
            {
                await ShowAlertAsync("Fehler", ex.Message);
            }
        }

        /// <summary>
        /// Every alert and action sheet here goes through this host page, not through the popup.
        /// </summary>
        private static Page? GetHostPage() => UiHost.GetHostPage();

        /// <summary>
        /// If there is no host page, the message is dropped without notice.
        /// </summary>
        private static async Task ShowAlertAsync(string title, string message)
        {
            var p = GetHostPage();
            if (p is not null)
                await p.DisplayAlert(title, message, "OK");
        }

        /// <summary>
        /// A read-only row built from one read DTO. Its text properties feed the list display.
        /// </summary>
        public sealed class RechnungListVm
        {
            public string RechnungId { get; }
            public string Typ { get; }
            public string? Rechnungsnummer { get; }
            public DateTime Rechnungsdatum { get; }
            public int BetragCent { get; }
            public string? Bestellnummer { get; }
            public string? JournalId { get; }

            public bool IsStorniert { get; }

            // Anzeigetexte (Null-sicher)
            public string StatusText => IsStorniert ? "Storniert" : (IsGebucht ? "Gebucht" : "Offen");

            public string RechnungsDatumText => Rechnungsdatum.ToString("dd.MM.yyyy");
            public string TypText => string.IsNullOrWhiteSpace(Typ) ? "" : Typ.Trim();
            public string BetragText => FormatEuro(BetragCent);

            public bool HasBestellnummer => !string.IsNullOrWhiteSpace(Bestellnummer);
            public string BestellnummerText => HasBestellnummer ? $"Bestellung: {Bestellnummer}" : "";

            /// <summary>
            /// Booked is derived only from a non-null JournalId. A journal_id of "null" therefore
            /// counts as open.
            /// </summary>
            public bool IsGebucht => !string.IsNullOrWhiteSpace(JournalId);

            public RechnungListVm(FireDB.Models.GetraenkeModels.GetraenkeRechnungReadDto dto)
            {
                // The id falls back to an empty string, so RechnungId is never null.
                RechnungId = NormalizeId(dto.rechnung_id) ?? "";
                Typ = (dto.rechnung_typ ?? "").Trim();
                Rechnungsnummer = NormalizeId(dto.rechnungsnummer);
                Rechnungsdatum = dto.rechnungsdatum;
                BetragCent = dto.rechnungsbetrag_cent;
                Bestellnummer = NormalizeId(dto.bestellnummer);
                JournalId = NormalizeId(dto.journal_id);
                // Only a value equal to true marks the row as cancelled.
                IsStorniert = dto.is_storniert == true;
            }

            /// <summary>
            /// Trims the input and returns null for blank text and for the literal words null, none
            /// or nil in any case, or a quoted "null". For example, "  NULL " becomes null and "
            /// R-5 " becomes "R-5".
            /// </summary>
            private static string? NormalizeId(string? s)
            {
                var v = (s ?? "").Trim();
                if (string.IsNullOrWhiteSpace(v)) return null;
                if (string.Equals(v, "null", StringComparison.OrdinalIgnoreCase)) return null;
                if (string.Equals(v, "none", StringComparison.OrdinalIgnoreCase)) return null;
                if (string.Equals(v, "nil", StringComparison.OrdinalIgnoreCase)) return null;
                if (string.Equals(v, "\"null\"", StringComparison.OrdinalIgnoreCase)) return null;
                return v;
            }

            private static string FormatEuro(int cent)
            {
                // Divides as a double and formats as de-DE currency, so 1999 cents becomes "19,99
                // €".
                var val = cent / 100.0;
                return val.ToString("C", System.Globalization.CultureInfo.GetCultureInfo("de-DE"));
            }
        }
    }
}
