using System.Net.Http.Json;
using CommunityToolkit.Maui.Extensions;
using FireDB.Config;
using FireDB.Helpers;
using FireDB.KIAvatar.Actions;
using FireDB.Models;
using FireDB.PIM.Hosting;
using FireDB.Shared.Constants;
using FireDB.Views;
using FireDB.Views.Popups;

namespace FireDB
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// The access target each main-menu view needs; PushView refuses a view whose target the
        /// session lacks. Views not listed here open without a check.
        /// </summary>
        private static class AccessNavigationRegistry
        {
            /// <summary>
            /// Keyed by the exact view type, so a subclass of a listed view is not matched.
            /// </summary>
            private static readonly Dictionary<Type, string> Targets = new()
            {
                [typeof(View_Mv_Main)] = AccessTargets.Members,
                [typeof(View_Beteiligung)] = AccessTargets.Services,
                [typeof(View_Ausruestung)] = AccessTargets.Equipment,
                [typeof(View_Atemschutz)] = AccessTargets.Respiratory,
                [typeof(View_Admin)] = AccessTargets.Admin,
                [typeof(View_Funktionsbereich)] = AccessTargets.FunctionalAreas,
            };

            /// <summary>
            /// null means the view needs no access check.
            /// </summary>
            public static string? GetTarget(Type viewType) => Targets.TryGetValue(viewType, out var target) ? target : null;
        }

        private View_Admin CreateAdminView() => new(this, _storeFahrzeug, _storeEinsatz, _storeDienst, _storeKoAtEx,
            _storeOrtswehr, _storePAGeraet, _storePAMaske, _storeFlasche, _storeLungenautomat, _storeGrundgeraet, _storeFunkMelder,
            _storeBeladung, _storeGetraenkeArtikel, _storeGetraenkeLieferant, _storeGetraenkeBestellungen,
            _storeGetraenkeRechnungen, _lagerStore, _verbrauchStore, _kasseStore, _wartungStore,
            _storeDokumente, _storeSchutzKatalog, _storeGruppen, _storeAbteilungInfo, _storeMitgliedMap,
            _maschiAnzeigeStore, _storeTaktikZeichen, _storeFahrzeugMini, _storeGetraenkeBilanz, _mapStore, _hub);

        /// <summary>
        /// Opens a function-area tile's target through the admin view's own handlers, which push
        /// the target view onto this page.
        /// </summary>
        public void OpenFunctionAreaTarget(string targetId)
        {
            // A new admin view is built only to run its target handler. false means it knows no
            // such target.
            if (!CreateAdminView().OpenFunctionAreaTarget(targetId))
                _ = DisplayAlert("Funktionsbereich", $"Die Funktion '{targetId}' ist in diesem Client nicht verfügbar.", "OK");
        }

        // --- Hauptmenü ---
        private void BtnMitgliederverwaltung_Clicked(object sender, EventArgs e) => OpenMitgliederverwaltungFromAssistant();
        private void BtnBeteiligung_Clicked(object sender, EventArgs e) => PushView(new View_Beteiligung(this));
        private void BtnAusruestung_Clicked(object sender, EventArgs e) => PushView(new View_Ausruestung(this));
        private void BtnAtemschutz_Clicked(object sender, EventArgs e) => PushView(new View_Atemschutz(this));
        private void BtnAdmin_Clicked(object sender, EventArgs e) => PushView(CreateAdminView());
        private void BtnFunktionsbereich_Clicked(object sender, EventArgs e) => PushView(new View_Funktionsbereich(this));
        private void btn_home_Clicked(object sender, EventArgs e) => GoHomeFromAssistant();

        /// <summary>
        /// async void click handler; the flag below keeps overlapping launches out.
        /// </summary>
        private async void BtnInventory_Clicked(object sender, EventArgs e)
        {
            // A second click while the window is still opening is ignored.
            if (Interlocked.Exchange(ref _pimLaunchInProgress, 1) == 1)
                return;
            // Every failure is caught here, because an exception leaving an async void handler is
            // rethrown on the UI context.
            try
            {
                var result = await _pimWindowService.OpenOrActivateAsync();
                // Opened and Activated need no message.
                if (result is PimWindowOpenResult.DeniedUnauthenticated)
                    await DisplayAlert("Beschaffung & Inventar", "Bitte zuerst anmelden.", "OK");
                else if (result is PimWindowOpenResult.DeniedAccess)
                    await DisplayAlert("Keine Berechtigung", "Für Beschaffung & Inventar besitzt Ihre aktuelle FireDB-Rolle keine Berechtigung.", "OK");
            }
            catch (Exception ex)
            {
                await DisplayAlert("Fehler", "Beschaffung & Inventar konnte nicht geöffnet werden:\n" + ex.Message, "OK");
            }
            finally
            {
                // Cleared in finally so a failed or denied launch allows the next click.
                Interlocked.Exchange(ref _pimLaunchInProgress, 0);
            }
        }

        // --- Kopfzeile ---
        private async void Btn_Einstellungen_Clicked(object sender, EventArgs e) => await OpenApiServerSettingsAsync();

        private async Task OpenApiServerSettingsAsync()
        {
            // After saving, the RFID stream is rebuilt on the new server address.
            await this.ShowPopupAsync(new ApiServerPopup(() => MainThread.BeginInvokeOnMainThread(async () => await ReconnectRfidWebSocketAsync())));
        }

        private async void Btn_SystemEinstellungen_Clicked(object sender, EventArgs e)
        {
            // Awaited so branding is reapplied only after the popup closes, when the logo may have
            // changed.
            await this.ShowPopupAsync(new Popup_Einstellungen(_platformBranding, _platformSettingsApi, _platformOrganizationApi, OpenApiServerSettingsAsync));
            await ApplyPlatformBrandingAsync();
        }

        private async void Btn_Dokumentation_Clicked(object sender, EventArgs e)
            => await this.ShowPopupAsync(new Popup_Dokumentation(Frame_Inhalt.Content as ContentView));

        private void btn_help_Clicked(object sender, EventArgs e) => Btn_Dokumentation_Clicked(sender, e);

        private void App_Beenden_Clicked(object sender, EventArgs e)
        {
            // Polling and timers are stopped before quitting so no round starts while the app
            // shuts down.
            _pollCts?.Cancel();
            StopMainAutoRefreshTimer();
            StopAssistantShellRuntimeRefreshTimer();
            Application.Current?.Quit();
        }

        private void UpdateClientInfoLabel()
        {
            var api = AppConfig.GetApiBaseUri();
            // Uri.Port gives the scheme's default port when none is set, for example 443 for
            // https.
            LblClientInfo.Text = $"{ClientIdProvider.GetWorkstationId()} · {api.Host}:{api.Port}";
        }

        private async Task ApplyPlatformBrandingAsync()
        {
            try
            {
                var path = await _platformBranding.GetLogoPathAsync();
                // Without a stored logo the bundled banner stays.
                await MainThread.InvokeOnMainThreadAsync(() =>
                    OrganizationLogoImage.Source = string.IsNullOrWhiteSpace(path) ? "fw_banner_klein.png" : ImageSource.FromFile(path));
            }
            catch
            {
                // Branding is optional; the page keeps its current logo.
            }
        }

        // --- Login-Overlay ---
        private async void Btn_Login_Clicked(object sender, EventArgs e)
        {
            // While logged in, the same button logs out after a confirmation.
            if (IsUserLoggedIn)
            {
                if (await DisplayAlert("Logout", "Möchtest du dich abmelden?", "Ja", "Nein"))
                    Logout();
                return;
            }

            LoginOverlay.IsVisible = true;
            StartListenForLogin();
            Username_entry.Focus();
            UpdateAssistantContextForCurrentView();
        }

        private void CloseLoginOverlay()
        {
            LoginOverlay.IsVisible = false;
            UpdateAssistantContextForCurrentView();
        }

        private void LoginOverlay_CloseClicked(object sender, EventArgs e) => CloseLoginOverlay();
        private void LoginOverlay_BackdropTapped(object sender, TappedEventArgs e) => CloseLoginOverlay();

        private void UpdateAssistantContextForCurrentView()
        {
            // Only ContentView content is reported, and the update runs without being awaited.
            if (Frame_Inhalt.Content is ContentView cv)
                _ = UpdateAssistantContextAsync(ResolveAssistantViewTitle(cv), ResolveAssistantViewKey(cv));
        }

        // --- Auto-Refresh ---
        private void StopMainAutoRefreshTimer()
        {
            // Safe to call when no timer exists. The handler is detached before stopping so no
            // tick runs afterwards.
            if (_mainAutoRefreshTimer is null)
                return;
            _mainAutoRefreshTimer.Tick -= MainAutoRefreshTimer_Tick;
            _mainAutoRefreshTimer.Stop();
            _mainAutoRefreshTimer = null;
        }

        /// <summary>
        /// Re-reads the session's access rights, so rights changed on the server show in the menu.
        /// </summary>
        private async void MainAutoRefreshTimer_Tick(object? sender, EventArgs e)
        {
            // Skipped while logged out, so a tick never refreshes access for an empty session.
            if (IsUserLoggedIn)
                await RefreshAccessAsync();
        }

        // --- Nachrichten ---
        private async Task StartMessagePollingAsync()
        {
            // Each loop keeps its own token source. Cancelling the previous one ends that loop
            // without touching the new one.
            _pollCts?.Cancel();
            var cts = _pollCts = new CancellationTokenSource();
            // If the user ID is not a GUID, no loop starts, but the new token source is still
            // stored.
            if (!Guid.TryParse(SessionState.UserUuid, out var me))
                return;

            while (!cts.IsCancellationRequested)
            {
                try
                {
                    var last = await _msg.GetLastUnreadAsync(me, cts.Token);
                    // A loop cancelled during the fetch hides the toast instead of showing the
                    // last result.
                    await MainThread.InvokeOnMainThreadAsync(() => ShowMessageToast(cts.IsCancellationRequested ? null : last));
                }
                catch (OperationCanceledException) { break; }
                catch
                {
                    // The message service may be down; the next round tries again.
                }

                // Ten seconds between rounds, also after a failed round. Cancellation ends the
                // wait at once.
                try { await Task.Delay(TimeSpan.FromSeconds(10), cts.Token); }
                catch (OperationCanceledException) { break; }
            }
        }

        private void ShowMessageToast(MessageSummaryDto? last)
        {
            // Kept for the tap and acknowledge handlers; null hides the toast.
            _lastUnread = last;
            MsgToast.IsVisible = last is not null;
            if (last is null)
                return;
            MsgToastSubject.Text = last.subject;
            // A missing created_at leaves the time part empty.
            MsgToastMeta.Text = $"{last.sender_name} • {last.created_at?.ToLocalTime():dd.MM.yyyy HH:mm}";
        }

        /// <summary>
        /// Shows the message's text; as in the message view, reading it acknowledges it.
        /// </summary>
        private async void MsgToast_Tapped(object sender, TappedEventArgs e)
        {
            // Needs both a shown message and a session user ID that is a GUID.
            if (_lastUnread is not { } last || !Guid.TryParse(SessionState.UserUuid, out var me))
                return;
            try
            {
                var full = await _msg.GetMessageAsync(last.message_id);
                // If the message cannot be loaded, it is neither shown nor acknowledged.
                if (full is null)
                    return;
                await DisplayAlert(full.subject, $"Von: {full.sender_name}\nAm: {full.created_at:g}\n\n{full.body}", "OK");
                // Acknowledged only after the alert is closed. If the fetch throws, the message
                // stays unread.
                await _msg.AckAsync(last.message_id, me);
                ShowMessageToast(null);
            }
            catch (Exception ex)
            {
                await DisplayAlert("Nachrichten", ex.Message, "OK");
            }
        }

        private async void MsgToastAck_Clicked(object sender, EventArgs e)
        {
            if (_lastUnread is not { } last || !Guid.TryParse(SessionState.UserUuid, out var me))
                return;
            try
            {
                await _msg.AckAsync(last.message_id, me);
                ShowMessageToast(null);
            }
            catch (Exception ex)
            {
                await DisplayAlert("Nachrichten", "Quittieren fehlgeschlagen: " + ex.Message, "OK");
            }
        }

        // --- Support ---
        private void BtnSupport_Clicked(object sender, EventArgs e) => _ = OpenSupportOverlayAsync(CancellationToken.None);
        private void SupportSend_Clicked(object sender, EventArgs e) => BtnSupportSendInternalAsync_FromAssistant();
        private void SupportOverlay_CloseClicked(object sender, EventArgs e) => CloseSupportOverlay();
        private void SupportOverlay_BackdropTapped(object sender, TappedEventArgs e) => CloseSupportOverlay();

        private void CloseSupportOverlay()
        {
            SupportOverlay.IsVisible = false;
            UpdateAssistantContextForCurrentView();
        }

        private void InitSupportOverlay()
        {
            // Filled once, so repeated calls do not add the categories twice.
            if (SupportPicker.Items.Count > 0)
                return;
            foreach (var category in new[] { "Allgemeine Frage", "Fehler melden", "Verbesserungsvorschlag", "Anmeldung / Zugang" })
                SupportPicker.Items.Add(category);
        }

        private static string GetLoggedInUserDisplay()
            => SessionState.CurrentUser is { } u ? $"{u.DisplayName} ({u.MitgliedId})" : "(nicht angemeldet)";

        private static string GetLoggedInUserLine() => "User: " + GetLoggedInUserDisplay();

        private async Task<bool> ExecuteSupportSendInternalAsync(string category, string message)
        {
            // Blank input returns false without sending. A send failure throws to the caller.
            if (string.IsNullOrWhiteSpace(category) || string.IsNullOrWhiteSpace(message))
                return false;

            var subject = $"FireDB Support - {category}";
            var body =
                GetLoggedInUserLine() + "\n" +
                $"Kategorie: {category}\n\n" +
                $"Nachricht:\n{message}\n";

            await SendSupportEmailAsync(subject, body);
            return true;
        }

        /// <summary>
        /// Hands the mail to the e-mail service on the API host's e-mail port; a refused mail
        /// throws.
        /// </summary>
        private async Task SendSupportEmailAsync(string subject, string body, CancellationToken cancellationToken = default)
        {
            var api = AppConfig.GetApiBaseUri();
            // Uses the scheme and host of the API base address, with the e-mail port and path in
            // place of its own.
            var uri = new UriBuilder(api.Scheme, api.Host, ApiEmailPort, EmailSendPath).Uri;
            var request = new SendEmailRequest
            {
                From = SupportFromAddress,
                To = new List<string> { SupportToAddress },
                Subject = subject,
                Text = body
            };

            // EnsureSuccessStatusCode turns a refused mail into HttpRequestException.
            using var resp = await _httpFactory.CreateClient("Email").PostAsJsonAsync(uri, request, cancellationToken);
            resp.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// The assistant's full support request: the e-mail to support and, with toInbox, a copy in
        /// the user's own message inbox. No address is known for the partner copies
        /// (sendDgvObvivel, sendQuadetra) nor a form for attachments or rich HTML, so they send
        /// nothing more.
        /// </summary>
        private async Task<ClientActionResult> SendSupportMessageAsync(
            string? name, string category, string? telefon, string? emailFrom, string message,
            bool toInbox, bool toSupport, string? plattform, string? sysinfo, string? appVersion,
            string? currentView, bool useRichHtml, bool sendDgvObvivel, bool sendQuadetra,
            object? attachmentOptions, CancellationToken cancellationToken)
        {
            var requestId = Guid.NewGuid();
            if (string.IsNullOrWhiteSpace(category))
                return ClientActionResult.Fail(requestId, "Die Support-Kategorie ist leer.");
            if (string.IsNullOrWhiteSpace(message))
                return ClientActionResult.Fail(requestId, "Die Support-Nachricht ist leer.");
            // At least one target is required.
            if (!toInbox && !toSupport)
                return ClientActionResult.Fail(requestId, "Kein Empfänger für die Support-Nachricht gewählt.");

            var subject = $"FireDB Support - {category.Trim()}";
            var body =
                $"Name: {name}\n" +
                GetLoggedInUserLine() + "\n" +
                $"Telefon: {telefon}\n" +
                $"E-Mail: {emailFrom}\n" +
                $"Kategorie: {category.Trim()}\n" +
                $"Plattform: {plattform}\n" +
                $"System: {sysinfo}\n" +
                $"App-Version: {appVersion}\n" +
                $"Ansicht: {currentView}\n\n" +
                $"Nachricht:\n{message.Trim()}\n";

            try
            {
                // The support mail goes first. If it throws, no inbox copy is sent; if the inbox
                // copy throws after the mail went out, the result is still Fail.
                if (toSupport)
                    await SendSupportEmailAsync(subject, body, cancellationToken);

                var inboxCopy = false;
                // Without a GUID user ID, the inbox copy is skipped and the result stays Ok with
                // supportSentToInbox false.
                if (toInbox && Guid.TryParse(SessionState.UserUuid, out var me))
                {
                    // Sender and recipient are both the current user.
                    await _msg.SendAsync(new MessageCreateDto { sender_uuid = me, recipient_uuid = me, subject = subject, body = body }, cancellationToken);
                    inboxCopy = true;
                }

                return ClientActionResult.Ok(requestId, "Support-Nachricht erfolgreich gesendet.", new()
                {
                    ["supportSentToSupport"] = toSupport,
                    ["supportSentToInbox"] = inboxCopy
                });
            }
            catch (Exception ex)
            {
                return ClientActionResult.Fail(requestId, "Support konnte nicht gesendet werden: " + ex.Message);
            }
        }

        // --- KI-Overlay ---
        private void SetAssistantOverlayVisible(bool visible)
        {
            // Hiding the overlay also resets it to compact mode, so the next show starts compact.
            _assistantOverlayVisible = visible;
            AssistantOverlayHost.IsVisible = visible;
            AssistantOverlayCloseButton.IsVisible = visible;
            AssistantOverlayMiniButton.IsVisible = !visible;
            if (!visible)
            {
                _assistantOverlayExpanded = false;
                _assistantShellView.SetExpandedMode(false);
            }
        }

        private void AssistantOverlayMiniButton_Tapped(object sender, TappedEventArgs e)
        {
            SetAssistantOverlayVisible(true);
            // The status refresh runs without being awaited.
            _ = RefreshAssistantShellFromRuntimeStatusAsync();
        }

        private void AssistantOverlayCloseButton_Tapped(object sender, TappedEventArgs e) => SetAssistantOverlayVisible(false);

        /// <summary>
        /// A tap on the shown overlay switches between the compact and the expanded shell.
        /// </summary>
        private void AssistantOverlayHost_Tapped(object sender, TappedEventArgs e)
        {
            _assistantOverlayExpanded = !_assistantOverlayExpanded;
            _assistantShellView.SetExpandedMode(_assistantOverlayExpanded);
        }

        /// <summary>
        /// Reads the local assistant runtime's status; null when it is not running or does not
        /// answer within two seconds.
        /// </summary>
        private async Task<AssistantRuntimeStatusDto?> FetchAssistantRuntimeStatusForShellAsync(CancellationToken cancellationToken)
        {
            // Falls back to the local default address when no options are registered.
            var baseUrl = ServiceHelper.GetService<FireDB.KIAvatar.Config.AssistantOptions>()?.LocalAssistantBaseUrl ?? "http://127.0.0.1:8765";
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The two seconds cover the whole request, and the caller's token can end it sooner.
            cts.CancelAfter(TimeSpan.FromSeconds(2));
            try
            {
                return await _httpFactory.CreateClient("KIAvatarAssistant")
                    .GetFromJsonAsync<AssistantRuntimeStatusDto>(baseUrl.TrimEnd('/') + "/status", cts.Token);
            }
            catch
            {
                // Any failure, including the timeout, reads as not running.
                return null;
            }
        }

        /// <summary>
        /// Precedence: no status means Offline, any error means Error, then the voice state, and
        /// otherwise ready or "ok" means Idle.
        /// </summary>
        private static FireDB.KIAvatar.Models.AssistantState DeriveAssistantShellStateFromRuntimeStatus(AssistantRuntimeStatusDto? dto)
        {
            if (dto is null)
                return FireDB.KIAvatar.Models.AssistantState.Offline;
            if (!string.IsNullOrWhiteSpace(dto.LastError) || !string.IsNullOrWhiteSpace(dto.LastVoiceError)
                || string.Equals(dto.Status, "error", StringComparison.OrdinalIgnoreCase))
                return FireDB.KIAvatar.Models.AssistantState.Error;

            // The voice state is trimmed and lower-cased, so " Speaking " maps to Speaking.
            return dto.VoiceState?.Trim().ToLowerInvariant() switch
            {
                "listening" or "recording" or "wakeword_listening" or "waiting_for_speech" => FireDB.KIAvatar.Models.AssistantState.Listening,
                "thinking" or "handling" or "processing" => FireDB.KIAvatar.Models.AssistantState.Thinking,
                "speaking" or "tts" => FireDB.KIAvatar.Models.AssistantState.Speaking,
                _ => dto.AssistantReady || string.Equals(dto.Status, "ok", StringComparison.OrdinalIgnoreCase)
                    ? FireDB.KIAvatar.Models.AssistantState.Idle
                    : FireDB.KIAvatar.Models.AssistantState.Offline
            };
        }

        /// <summary>
        /// Cuts text longer than maxLength to maxLength characters, the last being "…".
        /// </summary>
        private static string LimitAssistantShellText(string? text, int maxLength)
        {
            var value = (text ?? "").Trim();
            // maxLength must be at least 1 for non-empty text, or the range throws. "Feuerwehr"
            // with maxLength 5 gives "Feue…".
            return value.Length <= maxLength ? value : value[..(maxLength - 1)] + "…";
        }
    }
}
