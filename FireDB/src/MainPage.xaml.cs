/*
 * Code-behind for the main content page: the constructor receives every data store and service
 * through dependency injection, keeps them in read-only fields, and wires up the page before it is
 * shown. Appearing starts the main auto-refresh timer and the assistant runtime refresh timer and
 * re-applies branding, and Disappearing stops both timers, so periodic work runs only while the
 * page is on screen. The assistant shell view is hosted in an overlay that starts hidden. The RFID
 * login listening is paused and resumed through RfidListenCoordinator, and SessionState decides
 * the initial greeting and button visibility. Static helpers cancel animations through a view
 * tree, detach a view from its parent and map a view to an assistant key string.
 */
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.Json;
using FELIS.Module;
using FireDB.Client.Api;
using FireDB.KIAvatar.Models;
using FireDB.Models;
using FireDB.Models.AtemschutzModels;
using FireDB.PIM;
using FireDB.PIM.Hosting;
using FireDB.Services;
using FireDB.Services.KIAvatar;
using FireDB.Views;
using FireDB.Views.Popups;
using System.Text.Json.Serialization;

namespace FireDB
{
	public partial class MainPage : ContentPage
	{
		/// <summary>
		/// The one assistant shell instance placed into AssistantOverlayHost.Content. It is handed
		/// to the overlay in the constructor and set to the idle state there.
		/// </summary>
		private readonly FireDB.KIAvatar.UI.Views.AssistantShellView _assistantShellView;
		private readonly KIAvatarToolDispatcher _kiAvatarToolDispatcher;
		private readonly LocalAssistantBridgeServer _localAssistantBridgeServer;
		private readonly KIAvatarLocalRuntimeManager _kiAvatarLocalRuntimeManager;
		private readonly FireDB.KIAvatar.Abstractions.IAssistantContextStore _assistantContextStore;
		private readonly AssistantContextHost _assistantContextHost;
		/// <summary>
		/// State for the assistant runtime refresh, started on Appearing and stopped on
		/// Disappearing through StartAssistantShellRuntimeRefreshTimer and
		/// StopAssistantShellRuntimeRefreshTimer. The last refresh time starts at
		/// DateTime.MinValue, so any elapsed-time comparison against it counts as long overdue.
		/// </summary>
		private IDispatcherTimer? _assistantShellRuntimeRefreshTimer;
		private bool _assistantShellRuntimeRefreshRunning;
		private DateTime _lastAssistantShellRuntimeRefreshUtc = DateTime.MinValue;
		private AssistantRuntimeStatusDto? _lastAssistantRuntimeStatus;
		/// <summary>
		/// Overlay flags start collapsed and hidden, matching the SetAssistantOverlayVisible(false)
		/// call made in the constructor.
		/// </summary>
		private bool _assistantOverlayExpanded = false;
		private bool _assistantOverlayVisible = false;

		private int _pimLaunchInProgress;
		private readonly IHttpClientFactory _httpFactory;
		/// <summary>
		/// Typed data stores keyed by string ids, taken unchanged from the constructor; each pairs
		/// a read DTO with its create and update DTOs.
		/// </summary>
		private readonly IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto> _storeFahrzeug;
		private readonly IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto> _storeEinsatz;
		private readonly IDataStoreStringId<DienstReadDto, DienstCreateDto, DienstUpdateDto> _storeDienst;
		private readonly IDataStoreStringId<KoAtExDokuReadDto, KoAtExDokuCreateDto, KoAtExDokuUpdateDto> _storeKoAtEx;
		private readonly IDataStoreStringId<OrtswehrReadDto, OrtswehrCreateDto, OrtswehrUpdateDto> _storeOrtswehr;
		private readonly IDataStoreStringId<PAGeraeteReadDto, PAGeraeteCreateDto, PAGeraeteUpdateDto> _storePAGeraet;
		private readonly IDataStoreStringId<PAMaskenReadDto, PAMaskenCreateDto, PAMaskenUpdateDto> _storePAMaske;
		private readonly IDataStoreStringId<FlaschenReadDto, FlaschenCreateDto, FlaschenUpdateDto> _storeFlasche;
		private readonly IDataStoreStringId<LungenautomatenReadDto, LungenautomatenCreateDto, LungenautomatenUpdateDto> _storeLungenautomat;
		private readonly IDataStoreStringId<GrundgeraeteReadDto, GrundgeraeteCreateDto, GrundgeraeteUpdateDto> _storeGrundgeraet;
		private readonly IDataStoreStringId<FunkMelderReadDto, FunkMelderCreateDto, FunkMelderUpdateDto> _storeFunkMelder;
		private readonly IDataStoreStringId<BeladungItemReadDto, BeladungItemCreateDto, BeladungItemUpdateDto> _storeBeladung;
		private readonly IDataStoreStringId<Models.GetraenkeModels.GetraenkeArtikelReadDto,
		                                    Models.GetraenkeModels.GetraenkeArtikelCreateDto,
		                                    Models.GetraenkeModels.GetraenkeArtikelUpdateDto> _storeGetraenkeArtikel;
		private readonly IDataStoreStringId<Models.GetraenkeModels.GetraenkeLieferantReadDto,
		                                    Models.GetraenkeModels.GetraenkeLieferantCreateDto,
		                                    Models.GetraenkeModels.GetraenkeLieferantUpdateDto> _storeGetraenkeLieferant;
		private readonly FireDB.Services.GetraenkeStore.GetraenkeBestellungenStore _storeGetraenkeBestellungen;
		private readonly FireDB.Services.GetraenkeStore.GetraenkeRechnungenStore _storeGetraenkeRechnungen;
		private readonly FireDB.Services.GetraenkeStore.GetraenkeLagerStore _lagerStore;
		private readonly FireDB.Services.GetraenkeStore.GetraenkeVerbrauchStore _verbrauchStore;
		private readonly FireDB.Services.GetraenkeStore.GetraenkeKasseStore _kasseStore;
		private readonly FireDB.Services.GetraenkeStore.GetraenkeWartungStore _wartungStore;
		private readonly FireDB.Services.GetraenkeStore.GetraenkeCheckoutStore _checkoutStore;
		private readonly FireDB.Services.FahrtenbuchStore _fahrtenbuchStore;
		private readonly FireDB.Services.SchutzKatalogStore _storeSchutzKatalog;
		private readonly FireDB.Services.AusruestungStore _storeAusruestungKatalog;
		private readonly FireDB.Services.DokumenteStore _storeDokumente;
		private readonly MitgliedGruppenStore _storeGruppen;
		private readonly FireDB.Services.AbteilungInfoStore _storeAbteilungInfo;
		private readonly FireDB.Services.MitgliedMapStore _storeMitgliedMap;
		private readonly FireDB.Services.MitgliedMaschinistenAnzeigeStore _maschiAnzeigeStore;
		private readonly FireDB.Services.TaktikZeichenStore _storeTaktikZeichen;
		private readonly FireDB.Services.FahrzeugMiniStore _storeFahrzeugMini;
		private readonly FireDB.Services.GetraenkeStore.GetraenkeBilanzStore _storeGetraenkeBilanz;
		private readonly FireDB.Services.OrtswehrMapStore _mapStore;
		/// <summary>
		/// Shared store hub injected next to the individual stores, so both routes reach the same
		/// registered services.
		/// </summary>
		private readonly FireDB.Services.StoresHub _hub;
		private readonly IMessageService _msg;
		private readonly IPlatformBrandingService _platformBranding;
		private readonly PlatformSettingsApiClient _platformSettingsApi;
		private readonly PlatformOrganizationApiClient _platformOrganizationApi;
		private readonly IAccessContextService _accessContext;
		private readonly IPimWindowService _pimWindowService;
		/// <summary>
		/// Timer and RFID stream state for the page. The timer starts on Appearing, and
		/// StartRfidWebSocket is called once from the constructor.
		/// </summary>
		private IDispatcherTimer? _mainAutoRefreshTimer;
		private RfidStreamService? _rfidStream;
		private MessageSummaryDto? _lastUnread;
		private CancellationTokenSource? _pollCts;
		/// <summary>
		/// Login-scan listening flags. _suppressMainListen mirrors the exclusive flag from
		/// RfidListenCoordinator.ExclusiveChanged, which is raised while another consumer holds the
		/// reader.
		/// </summary>
		private bool _listenForLogin;
		private bool _suppressMainListen;
		private string? _lastScanUid;
		private DateTime _lastScanAtUtc;
		private CancellationTokenSource? _rearmCts;
		private bool _isNavigating;
		/// <summary>
		/// Fixed values for sending support mail through the API's email endpoint: recipient,
		/// sender display, port and relative send path.
		/// </summary>
		private const string SupportToAddress = "support@helpdesk.example";
		private const string SupportFromAddress = "FireDB <noreply@helpdesk.example>";
		private const int ApiEmailPort = 8021;
		private const string EmailSendPath = "email/send";
		private readonly MainPageActionBus _mainPageActionBus;
		private readonly ClientContextPublisher _clientContextPublisher;

		/// <summary>
		/// Every dependency comes from the DI container. Event handlers are subscribed before the
		/// fields are assigned, which works because Appearing fires only after construction has
		/// finished.
		/// </summary>
		public MainPage(
			IApiService api, 
            IHttpClientFactory httpFactory, 
			IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto> storeFahrzeug,
            IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto> storeEinsatz,
			IDataStoreStringId<DienstReadDto, DienstCreateDto, DienstUpdateDto> storeDienst,
            IDataStoreStringId<KoAtExDokuReadDto, KoAtExDokuCreateDto, KoAtExDokuUpdateDto> storeKoAtEx,
            IDataStoreStringId<OrtswehrReadDto, OrtswehrCreateDto, OrtswehrUpdateDto> storeOrtswehr,
            IDataStoreStringId<PAGeraeteReadDto, PAGeraeteCreateDto, PAGeraeteUpdateDto> storePAGeraet,
            IDataStoreStringId<PAMaskenReadDto, PAMaskenCreateDto, PAMaskenUpdateDto> storePAMaske,
            IDataStoreStringId<FlaschenReadDto, FlaschenCreateDto, FlaschenUpdateDto> storeFlasche,
            IDataStoreStringId<LungenautomatenReadDto, LungenautomatenCreateDto, LungenautomatenUpdateDto> storeLungenautomat,
            IDataStoreStringId<GrundgeraeteReadDto, GrundgeraeteCreateDto, GrundgeraeteUpdateDto> storeGrundgeraet,
            IDataStoreStringId<FunkMelderReadDto, FunkMelderCreateDto, FunkMelderUpdateDto> storeFunkMelder,
            IDataStoreStringId<BeladungItemReadDto, BeladungItemCreateDto, BeladungItemUpdateDto> storeBeladung,
            IDataStoreStringId<Models.GetraenkeModels.GetraenkeArtikelReadDto,
                               Models.GetraenkeModels.GetraenkeArtikelCreateDto,
                               Models.GetraenkeModels.GetraenkeArtikelUpdateDto> storeGetraenkeArtikel,
            IDataStoreStringId<Models.GetraenkeModels.GetraenkeLieferantReadDto,
                               Models.GetraenkeModels.GetraenkeLieferantCreateDto,
                               Models.GetraenkeModels.GetraenkeLieferantUpdateDto> storeGetraenkeLieferant,
            FireDB.Services.GetraenkeStore.GetraenkeBestellungenStore storeGetraenkeBestellungen,
            FireDB.Services.GetraenkeStore.GetraenkeRechnungenStore storeGetraenkeRechnungen,
            FireDB.Services.GetraenkeStore.GetraenkeLagerStore lagerStore,
            FireDB.Services.GetraenkeStore.GetraenkeVerbrauchStore verbrauchStore,
            FireDB.Services.GetraenkeStore.GetraenkeKasseStore kasseStore,
            FireDB.Services.GetraenkeStore.GetraenkeWartungStore wartungStore,
            FireDB.Services.GetraenkeStore.GetraenkeCheckoutStore checkoutStore,
            FireDB.Services.FahrtenbuchStore fahrtenbuchStore,
            FireDB.Services.SchutzKatalogStore storeSchutzKatalog,
            FireDB.Services.AusruestungStore storeAusruestungKatalog,
            FireDB.Services.DokumenteStore storeDokumente,
            MitgliedGruppenStore storeGruppen,
            FireDB.Services.AbteilungInfoStore storeAbteilungInfo,
            FireDB.Services.MitgliedMapStore storeMitgliedMap,
            FireDB.Services.MitgliedMaschinistenAnzeigeStore maschiAnzeigeStore,
            FireDB.Services.TaktikZeichenStore storeTaktikZeichen,
            FireDB.Services.FahrzeugMiniStore storeFahrzeugMini,
            FireDB.Services.GetraenkeStore.GetraenkeBilanzStore storeGetraenkeBilanz,
            FireDB.Services.OrtswehrMapStore mapStore,
            FireDB.Services.StoresHub hub,
            FireDB.KIAvatar.UI.Views.AssistantShellView assistantShellView,
            FireDB.Services.KIAvatar.MainPageActionBus mainPageActionBus,
            FireDB.Services.KIAvatar.ClientContextPublisher clientContextPublisher,
            FireDB.Services.KIAvatar.KIAvatarToolDispatcher kiAvatarToolDispatcher,
            FireDB.Services.KIAvatar.LocalAssistantBridgeServer localAssistantBridgeServer,
            FireDB.Services.KIAvatar.KIAvatarLocalRuntimeManager kiAvatarLocalRuntimeManager,
            FireDB.KIAvatar.Abstractions.IAssistantContextStore assistantContextStore,
            FireDB.Services.KIAvatar.AssistantContextHost assistantContextHost,
            IMessageService msg,
            IPlatformBrandingService platformBranding,
            PlatformSettingsApiClient platformSettingsApi,
            PlatformOrganizationApiClient platformOrganizationApi,
            IAccessContextService accessContext,
            IPimWindowService pimWindowService,
            AccessAdministrationService accessAdministration)
		{
			// Must run first. UpdateClientInfoLabel, AssistantOverlayHost, LoginStatusLabel and
			// the buttons below are elements created by the XAML loader.
			InitializeComponent();
			UpdateClientInfoLabel(); // 👈 Label beim Start setzen
			NavigationPage.SetHasNavigationBar(this, false);
			// Timers and branding are tied to visibility rather than construction, so navigating
			// away stops polling and returning restarts it. The branding task is discarded instead
			// of awaited, so the handler does not block the page from appearing.
			Appearing += (_, __) =>
			{
					StartMainAutoRefreshTimer();
					StartAssistantShellRuntimeRefreshTimer();
					_ = ApplyPlatformBrandingAsync();
			};
			// Counterpart to Appearing. It stops both timers so neither keeps firing while the
			// page is off screen.
			Disappearing += (_, __) =>
			{
					StopMainAutoRefreshTimer();
					StopAssistantShellRuntimeRefreshTimer();
			};
			_httpFactory = httpFactory;
			Api = api;
			_storeFahrzeug = storeFahrzeug;
			_storeEinsatz = storeEinsatz;
			_storeDienst = storeDienst;
			_storeKoAtEx = storeKoAtEx;
			_storeOrtswehr = storeOrtswehr;
			_storePAGeraet = storePAGeraet;
			_storePAMaske = storePAMaske;
			_storeFlasche = storeFlasche;
			_storeLungenautomat = storeLungenautomat;
			_storeGrundgeraet = storeGrundgeraet;
			_storeFunkMelder = storeFunkMelder;
			_storeBeladung = storeBeladung;
			_storeGetraenkeArtikel = storeGetraenkeArtikel;
			_storeGetraenkeLieferant = storeGetraenkeLieferant;
			_storeGetraenkeBestellungen = storeGetraenkeBestellungen;
			_storeGetraenkeRechnungen = storeGetraenkeRechnungen;
			_lagerStore = lagerStore;
			_verbrauchStore = verbrauchStore;
			_kasseStore = kasseStore;
			_wartungStore = wartungStore;
			_checkoutStore = checkoutStore;
			_fahrtenbuchStore = fahrtenbuchStore;
			_storeSchutzKatalog = storeSchutzKatalog;
			_storeAusruestungKatalog = storeAusruestungKatalog;
			_storeDokumente = storeDokumente;
			_storeGruppen = storeGruppen;
			_storeAbteilungInfo = storeAbteilungInfo;
			_storeMitgliedMap = storeMitgliedMap;
			_maschiAnzeigeStore = maschiAnzeigeStore;
			_storeTaktikZeichen = storeTaktikZeichen;
			_storeFahrzeugMini = storeFahrzeugMini;
			_storeGetraenkeBilanz = storeGetraenkeBilanz;
			_mapStore = mapStore;
			_hub = hub;
			_msg = msg;
			_platformBranding = platformBranding;
			_platformSettingsApi = platformSettingsApi;
			_platformOrganizationApi = platformOrganizationApi;
			_accessContext = accessContext;
			_pimWindowService = pimWindowService;
			AccessAdministration = accessAdministration;
			// Changed may be raised off the UI thread, and ApplyAccessVisibility changes element
			// visibility, so the call is posted to the main thread.
			_accessContext.Changed += (_, _) => MainThread.BeginInvokeOnMainThread(ApplyAccessVisibility);
			// Re-applies branding on every BrandingChanged, in addition to the run on each
			// Appearing.
			_platformBranding.BrandingChanged += async (_, _) => await ApplyPlatformBrandingAsync();
			_assistantShellView = assistantShellView;
			// Puts the injected assistant view into the overlay host, applies its defaults, then
			// hides the overlay so the page starts without the assistant showing.
			AssistantOverlayHost.Content = _assistantShellView;
			ConfigureAssistantShellDefaults();
			SetAssistantOverlayVisible(false);
			_mainPageActionBus = mainPageActionBus;
			_clientContextPublisher = clientContextPublisher;
			_kiAvatarToolDispatcher = kiAvatarToolDispatcher;
			_localAssistantBridgeServer = localAssistantBridgeServer;
			// Gives the local bridge server a reference back to this page, so it can call into the
			// page.
			_localAssistantBridgeServer.AttachMainPage(this);
			_kiAvatarLocalRuntimeManager = kiAvatarLocalRuntimeManager;
			_assistantContextStore = assistantContextStore;
			_assistantContextHost = assistantContextHost;
			_assistantShellView = assistantShellView;
			AssistantOverlayHost.Content = _assistantShellView;
			// Puts the shell into the Idle state with the status text "Bereit" before the page is
			// first shown.
			_assistantShellView.SetStateAsync(AssistantState.Idle, "Bereit");

			// Support-Overlay initialisieren
			InitSupportOverlay();

			// Loaded runs MainPage_Loaded once the page is in the visual tree. The RFID stream is
			// started right away in the constructor, not on Appearing.
			this.Loaded += MainPage_Loaded;
            StartRfidWebSocket();
			// When another part of the app claims the reader exclusively (active is true), login
			// listening stops. When it is released, listening restarts. The flag is set before
			// either call.
			RfidListenCoordinator.ExclusiveChanged += (_, active) =>
			{
				_suppressMainListen = active;
				if (active)
					StopListenForLogin();
				else
					StartListenForLogin();
			};

			// Benutzer wurde global via SessionState gesetzt – Begrüßung anzeigen:
			var su = SessionState.CurrentUser;
			// A user already present in SessionState gets a green greeting. A null role becomes an
			// empty string, so a user with no role sees their name followed by "()".
			if (su is not null)
			{
				var roleText = su.Role ?? "";
				LoginStatusLabel.TextColor = Colors.Green;
				LoginStatusLabel.Text = $"Willkommen, {su.DisplayName} ({roleText})!";

				// Admin-Bereich sichtbar, falls Admin-Rolle
				ApplyAccessVisibility();
			}
			else
			{
				// With no session user, the admin and function-area buttons are hidden and the
				// label is cleared. ApplyAccessVisibility is not called in this branch.
				BtnAdmin.IsVisible = false;
				BtnFunktionsbereich.IsVisible = false;
				LoginStatusLabel.Text = "";
			}
		}
		/// <summary>
		/// Returns a new client configured under the name "Api" on each call. IHttpClientFactory
		/// manages the underlying handlers, so callers can create and dispose clients freely.
		/// </summary>
		public HttpClient CreateApiClient() => _httpFactory.CreateClient("Api");

		// Api-Eigenschaft
		public IApiService Api { get; }
		public AccessAdministrationService AccessAdministration { get; }

		/// <summary>
		/// Returns null for a null dictionary, a blank key, a missing key or a null value.
		/// Otherwise it returns the value's ToString() with surrounding whitespace trimmed. For
		/// example, a boxed 42 gives "42" and " abc " gives "abc".
		/// </summary>
		private static string? TryGetAssistantParameter(IReadOnlyDictionary<string, object> parameters, string key)
		{
			if (parameters is null || string.IsNullOrWhiteSpace(key))
				return null;

			return parameters.TryGetValue(key, out var value) && value is not null
				? value.ToString()?.Trim()
				: null;
		}

		/// <summary>
		/// Last-in, first-out collection of ContentView instances. It is created with the page and
		/// starts empty.
		/// </summary>
		private readonly Stack<ContentView> _viewHistory = new();

		/// <summary>
		/// Recursively cancels animations on an element and its descendants. A null element makes
		/// elem! throw, and the empty catch swallows that; every pattern check then fails, so null
		/// becomes a no-op. Only ContentView content, ContentPage content and Layout children are
		/// walked, so elements reachable only through other container types are not reached.
		/// </summary>
		private static void CancelAnimationsDeep(VisualElement? elem)
		{
			try { elem!.CancelAnimations(); } catch { }

			// ContentView
			if (elem is ContentView cv && cv.Content is VisualElement cvChild)
				CancelAnimationsDeep(cvChild);

			// ContentPage
			if (elem is ContentPage page && page.Content is VisualElement pageChild)
				CancelAnimationsDeep(pageChild);

			// Layout (Grid/StackLayout)
			if (elem is Layout layout)
			{
				// Children that are IView but not VisualElement are skipped, since
				// CancelAnimations is defined on VisualElement.
				foreach (var child in layout.Children)
					if (child is VisualElement ve)
						CancelAnimationsDeep(ve);
			}
		}
		/// <summary>
		/// Removes v from its current parent so it can be placed under another one. Parents are
		/// checked in the order Layout, ContentView, ContentPage, and the method returns after the
		/// first match. Any other parent type is left alone, and exceptions are swallowed as best
		/// effort.
		/// </summary>
		private static void DetachIfParented(VisualElement v)
		{
			try
			{
				// Layout-Parent (Grid/StackLayout/…)
				if (v.Parent is Layout layout)
				{
					var list = layout.Children;
					// Finds the child by reference identity, then removes that exact entry, so an
					// equality override on a view cannot select a different child.
					IView? found = null;
					foreach (var child in list)
					{
						if (ReferenceEquals(child, v)) { found = child; break; }
					}
					if (found != null) list.Remove(found);
					return;
				}

				// ContentView-Parent
				if (v.Parent is ContentView cv && ReferenceEquals(cv.Content, v))
				{
					// Clearing Content detaches v only when it is the view's current content. The
					// null-forgiving operator only silences the nullable warning.
					cv.Content = null!;
					return;
				}

				// Seitenparent (falls v selbst eine Page sein könnte – selten)
				if (v.Parent is ContentPage page && ReferenceEquals(page.Content, v))
				{
					page.Content = null!;
					return;
				}
			}
			catch
			{
				// best effort
			}
		}

		/// <summary>
		/// Maps a view instance to the key string used for the assistant. The switch uses type
		/// patterns, and the first match wins, so a subclass of a listed view would get that view's
		/// key. Any unlisted view falls back to its runtime class name; a view of class View_Foo
		/// yields "View_Foo".
		/// </summary>
		private static string ResolveAssistantViewKey(ContentView view)
		{
			var viewKey = view switch
			{
				View_Admin => "admin",
				View_KIAvatar => "admin.kiavatar",
				View_KIKnowledge => "admin.ki_knowledge",
				View_Mv_Main => "mitglieder.main",
				View_Main => "main",
				View_EmailEingang => "email.eingang",
				_ => view.GetType().Name
			};

			return viewKey;
		}
	}
}
