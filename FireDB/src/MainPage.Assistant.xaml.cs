/*
 * Connects the main page to an assistant avatar in five ways: it shows a status shell built from a
 * runtime status object, runs login, logout, support and navigation actions for the assistant, and
 * publishes a snapshot of the current view. A two-second dispatcher timer and each overlay refresh
 * call RefreshAssistantShellFromRuntimeStatusAsync. That method fetches the status, derives a
 * state, builds the primary, secondary and diagnostic texts, and applies them on the main thread.
 * A running flag drops refreshes that would overlap. Assistant actions run on the main thread,
 * check login state and inputs, and return a ClientActionResult whose Data describes the UI
 * afterwards. Support open and close and going home republish context through
 * UpdateAssistantContextAsync, while generic requests go to an action bus or a tool dispatcher
 * with this page passed in.
 */
using FireDB.Services.KIAvatar;
using FireDB.Views;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using FireDB.KIAvatar.Actions;
using FireDB.KIAvatar.Context;
using FireDB.KIAvatar.Tools;

namespace FireDB;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Picks the shell headline in a fixed priority: a null status gives "Assistant offline"
    /// whatever the state, then the Error state gives "Fehler", then a non-blank voice state, and
    /// only after that the enum state.
    /// </summary>
    private static string BuildAssistantShellPrimaryText(AssistantRuntimeStatusDto? dto, FireDB.KIAvatar.Models.AssistantState state)
    {
        if (dto is null)
            return "Assistant offline";

        if (state == FireDB.KIAvatar.Models.AssistantState.Error)
            return "Fehler";

        var voiceState = dto.VoiceState?.Trim();
        if (!string.IsNullOrWhiteSpace(voiceState))
        {
            // Voice states are trimmed and matched case-insensitively, so " Speaking " becomes
            // "speaking" and shows "Spricht". An unknown voice state is shown trimmed but in its
            // original casing.
            return voiceState.ToLowerInvariant() switch
            {
                "listening" => "Hört zu",
                "recording" => "Nimmt auf",
                "wakeword_listening" => "Wakeword aktiv",
                "waiting_for_speech" => "Warte auf Sprache",
                "thinking" => "Denkt",
                "handling" => "Verarbeitet",
                "processing" => "Verarbeitet",
                "speaking" => "Spricht",
                "tts" => "Spricht",
                "idle" => "Bereit",
                _ => voiceState,
            };
        }

        // Used only when the voice state is blank. Any enum value not listed here falls back to
        // "Bereit".
        return state switch
        {
            FireDB.KIAvatar.Models.AssistantState.Offline => "Assistant offline",
            FireDB.KIAvatar.Models.AssistantState.Idle => "Bereit",
            FireDB.KIAvatar.Models.AssistantState.Listening => "Hört zu",
            FireDB.KIAvatar.Models.AssistantState.Thinking => "Denkt",
            FireDB.KIAvatar.Models.AssistantState.Speaking => "Spricht",
            FireDB.KIAvatar.Models.AssistantState.Error => "Fehler",
            _ => "Bereit"
        };
    }


    /// <summary>
    /// Shows the first non-blank of route, transcript and assistant text, in that order, each
    /// prefixed and cut by LimitAssistantShellText. The route is cut to 32 characters and the other
    /// two to 36. If all three are blank, VoiceEnabled is checked before AssistantReady, so a
    /// runtime with voice enabled reports "Voice bereit" even when it is not ready.
    /// </summary>
    private static string BuildAssistantShellSecondaryText(AssistantRuntimeStatusDto? dto)
    {
        if (dto is null)
            return "Runtime nicht erreichbar";

        if (!string.IsNullOrWhiteSpace(dto.LastVoiceRoute))
            return $"Route: {LimitAssistantShellText(dto.LastVoiceRoute, 32)}";

        if (!string.IsNullOrWhiteSpace(dto.LastTranscript))
            return $"STT: {LimitAssistantShellText(dto.LastTranscript, 36)}";

        if (!string.IsNullOrWhiteSpace(dto.LastAssistantText))
            return $"Antwort: {LimitAssistantShellText(dto.LastAssistantText, 36)}";

        if (dto.VoiceEnabled)
            return "Voice bereit";

        if (!dto.AssistantReady)
            return "Runtime unklar";

        return "Runtime bereit";
    }

    /// <summary>
    /// A voice error takes priority over a general error, and either is cut to 42 characters. Only
    /// when both are blank is the hint built from timings and route detail.
    /// </summary>
    private static string BuildAssistantShellDiagnosticHint(AssistantRuntimeStatusDto? dto)
    {
        if (dto is null)
            return "status=unreachable";

        if (!string.IsNullOrWhiteSpace(dto.LastVoiceError))
            return LimitAssistantShellText(dto.LastVoiceError, 42);

        if (!string.IsNullOrWhiteSpace(dto.LastError))
            return LimitAssistantShellText(dto.LastError, 42);

        var parts = new List<string>();

        // Each timing is added only when present. For example, total 850 and stt 300 with no tts
        // and no detail give "total=850ms · stt=300ms".
        if (dto.LastVoiceTotalMs is not null)
            parts.Add($"total={dto.LastVoiceTotalMs:0}ms");

        if (dto.LastVoiceSttMs is not null)
            parts.Add($"stt={dto.LastVoiceSttMs:0}ms");

        if (dto.LastVoiceTtsMs is not null)
            parts.Add($"tts={dto.LastVoiceTtsMs:0}ms");

        if (!string.IsNullOrWhiteSpace(dto.LastVoiceRouteDetail))
            parts.Add(LimitAssistantShellText(dto.LastVoiceRouteDetail, 28));

        // Reached when there are no errors, no timings and no route detail.
        if (parts.Count == 0)
            return "runtime=status";

        return string.Join(" · ", parts);
    }
    /// <summary>
    /// Sets the page flag to collapsed before configuring the view. Later refreshes reapply
    /// _assistantOverlayExpanded, so they keep this collapsed mode until the flag changes.
    /// </summary>
    private void ConfigureAssistantShellDefaults()
    {
        try
        {
            _assistantOverlayExpanded = false;
            _assistantShellView.SetVisualOptions(true, true, true);
            _assistantShellView.SetExpandedMode(false);
            _assistantShellView.SetSecondaryStatus("Overlay aktiv", "Start-Avatar Shell");
        }
        catch
        {
            // Die Shell darf den Client-Start nicht blockieren.
        }
    }

    /// <summary>
    /// Called both by the timer and, without awaiting, by RefreshAssistantShellOverlay. Its own
    /// catch swallows any failure, so neither caller has to handle errors.
    /// </summary>
    private async Task RefreshAssistantShellFromRuntimeStatusAsync(
    CancellationToken cancellationToken = default)
    {
        // Guards against reentry: when a fetch takes longer than the two-second tick, later calls
        // return at once instead of queuing. The flag is set before the first await.
        if (_assistantShellRuntimeRefreshRunning)
            return;

        _assistantShellRuntimeRefreshRunning = true;

        try
        {
            var dto = await FetchAssistantRuntimeStatusForShellAsync(cancellationToken);
            // The fetched status is cached even when it is null, so the last known status can be
            // "unreachable".
            _lastAssistantRuntimeStatus = dto;
            _lastAssistantShellRuntimeRefreshUtc = DateTime.UtcNow;

            // All texts are computed before dispatching, so the main-thread callback only touches
            // the view.
            var state = DeriveAssistantShellStateFromRuntimeStatus(dto);
            var primaryText = BuildAssistantShellPrimaryText(dto, state);
            var secondaryText = BuildAssistantShellSecondaryText(dto);
            var diagnosticHint = BuildAssistantShellDiagnosticHint(dto);

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                _assistantShellView.ApplyAvatarSnapshot(
                    state,
                    primaryText,
                    secondaryText,
                    diagnosticHint);

                // Reapplies the page's expanded flag after each snapshot, so the refresh keeps the
                // current mode.
                _assistantShellView.SetExpandedMode(_assistantOverlayExpanded);
            });
        }
        catch
        {
            // Runtime-Kopplung ist optional. Die alte Shell bleibt sonst unverändert stabil.
        }
        finally
        {
            // Cleared in finally, so a failed fetch does not block every later refresh.
            _assistantShellRuntimeRefreshRunning = false;
        }
    }
    /// <summary>
    /// Shows a local snapshot right away, with defaults for any argument left null. It then starts
    /// a runtime refresh, which replaces this snapshot once it succeeds. If a refresh is already
    /// running, that call returns at once and this local snapshot stays until the next tick.
    /// </summary>
    private void RefreshAssistantShellOverlay(
    FireDB.KIAvatar.Models.AssistantState? forcedState = null,
    string? forcedPrimaryText = null,
    string? forcedSecondaryText = null,
    string? forcedDiagnosticHint = null)
    {
        try
        {
            var state = forcedState ?? FireDB.KIAvatar.Models.AssistantState.Idle;
            var primaryText = forcedPrimaryText ?? "Bereit";
            // Content that is not a ContentView, including null content, is labelled "Unbekannte
            // View".
            var viewTitle = Frame_Inhalt.Content is ContentView currentView
                ? ResolveAssistantViewTitle(currentView)
                : "Unbekannte View";

            var secondaryText = forcedSecondaryText ?? $"View: {viewTitle}";
            var diagnosticHint = forcedDiagnosticHint ?? "MainPage Overlay";

            _assistantShellView.ApplyAvatarSnapshot(
                state,
                primaryText,
                secondaryText,
                diagnosticHint);

            _assistantShellView.SetExpandedMode(_assistantOverlayExpanded);

            // Fire-and-forget: the refresh catches its own exceptions, so the discarded task never
            // surfaces errors here.
            _ = RefreshAssistantShellFromRuntimeStatusAsync();
        }
        catch
        {
            // Die Shell darf die Client-Oberfläche nicht blockieren.
        }
    }

    /// <summary>
    /// Runs on the main thread because it reads and changes login controls. Cancellation is checked
    /// only once at the start, so a login that has begun runs to completion.
    /// </summary>
    public Task<ClientActionResult> LoginWithCredentialsFromAssistantAsync(
    Guid requestId,
    string username,
    string secret,
    CancellationToken cancellationToken = default)
    {
        return MainThread.InvokeOnMainThreadAsync(async () =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Checks run in order: already logged in, then blank username, then blank secret. The
            // first failing check decides the message.
            if (IsUserLoggedIn)
            {
                return ClientActionResult.Fail(requestId, "Es ist bereits ein Benutzer angemeldet.");
            }

            if (string.IsNullOrWhiteSpace(username))
            {
                return ClientActionResult.Fail(requestId, "Der Benutzername ist leer.");
            }

            if (string.IsNullOrWhiteSpace(secret))
            {
                return ClientActionResult.Fail(requestId, "Das Passwort ist leer.");
            }

            // Success is the bool returned by the login routine. On failure the status label text
            // becomes the message, with a fixed fallback when the label text is null.
            var ok = await ExecuteUsernamePasswordLoginAsync(username.Trim(), secret.Trim());
            var result = ok
                ? ClientActionResult.Ok(requestId, "Login mit Benutzername und Passwort erfolgreich ausgeführt.")
                : ClientActionResult.Fail(requestId, LoginStatusLabel.Text ?? "Login fehlgeschlagen.");

            // These Data entries are read after the login attempt, so they report the UI state the
            // attempt left behind. The RFID variant writes the same keys apart from loginMode.
            result.Data["loginMode"] = "credentials";
            result.Data["overlayVisible"] = LoginOverlay?.IsVisible ?? false;
            result.Data["isLoggedIn"] = IsUserLoggedIn;
            result.Data["loginStatusText"] = LoginStatusLabel?.Text;

            return result;
        });
    }

    /// <summary>
    /// Unlike the credentials login, the RFID login routine returns no result. Success is judged by
    /// reading IsUserLoggedIn afterwards.
    /// </summary>
    public Task<ClientActionResult> LoginWithRfidFromAssistantAsync(
        Guid requestId,
        string uid,
        CancellationToken cancellationToken = default)
    {
        return MainThread.InvokeOnMainThreadAsync(async () =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (IsUserLoggedIn)
            {
                return ClientActionResult.Fail(requestId, "Es ist bereits ein Benutzer angemeldet.");
            }

            if (string.IsNullOrWhiteSpace(uid))
            {
                return ClientActionResult.Fail(requestId, "Die RFID-UID ist leer.");
            }

            await LoginWithRfidAsync(uid.Trim());

            var result = IsUserLoggedIn
                ? ClientActionResult.Ok(requestId, "RFID-Login erfolgreich ausgeführt.")
                : ClientActionResult.Fail(requestId, LoginStatusLabel.Text ?? "RFID-Login fehlgeschlagen.");

            result.Data["loginMode"] = "rfid";
            result.Data["overlayVisible"] = LoginOverlay?.IsVisible ?? false;
            result.Data["isLoggedIn"] = IsUserLoggedIn;
            result.Data["loginStatusText"] = LoginStatusLabel?.Text;

            return result;
        });
    }

    /// <summary>
    /// Fails without any change when nobody is logged in. Otherwise Logout runs synchronously, and
    /// Data reports the state it leaves behind.
    /// </summary>
    public Task<ClientActionResult> LogoutFromAssistantAsync(
        Guid requestId,
        CancellationToken cancellationToken = default)
    {
        return MainThread.InvokeOnMainThreadAsync(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (!IsUserLoggedIn)
            {
                return ClientActionResult.Fail(
                    requestId,
                    "Es ist aktuell kein Benutzer angemeldet.");
            }

            Logout();

            var result = ClientActionResult.Ok(
                requestId,
                "Logout erfolgreich ausgeführt.");

            result.Data["isLoggedIn"] = IsUserLoggedIn;
            result.Data["overlayVisible"] = LoginOverlay?.IsVisible ?? false;
            result.Data["loginStatusText"] = LoginStatusLabel?.Text;

            return result;
        });
    }

    /// <summary>
    /// Fails only when the support overlay does not exist. Otherwise it shows the overlay and fills
    /// the user label.
    /// </summary>
    public Task<ClientActionResult> OpenSupportFromAssistantAsync(
        Guid requestId,
        CancellationToken cancellationToken = default)
    {
        return MainThread.InvokeOnMainThreadAsync(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (SupportOverlay is null)
            {
                return ClientActionResult.Fail(
                    requestId,
                    "Das Support-Overlay ist nicht verfügbar.");
            }

            SupportOverlay.IsVisible = true;
            // Shows the current user in the support form.
            SupportUserLabel.Text = "User: " + GetLoggedInUserDisplay();

            // Context is republished after the overlay is made visible. BuildAssistantOverlayState
            // reads IsVisible, so in this order the snapshot lists "main.support_overlay".
            if (Frame_Inhalt.Content is ContentView currentView)
            {
                var title = ResolveAssistantViewTitle(currentView);
                var key = ResolveAssistantViewKey(currentView);
                _ = UpdateAssistantContextAsync(title, key);
            }

            var result = ClientActionResult.Ok(
                requestId,
                "Support-Overlay erfolgreich geöffnet.");

            result.Data["supportOverlayVisible"] = SupportOverlay.IsVisible;
            result.Data["supportName"] = GetLoggedInUserDisplay();

            return result;
        });
    }
    /// <summary>
    /// Only the entity type "mitglied" is handled, compared case-insensitively, and every other
    /// type returns false. The id is passed under "mitglied_id", the first key the detail opener
    /// looks up.
    /// </summary>
    public bool OpenEntityDetailFromAssistant(string entityType, string entityId)
    {
        if (string.IsNullOrWhiteSpace(entityType) || string.IsNullOrWhiteSpace(entityId))
            return false;

        if (entityType.ToLowerInvariant() == "mitglied")
            return OpenMitgliedDetailFromAssistant(new System.Collections.Generic.Dictionary<string, object?> { ["mitglied_id"] = entityId });

        return false;
    }

    /// <summary>
    /// Succeeds even when the overlay is missing; in that case Data reports supportOverlayVisible
    /// as false.
    /// </summary>
    public Task<ClientActionResult> CloseSupportFromAssistantAsync(
        Guid requestId,
        CancellationToken cancellationToken = default)
    {
        return MainThread.InvokeOnMainThreadAsync(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (SupportOverlay is not null)
            {
                SupportOverlay.IsVisible = false;
            }

            // Republishing after hiding the overlay drops "main.support_overlay" from the
            // snapshot's open popups.
            if (Frame_Inhalt.Content is ContentView currentView)
            {
                var title = ResolveAssistantViewTitle(currentView);
                var key = ResolveAssistantViewKey(currentView);
                _ = UpdateAssistantContextAsync(title, key);
            }

            var result = ClientActionResult.Ok(
                requestId,
                "Support-Overlay erfolgreich geschlossen.");

            result.Data["supportOverlayVisible"] = SupportOverlay?.IsVisible ?? false;

            return result;
        });
    }

    /// <summary>
    /// Validation of category and message is left to SendSupportMessageAsync, whose result is
    /// returned with extra Data added. The sender name is the current user display, sysinfo is the
    /// host name, and the current view key comes from the shown content.
    /// </summary>
    public Task<ClientActionResult> SendSupportMessageFromAssistantAsync(
        Guid requestId,
        string category,
        string message,
        CancellationToken cancellationToken = default)
    {
        return MainThread.InvokeOnMainThreadAsync(async () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var result = await SendSupportMessageAsync(
                name: GetLoggedInUserDisplay(),
                category: category,
                telefon: null,
                emailFrom: null,
                message: message,
                toInbox: true,
                toSupport: true,
                plattform: "Assistant",
                sysinfo: System.Net.Dns.GetHostName(),
                appVersion: AppInfo.Current.Version?.ToString(),
                currentView: ResolveAssistantViewKey(Frame_Inhalt.Content as ContentView ?? new ContentView()),
                useRichHtml: true,
                sendDgvObvivel: true,
                sendQuadetra: true,
                attachmentOptions: null,
                cancellationToken: cancellationToken);

            result.Data["supportCategory"] = category;
            // A null message is recorded as length 0.
            result.Data["supportMessageLength"] = message?.Length ?? 0;
            result.Data["supportName"] = GetLoggedInUserDisplay();
            return result;
        });
    }
    /// <summary>
    /// Starting is idempotent: an existing timer is kept. Dispatcher.CreateTimer raises Tick on the
    /// dispatcher's thread every two seconds.
    /// </summary>
    private void StartAssistantShellRuntimeRefreshTimer()
    {
        try
        {
            if (_assistantShellRuntimeRefreshTimer is not null)
                return;

            _assistantShellRuntimeRefreshTimer = Dispatcher.CreateTimer();
            _assistantShellRuntimeRefreshTimer.Interval = TimeSpan.FromSeconds(2);
            _assistantShellRuntimeRefreshTimer.Tick += AssistantShellRuntimeRefreshTimer_Tick;
            _assistantShellRuntimeRefreshTimer.Start();
        }
        catch
        {
            // Optionaler UI-Status darf den Client-Start nicht blockieren.
        }
    }

    /// <summary>
    /// Unsubscribes and nulls the field, so a later start builds a fresh timer and the handler is
    /// not attached twice.
    /// </summary>
    private void StopAssistantShellRuntimeRefreshTimer()
    {
        try
        {
            if (_assistantShellRuntimeRefreshTimer is null)
                return;

            _assistantShellRuntimeRefreshTimer.Tick -= AssistantShellRuntimeRefreshTimer_Tick;
            _assistantShellRuntimeRefreshTimer.Stop();
            _assistantShellRuntimeRefreshTimer = null;
        }
        catch
        {
            // Aufräumen darf keine Exception werfen.
        }
    }

    /// <summary>
    /// An async void event handler; the refresh catches its own exceptions, so none reach the
    /// dispatcher.
    /// </summary>
    private async void AssistantShellRuntimeRefreshTimer_Tick(object? sender, EventArgs e)
    {
        await RefreshAssistantShellFromRuntimeStatusAsync();
    }
    /// <summary>
    /// Collects visible overlays and some of their field values for the context snapshot. Both
    /// overlays can be listed at once. Flags are stored as the strings "true" and "false" because
    /// the dictionary holds string values.
    /// </summary>
    private (List<string> OpenPopups, Dictionary<string, string?> VisibleFields) BuildAssistantOverlayState()
    {
        var openPopups = new List<string>();
        var visibleFields = new Dictionary<string, string?>();

        if (LoginOverlay?.IsVisible == true)
        {
            openPopups.Add("main.login_overlay");
            visibleFields["login.username"] = Username_entry?.Text;
            visibleFields["login.hasSecret"] = string.IsNullOrWhiteSpace(rfid_entry?.Text) ? "false" : "true";
        }

        if (SupportOverlay?.IsVisible == true)
        {
            openPopups.Add("main.support_overlay");
            visibleFields["support.category"] = SupportPicker?.SelectedItem?.ToString();
            visibleFields["support.hasMessage"] = string.IsNullOrWhiteSpace(SupportMessageEditor?.Text) ? "false" : "true";
        }

        return (openPopups, visibleFields);
    }
    /// <summary>
    /// Builds the allowed actions, the overlay state and a snapshot for the current view. The body
    /// is synchronous, and the method returns a completed task even when an exception is swallowed.
    /// </summary>
    private Task UpdateAssistantContextAsync(string viewTitle, string viewKey)
    {
        try
        {
            var allowedActions = new List<string>
            {
                "OpenView",
                "GoHome",
                "OpenAdmin",
                "OpenKIAvatar",
                "OpenMitgliederverwaltung",
                "legacy.support.open",
                "legacy.support.close",
                "legacy.support.send_message"
            };

            // Logged in, the list has nine actions including logout. Logged out, it has ten, with
            // both login modes instead.
            if (IsUserLoggedIn)
            {
                allowedActions.Add("legacy.login.logout");
            }
            else
            {
                allowedActions.Add("legacy.login.with_credentials");
                allowedActions.Add("legacy.login.with_rfid");
            }

            var overlayState = BuildAssistantOverlayState();

            // The selected entity is always null and IsDirty is always false in this snapshot.
            var snapshot = new ClientContextSnapshot
            {
                CurrentViewKey = viewKey,
                CurrentViewTitle = viewTitle,
                OpenPopups = overlayState.OpenPopups,
                SelectedEntityType = null,
                SelectedEntityId = null,
                VisibleFields = overlayState.VisibleFields,
                AllowedActions = allowedActions,
                IsDirty = false,
                CapturedAtUtc = DateTimeOffset.UtcNow
            };

            // The same view context goes to the local store and to the publisher. The publisher's
            // task is discarded, so its failures are not seen here.
            _assistantContextStore.Publish(snapshot);

            _ = _clientContextPublisher.PublishViewContext(
                currentViewKey: viewKey,
                currentViewTitle: viewTitle,
                visibleFields: overlayState.VisibleFields,
                allowedActions: allowedActions,
                openPopups: overlayState.OpenPopups);

            // Refreshes the shell after publishing, so it can show the new context.
            _assistantShellView.RefreshUi();
        }
        catch
        {
            // Kein harter Abbruch.
        }

        return Task.CompletedTask;
    }
    /// <summary>
    /// Clears history first, so back navigation cannot return to views opened before going home. It
    /// sets View_Main directly instead of pushing it, then publishes context with key "main".
    /// </summary>
    public void GoHomeFromAssistant()
    {
        _viewHistory.Clear();
        Frame_Inhalt.Content = new View_Main(this);
        _ = UpdateAssistantContextAsync("Startseite", "main");
    }

    /// <summary>
    /// Keys are matched exactly and case-sensitively. Unknown keys return false. Among known keys,
    /// only "mitglied.detail" can still return false, when no usable id is given.
    /// </summary>
    public bool OpenViewByKeyFromAssistant(
        string viewKey,
        IReadOnlyDictionary<string, object?>? parameters = null)
    {
        if (string.IsNullOrWhiteSpace(viewKey))
            return false;

        switch (viewKey)
        {
            case "main":
                GoHomeFromAssistant();
                return true;

            case "admin":
                OpenAdminFromAssistant();
                return true;

            case "admin.kiavatar":
                OpenKIAvatarFromAssistant();
                return true;

            case "mitglieder.main":
                OpenMitgliederverwaltungFromAssistant();
                return true;

            case "mitglied.detail":
                return OpenMitgliedDetailFromAssistant(parameters);
        }

        return false;
    }

    /// <summary>
    /// Looks up the id under "mitglied_id", then "entityId", then "id", and the first non-null
    /// value wins. A blank value under an earlier key ends the lookup, and the method returns
    /// false.
    /// </summary>
    public bool OpenMitgliedDetailFromAssistant(IReadOnlyDictionary<string, object?>? parameters)
    {
        var mitgliedId =
        TryGetAssistantParameter(parameters, "mitglied_id") ??
        TryGetAssistantParameter(parameters, "entityId") ??
        TryGetAssistantParameter(parameters, "id");

        if (string.IsNullOrWhiteSpace(mitgliedId))
            return false;

        // The members view is pushed before the member is loaded, so true only means the view was
        // opened.
        var view = new View_Mitglieder_Main(this, _storeFahrzeug, _maschiAnzeigeStore);
        PushView(view);

        // Loading is posted to the main thread and starts after a 250 ms delay. A failed load only
        // shows an alert; the caller has already received true.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await Task.Delay(250);

            if (!await view.LoadMitgliedFromAssistantAsync(mitgliedId))
            {
                await DisplayAlert("KI-Avatar", $"Das Mitglied mit der ID '{mitgliedId}' konnte nicht geladen werden.", "OK");
            }
        });

        return true;
    }


    /// <summary>
    /// Builds the admin view with the page's stores, map store and hub, and pushes it onto the
    /// navigation history.
    /// </summary>
    public void OpenAdminFromAssistant()
    {
        PushView(new View_Admin(
            this,
            _storeFahrzeug,
            _storeEinsatz,
            _storeDienst,
            _storeKoAtEx,
            _storeOrtswehr,
            _storePAGeraet,
            _storePAMaske,
            _storeFlasche,
            _storeLungenautomat,
            _storeGrundgeraet,
            _storeFunkMelder,
            _storeBeladung,
            _storeGetraenkeArtikel,
            _storeGetraenkeLieferant,
            _storeGetraenkeBestellungen,
            _storeGetraenkeRechnungen,
            _lagerStore,
            _verbrauchStore,
            _kasseStore,
            _wartungStore,
            _storeDokumente,
            _storeSchutzKatalog,
            _storeGruppen,
            _storeAbteilungInfo,
            _storeMitgliedMap,
            _maschiAnzeigeStore,
            _storeTaktikZeichen,
            _storeFahrzeugMini,
            _storeGetraenkeBilanz,
            _mapStore,
            _hub));
    }

    /// <summary>
    /// Passes the assistant context host so the avatar view works on the same context this page
    /// publishes.
    /// </summary>
    public void OpenKIAvatarFromAssistant()
    {
        PushView(new View_KIAvatar(this, _assistantContextHost));
    }


    /// <summary>
    /// Pushes the member management view with its subset of the page's stores and the messaging
    /// field.
    /// </summary>
    public void OpenMitgliederverwaltungFromAssistant()
    {
        PushView(new View_Mv_Main(
            this,
            _storeFahrzeug,
            _storeEinsatz,
            _storeKoAtEx,
            _storeDokumente,
            _fahrtenbuchStore,
            _msg,
            _lagerStore,
            _checkoutStore,
            _kasseStore));
    }

    /// <summary>
    /// Generic assistant actions go to the action bus with this page as the target.
    /// </summary>
    public Task<ClientActionResult> ExecuteAssistantActionAsync(
        ClientActionRequest request,
        CancellationToken cancellationToken = default)
    {
        return _mainPageActionBus.ExecuteAsync(this, request, cancellationToken);
    }

    /// <summary>
    /// Tool calls go to the avatar tool dispatcher, which also receives this page.
    /// </summary>
    public Task<AssistantToolCallResult> ExecuteAssistantToolAsync(
        AssistantToolCallRequest request,
        CancellationToken cancellationToken = default)
    {
        return _kiAvatarToolDispatcher.ExecuteAsync(this, request, cancellationToken);
    }
}
