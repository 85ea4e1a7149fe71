/*
 * Drives a popup for entering a drinks supplier invoice, either tied to an existing order or as a
 * cash purchase, and then optionally booking it. When the popup opens, articles, suppliers and
 * orders are loaded from the stores into the pickers. Picking an order prefills the supplier and
 * up to 15 fixed position rows, and every change to a row recomputes the invoice total in the
 * amount field. Saving builds a create DTO from the form and the non-empty rows, sends it to the
 * invoice store and keeps the returned ids, which decide whether the booking button is enabled.
 * Booking needs a prior save, asks for confirmation and closes the popup after the store returns.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

using Microsoft.Maui.Controls;

using CommunityToolkit.Maui.Views;

using FireDB.Models.GetraenkeModels;
using FireDB.Services;
using FireDB.Services.GetraenkeStore;

namespace FireDB.Views.Popups.GetraenkePopups;

public partial class Popup_GetraenkeRechnung : Popup
{
    private readonly GetraenkeRechnungenStore _rechnungen;
    private readonly IDataStoreStringId<GetraenkeArtikelReadDto, GetraenkeArtikelCreateDto, GetraenkeArtikelUpdateDto> _storeGetraenkeArtikel;
    private readonly IDataStoreStringId<GetraenkeLieferantReadDto, GetraenkeLieferantCreateDto, GetraenkeLieferantUpdateDto> _lieferantenStore;
    private readonly GetraenkeBestellungenStore _bestellungenStore;

    /// <summary>
    /// While true, RecalcRechnungsbetragFromPositionen returns at once; the order prefill sets it
    /// so the many Changed events raised while filling rows do not each recompute the total.
    /// </summary>
    private bool _suppressAutoSum;

    // Nach erfolgreichem Speichern zwischenspeichern
    private string? _createdRechnungId;
    /// <summary>
    /// Together with _createdRechnungId and _createdJournalId this is the only link between saving
    /// and booking: SetBuchenUiState and Buchen_Clicked read these three fields, and
    /// ResetBookingStateUi clears them before every load and save.
    /// </summary>
    private string? _createdRechnungsnummer;
    private string? _createdJournalId;

    /// <summary>
    /// Set only for the duration of the booking call, so a second click during the await is ignored
    /// and both buttons are disabled.
    /// </summary>
    private bool _isBusyBooking;

    // Um beim Wechsel nicht fremde Nummern zu überschreiben.
    private string? _lastAutoRechnungsnummer;

    public ObservableCollection<GetraenkeArtikelReadDto> Artikel { get; } = new();
    public ObservableCollection<GetraenkeLieferantReadDto> Lieferanten { get; } = new();
    public ObservableCollection<GetraenkeBestellungPickerDto> Bestellungen { get; } = new();

    public ObservableCollection<PositionVm> Positionen { get; } = new();

    public Popup_GetraenkeRechnung(
        GetraenkeRechnungenStore rechnungen,
        IDataStoreStringId<GetraenkeArtikelReadDto, GetraenkeArtikelCreateDto, GetraenkeArtikelUpdateDto> storeGetraenkeArtikel,
        IDataStoreStringId<GetraenkeLieferantReadDto, GetraenkeLieferantCreateDto, GetraenkeLieferantUpdateDto> lieferantenStore,
        GetraenkeBestellungenStore bestellungenStore)
    {
        InitializeComponent();

        _rechnungen = rechnungen;
        _storeGetraenkeArtikel = storeGetraenkeArtikel;
        _lieferantenStore = lieferantenStore;
        _bestellungenStore = bestellungenStore;

        // XAML bindings resolve against the popup itself, so Positionen and the other collections
        // are reachable by name.
        BindingContext = this;

        // 15 Positionen fix anlegen (für Mengen + EK)
        for (int i = 1; i <= 15; i++)
        {
            // Rows are numbered 1 to 15 so that prefilled positions can be matched by pos_nr, and
            // save sends PosNr as the position number.
            var pos = new PositionVm(i);
            // Every edit in any row, including Clear, raises Changed and so rewrites the amount
            // field; a total typed by hand is replaced the next time a row changes.
            pos.Changed += (_, __) => RecalcRechnungsbetragFromPositionen();
            Positionen.Add(pos);
        }
        CvPositionen.ItemsSource = Positionen;

        SwBestellung.Toggled += (_, __) => ApplyMode();
        // Choosing an order only prefills when the order switch is on; OnBestellungSelectedAsync
        // checks this itself.
        PkBestellung.SelectedIndexChanged += async (_, __) => await OnBestellungSelectedAsync();

        // Data is loaded on Opened rather than in the constructor because the loads are
        // asynchronous.
        Opened += async (_, _) => await LoadAsync();
    }

    private Page HostPage =>
        UiHost.GetHostPage() ?? throw new InvalidOperationException("Keine Host-Page gefunden (DisplayAlert).");

    private async Task LoadAsync()
    {
        try
        {
            // A reopened popup must not keep the ids of an invoice saved earlier, or the booking
            // button would stay enabled for it.
            ResetBookingStateUi();

            Artikel.Clear();
            foreach (var x in await _storeGetraenkeArtikel.GetAllAsync())
                Artikel.Add(x);

            Lieferanten.Clear();
            foreach (var x in await _lieferantenStore.GetAllAsync())
                Lieferanten.Add(x);

            Bestellungen.Clear();
            foreach (var x in await _bestellungenStore.GetBestellungenForPickerAsync())
                Bestellungen.Add(x);

            // The pickers get a list copy, so later changes to Bestellungen or Lieferanten do not
            // reach them until the next load.
            PkBestellung.ItemsSource = Bestellungen.ToList();
            PkBestellung.ItemDisplayBinding = new Binding(nameof(GetraenkeBestellungPickerDto.display));

            PkLieferant.ItemsSource = Lieferanten.ToList();
            PkLieferant.ItemDisplayBinding = new Binding(nameof(GetraenkeLieferantReadDto.display));

            // Runs after the pickers are filled so the enabled state of the order picker matches
            // the switch; the recalculation writes an initial total of 0,00.
            ApplyMode();
            RecalcRechnungsbetragFromPositionen();
        }
        catch (Exception ex)
        {
            await HostPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }

    private void ResetBookingStateUi()
    {
        _createdRechnungId = null;
        _createdRechnungsnummer = null;
        _createdJournalId = null;
        _isBusyBooking = false;

        SetBuchenUiState();
    }

    private void SetBuchenUiState()
    {
        // The button has three states: enabled with no journal id, a created invoice and no
        // booking in progress; labelled booked once a journal id exists; and labelled busy while
        // booking.
        var alreadyBooked = !string.IsNullOrWhiteSpace(_createdJournalId);
        var canBook = !string.IsNullOrWhiteSpace(_createdRechnungId) && !alreadyBooked && !_isBusyBooking;

        BtnRechnungBuchen.IsEnabled = canBook;
        BtnRechnungBuchen.Opacity = BtnRechnungBuchen.IsEnabled ? 1.0 : 0.6;

        if (_isBusyBooking)
            BtnRechnungBuchen.Text = "Buchen…";
        else if (alreadyBooked)
            BtnRechnungBuchen.Text = "Gebucht";
        else
            BtnRechnungBuchen.Text = "Rechnung buchen";

        // Saving is blocked during booking because Save_Clicked would clear the ids the running
        // booking relies on.
        BtnRechnungErfassen.IsEnabled = !_isBusyBooking;
        BtnRechnungErfassen.Opacity = BtnRechnungErfassen.IsEnabled ? 1.0 : 0.6;
    }

    private void ApplyMode()
    {
        var bestellungMode = SwBestellung.IsToggled;
        PkBestellung.IsEnabled = bestellungMode;
        PkBestellung.Opacity = bestellungMode ? 1.0 : 0.5;

        // Direkt beim Umschalten: falls Bestellung schon gewählt -> Nummer automatisch setzen
        if (bestellungMode && PkBestellung.SelectedItem is GetraenkeBestellungPickerDto b)
            ApplyAutoRechnungsnummer(b);

        // Wenn man in Barrechnung wechselt: Auto-Nr zurücksetzen (damit man keine alte R... im Feld hängen lässt)
        if (!bestellungMode)
        {
            _lastAutoRechnungsnummer = null;
            // Leaving order mode empties the number field whether it was generated or typed, since
            // cash invoices have no order number to derive it from.
            EnRechnungsnummer.Text = "";
        }
    }

    private async Task OnBestellungSelectedAsync()
    {
        if (!SwBestellung.IsToggled) return;
        if (PkBestellung.SelectedItem is not GetraenkeBestellungPickerDto b) return;

        ApplyAutoRechnungsnummer(b);

        try
        {
            // The number is set before this call, so it is filled even if loading the prefill
            // fails.
            var pre = await _bestellungenStore.PrefillFromBestellungAsync(b.bestellung_id);

            // Lieferant setzen (wenn vorhanden)
            if (!string.IsNullOrWhiteSpace(pre.getraenke_lieferid))
            {
                // If the prefilled supplier is not in the loaded list, the current supplier
                // selection is left unchanged.
                var lieferant = Lieferanten.FirstOrDefault(x => x.getraenke_lieferid == pre.getraenke_lieferid);
                if (lieferant != null)
                    PkLieferant.SelectedItem = lieferant;
            }

            _suppressAutoSum = true;
            try
            {
                // All rows are emptied first, so rows that the order does not mention end up blank
                // instead of keeping earlier input.
                foreach (var p in Positionen)
                    p.Clear();

                // Only the first 15 prefill entries are taken, and each lands in the row whose
                // PosNr equals its pos_nr; entries numbered outside 1 to 15 are skipped, and a
                // repeated pos_nr overwrites the earlier row.
                foreach (var src in (pre.positionen ?? new List<GetraenkeBestellungPrefillPositionDto>()).Take(15))
                {
                    var dst = Positionen.FirstOrDefault(x => x.PosNr == src.pos_nr);
                    if (dst == null) continue;

                    dst.MengeText = src.menge.ToString(CultureInfo.InvariantCulture);
                    // The price is shown in German format without trailing zeros, so ek_preis_cent
                    // 1250 becomes "12,5", which ParseEuroToCent reads back as 1250.
                    dst.EkEuroText = (src.ek_preis_cent / 100.0).ToString("0.##", CultureInfo.GetCultureInfo("de-DE"));

                    dst.IsManual = false;
                    dst.ManualArtikelText = "";

                    if (!string.IsNullOrWhiteSpace(src.getraenke_artikel_id))
                    {
                        var art = Artikel.FirstOrDefault(x => x.getraenke_artikel_id == src.getraenke_artikel_id);
                        // An article id not found in the loaded list yields null here, leaving the
                        // row without an article but with its quantity and price.
                        dst.SelectedArtikel = art;
                    }
                }
            }
            finally
            {
                _suppressAutoSum = false;
            }

            // One recalculation after the suppressed fill replaces the per-field recalculations.
            RecalcRechnungsbetragFromPositionen();
        }
        catch (Exception ex)
        {
            await HostPage.DisplayAlert("Fehler (Bestellung laden)", ex.Message, "OK");
        }
    }

    private async void Save_Clicked(object? sender, EventArgs e)
    {
        try
        {
            // Clears the ids of any earlier save first, so a save that fails leaves the booking
            // button disabled instead of pointing at an older invoice.
            ResetBookingStateUi();

            bool bestellungMode = SwBestellung.IsToggled;

            var dto = new GetraenkeRechnungCreateDto
            {
                rechnung_typ = bestellungMode ? "bestellung" : "bar",
                rechnungsnummer = (EnRechnungsnummer.Text ?? "").Trim(),
                rechnungsdatum = DateTime.Today,
                mwst_satz_bp = 1900
            };

            if (bestellungMode)
            {
                if (PkBestellung.SelectedItem is not GetraenkeBestellungPickerDto b)
                {
                    await HostPage.DisplayAlert("Hinweis", "Bitte eine Bestellung auswählen.", "OK");
                    return;
                }

                // The order fields are copied from the picker entry, not from the prefill, so they
                // are sent even if the prefill failed.
                dto.bestellung_id = b.bestellung_id;
                dto.bestellnummer = b.bestellnummer;
                dto.bestell_datum = b.bestell_datum?.Date;
            }

            if (PkLieferant.SelectedItem is GetraenkeLieferantReadDto l)
                dto.getraenke_lieferid = l.getraenke_lieferid;

            // The total comes from the amount field as displayed, so a value the user typed there
            // after the last row change is what gets saved.
            dto.rechnungsbetrag_cent = ParseEuroToCent(EnRechnungsbetrag.Text);

            foreach (var p in Positionen)
            {
                var menge = ParseInt(p.MengeText, 0);
                var ek = ParseEuroToCent(p.EkEuroText);

                var manualText = (p.ManualArtikelText ?? "").Trim();
                var hasManual = !string.IsNullOrWhiteSpace(manualText);

                // A row is sent only if it has an article, manual text, a positive quantity or a
                // positive price; fully blank rows are left out, so the posted list may have gaps
                // in pos_nr.
                if (p.SelectedArtikel != null || hasManual || menge > 0 || ek > 0)
                {
                    Dictionary<string, JsonElement>? snapshot = null;

                    string? artikelIdForService;

                    // A manual row sends no article id but a snapshot parsed from its free text; a
                    // row in neither mode with quantity or price sends null for both.
                    if (p.IsManual)
                    {
                        snapshot = BuildManualArtikelSnapshot(manualText);
                        artikelIdForService = null; // wichtig: nichts verlinken
                    }
                    else
                    {
                        artikelIdForService = p.SelectedArtikel?.getraenke_artikel_id;
                        snapshot = p.SelectedArtikel == null ? null : BuildArtikelSnapshot(p.SelectedArtikel);
                    }

                    dto.positionen.Add(new GetraenkeRechnungPositionDto
                    {
                        pos_nr = p.PosNr,
                        getraenke_artikel_id = artikelIdForService,
                        menge = menge,
                        ek_preis_cent = ek,
                        artikel_snapshot = snapshot
                    });
                }
            }

            var created = await _rechnungen.CreateAsync(dto);

            _createdRechnungId = created.rechnung_id;
            _createdRechnungsnummer = created.rechnungsnummer;
            // The create response may already carry a journal id, in which case the button
            // switches straight to the booked state and the message says so.
            _createdJournalId = created.journal_id;

            SetBuchenUiState();

            // The invoice number is shown when the store returned one, otherwise the invoice id.
            var nr = string.IsNullOrWhiteSpace(_createdRechnungsnummer) ? _createdRechnungId : _createdRechnungsnummer;

            if (!string.IsNullOrWhiteSpace(_createdJournalId))
            {
                await HostPage.DisplayAlert(
                    "Gespeichert",
                    $"Rechnung '{nr}' wurde angelegt und ist bereits gebucht.",
                    "OK");
            }
            else
            {
                await HostPage.DisplayAlert(
                    "Gespeichert",
                    $"Rechnung '{nr}' wurde angelegt.\n\nDu kannst sie jetzt direkt buchen (Kasse wird belastet).",
                    "OK");
            }

        }
        catch (Exception ex)
        {
            await HostPage.DisplayAlert("Fehler (Speichern)", ex.Message, "OK");
        }
    }

    private async void Buchen_Clicked(object? sender, EventArgs e)
    {
        // Guards in order: ignore clicks while a booking runs, require a saved invoice, and refuse
        // one that already has a journal id.
        if (_isBusyBooking)
            return;

        if (string.IsNullOrWhiteSpace(_createdRechnungId))
        {
            await HostPage.DisplayAlert("Hinweis", "Bitte zuerst die Rechnung erfassen.", "OK");
            return;
        }

        if (!string.IsNullOrWhiteSpace(_createdJournalId))
        {
            await HostPage.DisplayAlert("Info", "Diese Rechnung ist bereits gebucht.", "OK");
            SetBuchenUiState();
            return;
        }

        var nr = string.IsNullOrWhiteSpace(_createdRechnungsnummer) ? _createdRechnungId : _createdRechnungsnummer;

        var confirm = await HostPage.DisplayAlert(
            "Rechnung buchen",
            $"Soll die Rechnung '{nr}' jetzt gebucht werden?\n\nDie Getränkekasse wird entsprechend belastet.",
            "Ja, buchen",
            "Abbrechen");

        if (!confirm)
            return;

        try
        {
            // The busy flag is set only after the user confirms, so cancelling the dialog leaves
            // the buttons untouched.
            _isBusyBooking = true;
            SetBuchenUiState();

            var resp = await _rechnungen.BucheRechnungAsync(_createdRechnungId);

            // The journal id comes from the booking response; if the response or its journal is
            // null the field stays null.
            _createdJournalId = resp?.Journal?.JournalId;

            _isBusyBooking = false;
            SetBuchenUiState();

            await HostPage.DisplayAlert(
                "Gebucht",
                $"Rechnung '{nr}' wurde gebucht.\nJournal: {_createdJournalId}",
                "OK");

            // Closing is dispatched so it runs after the alert has been dismissed and this handler
            // has finished.
            Dispatcher.Dispatch(async () => await CloseAsync());
        }
        catch (Exception ex)
        {
            _isBusyBooking = false;
            SetBuchenUiState();

            await HostPage.DisplayAlert("Fehler (Buchen)", ex.Message, "OK");
        }
    }

    private void Cancel_Clicked(object? sender, EventArgs e)
    {
        Dispatcher.Dispatch(async () => await CloseAsync());
    }

    private void RecalcRechnungsbetragFromPositionen()
    {
        if (_suppressAutoSum)
            return;

        long totalCent = 0;

        foreach (var p in Positionen)
        {
            var menge = ParseInt(p.MengeText, 0);
            var ekCent = ParseEuroToCent(p.EkEuroText);

            // Rows with a zero, negative or unreadable quantity or price add nothing; the product
            // is taken in long so large rows do not overflow int before summing, e.g. 3 × 1250
            // cents adds 3750.
            if (ekCent > 0 && menge > 0)
                totalCent += (long)menge * ekCent;
        }

        // The total keeps its cents, written as ParseEuroToCent reads it first (de-DE).
        var totalEuro = totalCent / 100m;

        // The flag is set while writing the text so a recalculation triggered during the write
        // returns at once.
        _suppressAutoSum = true;
        try
        {
            EnRechnungsbetrag.Text = totalEuro.ToString("0.00", CultureInfo.GetCultureInfo("de-DE"));
        }
        finally
        {
            _suppressAutoSum = false;
        }
    }

    private void ApplyAutoRechnungsnummer(GetraenkeBestellungPickerDto b)
    {
        var bestellNr = (b.bestellnummer ?? "").Trim();
        if (string.IsNullOrWhiteSpace(bestellNr)) return;

        // An order number "B-17" gives "RB-17"; a number that is blank after trimming leaves the
        // field unchanged.
        var auto = "R" + bestellNr;

        var current = (EnRechnungsnummer.Text ?? "").Trim();

        // Nur setzen/überschreiben, wenn:
        // - leer
        // ODER das Feld noch der zuletzt auto-generierte Wert ist (also der User hat es nicht manuell geändert)
        if (string.IsNullOrWhiteSpace(current) ||
            (!string.IsNullOrWhiteSpace(_lastAutoRechnungsnummer) && current == _lastAutoRechnungsnummer))
        {
            EnRechnungsnummer.Text = auto;
            _lastAutoRechnungsnummer = auto;
        }
    }

    private static int ParseInt(string? s, int fallback)
    {
        var raw = (s ?? "").Trim();
        // Empty, whitespace or non-numeric input gives the fallback; callers pass 0, so such rows
        // count as no quantity.
        return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fallback;
    }

    private static int ParseEuroToCent(string? raw)
    {
        var s = (raw ?? "").Trim();
        // Tries German format, then invariant format, then bare digits; the result is whole cents,
        // rounded half away from zero.
        s = s.Replace("€", "").Trim();

        // 1) deutsches Format: 1.234,56 (nicht bei Punkt ohne Komma, z.B. "12.50")
        if (!(s.Contains('.') && !s.Contains(',')) && decimal.TryParse(
                s,
                NumberStyles.Number,
                CultureInfo.GetCultureInfo("de-DE"),
                out var dDe))
        {
            return (int)Math.Round(dDe * 100m, 0, MidpointRounding.AwayFromZero);
        }

        // 2) invariant: 1234.56
        if (decimal.TryParse(
                s,
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out var dInv))
        {
            return (int)Math.Round(dInv * 100m, 0, MidpointRounding.AwayFromZero);
        }

        // 3) Ganzzahl-Euro (z.B. "4" -> 4,00€ ; "12" -> 12,00€)
        var digitsOnly = new string(s.Where(char.IsDigit).ToArray());
        if (string.IsNullOrWhiteSpace(digitsOnly))
            return 0;

        if (!int.TryParse(digitsOnly, out var euroInt))
            return 0;

        // checked makes an amount too large for int cents throw OverflowException instead of
        // wrapping.
        return checked(euroInt * 100);
    }

    private static Dictionary<string, JsonElement> BuildArtikelSnapshot(GetraenkeArtikelReadDto a)
    {
        // Missing article fields become empty strings, so every snapshot has all four keys as JSON
        // strings.
        var json = JsonSerializer.Serialize(new
        {
            marke = a.getraenke_marke ?? "",
            name = a.getraenke_name ?? "",
            variante = a.getraenke_variante ?? "",
            groesse = a.getraenke_groesse ?? ""
        }, new JsonSerializerOptions(JsonSerializerDefaults.Web));

        // Clone copies each element out of the document, so the values stay usable after the using
        // declaration disposes it.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        return new Dictionary<string, JsonElement>
        {
            ["marke"] = root.GetProperty("marke").Clone(),
            ["name"] = root.GetProperty("name").Clone(),
            ["variante"] = root.GetProperty("variante").Clone(),
            ["groesse"] = root.GetProperty("groesse").Clone()
        };
    }

    private static Dictionary<string, JsonElement> BuildManualArtikelSnapshot(string? manualText)
    {
        // erwartet: "Marke • Name • Variante • Größe" (Variante/Größe optional)
        var (marke, name, variante, groesse) = ParseManualArtikelText(manualText);

        // Unlike the catalogue snapshot, this one also stores a manual flag and the raw text.
        var json = JsonSerializer.Serialize(new
        {
            marke,
            name,
            variante,
            groesse,
            manual = true,
            manual_text = manualText ?? ""
        }, new JsonSerializerOptions(JsonSerializerDefaults.Web));

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        return new Dictionary<string, JsonElement>
        {
            ["marke"] = root.GetProperty("marke").Clone(),
            ["name"] = root.GetProperty("name").Clone(),
            ["variante"] = root.GetProperty("variante").Clone(),
            ["groesse"] = root.GetProperty("groesse").Clone(),

            // optional, aber sehr nützlich zur Doku im Snapshot:
            ["manual"] = root.GetProperty("manual").Clone(),
            ["manual_text"] = root.GetProperty("manual_text").Clone()
        };
    }

    private static (string marke, string name, string variante, string groesse) ParseManualArtikelText(string? raw)
    {
        var s = (raw ?? "").Trim();
        if (string.IsNullOrWhiteSpace(s))
            return ("", "", "", "");

        // Only one separator is used, checked in the order •, ;, |, comma; "Brand; Cola; Zero;
        // 0,5l" splits on the semicolon and keeps "0,5l" whole, while a text with commas only
        // splits on every comma.
        string[] parts =
            s.Contains('•') ? s.Split('•') :
            s.Contains(';') ? s.Split(';') :
            s.Contains('|') ? s.Split('|') :
            s.Contains(',') ? s.Split(',') :
            new[] { s };

        // Blank parts are dropped, so "A••B" counts as two parts and later fields shift forward.
        var cleaned = parts
            .Select(x => (x ?? "").Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList();

        // Format: Marke • Name • Variante • Größe
        if (cleaned.Count >= 4) return (cleaned[0], cleaned[1], cleaned[2], cleaned[3]);

        // 3 Teile: Marke • Name • Größe (Variante leer)
        if (cleaned.Count == 3) return (cleaned[0], cleaned[1], "", cleaned[2]);

        // 2 Teile: Marke • Name (Variante/Größe leer)
        if (cleaned.Count == 2) return (cleaned[0], cleaned[1], "", "");

        // 1 Teil: nur Name
        return ("", cleaned[0], "", "");
    }

    /// <summary>
    /// One editable invoice row; its setters keep catalogue article and manual text mutually
    /// exclusive and raise Changed on every assignment, even when the value is unchanged.
    /// </summary>
    public sealed class PositionVm : BindableObject
    {
        private GetraenkeArtikelReadDto? _selectedArtikel;
        private bool _isManual;
        private string _manualArtikelText = "";

        private string _mengeText = "";
        private string _ekEuroText = "";

        public int PosNr { get; }
        public string Title => $"Position {PosNr}";

        public GetraenkeArtikelReadDto? SelectedArtikel
        {
            get => _selectedArtikel;
            set
            {
                _selectedArtikel = value;
                // Choosing an article switches the row out of manual mode and drops its free text;
                // assigning null keeps the manual state as it is.
                if (value != null)
                {
                    _isManual = false;
                    _manualArtikelText = "";
                    OnPropertyChanged(nameof(IsManual));
                    OnPropertyChanged(nameof(ManualArtikelText));
                }

                OnPropertyChanged(nameof(SelectedArtikel));
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool IsManual
        {
            get => _isManual;
            set
            {
                _isManual = value;
                // Turning manual mode on drops the article; turning it off keeps the manual text.
                if (_isManual)
                {
                    _selectedArtikel = null;
                    OnPropertyChanged(nameof(SelectedArtikel));
                }

                OnPropertyChanged(nameof(IsManual));
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }

        public string ManualArtikelText
        {
            get => _manualArtikelText;
            set
            {
                _manualArtikelText = value;
                // Typing non-blank text switches the row to manual mode and drops the article;
                // blank text leaves the mode unchanged.
                if (!string.IsNullOrWhiteSpace(_manualArtikelText) && !_isManual)
                {
                    _isManual = true;
                    _selectedArtikel = null;
                    OnPropertyChanged(nameof(SelectedArtikel));
                    OnPropertyChanged(nameof(IsManual));
                }

                OnPropertyChanged(nameof(ManualArtikelText));
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }

        public string MengeText
        {
            get => _mengeText;
            set { _mengeText = value; OnPropertyChanged(nameof(MengeText)); Changed?.Invoke(this, EventArgs.Empty); }
        }

        public string EkEuroText
        {
            get => _ekEuroText;
            set { _ekEuroText = value; OnPropertyChanged(nameof(EkEuroText)); Changed?.Invoke(this, EventArgs.Empty); }
        }

        public event EventHandler? Changed;

        public PositionVm(int posNr)
        {
            PosNr = posNr;
        }

        /// <summary>
        /// Fields are written directly so the setters' cross-resets do not run, then every property
        /// is announced and Changed fires once instead of five times.
        /// </summary>
        public void Clear()
        {
            _selectedArtikel = null;

            _isManual = false;
            _manualArtikelText = "";

            _mengeText = "";
            _ekEuroText = "";

            OnPropertyChanged(nameof(SelectedArtikel));
            OnPropertyChanged(nameof(IsManual));
            OnPropertyChanged(nameof(ManualArtikelText));
            OnPropertyChanged(nameof(MengeText));
            OnPropertyChanged(nameof(EkEuroText));

            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
