/*
 * Shows the main dashboard: a live clock, wehr info texts, the current Dienst and Einsatz, and two
 * Abteilung info lines chosen by the session role. On Loaded it starts a one-second clock timer.
 * Only for an authenticated session does it load wehr info, Dienst and Einsatz in that order, plus
 * the Waschmaschine status; the Abteilung labels are rendered in every case. The loaded
 * _aktuellerDienst and _aktuellerEinsatz are later read by the two participation buttons. Auth and
 * Waschmaschine messages rerender the Abteilung labels, and Unloaded drops these registrations
 * along with the timer.
 */
using CommunityToolkit.Mvvm.Messaging;
using FireDB.Services;
using FireDB.Views.Popups;
using System.Globalization;
using FireDB.Helpers;

namespace FireDB.Views;

public partial class View_Main : ContentView
{
    private readonly MainPage _mainPage;
    /// <summary>
    /// Set by LoadAktuellenDienstAsync; while it is null the participation button shows a hint
    /// instead of calling the API.
    /// </summary>
    private DienstDto? _aktuellerDienst;
    private EinsatzDto? _aktuellerEinsatz;
    private IDispatcherTimer? _clockTimer;
    /// <summary>
    /// Written only by InitWaeschereiStatusAsync, and false whenever the store is missing, returns
    /// nothing or the load throws.
    /// </summary>
    private bool _waeschereiHasItems;
    /// <summary>
    /// A fixed German culture keeps weekday names and formats in the clock independent of the
    /// device culture.
    /// </summary>
    private static readonly CultureInfo DeCulture = CultureInfo.GetCultureInfo("de-DE");

    public View_Main(MainPage mainPage)
    {
        InitializeComponent();
        _mainPage = mainPage;

        // The handlers hop to the main thread so the label updates run on the UI thread, whatever
        // thread sends the message.
        WeakReferenceMessenger.Default.Register<WaschmaschineHasItemsMessage>(this, (_, __) =>
        {
            MainThread.BeginInvokeOnMainThread(async () => await RenderAbteilungLabelsAsync());
        });

        WeakReferenceMessenger.Default.Register<AuthChangedMessage>(this, (_, __) =>
        {
            MainThread.BeginInvokeOnMainThread(async () => await RenderAbteilungLabelsAsync());
        });

        // Loaded can fire again after Unloaded, so this handler restarts the clock and restores
        // the registrations.
        Loaded += async (_, __) =>
        {
            StartClock();

            // Unloaded drops the messenger registrations, so a reloaded view registers them again.
            if (!WeakReferenceMessenger.Default.IsRegistered<AuthChangedMessage>(this))
            {
                WeakReferenceMessenger.Default.Register<WaschmaschineHasItemsMessage>(this, (_, __) =>
                {
                    MainThread.BeginInvokeOnMainThread(async () => await RenderAbteilungLabelsAsync());
                });

                WeakReferenceMessenger.Default.Register<AuthChangedMessage>(this, (_, __) =>
                {
                    MainThread.BeginInvokeOnMainThread(async () => await RenderAbteilungLabelsAsync());
                });
            }

            // Without an authenticated session the data loads are skipped. The Abteilung labels
            // still render and fall back to "Keine Info" when no role is set.
            if (SessionState.IsAuthenticated)
            {
                await InitAsync();
                await InitWaeschereiStatusAsync();
            }

            await RenderAbteilungLabelsAsync();
        };

        Unloaded += (_, __) =>
        {
            StopClock();
            // Removes both message handlers for this view, which is why Loaded checks and
            // registers them again.
            WeakReferenceMessenger.Default.UnregisterAll(this);
        };
    }

    private void StartClock()
    {
        // Initial sofort setzen
        UpdateClockLabels();

        // A timer that already exists is reused. StopClock sets the field to null, so after an
        // unload a fresh timer is created.
        _clockTimer ??= Dispatcher.CreateTimer();
        _clockTimer.Interval = TimeSpan.FromSeconds(1);
        _clockTimer.Tick += ClockTimer_Tick;
        _clockTimer.Start();
    }

    private void StopClock()
    {
        if (_clockTimer is null)
            return;

        _clockTimer.Stop();
        // The Tick handler is detached before the timer is dropped, so a restarted clock does not
        // fire the handler twice per tick.
        _clockTimer.Tick -= ClockTimer_Tick;
        _clockTimer = null;
    }

    private void ClockTimer_Tick(object? sender, EventArgs e)
    {
        UpdateClockLabels();
    }

    private void UpdateClockLabels()
    {
        var nowLocal = DateTime.Now;

        // "HH" is the 24-hour format, so 2:05 pm shows as "14:05".
        ClockTimeLabel.Text = nowLocal.ToString("HH:mm", DeCulture);
        ClockDateLabel.Text = nowLocal.ToString("dddd, dd.MM.yyyy", DeCulture);
    }

    private async Task InitAsync()
    {
        // Each loader catches its own errors and shows an alert, so a failure in one still lets
        // the next one run.
        await LoadWehrInfoAsync();
        await LoadAktuellenDienstAsync();
        await LoadAktuellenEinsatzAsync();
    }

    private static string? TryGetMitgliedUuid()
    {
        // Null, empty and whitespace-only ids all give null, so callers need a single check; any
        // other id is returned trimmed.
        if (!string.IsNullOrWhiteSpace(SessionState.UserUuid))
            return SessionState.UserUuid.Trim();

        return null;
    }

    private async Task LoadWehrInfoAsync()
    {
        try
        {
            var app = ServiceHelper.GetRequiredService<AppInfoStore>();
            // A missing key shows "Empty". Any error, including a missing service, is swallowed
            // and leaves the labels unchanged.
            var dict = await app.GetByPrefixAsync("wehr.");

            AktuelleInfoWehrLabel1.Text = dict.TryGetValue("wehr.label1", out var l1) ? l1 : "Empty";
            AktuelleInfoWehrLabel2.Text = dict.TryGetValue("wehr.label2", out var l2) ? l2 : "Empty";
        }
        catch (Exception)
        {
        }
    }

    private async Task RefreshDienstTeilnahmenAsync()
    {
        try
        {
            // Does nothing until a current Dienst has been loaded.
            if (_aktuellerDienst is null)
                return;

            _ = await _mainPage.Api.GetDienstteilnahmenByNummerAsync(_aktuellerDienst.dienstnummer);
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler beim Laden der Teilnahmen", ex.Message, "OK");
        }
    }

    private async Task LoadAktuellenEinsatzAsync()
    {
        try
        {
            _aktuellerEinsatz = await _mainPage.Api.GetAktuellenEinsatzAsync();

            if (_aktuellerEinsatz is null)
            {
                AktuellerEinsatzLabel.Text = "Kein Einsatz vorhanden";
                return;
            }

            var nr = _aktuellerEinsatz.einsatznummer ?? "-";
            var datum = _aktuellerEinsatz.einsatzstartdatum;
            var art = _aktuellerEinsatz.einsatzschadenart ?? "-";

            // Missing fields fall back to "-". For example, a null number and a null Schadenart
            // give "#-" on the first line and "<date> - -" on the second.
            AktuellerEinsatzLabel.Text = $"#{nr}\n{datum:dd.MM.yyyy} - {art}";
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }

    private async Task LoadAktuellenDienstAsync()
    {
        try
        {
            _aktuellerDienst = await _mainPage.Api.GetAktuellenDienstAsync();

            if (_aktuellerDienst is null)
            {
                AktuellerDienstLabel.Text = "Kein Dienst vorhanden";
                return;
            }

            var nr = _aktuellerDienst.dienstnummer ?? "-";
            var datum = _aktuellerDienst.dienstdatum;
            var thema = _aktuellerDienst.dienstthema ?? "-";

            // Unlike the Einsatz label, the second line here starts with a space.
            AktuellerDienstLabel.Text = $"#{nr}\n {datum:dd.MM.yyyy} - {thema}";
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }

    private async void Btn_Aktueller_Einsatz_Teilnahme_Clicked(object? sender, EventArgs e)
    {
        try
        {
            if (_aktuellerEinsatz is null)
            {
                await _mainPage.DisplayAlert("Hinweis", "Kein aktueller Einsatz gefunden.", "OK");
                return;
            }

            var mitgliedUuid = TryGetMitgliedUuid();
            if (string.IsNullOrWhiteSpace(mitgliedUuid))
            {
                await _mainPage.DisplayAlert("Hinweis", "Kein Benutzer (UUID) angemeldet.", "OK");
                return;
            }

            // The value is trimmed before validation so surrounding whitespace does not fail it. A
            // null number becomes empty and fails the 10-digit rule.
            var einsatzNummer = (_aktuellerEinsatz.einsatznummer ?? string.Empty).Trim();
            if (!IsValidEinsatznummer(einsatzNummer))
            {
                await _mainPage.DisplayAlert("Hinweis", "Ungültige Einsatznummer (erwartet: genau 10 Ziffern).", "OK");
                return;
            }

            var fahrzeuge = await _mainPage.Api.GetFahrzeugAsync();

            var wizard = new EinsatzWizardPopup(_mainPage.Api, einsatzNummer, mitgliedUuid, fahrzeuge);

            await UiHost.ShowPopupAsync(wizard);

            // Awaiting Completion keeps this handler inside its try block until the wizard's task
            // ends, so a fault of that task shows up in the alert below.
            await wizard.Completion;
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }

    private void OnOpenFelisClicked(object sender, EventArgs e)
    {
        // The service provider is resolved at click time. The alert is not awaited because this
        // handler is synchronous.
        var sp = IPlatformApplication.Current?.Services;
        if (sp is null)
        {
            _ = _mainPage.DisplayAlert("Fehler", "ServiceProvider nicht verfügbar.", "OK");
            return;
        }

        FELIS.Module.FelisWindowOpener.Open(sp);
    }

    private async void Btn_Aktueller_Dienst_Teilnahme_Clicked(object? sender, EventArgs e)
    {
        try
        {
            if (_aktuellerDienst is null)
            {
                await _mainPage.DisplayAlert("Hinweis", "Kein aktueller Dienst gefunden.", "OK");
                return;
            }

            var mitgliedUuid = TryGetMitgliedUuid();
            if (string.IsNullOrWhiteSpace(mitgliedUuid))
            {
                await _mainPage.DisplayAlert("Hinweis", "Kein Benutzer (UUID) angemeldet.", "OK");
                return;
            }

            var dienstNummer = (_aktuellerDienst.dienstnummer ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(dienstNummer))
            {
                await _mainPage.DisplayAlert("Hinweis", "Ungültige Dienstnummer.", "OK");
                return;
            }

            // The return value is read as a count: 0 means the member was already registered, and
            // any other value is reported as success.
            var added = await _mainPage.Api.AddDienstteilnahmenAsync(dienstNummer, mitgliedUuid);

            await _mainPage.DisplayAlert(
                "Dienstbeteiligung",
                added == 0 ? "Du warst für diesen Dienst bereits eingetragen." : "Teilnahme wurde eingetragen.",
                "OK");

            await RefreshDienstTeilnahmenAsync();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }

    private static bool IsValidEinsatznummer(string s)
        => s.Length == 10 && s.All(char.IsDigit);

    private static bool IsGeraetewart()
        => string.Equals(SessionState.Role?.Trim(), "Gerätewart", StringComparison.OrdinalIgnoreCase);

    private async Task RenderAbteilungLabelsAsync()
    {
        // The labels are reset first so texts from an earlier role don't remain after a logout or
        // a failed evaluation.
        AktuelleInfoAbteilung1.Text = "Keine Info";
        AktuelleInfoAbteilung2.Text = "Keine Info";

        var role = SessionState.Role;
        if (string.IsNullOrWhiteSpace(role))
            return;

        try
        {
            var store = ServiceHelper.GetRequiredService<AbteilungInfoStore>();

            var result = await store.EvaluateAsync(role.Trim());

            // A null result or null list counts as empty. Only the first two messages are shown:
            // with one message, label 1 shows it and label 2 shows "Keine Info".
            var msgs = result?.messages ?? new();
            AktuelleInfoAbteilung1.Text = msgs.Count > 0 ? msgs[0] : "Keine Info";
            AktuelleInfoAbteilung2.Text = msgs.Count > 1 ? msgs[1] : "Keine Info";
        }
        catch
        {
            // bewusst leise
        }
    }
    private async Task InitWaeschereiStatusAsync()
    {
        try
        {
            var hub = ServiceHelper.GetRequiredService<StoresHub>();
            // A missing Waschmaschine store counts as having no items.
            if (hub.Waschmaschine is null)
            {
                _waeschereiHasItems = false;
                return;
            }

            var items = await hub.Waschmaschine.GetAllAsync(null);

            // A null result counts as empty, so only a non-empty result sets the flag.
            _waeschereiHasItems = items is not null && items.Any();
        }
        catch
        {
            _waeschereiHasItems = false;
        }
    }
}
