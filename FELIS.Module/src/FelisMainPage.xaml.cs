using FELIS.Module.Popups;
using FELIS.Module.Services;
using FireDB.Client.Api;
using FireDB.Shared.Services.Pdf;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Platform;
using Microsoft.Maui.Storage;
using System.Collections.Specialized;
using System.Threading;

namespace FELIS.Module;

public partial class FelisMainPage : ContentPage
{
    private readonly FelisMainViewModel _vm;
    private readonly FelisEinsatzMapStore _mapStore;
    private readonly FelisRoteSeitenStore _roteSeitenStore;
    private readonly IFelisMessagingService _messagingService;
    private readonly IFelisTelefonDialer _telefonDialer;
    private RoteSeitenOverlayPopup? _roteSeitenOverlay;
    private FelisNachrichtenOverlayPopup? _nachrichtenOverlay;
    private FelisGebaeudeplaeneOverlayPopup? _gebaeudeplaeneOverlay;
    private FelisAufnahmenOverlayPopup? _aufnahmenOverlay;
    private FelisEinsatzabschnitteOverlayPopup? _einsatzabschnitteOverlay;
    private bool _messagePollingActive;
    private bool _messageAlertActive;
    private DateTimeOffset _lastMessagingConsistencyCheck = DateTimeOffset.MinValue;

    /// <summary>
    /// Allows one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _jsLock = new(1, 1);

    private bool _htmlSet;
    private bool _navReadySmall;
    private bool _navReadyBig;

    private double? _lastLat;
    private double? _lastLon;
    private string _lastLabel = "";

    private bool _overlaysLoadedForCurrentEinsatz;
    private string _overlaysEinsatzKey = "";

    private bool _isSavingOverlays;
    private bool _suppressNextOverlayCloseSave;
    private Microsoft.Maui.Controls.Window? _consultingWindow;

    private ToolCategory _activeCat;

    private readonly BuildingPlansApiClient _buildingPlansApiClient;
    private readonly MediaApiClient _mediaApiClient;
    private readonly IncidentSectionsApiClient _incidentSectionsApiClient;
    private readonly IPdfDocumentService _pdfDocumentService;


    // ==========================================================
    // WerkzeugkÃ¤sten (Fahrzeuge dynamisch + DV102-Symbole statisch)
    // ==========================================================

    private readonly List<MapToolItem> _allTools = new();
    private List<MapToolItem> _vehicleTools = new();
    private List<MapToolItem> _dv102Tools = new();
    private List<FelisEinsatzMapStore.TaktikzeichenCatalogItem> _taktikCatalog = new();
    private DateTime _taktikCatalogLoadedUtc = DateTime.MinValue;

    public FelisMainPage(
        FelisMainViewModel vm,
        FelisEinsatzMapStore mapStore,
        FelisRoteSeitenStore roteSeitenStore,
        IFelisMessagingService messagingService,
        IFelisTelefonDialer telefonDialer,
        BuildingPlansApiClient buildingPlansApiClient,
        MediaApiClient mediaApiClient,
        IncidentSectionsApiClient incidentSectionsApiClient,
        IPdfDocumentService pdfDocumentService)
    {
        InitializeComponent();

        _vm = vm;
        _mapStore = mapStore;
        _roteSeitenStore = roteSeitenStore;
        _messagingService = messagingService;
        _telefonDialer = telefonDialer;
        _buildingPlansApiClient = buildingPlansApiClient;
        _mediaApiClient = mediaApiClient;
        _incidentSectionsApiClient = incidentSectionsApiClient;
        _pdfDocumentService = pdfDocumentService;
        BindingContext = vm;
        CvJournal.ItemTemplate = CreateJournalEventTemplate();

        NavigationPage.SetHasNavigationBar(this, false);

        // Events
        EinsatzMapWebView.Navigated += SmallWebView_Navigated;
        EinsatzMapWebView.Navigating += WebView_Navigating;

        EinsatzMapWebViewBig.Navigated += BigWebView_Navigated;
        EinsatzMapWebViewBig.Navigating += WebView_Navigating;

        Loaded += Page_Loaded;
        _messagingService.IncomingMessageReceived += MessagingService_IncomingMessageReceived;
        _vm.PropertyChanged += VmOnPropertyChanged;
        _vm.PropertyChanged += VmOnOverlayChanged;
        // Vehicle tools only follow the list when the view model exposes an observable collection.
        if (_vm.Fahrzeuge is INotifyCollectionChanged incoming)
            incoming.CollectionChanged += Fahrzeuge_CollectionChanged;

        // Werkzeuge: sofort UI fÃ¼llen (auch ohne Snapshot)
        BuildToolCatalogStatic();
        RebuildVehicleToolsFromVm();

        // Not awaited, so the constructor does not block. The filter below first runs on the tools
        // already built.
        _ = RefreshTaktikzeichenCatalogAsync(true);
        ApplyToolFilter();
        UpdateCategoryButtonStyles();

        // Runs every 2 s for the page's lifetime, since the callback always returns true. It only
        // checks for incoming messages while the page is shown and the messages overlay is closed.
        Dispatcher.StartTimer(TimeSpan.FromSeconds(2), () =>
        {
            if (_messagePollingActive && _nachrichtenOverlay is null)
            {
                // Checks run every 60 s while realtime is connected, and every 5 s otherwise. For
                // example, if the connection drops, a check follows within 5–7 s instead of up to
                // 62 s.
                var checkInterval = _messagingService.RealtimeState == FireDB.Shared.Enums.PlatformMessagingRealtimeConnectionState.Connected
                    ? TimeSpan.FromSeconds(60)
                    : TimeSpan.FromSeconds(5);
                if (DateTimeOffset.UtcNow - _lastMessagingConsistencyCheck >= checkInterval)
                {
                    // The timestamp is stamped before the check starts, and the check is not
                    // awaited. So a slow check cannot cause the next 2 s tick to start a second
                    // one.
                    _lastMessagingConsistencyCheck = DateTimeOffset.UtcNow;
                    _ = _messagingService.CheckIncomingAsync(CurrentMessagingEinsatznummer());
                }
            }

            return true;
        });
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        _messagePollingActive = true;

        // Awaits loading before realtime starts, so the incident number used below is present.
        if (BindingContext is FelisMainViewModel vm)
            await vm.EnsureLoadedAsync();

        // Realtime starts 1 s later. The flag is checked again because the page may have
        // disappeared in the meantime.
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(1000), () =>
        {
            if (_messagePollingActive)
                _ = _messagingService.StartRealtimeAsync(CurrentMessagingEinsatznummer());
        });
    }

    protected override void OnDisappearing()
    {
        _messagePollingActive = false;
        // Not awaited, so the page leaves without waiting for the connection to close.
        _ = _messagingService.StopRealtimeAsync();
        base.OnDisappearing();
    }

    // ==========================================================
    // Overlay-Popup
    // ==========================================================

    private void BtnRoteSeiten_Clicked(object sender, EventArgs e)
    {
        try
        {
            // Opening again replaces any existing overlay rather than stacking a second one.
            if (_roteSeitenOverlay != null)
                RootOverlayHost.Children.Remove(_roteSeitenOverlay);

            _roteSeitenOverlay = new RoteSeitenOverlayPopup(_roteSeitenStore, _telefonDialer);
            _roteSeitenOverlay.CloseRequested += (_, _) => CloseRoteSeitenOverlay();

            RootOverlayHost.Children.Add(_roteSeitenOverlay);
        }
        catch (Exception ex)
        {
            _ = SafeDisplayAlertAsync("Rote Seiten", ex.Message, "OK");
        }
    }

    private void BtnFelisNachrichten_Clicked(object sender, EventArgs e)
    {
        try
        {
            if (_nachrichtenOverlay != null)
            {
                RootOverlayHost.Children.Remove(_nachrichtenOverlay);
                // The old messages overlay is disposed before it is replaced.
                _nachrichtenOverlay.DisposeOverlay();
            }

            // The incident number is read through a delegate, so the overlay always sees the
            // current value.
            _nachrichtenOverlay = new FelisNachrichtenOverlayPopup(_messagingService, () => _vm.Einsatznummer);
            _nachrichtenOverlay.CloseRequested += (_, _) => CloseNachrichtenOverlay();
            RootOverlayHost.Children.Add(_nachrichtenOverlay);
        }
        catch (Exception ex)
        {
            _ = SafeDisplayAlertAsync("FELIS-Nachrichten", ex.Message, "OK");
        }
    }

    private void BtnFelisAufnahmen_Clicked(object sender, EventArgs e)
    {
        try
        {
            if (_aufnahmenOverlay != null)
            {
                RootOverlayHost.Children.Remove(_aufnahmenOverlay);
                // The old recordings overlay is disposed before it is replaced.
                _aufnahmenOverlay.Dispose();
            }

            _aufnahmenOverlay = new FelisAufnahmenOverlayPopup(_mediaApiClient, () => _vm.Einsatznummer);
            _aufnahmenOverlay.CloseRequested += (_, _) => CloseAufnahmenOverlay();
            RootOverlayHost.Children.Add(_aufnahmenOverlay);
        }
        catch (Exception ex)
        {
            _ = SafeDisplayAlertAsync("Aufnahmen", ex.Message, "OK");
        }
    }

    private void BtnGebaeudeplaene_Clicked(object sender, EventArgs e)
    {
        try
        {
            if (_gebaeudeplaeneOverlay != null)
                RootOverlayHost.Children.Remove(_gebaeudeplaeneOverlay);

            _gebaeudeplaeneOverlay = new FelisGebaeudeplaeneOverlayPopup(
                _buildingPlansApiClient,
                _messagingService,
                _pdfDocumentService,
                () => _vm.Einsatznummer);
            _gebaeudeplaeneOverlay.CloseRequested += (_, _) => CloseGebaeudeplaeneOverlay();

            RootOverlayHost.Children.Add(_gebaeudeplaeneOverlay);
        }
        catch (Exception ex)
        {
            _ = SafeDisplayAlertAsync("Gebaeudeplaene", ex.Message, "OK");
        }
    }

    private void BtnEinsatzabschnitte_Clicked(object sender, EventArgs e)
    {
        try
        {
            if (_einsatzabschnitteOverlay != null)
                RootOverlayHost.Children.Remove(_einsatzabschnitteOverlay);

            _einsatzabschnitteOverlay = new FelisEinsatzabschnitteOverlayPopup(
                _incidentSectionsApiClient,
                () => _vm.Einsatznummer,
                () => _vm.Einsatzleiter);
            _einsatzabschnitteOverlay.CloseRequested += (_, _) => CloseEinsatzabschnitteOverlay();

            RootOverlayHost.Children.Add(_einsatzabschnitteOverlay);
        }
        catch (Exception ex)
        {
            _ = SafeDisplayAlertAsync("Einsatzabschnitte", ex.Message, "OK");
        }
    }

    private void CloseAufnahmenOverlay()
    {
        if (_aufnahmenOverlay is null) return;
        // Dispose before removal, matching the replace path in the click handler.
        _aufnahmenOverlay.Dispose();
        RootOverlayHost.Children.Remove(_aufnahmenOverlay);
        _aufnahmenOverlay = null;
    }

    private void CloseGebaeudeplaeneOverlay()
    {
        if (_gebaeudeplaeneOverlay is null) return;
        RootOverlayHost.Children.Remove(_gebaeudeplaeneOverlay);
        _gebaeudeplaeneOverlay = null;
    }

    private void CloseEinsatzabschnitteOverlay()
    {
        if (_einsatzabschnitteOverlay is null) return;
        RootOverlayHost.Children.Remove(_einsatzabschnitteOverlay);
        _einsatzabschnitteOverlay = null;
    }

    private void CloseNachrichtenOverlay()
    {
        if (_nachrichtenOverlay is null)
            return;

        _nachrichtenOverlay.DisposeOverlay();
        RootOverlayHost.Children.Remove(_nachrichtenOverlay);
        _nachrichtenOverlay = null;
    }

    /// <summary>
    /// Shows at most one incoming-message alert at a time and retries every 750 ms until a dialog
    /// can be shown. The message is marked displayed just before the alert is shown. It can be
    /// acknowledged or answered afterwards.
    /// </summary>
    private async void MessagingService_IncomingMessageReceived(object? sender, FireDB.Shared.DTOs.Messaging.PlatformMessageDto message)
    {
        // The messaging service may raise this event off the UI thread. Dialogs and layout state
        // must be touched on the main thread, so the handler re-enters itself there.
        if (!MainThread.IsMainThread)
        {
            MainThread.BeginInvokeOnMainThread(() => MessagingService_IncomingMessageReceived(sender, message));
            return;
        }

        // No alert is shown while the messages overlay is open or another alert is up. Such a
        // message is dropped here rather than queued.
        if (_nachrichtenOverlay is not null
            || _messageAlertActive)
        {
            return;
        }

        // The window or its XamlRoot is not ready yet, for example during startup or a page
        // switch. The same message is retried after 750 ms.
        if (!CanShowFelisDialog())
        {
            Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(750), () => MessagingService_IncomingMessageReceived(sender, message));
            return;
        }

        // Cleared in the finally block, so every path, including the retry paths, frees the next
        // alert.
        _messageAlertActive = true;
        try
        {
            await _messagingService.MarkDisplayedAsync(message.MessageId);
            // False means the alert could not be shown, not that the user dismissed it. The same
            // message is retried.
            if (!await SafeDisplayAlertAsync(
                    "Neue Nachricht",
                    $"{message.SenderDisplayName}\n{message.Einsatznummer ?? "Allgemeine Nachricht"}\n{message.CreatedAtUtc.ToLocalTime():dd.MM.yyyy HH:mm}\n\n{message.BodyText}",
                    "Weiter"))
            {
                Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(750), () => MessagingService_IncomingMessageReceived(sender, message));
                return;
            }

            var choice = await SafeDisplayActionSheetAsync(
                "Quittierung",
                "Schliessen",
                null,
                "Verstanden",
                "Verstanden und Antworten");
            // "Schliessen" or a null choice sends no acknowledgement.
            if (choice == "Verstanden")
            {
                await SendMessagingAcknowledgementAsync(message, null);
            }
            else if (choice == "Verstanden und Antworten")
            {
                var reply = await SafeDisplayPromptAsync("Antwort", "Antwort eingeben", "Antwort senden", "Abbrechen");
                // An empty or cancelled reply sends nothing, not even a plain acknowledgement.
                if (!string.IsNullOrWhiteSpace(reply))
                {
                    await SendMessagingAcknowledgementAsync(message, reply.Trim());
                }
            }
        }
        catch (ArgumentException ex) when (ex.Message.Contains("XamlRoot", StringComparison.OrdinalIgnoreCase))
        {
            // The dialog lost its XamlRoot while it was being shown. The message is retried after
            // 750 ms.
            Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(750), () => MessagingService_IncomingMessageReceived(sender, message));
        }
        finally
        {
            _messageAlertActive = false;
        }
    }

    /// <summary>
    /// WinUI dialogs need a live XamlRoot on both the page's native view and the window content.
    /// Without it, showing a dialog throws an ArgumentException that mentions XamlRoot.
    /// </summary>
    private bool CanShowFelisDialog()
    {
        if (Window is null || Window.Handler is null || Window.Page is null || Handler is null)
            return false;

#if WINDOWS
        if (Handler.PlatformView is Microsoft.UI.Xaml.FrameworkElement frameworkElement && frameworkElement.XamlRoot is null)
            return false;

        if (Window.Handler.PlatformView is Microsoft.UI.Xaml.Window nativeWindow
            && nativeWindow.Content is Microsoft.UI.Xaml.FrameworkElement windowContent
            && windowContent.XamlRoot is null)
        {
            return false;
        }
#endif

        return true;
    }

    /// <summary>
    /// Returns true only if the alert was shown and closed. Returns false, without throwing, when
    /// no dialog can be shown.
    /// </summary>
    private async Task<bool> SafeDisplayAlertAsync(string title, string message, string cancel)
    {
        if (!CanShowFelisDialog())
            return false;

        try
        {
            // Uses the window's root page when present, so the dialog attaches to the visible
            // root. Otherwise it uses this page.
            await (Window?.Page ?? this).DisplayAlert(title, message, cancel);
            return true;
        }
        catch (ArgumentException ex) when (ex.Message.Contains("XamlRoot", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null both when no dialog can be shown and when nothing was chosen.
    /// </summary>
    private async Task<string?> SafeDisplayActionSheetAsync(string title, string cancel, string? destruction, params string[] buttons)
    {
        if (!CanShowFelisDialog())
            return null;

        try
        {
            return await (Window?.Page ?? this).DisplayActionSheet(title, cancel, destruction, buttons);
        }
        catch (ArgumentException ex) when (ex.Message.Contains("XamlRoot", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
    }

    private async Task<string?> SafeDisplayPromptAsync(string title, string message, string accept, string cancel)
    {
        if (!CanShowFelisDialog())
            return null;

        try
        {
            return await (Window?.Page ?? this).DisplayPromptAsync(title, message, accept, cancel, initialValue: "");
        }
        catch (ArgumentException ex) when (ex.Message.Contains("XamlRoot", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
    }

    private Task SendMessagingAcknowledgementAsync(FireDB.Shared.DTOs.Messaging.PlatformMessageDto message, string? replyText)
    {
        return _messagingService.AcknowledgeAsync(
            message.MessageId,
            new FireDB.Shared.DTOs.Messaging.PlatformMessageAcknowledgementDto
            {
                AcknowledgementType = string.IsNullOrWhiteSpace(replyText)
                    ? FireDB.Shared.Enums.PlatformAcknowledgementType.Verstanden
                    : FireDB.Shared.Enums.PlatformAcknowledgementType.VerstandenUndAntwort,
                ReplyText = replyText,
                AcknowledgedAtUtc = DateTimeOffset.UtcNow
            });
    }

    /// <summary>
    /// Null, empty and whitespace-only numbers all map to null. The messaging calls then get null
    /// instead of a blank incident number.
    /// </summary>
    private string? CurrentMessagingEinsatznummer()
    {
        var value = (_vm.Einsatznummer ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    private void CloseRoteSeitenOverlay()
    {
        if (_roteSeitenOverlay == null)
            return;

        RootOverlayHost.Children.Remove(_roteSeitenOverlay);
        _roteSeitenOverlay = null;
    }

    private async void BtnCloseMapOverlay_Clicked(object sender, EventArgs e)
    {
        try
        {
            // The status is set before saving, so it stays visible while the save is awaited.
            SetOverlayStatus("Speichere Overlays");
            await SaveOverlaysFromBigMapAsync();
            // Set only after the save succeeded and before the overlay is hidden. The close that
            // follows is then marked as already saved. If the save throws, the overlay stays open.
            _suppressNextOverlayCloseSave = true;

            _vm.IsMapOverlayVisible = false;
            SetOverlayStatus("");
        }
        catch (Exception ex)
        {
            SetOverlayStatus("Fehler beim Speichern");
            await SafeDisplayAlertAsync("Taktik-Karte", "Overlays konnten nicht gespeichert werden: " + ex.Message, "OK");
        }
    }

    private async void BtnMiniMapExportJpg_Clicked(object sender, EventArgs e)
    {
        try
        {
            // A null or whitespace-only number counts as no open incident.
            var einsatznummer = (_vm.Einsatznummer ?? "").Trim();
            if (einsatznummer.Length == 0)
            {
                await SafeDisplayAlertAsync("Export", "Kein Einsatz geöffnet.", "OK");
                return;
            }

            // Saves the open big map first, so the server snapshot includes the edits made there.
            if (_vm.IsMapOverlayVisible)
                await SaveOverlaysFromBigMapAsync();

            // The inner catch reports a render failure with its own text, a false (no map stored)
            // its own line. The outer catch covers failures of the save and the check.
            try
            {
                if (await _mapStore.TriggerSnapshotRenderAsync(einsatznummer))
                    await SafeDisplayAlertAsync("Export", "Snapshot wurde serverseitig erzeugt (aktueller Stand der gespeicherten Overlays).", "OK");
                else
                    await SafeDisplayAlertAsync("Export", "Snapshot-Render fehlgeschlagen: keine Karte hinterlegt.", "OK");
            }
            catch (Exception ex)
            {
                await SafeDisplayAlertAsync("Export", "Snapshot-Render fehlgeschlagen: " + ex.Message, "OK");
            }
        }
        catch (Exception ex)
        {
            await SafeDisplayAlertAsync("Export", ex.Message, "OK");
        }
    }

    private async void BtnMiniMapConsulting_Clicked(object sender, EventArgs e)
    {
        try
        {
            var einsatznummer = (_vm.Einsatznummer ?? "").Trim();
            if (einsatznummer.Length == 0)
            {
                await SafeDisplayAlertAsync("Beratung", "Kein Einsatz geöffnet.", "OK");
                return;
            }

            await OpenConsultingWindowAsync(einsatznummer);
        }
        catch (Exception ex)
        {
            await SafeDisplayAlertAsync("Beratung", ex.Message, "OK");
        }
    }

}
