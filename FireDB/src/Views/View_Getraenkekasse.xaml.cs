/*
 * Builds the drinks cash-box screen: it shows the cash-box balance, splits the journal lines of
 * that box into incoming (Zugänge) and outgoing (Abgänge) lists, and lets the user post deposits,
 * withdrawals and member transactions. LoadAsync is the central path: it fills member caches, gets
 * or creates the cash box, reads its balance, invoices and journal, then maps each journal line by
 * its meta "kind" and sign to a display row. Every button and overlay action ends by calling
 * LoadAsync again, so the lists and balance are always rebuilt from the stores rather than
 * patched. The view binds to itself, so property-change notifications on the overlay properties
 * drive the XAML.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using CommunityToolkit.Maui.Extensions;
using FireDB.Helpers;
using FireDB.Models;
using FireDB.Models.GetraenkeModels;
using FireDB.Services;
using FireDB.Services.GetraenkeStore;
using FireDB.Views.Popups.GetraenkePopups;

namespace FireDB.Views;

public partial class View_Getraenkekasse : ContentView
{
    /// <summary>
    /// Used only to show alerts and popups; all error reporting in this view goes through it.
    /// </summary>
    private readonly MainPage _mainPage;
    private readonly GetraenkeRechnungenStore _rechnungenStore;
    private readonly GetraenkeKasseStore _kasseStore;
    /// <summary>
    /// Resolved through ServiceHelper in the constructor rather than passed in like the other two
    /// stores.
    /// </summary>
    private readonly QuavivelMemberHttpStore _memberStore;
    /// <summary>
    /// Maps a trimmed member id to its display name; lookups ignore case, so "ab12" and "AB12"
    /// share one entry.
    /// </summary>
    private readonly Dictionary<string, string> _mitgliedNameCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Account id of the cash box; null until the first LoadAsync has run GetOrCreateKasseAsync.
    /// </summary>
    private string? _kasseKontoId;
    /// <summary>
    /// Last balance read from the store; SaldoText formats it, and only LoadAsync changes it.
    /// </summary>
    private decimal _saldo;

    // Overlays
    private bool _isEinzahlungAufKontoOpen;
    /// <summary>
    /// The two overlay flags are independent, but both send handlers and Cancel share the same
    /// input fields below.
    /// </summary>
    private bool _isGuthabenAnMitgliedOpen;

    // Overlay Felder
    private MitgliedVm? _selectedOverlayMitglied;
    /// <summary>
    /// Subject text passed as "betreff" to the store; the setters turn null into an empty string,
    /// so the stores never receive null from here.
    /// </summary>
    private string _overlayBetreff = "";
    private string _overlayBetragText = "";

    public bool IsEinzahlungAufKontoOpen
    {
        get => _isEinzahlungAufKontoOpen;
        set { _isEinzahlungAufKontoOpen = value; OnPropertyChanged(); }
    }

    public bool IsGuthabenAnMitgliedOpen
    {
        get => _isGuthabenAnMitgliedOpen;
        set { _isGuthabenAnMitgliedOpen = value; OnPropertyChanged(); }
    }

    public MitgliedVm? SelectedOverlayMitglied
    {
        get => _selectedOverlayMitglied;
        set { _selectedOverlayMitglied = value; OnPropertyChanged(); }
    }

    public string OverlayBetreff
    {
        get => _overlayBetreff;
        // Coalescing null keeps the value non-null even if a binding writes null, for example when
        // an Entry is cleared.
        set { _overlayBetreff = value ?? ""; OnPropertyChanged(); }
    }

    public string OverlayBetragText
    {
        get => _overlayBetragText;
        set { _overlayBetragText = value ?? ""; OnPropertyChanged(); }
    }

    /// <summary>
    /// Uses German currency format regardless of device culture, e.g. 12.5m becomes "12,50 €";
    /// LoadAsync raises the change notification for it by name because it has no setter.
    /// </summary>
    public string SaldoText => _saldo.ToString("C", CultureInfo.GetCultureInfo("de-DE"));

    // ✅ Zugänge / Abgänge
    public ObservableCollection<EntryVm> Zugänge { get; } = new();
    public ObservableCollection<EntryVm> Abgänge { get; } = new();

    // ✅ Mitglieder für Overlays
    public ObservableCollection<MitgliedVm> Mitglieder { get; } = new();

    /// <summary>
    /// Only sets up fields and bindings; no data is fetched until the Loaded event fires.
    /// </summary>
    public View_Getraenkekasse(
        MainPage mainPage,
        GetraenkeRechnungenStore rechnungenStore,
        GetraenkeKasseStore kasseStore)
    {
        InitializeComponent();

        _mainPage = mainPage;
        _rechnungenStore = rechnungenStore;
        _kasseStore = kasseStore;

        // The member store comes from the service container at construction time, so it must be
        // registered before this view is created.
        _memberStore = ServiceHelper.GetRequiredService<QuavivelMemberHttpStore>();

        // Binding to the view itself is what makes the XAML see Zugänge, Abgänge, Mitglieder,
        // SaldoText and the overlay properties.
        BindingContext = this;

        // LoadAsync runs whenever Loaded is raised, so data is re-read each time the view is
        // attached.
        Loaded += View_Loaded;
    }

    /// <summary>
    /// Errors are caught here because an exception leaving an async void handler cannot be awaited
    /// by any caller and would surface on the UI context instead.
    /// </summary>
    private async void View_Loaded(object? sender, EventArgs e)
    {
        try { await LoadAsync(); }
        catch (Exception ex) { await _mainPage.DisplayAlert("Fehler", ex.Message, "OK"); }
    }

    // ------------------------------------------------------------
    // Laden
    // ------------------------------------------------------------
    private async Task LoadAsync()
    {
        // The member caches are filled first so that the name lookups inside the journal loop can
        // usually be answered without another store call.
        await EnsureMitgliedCacheAsync();
        await EnsureMitgliederForOverlayAsync();

        // The cash-box account id must be known before the balance and journal can be read, so
        // these calls stay in this order.
        var kasse = await _kasseStore.GetOrCreateKasseAsync();
        _kasseKontoId = kasse.KontoId;

        var s = await _kasseStore.GetSaldoAsync(_kasseKontoId);
        _saldo = s.SaldoEur;
        OnPropertyChanged(nameof(SaldoText));

        var rechnungen = await _rechnungenStore.GetAllAsync();
        // Invoices are keyed by trimmed id so the journal meta "rechnung_id" can be matched later;
        // two invoices with the same trimmed id would make ToDictionary throw, which ends the load
        // in the caller's alert.
        var rechnungById = rechnungen
            .Where(r => !string.IsNullOrWhiteSpace(r.rechnung_id))
            .ToDictionary(r => r.rechnung_id.Trim(), r => r);

        var journal = await _kasseStore.GetKontoJournalAsync(_kasseKontoId);

        // The lists are cleared only after all store reads above succeeded, so a failed fetch
        // leaves the previous rows on screen.
        Zugänge.Clear();
        Abgänge.Clear();

        foreach (var z in journal)
        {
            if (z == null) continue;
            // Zero amounts are skipped, so every remaining line is strictly positive or strictly
            // negative and always lands in one of the two lists.
            if (z.AmountEur == 0) continue;

            decimal amt = z.AmountEur;

            bool isPositive = amt > 0;
            bool isNegative = amt < 0;

            // Meta values are read as trimmed strings, with missing keys becoming empty; kind is
            // lowercased once here, and the Is…Kind helpers normalize it again.
            var kindRaw = (TryGetMeta(z.MetaJson, "kind") ?? "").Trim();
            var kind = kindRaw.ToLowerInvariant();

            var rechnungId = (TryGetMeta(z.MetaJson, "rechnung_id") ?? "").Trim();

            var mitgliedNameFromMeta = (TryGetMeta(z.MetaJson, "mitglied_name") ?? "").Trim();
            var mitgliedIdFromMeta = (TryGetMeta(z.MetaJson, "mitglied_id") ?? "").Trim();

            var beschreibungFromMeta = (TryGetMeta(z.MetaJson, "beschreibung") ?? "").Trim();

            // The date comes from the meta, not from a journal timestamp, so lines without "datum"
            // or "verbrauch_datum" show an empty date.
            var datumText = GetDatumText(z);

            // ----------------------------
            // EINZAHLUNG (Kasse) -> Zugänge
            // ----------------------------
            if (IsEinzahlungKind(kind) && isPositive)
            {
                // Each recognized kind matches only with the expected sign; a positive "entnahme"
                // or a negative "einzahlung", for instance, falls through to the generic fallback
                // at the end of the loop.
                string title = "Einzahlung";
                string? sub = null;

                // ResolveMitgliedNamePreferMetaAsync always returns text, so a deposit with no
                // member meta still shows the subtitle "Mitglied (unbekannt)".
                string? name = await ResolveMitgliedNamePreferMetaAsync(
                    mitgliedNameFromMeta,
                    mitgliedIdFromMeta,
                    beschreibungFromMeta
                );

                if (!string.IsNullOrWhiteSpace(name))
                    sub = name;

                Zugänge.Add(new EntryVm(
                    title: title,
                    datumText: datumText,
                    subTitle: BuildSubtitle(sub),
                    betragEur: Math.Abs(amt)
                ));

                continue;
            }

            // ----------------------------
            // KELLERVERBRAUCH (Zugang)
            // ----------------------------
            if (IsVerbrauchKind(kind) && isPositive)
            {
                // A positive "verbrauch" line is a sale into the cash box and is listed as income
                // with the resolved member name.
                string title = "Verkauf";

                string? sub = null;
                var name = await ResolveMitgliedNamePreferMetaAsync(
                    mitgliedNameFromMeta,
                    mitgliedIdFromMeta,
                    beschreibungFromMeta
                );

                if (!string.IsNullOrWhiteSpace(name))
                    sub = name;

                Zugänge.Add(new EntryVm(
                    title: title,
                    datumText: datumText,
                    subTitle: BuildSubtitle(sub),
                    betragEur: Math.Abs(amt)
                ));

                continue;
            }

            // ----------------------------
            // EINZAHLUNG AUF MITGLIEDSKONTO (Zugang)
            // ----------------------------
            if (IsEinzahlungMitgliedKind(kind) && isPositive)
            {
                string title = "Einzahlung auf Konto";

                var name = await ResolveMitgliedNamePreferMetaAsync(
                    mitgliedNameFromMeta,
                    mitgliedIdFromMeta,
                    beschreibungFromMeta
                );

                // The description is appended after the name with " · "; because the description
                // is also the name fallback, a line with no name or id meta shows it twice, e.g.
                // "Spende · Spende".
                string? sub = string.IsNullOrWhiteSpace(beschreibungFromMeta)
                    ? name
                    : $"{name} · {beschreibungFromMeta}";

                Zugänge.Add(new EntryVm(
                    title: title,
                    datumText: datumText,
                    subTitle: BuildSubtitle(sub),
                    betragEur: Math.Abs(amt)
                ));

                continue;
            }

            // ----------------------------
            // KASSE ENTNAHME (Abgänge)
            // ----------------------------
            if (IsEntnahmeKind(kind) && isNegative)
            {
                string title = "Entnahme";

                // Withdrawals show only the description; member meta is not consulted for this
                // kind.
                string? sub = string.IsNullOrWhiteSpace(beschreibungFromMeta) ? null : beschreibungFromMeta;

                Abgänge.Add(new EntryVm(
                    title: title,
                    datumText: datumText,
                    subTitle: BuildSubtitle(sub),
                    betragEur: Math.Abs(amt)
                ));

                continue;
            }

            // ----------------------------
            // RECHNUNG (Abgang)
            // ----------------------------
            if (IsRechnungKind(kind) && isNegative)
            {
                // Any kind starting with "rechnung" matches; the invoice number and date come from
                // the invoice store, with the raw id as the title when the invoice is not found,
                // e.g. id " R-7 " unknown gives "Rechnung R-7" and no date.
                var (rechnungNo, rechnungDatum) = ResolveRechnungAnzeige(rechnungId, rechnungById);

                string title = $"Rechnung {rechnungNo}";

                string? sub = null;
                if (!string.IsNullOrWhiteSpace(rechnungDatum))
                    sub = $"Datum: {rechnungDatum}";

                if (!string.IsNullOrWhiteSpace(beschreibungFromMeta))
                    sub = string.IsNullOrWhiteSpace(sub) ? beschreibungFromMeta : $"{sub} · {beschreibungFromMeta}";

                Abgänge.Add(new EntryVm(
                    title: title,
                    datumText: datumText,
                    subTitle: BuildSubtitle(sub),
                    betragEur: Math.Abs(amt)
                ));

                continue;
            }

            // ----------------------------
            // GUTHABEN AN MITGLIED (Abgang)
            // ----------------------------
            if (IsGuthabenAnMitgliedKind(kind) && isNegative)
            {
                string title = "Guthaben an Mitglied";

                var name = await ResolveMitgliedNamePreferMetaAsync(
                    mitgliedNameFromMeta,
                    mitgliedIdFromMeta,
                    beschreibungFromMeta
                );

                // The subtitle is built the same way as for deposits to a member account, so a
                // payout shows as "Name · Betreff" when a description exists.
                string? sub = string.IsNullOrWhiteSpace(beschreibungFromMeta)
                    ? name
                    : $"{name} · {beschreibungFromMeta}";

                Abgänge.Add(new EntryVm(
                    title: title,
                    datumText: datumText,
                    subTitle: BuildSubtitle(sub),
                    betragEur: Math.Abs(amt)
                ));

                continue;
            }

            // Fallback: positiv => Zugänge, negativ => Abgänge
            if (isPositive)
            {
                // The fallback shows the raw lowercased kind as subtitle, so unknown or
                // sign-mismatched lines stay visible instead of being dropped.
                string title = "Zugang";
                string? sub = !string.IsNullOrWhiteSpace(kind) ? kind : null;

                if (!string.IsNullOrWhiteSpace(beschreibungFromMeta))
                    sub = string.IsNullOrWhiteSpace(sub) ? beschreibungFromMeta : $"{sub} · {beschreibungFromMeta}";

                Zugänge.Add(new EntryVm(
                    title: title,
                    datumText: datumText,
                    subTitle: BuildSubtitle(sub),
                    betragEur: Math.Abs(amt)
                ));
            }
            else
            {
                string title = "Abgang";
                string? sub = !string.IsNullOrWhiteSpace(kind) ? kind : null;

                if (!string.IsNullOrWhiteSpace(beschreibungFromMeta))
                    sub = string.IsNullOrWhiteSpace(sub) ? beschreibungFromMeta : $"{sub} · {beschreibungFromMeta}";

                Abgänge.Add(new EntryVm(
                    title: title,
                    datumText: datumText,
                    subTitle: BuildSubtitle(sub),
                    betragEur: Math.Abs(amt)
                ));
            }
        }
    }

    // ------------------------------------------------------------
    // HILFSMETHODEN
    // ------------------------------------------------------------

    private async Task<string?> ResolveMitgliedNamePreferMetaAsync(
        string? mitgliedName,
        string? mitgliedId,
        string? fallbackBeschreibung)
    {
        // Resolution order is: name from meta, then a lookup by member id, then the description,
        // then a fixed placeholder; only the id step can call the store.
        if (!string.IsNullOrWhiteSpace(mitgliedName))
            return mitgliedName.Trim();

        if (!string.IsNullOrWhiteSpace(mitgliedId))
            return await ResolveMitgliedNameAsync(mitgliedId);

        if (!string.IsNullOrWhiteSpace(fallbackBeschreibung))
            return fallbackBeschreibung.Trim();

        return "Mitglied (unbekannt)";
    }

    /// <summary>
    /// A manual reload uses the same path as the Loaded event.
    /// </summary>
    private async void Reload_Clicked(object? sender, EventArgs e)
    {
        try { await LoadAsync(); }
        catch (Exception ex) { await _mainPage.DisplayAlert("Fehler", ex.Message, "OK"); }
    }

    /// <summary>
    /// The popup is awaited until it closes, and the view reloads afterwards whether or not
    /// anything was posted.
    /// </summary>
    private async void Einzahlung_Clicked(object? sender, EventArgs e)
    {
        try
        {
            await _mainPage.ShowPopupAsync(new Popup_KasseEinzahlung(_kasseStore));
            await LoadAsync();
        }
        catch (Exception ex) { await _mainPage.DisplayAlert("Fehler", ex.Message, "OK"); }
    }

    private async void Entnahme_Clicked(object? sender, EventArgs e)
    {
        try
        {
            await _mainPage.ShowPopupAsync(new Popup_KasseEntnahme(_kasseStore));
            await LoadAsync();
        }
        catch (Exception ex) { await _mainPage.DisplayAlert("Fehler", ex.Message, "OK"); }
    }

    // -----------------------------------------
    // ✅ Overlays öffnen
    // -----------------------------------------
    private void EinzahlungAufKonto_Clicked(object? sender, EventArgs e)
    {
        ResetOverlayInputs();
        IsEinzahlungAufKontoOpen = true;
    }

    private void GuthabenAnMitglied_Clicked(object? sender, EventArgs e)
    {
        ResetOverlayInputs();
        IsGuthabenAnMitgliedOpen = true;
    }

    /// <summary>
    /// Cancel closes both overlays; inputs stay as they are until ResetOverlayInputs runs on the
    /// next open.
    /// </summary>
    private void OverlayCancel_Clicked(object? sender, EventArgs e)
    {
        IsEinzahlungAufKontoOpen = false;
        IsGuthabenAnMitgliedOpen = false;
    }

    // -----------------------------------------
    // ✅ Senden: Einzahlung auf Mitgliedskonto
    // -----------------------------------------
    private async void OverlayEinzahlungAufKontoSend_Clicked(object? sender, EventArgs e)
    {
        // The member is checked first, so with both member and amount missing the user sees only
        // the member hint.
        if (SelectedOverlayMitglied == null)
        {
            await _mainPage.DisplayAlert("Hinweis", "Bitte Mitglied auswählen.", "OK");
            return;
        }

        // Zero, negative and unparsable amounts are rejected before any store call; TryParseMoney
        // returns false for empty input.
        if (!TryParseMoney(OverlayBetragText, out var betrag) || betrag <= 0)
        {
            await _mainPage.DisplayAlert("Hinweis", "Bitte gültigen Einzahlungsbetrag eingeben.", "OK");
            return;
        }

        try
        {
            // On success the overlay closes and the view reloads; if the store throws, the overlay
            // stays open with its inputs so the user can retry.
            await _kasseStore.EinzahlungAufKontoAsync(
                mitgliedId: SelectedOverlayMitglied.MitgliedId,
                betragEur: betrag,
                betreff: OverlayBetreff
            );

            IsEinzahlungAufKontoOpen = false;
            await LoadAsync();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }

    // -----------------------------------------
    // ✅ Senden: Guthaben an Mitglied
    // -----------------------------------------
    private async void OverlayGuthabenAnMitgliedSend_Clicked(object? sender, EventArgs e)
    {
        if (SelectedOverlayMitglied == null)
        {
            await _mainPage.DisplayAlert("Hinweis", "Bitte Mitglied auswählen.", "OK");
            return;
        }

        if (!TryParseMoney(OverlayBetragText, out var betrag) || betrag <= 0)
        {
            await _mainPage.DisplayAlert("Hinweis", "Bitte gültigen Guthabenbetrag eingeben.", "OK");
            return;
        }

        // Unlike the deposit overlay, the payout asks for confirmation, showing the amount in
        // German currency format; answering "Abbrechen" leaves the overlay open.
        bool ok = await _mainPage.DisplayAlert(
            "Bestätigen",
            $"Guthaben an {SelectedOverlayMitglied.DisplayName} auszahlen?\nBetrag: {betrag.ToString("C", CultureInfo.GetCultureInfo("de-DE"))}",
            "Ja",
            "Abbrechen");

        if (!ok) return;

        try
        {
            await _kasseStore.GuthabenAnMitgliedAsync(
                mitgliedId: SelectedOverlayMitglied.MitgliedId,
                betragEur: betrag,
                betreff: OverlayBetreff
            );

            IsGuthabenAnMitgliedOpen = false;
            await LoadAsync();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }

    // -----------------------------------------
    // ✅ Overlay Helpers
    // -----------------------------------------
    private void ResetOverlayInputs()
    {
        // Preselects the first member in surname order; if the member list is empty the selection
        // is null and both send handlers stop at the member check.
        SelectedOverlayMitglied = Mitglieder.FirstOrDefault();
        OverlayBetreff = "";
        OverlayBetragText = "";
    }

    /// <summary>
    /// A value with a dot and no comma, such as "12.50", is read with the invariant culture first
    /// and gives 12.50. Otherwise German format is tried first, so "1.234,56" reads as 1234.56.
    /// Currency symbols and surrounding signs are also accepted.
    /// </summary>
    private static bool TryParseMoney(string? s, out decimal value)
    {
        value = 0m;
        if (string.IsNullOrWhiteSpace(s)) return false;

        var de = CultureInfo.GetCultureInfo("de-DE");
        var inv = CultureInfo.InvariantCulture;

        var t = s.Trim();
        // The invariant parse is tried only for text with a dot and no comma; "1.234" therefore
        // becomes 1234 rather than 1.234 under German rules.
        if (t.Contains('.') && !t.Contains(',') && decimal.TryParse(t, NumberStyles.Any, inv, out value))
            return true;

        // NumberStyles.Any allows currency symbols, signs, thousands separators and exponents, so
        // "12,50 €" and "-3,00" parse; the minus case is then rejected by the callers' betrag <= 0
        // check.
        if (decimal.TryParse(s.Trim(), NumberStyles.Any, de, out value))
            return true;

        // The last attempt covers text such as "1,234.56" with both separators, which the German
        // parse rejects because the comma comes before the dot.
        if (decimal.TryParse(s.Trim(), NumberStyles.Any, inv, out value))
            return true;

        return false;
    }

    // -----------------------------------------
    // Mitglieder-Cache / Overlay Liste
    // -----------------------------------------
    private async Task EnsureMitgliedCacheAsync()
    {
        // The cache is filled only once, when it is still empty; later misses are handled by
        // ResolveMitgliedNameAsync one id at a time.
        if (_mitgliedNameCache.Count > 0) return;

        try
        {
            // Any exception while reading or processing the summaries is caught and ignored, so
            // LoadAsync continues with whatever entries were added before the failure.
            var summaries = await _memberStore.GetSummariesAsync();

            foreach (var m in summaries)
            {
                var id = (m.MitgliedId ?? "").Trim();
                if (string.IsNullOrWhiteSpace(id)) continue;

                // Display name wins; otherwise first and last name are joined and trimmed, and
                // when both are empty the name becomes "Mitglied " plus the id.
                var name = string.IsNullOrWhiteSpace(m.DisplayName)
                    ? (m.Vorname + " " + m.Nachname).Trim()
                    : m.DisplayName.Trim();

                if (string.IsNullOrWhiteSpace(name))
                    name = "Mitglied " + id;

                // The indexer overwrites instead of throwing, so duplicate ids keep the last
                // summary's name.
                _mitgliedNameCache[id] = name;
            }

            return;
        }
        catch { }
    }

    private async Task EnsureMitgliederForOverlayAsync()
    {
        // The picker list is built once; unlike the name cache, a failure here is not caught and
        // ends LoadAsync in the caller's alert.
        if (Mitglieder.Count > 0) return;

        var summaries = await _memberStore.GetSummariesAsync();

        // Sorted by last name, then first name, so ResetOverlayInputs preselects the first member
        // in that order.
        foreach (var m in summaries
            .OrderBy(x => x.Nachname)
            .ThenBy(x => x.Vorname))
        {
            var id = (m.MitgliedId ?? "").Trim();
            if (string.IsNullOrWhiteSpace(id)) continue;

            var name = string.IsNullOrWhiteSpace(m.DisplayName)
                ? (m.Vorname + " " + m.Nachname).Trim()
                : m.DisplayName.Trim();

            if (string.IsNullOrWhiteSpace(name))
                name = "Mitglied " + id;

            Mitglieder.Add(new MitgliedVm
            {
                MitgliedId = id,
                DisplayName = name
            });
        }
    }

    private async Task<string> ResolveMitgliedNameAsync(string mitgliedId)
    {
        if (string.IsNullOrWhiteSpace(mitgliedId))
            return "Mitglied (unbekannt)";

        var key = mitgliedId.Trim();

        // A cache hit avoids the store call; the key is trimmed and matched without regard to
        // case.
        if (_mitgliedNameCache.TryGetValue(key, out var cached))
            return cached;

        // On a miss all summaries are fetched again and searched for the id.
        var summaries = await _memberStore.GetSummariesAsync();

        var hit = summaries.FirstOrDefault(x =>
            string.Equals(x.MitgliedId, key, StringComparison.OrdinalIgnoreCase));

        // An unknown id is not cached, so the next journal line with that id repeats the store
        // lookup.
        if (hit == null)
            return "Mitglied " + key;

        var name = string.IsNullOrWhiteSpace(hit.DisplayName)
            ? (hit.Vorname + " " + hit.Nachname).Trim()
            : hit.DisplayName.Trim();

        if (string.IsNullOrWhiteSpace(name))
            name = "Mitglied " + key;

        // Found names are cached so later lines with the same id resolve without the store.
        _mitgliedNameCache[key] = name;
        return name;
    }

    // -----------------------------------------
    // Mapping / Rechnungslogik
    // -----------------------------------------
    private static string? TryGetMeta(Dictionary<string, object?>? meta, string key)
    {
        // Returns null for a missing dictionary, a missing key or a null value; callers coalesce
        // this to an empty string.
        if (meta == null) return null;
        if (!meta.TryGetValue(key, out var v) || v == null) return null;
        // Non-string values are turned into text with ToString, so a numeric id in the meta is
        // matched as its text form.
        return v.ToString();
    }

    /// <summary>
    /// Prefix match: any kind beginning with "rechnung" counts as an invoice.
    /// </summary>
    private static bool IsRechnungKind(string kind)
        => (kind ?? "").Trim().ToLowerInvariant().StartsWith("rechnung");

    /// <summary>
    /// Both the plain and the "kasse_"-prefixed kind names are accepted for cash deposits; the
    /// withdrawal check below does the same.
    /// </summary>
    private static bool IsEinzahlungKind(string kind)
    {
        var k = (kind ?? "").Trim().ToLowerInvariant();
        return k == "einzahlung" || k == "kasse_einzahlung";
    }

    private static bool IsEntnahmeKind(string kind)
    {
        var k = (kind ?? "").Trim().ToLowerInvariant();
        return k == "kasse_entnahme" || k == "entnahme";
    }

    private static bool IsVerbrauchKind(string kind)
        => (kind ?? "").Trim().ToLowerInvariant() == "verbrauch";

    private static bool IsEinzahlungMitgliedKind(string kind)
        => (kind ?? "").Trim().ToLowerInvariant() == "einzahlung_mitglied";

    private static bool IsGuthabenAnMitgliedKind(string kind)
        => (kind ?? "").Trim().ToLowerInvariant() == "guthaben_an_mitglied";

    private static (string rechnungNo, string? rechnungDatum) ResolveRechnungAnzeige(
        string? rechnungId,
        Dictionary<string, GetraenkeRechnungReadDto> map)
    {
        if (string.IsNullOrWhiteSpace(rechnungId))
            return ("(unbekannt)", null);

        // When the id is unknown to the invoice store, the trimmed id itself is shown and the date
        // is left out.
        if (!map.TryGetValue(rechnungId.Trim(), out var r) || r == null)
            return (rechnungId.Trim(), null);

        // The invoice number is preferred; the invoice id is used when the number is blank.
        var no = string.IsNullOrWhiteSpace(r.rechnungsnummer) ? r.rechnung_id : r.rechnungsnummer;

        // The invoice date is formatted with the current culture, but the "dd.MM.yyyy" pattern
        // with dots gives the German form in common cultures.
        var datum = r.rechnungsdatum.ToString("dd.MM.yyyy");

        return (no ?? rechnungId.Trim(), datum);
    }

    /// <summary>
    /// Trims a non-blank subtitle and turns null or whitespace into an empty string, so rows never
    /// carry a null subtitle.
    /// </summary>
    private static string BuildSubtitle(string? extra = null)
    {
        if (!string.IsNullOrWhiteSpace(extra))
            return extra.Trim();

        return "";
    }

    private static string GetDatumText(GetraenkeJournalZeileReadDto z)
    {
        var meta = z.MetaJson;

        // manche Events speichern ISO im datum-Feld
        var d = TryGetMeta(meta, "datum");
        // "datum" takes precedence over "verbrauch_datum"; only when it is missing or blank is the
        // consumption date used.
        if (!string.IsNullOrWhiteSpace(d))
            return FormatIsoDate(d);

        var vd = TryGetMeta(meta, "verbrauch_datum");
        if (!string.IsNullOrWhiteSpace(vd))
            return FormatIsoDate(vd);

        return "";
    }

    private static string FormatIsoDate(string raw)
    {
        // Parsing uses the invariant culture and assumes local time, so an ISO value in yyyy-MM-dd
        // form comes out as dd.MM.yyyy.
        if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dt))
            return dt.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("de-DE"));

        // Text that cannot be parsed is shown unchanged rather than hidden.
        return raw;
    }

    // -----------------------------------------
    // ViewModels
    // -----------------------------------------
    public sealed class EntryVm
    {
        /// <summary>
        /// One immutable display row; LoadAsync always passes the absolute amount, so BetragEur is
        /// never negative.
        /// </summary>
        public string Title { get; }
        public string DatumText { get; }
        public string SubTitle { get; }
        public decimal BetragEur { get; }

        /// <summary>
        /// Formatted in German currency like SaldoText, independent of the device culture.
        /// </summary>
        public string BetragText => BetragEur.ToString("C", CultureInfo.GetCultureInfo("de-DE"));

        /// <summary>
        /// Null date or subtitle text becomes an empty string; the title is stored as given.
        /// </summary>
        public EntryVm(string title, string datumText, string subTitle, decimal betragEur)
        {
            Title = title;
            DatumText = datumText ?? "";
            SubTitle = subTitle ?? "";
            BetragEur = betragEur;
        }
    }

    /// <summary>
    /// Item type for the overlay member picker; MitgliedId is the trimmed id sent to the store when
    /// an overlay is submitted.
    /// </summary>
    public sealed class MitgliedVm
    {
        public string MitgliedId { get; set; } = "";
        public string DisplayName { get; set; } = "";
    }
}
