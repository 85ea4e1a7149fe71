/*
 * Part of the main page: it swaps content views with a back-history stack, signs users in by
 * username and password or by RFID against the HTTP API, and shows or hides buttons from the
 * session role and loaded access rights. Navigation shares _isNavigating, _viewHistory and
 * Frame_Inhalt.Content. Login shares _listenForLogin, _suppressMainListen and _rearmCts with the
 * RFID socket handlers. A successful login runs PersistLoginFromRaw or SetCurrentUser, then
 * UpdateAuthUI, then schedules re-arming of login listening. A failed login resumes listening at
 * once.
 */
#nullable enable
using FireDB.Config;
using FireDB.KIAvatar;
using FireDB.KIAvatar.Models;
using CommunityToolkit.Mvvm.Messaging;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using FireDB;
using FireDB.Models;
using FireDB.Services;
using FireDB.Views;
using FireDB.Views.Popups;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Application = Microsoft.Maui.Controls.Application;

namespace FireDB;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Unlisted views fall back to their runtime type name with underscores turned into spaces, so
    /// a class named View_Foo_Bar yields "View Foo Bar".
    /// </summary>
    private static string ResolveAssistantViewTitle(ContentView view)
    {
        return view switch
        {
            View_Admin => "Admin",
            View_KIAvatar => "KI-Avatar Verwaltung",
            View_KIKnowledge => "KI-Wissenssystem",
            View_Mv_Main => "Mitgliederverwaltung",
            View_Main => "Startseite",
            View_EmailEingang => "E-Mail Eingang",
            _ => view.GetType().Name.Replace('_', ' ')
        };
    }

    /// <summary>
    /// Timer and flag changes sit inside try/finally, so the auto refresh timer restarts and
    /// _isNavigating is cleared even if swapping the content throws.
    /// </summary>
    public void PushView(ContentView next)
    {
        if (_isNavigating)
            return;

        // A view type that the registry maps to no target (null) opens without any permission
        // check. A mapped one goes through CanOpen, which shows an alert when it refuses.
        var requestedTargetId = AccessNavigationRegistry.GetTarget(next.GetType());
        if (requestedTargetId is not null && !CanOpen(requestedTargetId))
            return;

        // The flag is set only after the permission check, because the early returns above sit
        // outside the finally block that clears it.
        _isNavigating = true;

        try
        {
            StopMainAutoRefreshTimer();

            // Only ContentView content is pushed, so an empty frame adds nothing to the history.
            if (Frame_Inhalt.Content is ContentView cur)
            {
                CancelAnimationsDeep(cur);
                _viewHistory.Push(cur);
            }

            // The incoming instance is detached from any earlier parent before it becomes the
            // frame's content.
            if (next is VisualElement nextVe)
                DetachIfParented(nextVe);

            Frame_Inhalt.Content = next;
            // Every navigation collapses the assistant overlay before the new view's context is
            // loaded.
            _assistantOverlayExpanded = false;
            _assistantShellView.SetExpandedMode(false);
            var viewTitle = ResolveAssistantViewTitle(next);
            var viewKey = ResolveAssistantViewKey(next);
            // The context update is not awaited, so PushView returns synchronously and this method
            // does not observe errors from that task.
            _ = UpdateAssistantContextAsync(viewTitle, viewKey);
            RefreshAssistantShellOverlay(
                AssistantState.ContextLoaded,
                "Bereit",
                $"View: {viewTitle}",
                $"viewKey={viewKey}");
        }
        finally
        {
            StartMainAutoRefreshTimer();
            _isNavigating = false;
        }
    }

    /// <summary>
    /// Each call closes only one layer, in this order: the login overlay, then an overlay inside
    /// the current view, then the current view itself. Closing either overlay returns early, but
    /// the finally block still restarts the timer and clears the flag.
    /// </summary>
    public async Task NavigateBackAsync()
    {
        // The method yields below, so a second back request that arrives during the yield is
        // dropped by this flag.
        if (_isNavigating)
            return;

        _isNavigating = true;

        try
        {
            _assistantOverlayExpanded = false;
            _assistantShellView.SetExpandedMode(false);

            if (LoginOverlay.IsVisible)
            {
                CloseLoginOverlay();
                return;
            }

            if (Frame_Inhalt.Content is IOverlayAware overlayAware && overlayAware.IsOverlayOpen)
            {
                overlayAware.CloseOverlaySafely();
                return;
            }

            StopMainAutoRefreshTimer();

            // The outgoing view is detached and its handler disconnected, and it is not pushed
            // anywhere, so it is discarded rather than kept for forward navigation.
            if (Frame_Inhalt.Content is ContentView cur)
            {
                CancelAnimationsDeep(cur);
                DetachIfParented(cur);

                var curHandler = cur.Handler;
                if (curHandler is not null)
                    curHandler.DisconnectHandler();
            }

            // With an empty history, going back always builds a fresh start page, even when the
            // start page is already showing.
            if (_viewHistory.Count == 0)
            {
                Frame_Inhalt.Content = new View_Main(this);
                RefreshAssistantShellOverlay(
                    AssistantState.ContextLoaded,
                    "Bereit",
                    "View: Startseite",
                    "NavigateBack -> Startseite");
                return;
            }

            // The restored view is detached and its handler disconnected, so that it is attached
            // fresh when it is assigned again.
            var prev = _viewHistory.Pop();
            CancelAnimationsDeep(prev);
            DetachIfParented(prev);

            var prevHandler = prev.Handler;
            if (prevHandler is not null)
                prevHandler.DisconnectHandler();

            // Clearing the content and yielding lets the UI process the removal before the old
            // instance is put back.
            Frame_Inhalt.Content = null;
            await Task.Yield();

            // If reassigning the old instance throws ArgumentException, a new instance replaces
            // it. View_Admin is rebuilt with all the stores, and any other type falls back to a
            // new start page, so that view's previous state is lost.
            try
            {
                Frame_Inhalt.Content = prev;
            }
            catch (ArgumentException)
            {
                if (prev is View_Admin)
                {
                    Frame_Inhalt.Content = new View_Admin(this, _storeFahrzeug, _storeEinsatz, _storeDienst, _storeKoAtEx,
                        _storeOrtswehr, _storePAGeraet, _storePAMaske, _storeFlasche, _storeLungenautomat, _storeGrundgeraet, _storeFunkMelder,
                        _storeBeladung, _storeGetraenkeArtikel, _storeGetraenkeLieferant, _storeGetraenkeBestellungen,
                        _storeGetraenkeRechnungen, _lagerStore, _verbrauchStore, _kasseStore, _wartungStore,
                        _storeDokumente, _storeSchutzKatalog, _storeGruppen, _storeAbteilungInfo, _storeMitgliedMap,
                        _maschiAnzeigeStore, _storeTaktikZeichen, _storeFahrzeugMini, _storeGetraenkeBilanz, _mapStore, _hub);
                }
                else
                {
                    Frame_Inhalt.Content = new View_Main(this);
                }
            }

            // The assistant context follows whatever view ended up shown, whether the restored one
            // or its replacement.
            if (Frame_Inhalt.Content is ContentView current)
            {
                var viewTitle = ResolveAssistantViewTitle(current);
                var viewKey = ResolveAssistantViewKey(current);
                _ = UpdateAssistantContextAsync(viewTitle, viewKey);
                RefreshAssistantShellOverlay(
                    AssistantState.ContextLoaded,
                    "Bereit",
                    $"View: {viewTitle}",
                    $"viewKey={viewKey}");
            }
        }
        finally
        {
            StartMainAutoRefreshTimer();
            _isNavigating = false;
        }
    }

    /// <summary>
    /// An exception escaping an async void handler would be rethrown on the synchronization
    /// context, so navigation errors are caught here and shown as an alert with their type name and
    /// message.
    /// </summary>
    private async void btn_back_Clicked(object sender, EventArgs e)
    {
        try
        {
            await NavigateBackAsync();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Back-Fehler", ex.GetType().Name + ": " + ex.Message, "OK");
        }
    }
    /// <summary>
    /// The two overlay checks repeat those in NavigateBackAsync so they run synchronously. The
    /// method always returns true, so the system back button never leaves this page, and history
    /// navigation starts without being awaited.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        if (LoginOverlay.IsVisible)
        {
            CloseLoginOverlay();
            return true;
        }

        if (Frame_Inhalt.Content is IOverlayAware overlayAware && overlayAware.IsOverlayOpen)
        {
            overlayAware.CloseOverlaySafely();
            return true;
        }

        _ = NavigateBackAsync();
        return true;
    }



    /// <summary>
    /// The second argument is the text of rfid_entry, used as the password. A health probe runs
    /// first, then a POST to auth/login. A 401 and every other failure end with a red status text
    /// and false. Success resets navigation to the start page and re-arms login listening after 10
    /// seconds.
    /// </summary>
    private async Task<bool> ExecuteUsernamePasswordLoginAsync(string username, string passOrUid)
    {
        var http = GetApiClient();

        // When the health probe fails, the method returns without calling StartListenForLogin,
        // unlike the general catch below.
        try { await http.GetStringAsync("health"); }
        catch (Exception ex)
        {
            LoginStatusLabel.TextColor = Colors.DarkRed;
            LoginStatusLabel.Text = $"Netzwerkfehler: {ex.Message}";
            return false;
        }

        try
        {
            var payload = new LoginRequestDto
            {
                username = username,
                pass = passOrUid
            };
            using var resp = await http.PostAsJsonAsync("auth/login", payload);
            // The body text is taken before any status check, and that text is what
            // PersistLoginFromRaw parses.
            var raw = await HttpDebug.LogLoginResponseAsync(resp, "LOGIN");

            // A 401 is handled before EnsureSuccessStatusCode so it gets its own message. Any
            // other non-success status throws and reaches the catch below.
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                LoginStatusLabel.TextColor = Colors.DarkRed;
                LoginStatusLabel.Text = "Login fehlgeschlagen. Bitte überprüfe deine Eingaben.";
                return false;
            }

            resp.EnsureSuccessStatusCode();

            // A response without a usable member id becomes an exception, so it ends in the same
            // catch as network and HTTP errors.
            if (!PersistLoginFromRaw(raw))
                throw new InvalidOperationException("Unerwartete Serverantwort (kein Benutzer).");

            // The history is cleared, so back navigation after login cannot return to views opened
            // by a previous user.
            _viewHistory.Clear();
            Frame_Inhalt.Content = new View_Main(this);

            UpdateAuthUI();

            Username_entry.Text = string.Empty;
            rfid_entry.Text = string.Empty;

            ScheduleRearmLoginListening(TimeSpan.FromSeconds(10));
            return true;
        }
        catch (Exception ex)
        {
            LoginStatusLabel.TextColor = Colors.DarkRed;
            LoginStatusLabel.Text = $"Login fehlgeschlagen: {ex.Message}";
            // After a failed login, listening resumes immediately instead of waiting for the 10
            // second re-arm.
            StartListenForLogin();
            return false;
        }
    }

    /// <summary>
    /// Invalid JSON makes JsonDocument.Parse throw, and that exception reaches the caller's catch.
    /// The token is written before the user check, so a response with a token but no member id
    /// still sets SessionState.Token while this method returns false.
    /// </summary>
    private bool PersistLoginFromRaw(string rawJson)
    {
        using var doc = JsonDocument.Parse(rawJson);
        var root = doc.RootElement;

        SessionState.Token = TryReadToken(root);

        var sessionUser = TryCreateSessionUser(TryReadUserElement(root));
        if (sessionUser is null)
            return false;

        SessionState.SetCurrentUser(sessionUser);
        // Recipients registered with the default messenger learn about the change only after the
        // current user has been set.
        WeakReferenceMessenger.Default.Send(new AuthChangedMessage());
        return true;
    }

    /// <summary>
    /// A member id is required, and without one the result is null. The display name falls back
    /// step by step. With no display_name and vorname "A", nachname "B", it becomes "A B". With
    /// only vorname "A", the trim gives "A". With neither, the trimmed text is empty and memberId
    /// is used.
    /// </summary>
    private static SessionUser? TryCreateSessionUser(JsonElement userElement)
    {
        var memberId = ReadString(userElement, "mitglied_id", "member_id", "id");
        if (string.IsNullOrWhiteSpace(memberId))
            return null;

        var vorname = ReadString(userElement, "vorname", "VORNAME", "mitgliedvorname");
        var nachname = ReadString(userElement, "nachname", "NACHNAME", "mitgliednachname");
        var displayName = ReadString(userElement, "display_name", "displayName", "name");

        if (string.IsNullOrWhiteSpace(displayName))
            displayName = $"{vorname} {nachname}".Trim();

        if (string.IsNullOrWhiteSpace(displayName))
            displayName = memberId;

        return new SessionUser
        {
            MitgliedId = memberId,
            DisplayName = displayName,
            Vorname = vorname,
            Nachname = nachname,
            Role = ReadString(userElement, "role", "rolle", "mitgliedrolle"),
            OrtskommandoFunktion = ReadString(userElement, "ortskommando_funktion", "ortskommandoFunktion", "mitgliedortskommandofunktion"),
            Sonderfunktion = ReadString(userElement, "sonderfunktion", "mitgliedsonderfunktion"),
            Dienstgrad = ReadString(userElement, "dienstgrad", "DNST_GR", "mitglieddienstgrad"),
            Abteilung = ReadString(userElement, "abteilung", "ABTEILUNG", "mitgliedabteilung")
        };
    }

    /// <summary>
    /// Names are tried in order, and the first non-blank value wins. A number is returned as its
    /// JSON text, so {"id": 42} yields "42". Null, array and object values are skipped, and the
    /// next name is tried. A non-object element yields null.
    /// </summary>
    private static string? ReadString(JsonElement element, params string[] names)
    {
        if (element.ValueKind != JsonValueKind.Object)
            return null;

        foreach (var name in names)
        {
            if (!element.TryGetProperty(name, out var value))
                continue;

            if (value.ValueKind == JsonValueKind.String)
            {
                var text = value.GetString();
                if (!string.IsNullOrWhiteSpace(text))
                    return text;
            }
            else if (value.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False)
            {
                var text = value.ToString();
                if (!string.IsNullOrWhiteSpace(text))
                    return text;
            }
        }

        return null;
    }

    /// <summary>
    /// Only the top level of the response is searched. Keys are tried in order, and the first
    /// non-blank string wins, so "access_token" takes precedence over "token".
    /// </summary>
    private static string? TryReadToken(JsonElement root)
    {
        foreach (var key in new[] { "access_token", "token", "session_token", "bearer_token" })
        {
            if (root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty(key, out var value) &&
                value.ValueKind == JsonValueKind.String)
            {
                var token = value.GetString();
                if (!string.IsNullOrWhiteSpace(token))
                    return token;
            }
        }

        return null;
    }

    /// <summary>
    /// The first key holding an object is used. A key whose value is not an object, such as "data":
    /// null, is skipped. If no such key exists, the root itself is returned, so a flat response
    /// with mitglied_id at the top level also works.
    /// </summary>
    private static JsonElement TryReadUserElement(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Object)
        {
            foreach (var key in new[] { "user", "mitglied", "member", "data" })
            {
                if (root.TryGetProperty(key, out var nested) &&
                    nested.ValueKind == JsonValueKind.Object)
                {
                    return nested;
                }
            }
        }

        return root;
    }



    /// <summary>
    /// The relative paths used by the login calls, such as "health" and "auth/login", resolve
    /// against the base address of this named client.
    /// </summary>
    private HttpClient GetApiClient()
    {
        return _httpFactory.CreateClient("Api");
    }

    private void StartRfidWebSocket()
    {
        var apiBase = AppConfig.GetApiBaseUri();
        var wsScheme = apiBase.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";
        var port = apiBase.IsDefaultPort
            ? (apiBase.Scheme == Uri.UriSchemeHttps ? 443 : 80)
            : apiBase.Port;

        var clientId = ClientIdProvider.GetClientId();
        var workstationId = ClientIdProvider.GetWorkstationId();

        var wsUri = new Uri($"{wsScheme}://{apiBase.Host}:{port}/rfid/ws" +
                            $"?cid={Uri.EscapeDataString(clientId)}" +
                            $"&workstation={Uri.EscapeDataString(workstationId)}");

        _rfidStream = new RfidStreamService(wsUri);
        _rfidStream.LoginReceived += OnRfidLoginReceived;
        _rfidStream.EnrollReceived += OnRfidEnrollReceived;
        _rfidStream.ScanReceived += OnRfidScanReceived;
        _rfidStream.StartAsync();
    }



    /// <summary>
    /// Errors while stopping or disposing the old stream are swallowed, so a new socket is started
    /// in every case and the client info label is refreshed.
    /// </summary>
    private async Task ReconnectRfidWebSocketAsync()
    {
        try
        {
            if (_rfidStream is not null)
            {
                await _rfidStream.StopAsync();
                await _rfidStream.DisposeAsync();
                _rfidStream = null;
            }
        }
        catch
        {
        }

        StartRfidWebSocket();
        UpdateClientInfoLabel();
    }

    bool IsUserLoggedIn => SessionState.IsAuthenticated;

    /// <summary>
    /// The role text is trimmed and compared without regard to case, so " admin " counts as Admin.
    /// This check alone needs no loaded access rights.
    /// </summary>
    private static bool IsCanonicalAdminSession =>
        SessionState.IsAuthenticated &&
        string.Equals(SessionState.CurrentUser?.Role?.Trim(), "Admin", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The Admin and Funktionsbereich buttons are mutually exclusive. Before access rights load,
    /// only a role-based admin sees Admin, and neither Funktionsbereich nor Inventory is shown.
    /// Inventory also needs the "firedb.inventory" right.
    /// </summary>
    private void ApplyAccessVisibility()
    {
        var authenticated = SessionState.IsAuthenticated;
        var accessLoaded = authenticated && _accessContext.IsLoaded;
        var canonicalAdmin = IsCanonicalAdminSession || (accessLoaded && _accessContext.IsSystemAdmin);

        BtnAdmin.IsVisible = authenticated && canonicalAdmin;
        BtnFunktionsbereich.IsVisible = accessLoaded && !canonicalAdmin;
        BtnInventory.IsVisible = accessLoaded
            && _accessContext.CanAccess("firedb.inventory");
    }

    /// <summary>
    /// A role admin bypasses the access context only for the listed admin targets or the
    /// "firedb.view.admin." prefix, which is compared ordinally and so is case-sensitive. For
    /// example, "firedb.view.admin.users" passes. A refusal shows an alert that is not awaited and
    /// returns false at once.
    /// </summary>
    private bool CanOpen(string targetId)
    {
        if (IsCanonicalAdminSession &&
            (targetId == "firedb.admin" ||
             targetId == "firedb.admin.access" ||
             targetId == "firedb.system.database_reset" ||
             targetId.StartsWith("firedb.view.admin.", StringComparison.Ordinal)))
        {
            return true;
        }

        if (_accessContext.CanAccess(targetId))
            return true;

        _ = DisplayAlert("Keine Berechtigung",
            "Für diese Funktion besitzt Ihre aktuelle FireDB-Rolle keine Berechtigung.",
            "OK");
        return false;
    }

    /// <summary>
    /// Unlike CanOpen, this has no role-admin bypass and shows no alert.
    /// </summary>
    public bool CanAccessTarget(string targetId) => _accessContext.CanAccess(targetId);

    /// <summary>
    /// UnauthorizedAccessException clears the rights and asks the user to sign in again. Any other
    /// error clears them silently. Visibility is reapplied in every case, so after a failed refresh
    /// only a role admin's Admin button can stay visible.
    /// </summary>
    private async Task RefreshAccessAsync()
    {
        try
        {
            await _accessContext.RefreshAsync();
        }
        catch (UnauthorizedAccessException)
        {
            _accessContext.Clear();
            await DisplayAlert("Sitzung abgelaufen",
                "Ihre Zugriffsrechte wurden geändert. Bitte melden Sie sich erneut an.", "OK");
        }
        catch (Exception)
        {
            _accessContext.Clear();
        }

        ApplyAccessVisibility();
    }

    /// <summary>
    /// When logged in, visibility is applied at once from the current access state and applied
    /// again when the background refresh finishes. Polling and branding start without being
    /// awaited. An authenticated session with a null CurrentUser falls through to the logged-out
    /// branch.
    /// </summary>
    private void UpdateAuthUI()
    {
        if (IsUserLoggedIn)
        {
            var u = SessionState.CurrentUser;
            if (u is not null)
            {
                var role = u.Role ?? "";
                LoginStatusLabel.TextColor = Colors.Green;
                LoginStatusLabel.Text = $"Willkommen, {u.DisplayName} ({role})!";

                ApplyAccessVisibility();
                _ = RefreshAccessAsync();

                Btn_Login.Source = "btn_logout.png";
                _ = StartMessagePollingAsync();
                _ = ApplyPlatformBrandingAsync();
                Username_entry.IsEnabled = false;
                rfid_entry.IsEnabled = false;
                CloseLoginOverlay();
                RefreshAssistantShellOverlay(
                    AssistantState.ContextLoaded,
                    "Bereit",
                    $"Angemeldet: {u.DisplayName}",
                    role);
                return;
            }
        }

        _accessContext.Clear();
        BtnAdmin.IsVisible = false;
        BtnFunktionsbereich.IsVisible = false;

        // An existing status text, such as a login error, is kept rather than overwritten.
        if (string.IsNullOrWhiteSpace(LoginStatusLabel.Text))
            LoginStatusLabel.Text = "Es ist niemand angemeldet";

        Btn_Login.Source = "btn_login.png";

        // Cancelling the polling source stops the message polling started in the logged-in branch.
        _pollCts?.Cancel();
        MsgToast.IsVisible = false;

        Username_entry.IsEnabled = true;
        rfid_entry.IsEnabled = true;
        Username_entry.Text = "";
        rfid_entry.Text = "";
        RefreshAssistantShellOverlay(
            AssistantState.Idle,
            "Warte auf RFID",
            "Kein Benutzer angemeldet",
            "Auth idle");
    }

    /// <summary>
    /// UpdateAuthUI keeps any existing status text, so the waiting text is set explicitly after it.
    /// Listening is then resumed for the next card.
    /// </summary>
    private void Logout()
    {
        SessionState.ClearAuth();
        WeakReferenceMessenger.Default.Send(new AuthChangedMessage());

        _viewHistory.Clear();
        Frame_Inhalt.Content = new View_Main(this);

        CloseLoginOverlay();
        UpdateAuthUI();

        LoginStatusLabel.TextColor = Colors.Black;
        LoginStatusLabel.Text = "Warte auf RFID…";

        StartListenForLogin();
    }

    /// <summary>
    /// The start page is set only when nothing is shown yet. The bridge server start is not
    /// awaited. Errors from initializing or auto-starting the local runtime are swallowed, so the
    /// page still finishes by updating the auth UI and starting login listening.
    /// </summary>
    private async void MainPage_Loaded(object sender, EventArgs e)
    {
        if (Frame_Inhalt.Content is null)
        {
            Frame_Inhalt.Content = new View_Main(this);
        }

        _ = UpdateAssistantContextAsync("Startseite", "main");
        RefreshAssistantShellOverlay(
            AssistantState.ContextLoaded,
            "Bereit",
            "View: Startseite",
            "MainPage geladen");

        _localAssistantBridgeServer.StartAsync();
        try
        {
            await _kiAvatarLocalRuntimeManager.InitializeAsync();
            await _kiAvatarLocalRuntimeManager.TryAutoStartAsync();
        }
        catch
        {
        }
        StartAssistantShellRuntimeRefreshTimer();
        await RefreshAssistantShellFromRuntimeStatusAsync();

        UpdateAuthUI();
        StartListenForLogin();
    }

    private void rfid_entry_TextChanged(object? sender, TextChangedEventArgs e) { }
    private void rfid_entry_Focused(object? sender, FocusEventArgs e) { }
    private void Username_entry_TextChanged(object? sender, TextChangedEventArgs e) { }
    private void Username_entry_Focused(object? sender, FocusEventArgs e) { }

    /// <summary>
    /// Pressing Enter in the RFID field takes the same path as the login button.
    /// </summary>
    private void rfid_entry_Completed(object sender, EventArgs e)
        => Login_Main_Clicked(Login_Main, EventArgs.Empty);

    /// <summary>
    /// When logged in, the button asks to log out. When logged out, a blank username with RFID
    /// text, such as "ABC", uses the RFID login. Both fields filled uses the RFID text as the
    /// password. Any other combination only shows a hint.
    /// </summary>
    private async void Login_Main_Clicked(object sender, EventArgs e)
    {
        if (IsUserLoggedIn)
        {
            var ok = await DisplayAlert("Logout", "Möchtest du dich abmelden?", "Ja", "Nein");
            if (ok) Logout();
            return;
        }

        var un = Username_entry.Text?.Trim();
        var rf = rfid_entry.Text?.Trim();

        if (string.IsNullOrWhiteSpace(un) && !string.IsNullOrWhiteSpace(rf))
        {
            await LoginWithRfidAsync(rf);
            return;
        }

        if (!string.IsNullOrWhiteSpace(un) && !string.IsNullOrWhiteSpace(rf))
        {
            await ExecuteUsernamePasswordLoginAsync(un, rf);
            return;
        }

        LoginStatusLabel.TextColor = Color.FromRgb(180, 0, 0);
        LoginStatusLabel.Text = "Bitte Benutzernamen+Passwort ODER nur RFID eingeben.";
    }

    /// <summary>
    /// Socket events can arrive off the UI thread, so label changes are marshalled to the main
    /// thread. Statuses other than "ok" and "conflict" leave the label unchanged.
    /// </summary>
    private void OnRfidEnrollReceived(object? sender, RfidEnrollEvent e)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (e.Status == "ok")
                LoginStatusLabel.Text = $"Karte {e.Uid} mit {e.MitgliedId} verknüpft.";
            else if (e.Status == "conflict")
                LoginStatusLabel.Text = $"UID {e.Uid} bereits vergeben.";
        });
    }

    /// <summary>
    /// This path sets the user from the event and never touches SessionState.Token. The 10 second
    /// re-arm is scheduled right away, without waiting for the queued UI work.
    /// </summary>
    private void OnRfidLoginReceived(object? sender, RfidLoginEvent e)
    {
        if (e.Status != "ok" || e.User is null)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                LoginStatusLabel.TextColor = Colors.DarkRed;
                LoginStatusLabel.Text = "RFID unbekannt. Bitte Karte zuweisen.";
            });
            StartListenForLogin();
            return;
        }

        MainThread.BeginInvokeOnMainThread(() =>
        {
            SessionState.SetCurrentUser(e.User);
            WeakReferenceMessenger.Default.Send(new AuthChangedMessage());

            _viewHistory.Clear();
            Frame_Inhalt.Content = new View_Main(this);

            UpdateAuthUI();
            Username_entry.Text = "";
            rfid_entry.Text = "";
        });

        ScheduleRearmLoginListening(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Scans count only while listening is on and not suppressed. The same UID, compared without
    /// case, within 2 seconds of the last accepted scan is dropped, and a dropped scan does not
    /// move the timestamp. For example, scans at 0, 1 and 2 seconds mean the first is accepted, the
    /// second dropped, and the third accepted.
    /// </summary>
    private async void OnRfidScanReceived(object? sender, RfidScanEvent e)
    {
        if (!_listenForLogin || _suppressMainListen)
            return;

        var now = DateTime.UtcNow;
        if (string.Equals(_lastScanUid, e.Uid, StringComparison.OrdinalIgnoreCase) &&
            (now - _lastScanAtUtc).TotalSeconds < 2)
            return;

        _lastScanUid = e.Uid;
        _lastScanAtUtc = now;

        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            LoginStatusLabel.TextColor = Colors.Black;
            LoginStatusLabel.Text = "RFID erkannt: " + e.Uid;
            rfid_entry.Text = e.Uid;
        });

        // Listening stops before the login request, so further scans are ignored until the finally
        // block in LoginWithRfidAsync re-arms it.
        StopListenForLogin();
        await LoginWithRfidAsync(e.Uid);
    }

    /// <summary>
    /// The UID is upper-cased, and null becomes an empty string. All UI work is marshalled to the
    /// main thread. A role admin lands on View_Admin and everyone else on the start page. A 401
    /// returns early, so success stays false and the finally block resumes listening at once.
    /// </summary>
    private async Task LoginWithRfidAsync(string uid)
    {
        var http = GetApiClient();
        var success = false;

        try
        {
            var payload = new { uid = (uid ?? "").ToUpperInvariant() };
            using var resp = await http.PostAsJsonAsync("auth/login/rfid", payload);
            var raw = await HttpDebug.LogLoginResponseAsync(resp, "LOGIN");

            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    LoginStatusLabel.TextColor = Colors.DarkRed;
                    LoginStatusLabel.Text = "RFID unbekannt. Bitte Karte zuweisen.";
                });
                return;
            }

            resp.EnsureSuccessStatusCode();

            if (!PersistLoginFromRaw(raw))
                throw new InvalidOperationException("Unerwartete Serverantwort (kein Benutzer).");

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                _viewHistory.Clear();
                if (!IsCanonicalAdminSession)
                    Frame_Inhalt.Content = new View_Main(this);
                else
                Frame_Inhalt.Content = new View_Admin(this, _storeFahrzeug, _storeEinsatz, _storeDienst, _storeKoAtEx,
                        _storeOrtswehr, _storePAGeraet, _storePAMaske, _storeFlasche, _storeLungenautomat, _storeGrundgeraet, _storeFunkMelder,
                        _storeBeladung, _storeGetraenkeArtikel, _storeGetraenkeLieferant, _storeGetraenkeBestellungen,
                        _storeGetraenkeRechnungen, _lagerStore, _verbrauchStore, _kasseStore, _wartungStore,
                        _storeDokumente, _storeSchutzKatalog, _storeGruppen, _storeAbteilungInfo, _storeMitgliedMap,
                        _maschiAnzeigeStore, _storeTaktikZeichen, _storeFahrzeugMini, _storeGetraenkeBilanz, _mapStore, _hub);
                UpdateAuthUI();
                Username_entry.Text = "";
                rfid_entry.Text = "";
            });

            success = true;
        }
        catch (Exception ex)
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                LoginStatusLabel.TextColor = Colors.DarkRed;
                LoginStatusLabel.Text = $"RFID-Login fehlgeschlagen: {ex.Message}";
            });
        }
        finally
        {
            // Success waits 10 seconds before listening again, while every failure resumes
            // listening immediately.
            if (success)
                ScheduleRearmLoginListening(TimeSpan.FromSeconds(10));
            else
                StartListenForLogin();
        }
    }








    /// <summary>
    /// This does nothing while suppressed. Cancelling any pending re-arm stops an older delayed
    /// call from firing later. The label changes only when logged out and when it is blank or shows
    /// the default text, so error messages stay visible.
    /// </summary>
    private void StartListenForLogin()
    {
        if (_suppressMainListen)
            return;

        _rearmCts?.Cancel();
        _rearmCts?.Dispose();
        _rearmCts = null;

        _listenForLogin = true;

        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (!IsUserLoggedIn)
            {
                LoginStatusLabel.TextColor = Colors.Black;
                if (string.IsNullOrWhiteSpace(LoginStatusLabel.Text) ||
                    LoginStatusLabel.Text == "Es ist niemand angemeldet")
                {
                    LoginStatusLabel.Text = "Warte auf RFID…";
                }
            }
        });
    }

    private void StopListenForLogin()
    {
        _listenForLogin = false;
    }

    /// <summary>
    /// A new schedule replaces any pending one. After the delay, the token and the suppress flag
    /// are checked again, so a newer schedule or StartListenForLogin within the 10 seconds prevents
    /// this re-arm.
    /// </summary>
    private void ScheduleRearmLoginListening(TimeSpan delay)
    {
        _rearmCts?.Cancel();
        _rearmCts?.Dispose();
        _rearmCts = new CancellationTokenSource();

        var token = _rearmCts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(delay, token);
                if (!token.IsCancellationRequested && !_suppressMainListen)
                    StartListenForLogin();
            }
            catch (TaskCanceledException) { }
        }, token);
    }

    /// <summary>
    /// The previous timer is stopped before a new 10 second dispatcher timer replaces it. Any
    /// exception while creating or starting the timer is swallowed, because this runs in the
    /// navigation finally blocks.
    /// </summary>
    private void StartMainAutoRefreshTimer()
    {
        try
        {
            _mainAutoRefreshTimer?.Stop();

            _mainAutoRefreshTimer = Dispatcher.CreateTimer();
            _mainAutoRefreshTimer.Interval = TimeSpan.FromSeconds(10);
            _mainAutoRefreshTimer.Tick += MainAutoRefreshTimer_Tick;
            _mainAutoRefreshTimer.Start();
        }
        catch
        {
        }
    }




}
