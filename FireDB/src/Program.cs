using System.Runtime.InteropServices;

using CommunityToolkit.Maui;

using FireDB.Config;
using FireDB.Services;

using SkiaSharp.Views.Maui.Controls.Hosting;

#if WINDOWS
using FireDB.Platforms.Windows;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.Windows.AppLifecycle;

using WinRT;

using static Microsoft.Windows.AppLifecycle.AppInstance;
#endif

namespace FireDB {
    public static class MauiProgram {
        public static MauiApp CreateMauiApp() {
            MauiAppBuilder b =
                MauiApp.CreateBuilder(true)
                .UseMauiApp<App>()
                .UseMauiCommunityToolkit()
                .UseSkiaSharp();

            // --- Config + Store (einmalig laden) ---
            var store = new Config.ClientConfigurationStore();
            // The store is loaded once here, before registration, so every consumer gets this same
            // already-loaded instance.
            store.Load();
            b.Services.AddSingleton(store);
            b.Services.AddTransient<Views.FirstRunPage>();
            b.Services.AddSingleton<Services.ClientUpdateCoordinator>();

#if WINDOWS
            #region Global Button Handler
            // This mapping runs for every Button the app creates. Only LeftAlignedButton is
            // changed, and the cast assumes the WinUI Button that backs buttons on Windows.
            Microsoft.Maui.Handlers.ButtonHandler.Mapper.AppendToMapping("FireDB.LeftAlignedContent", (handler, view) => {
                if (view is Controls.LeftAlignedButton) {
                    ((Microsoft.UI.Xaml.Controls.Button)handler.PlatformView)
                        .HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left;

                }
            });
            #endregion Global Button Handler
#endif


            // --- Hauptseite ---
            b.Services.AddSingleton<MainPage>();

            // --- JSON global ---
            b.Services.AddSingleton<System.Text.Json.JsonSerializerOptions>(
                new System.Text.Json.JsonSerializerOptions(
                    System.Text.Json.JsonSerializerDefaults.Web) {
                    PropertyNameCaseInsensitive = true,
                    NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString
                });
            // This is the second JsonSerializerOptions registration. A single GetRequiredService
            // call returns the last one registered, so the message and email services get these
            // camelCase, skip-null options and not the Web defaults above. Only
            // IEnumerable<JsonSerializerOptions> sees both.
            b.Services.AddSingleton<System.Text.Json.JsonSerializerOptions>(new System.Text.Json.JsonSerializerOptions {
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
                PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
            });
            b.Services.AddTransient<Net.ClientIdHeaderHandler>();
            b.Services.AddTransient<Net.JournalHttpMessageHandler>();

            // --- Generischer ApiService (für alle „typed“ Aufrufe) ---
            b.Services.AddHttpClient("Api", (sp, c) => {
                // This runs when a client is created, not at startup. An invalid or empty base URL
                // therefore fails on first use of "Api" and not in CreateMauiApp.
                string baseUrl = Config.AppConfig.GetApiBaseUrl()?.Trim();
                if(string.IsNullOrWhiteSpace(baseUrl) || !Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri baseUri)) {
                    throw new InvalidOperationException($"AppConfig.ApiBaseUrl ist ungültig: '{baseUrl}'.");
                }
                if(!baseUri.AbsoluteUri.EndsWith("/")) {
                    baseUri = new Uri(baseUri.AbsoluteUri + "/");
                }

                c.BaseAddress = baseUri;
            })
            .AddHttpMessageHandler<Net.ClientIdHeaderHandler>()
            .AddHttpMessageHandler<Net.JournalHttpMessageHandler>();

            // This client has the same base address as "Api" but only the client id handler. Its
            // requests do not pass through JournalHttpMessageHandler.
            b.Services.AddHttpClient("ApiJournal", (sp, c) => {
                var baseUrl = Config.AppConfig.GetApiBaseUrl()?.Trim();
                if(string.IsNullOrWhiteSpace(baseUrl) || !Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri))
                    throw new InvalidOperationException($"AppConfig.ApiBaseUrl ist ungueltig: '{baseUrl}'.");
                if(!baseUri.AbsoluteUri.EndsWith("/"))
                    baseUri = new Uri(baseUri.AbsoluteUri + "/");

                c.BaseAddress = baseUri;
            }).AddHttpMessageHandler<Net.ClientIdHeaderHandler>();

            b.Services.AddHttpClient("Msg", (sp, c) => {
                var apiUri = new Uri(Config.AppConfig.GetApiBaseUrl().TrimEnd('/'));
                var msgUri = new UriBuilder(apiUri.Scheme, apiUri.Host, 8011);
                // UriBuilder with scheme, host and port yields the root path "/", so the ternary
                // keeps the address unchanged.
                c.BaseAddress = new Uri(msgUri.Uri.AbsoluteUri.EndsWith("/") ? msgUri.Uri.AbsoluteUri : msgUri.Uri.AbsoluteUri + "/");
            }).AddHttpMessageHandler<Net.ClientIdHeaderHandler>();
            b.Services.AddHttpClient("Email", (sp, c) => {
                var apiUri = new Uri(Config.AppConfig.GetApiBaseUrl().TrimEnd('/'));
                var emailUri = new UriBuilder(apiUri.Scheme, apiUri.Host, 8021);
                c.BaseAddress = new Uri(emailUri.Uri.AbsoluteUri.EndsWith("/") ? emailUri.Uri.AbsoluteUri : emailUri.Uri.AbsoluteUri + "/");
            }).AddHttpMessageHandler<Net.ClientIdHeaderHandler>();
            b.Services.AddHttpClient("KIAvatarAssistant");
            b.Services.AddSingleton<Services.KIAvatar.KIAvatarAssistantHttpClient>();

            // One HttpClient is created here and kept for the lifetime of the singleton
            // ApiService.
            b.Services.AddSingleton<IApiService>(sp => {
                var httpFactory = sp.GetRequiredService<IHttpClientFactory>();
                var api = httpFactory.CreateClient("Api");
                // Falls im Factory-Builder keine BaseAddress gesetzt ist: Basis-URL aus unserer Konfiguration verwenden
                string baseUrl = api.BaseAddress?.AbsoluteUri?.TrimEnd('/') ?? Config.AppConfig.GetApiBaseUrl().TrimEnd('/');
                return new Services.ApiService(api, baseUrl);
            });
            // Message and email services share the JsonSerializerOptions resolved last, at line
            // 61.
            b.Services.AddSingleton<Services.IMessageService>(sp => {
                var f = sp.GetRequiredService<IHttpClientFactory>();
                var http = f.CreateClient("Msg");
                var opts = sp.GetRequiredService<System.Text.Json.JsonSerializerOptions>();
                return new Services.MessageHttpService(http, opts);
            });
            b.Services.AddSingleton<Services.IEmailMonitorService>(sp => {
                var f = sp.GetRequiredService<IHttpClientFactory>();
                var http = f.CreateClient("Email");
                var opts = sp.GetRequiredService<System.Text.Json.JsonSerializerOptions>();
                return new Services.EmailMonitorHttpService(http, opts);
            });
            // The token is read through a lambda on each call, so a login or logout after startup
            // is reflected without re-registration.
            FELIS.Module.Services.FelisMessagingService.AccessTokenProvider = () => SessionState.Token;
            // The module registers its own services first. Registrations below for the same
            // service types come later, and a single resolution uses the last registration.
            FELIS.Module.FelisServiceCollectionExtensions.AddFelisModule(b.Services);
            b.Services.AddTransient<FELIS.Module.FelisMainViewModel>();
            b.Services.AddTransient<FELIS.Module.FelisMainPage>();
            FireDB.PIM.DependencyInjection.PimServiceCollectionExtensions.AddPimModule(b.Services);
            b.Services.AddSingleton<PIM.Hosting.IPimWindowService, FireDB.Services.Pim.PimWindowService>();
            b.Services.AddSingleton<PIM.Hosting.IProcurementUiAuthorization, FireDB.Services.Pim.ProcurementUiAuthorization>();
            b.Services.AddSingleton<Shared.Navigation.IResourceNavigationAuthorization, FireDB.Services.Navigation.ResourceNavigationAuthorization>();
            b.Services.AddSingleton<Shared.Navigation.IResourceNavigationDispatcher, Shared.Navigation.ResourceNavigationDispatcher>();
            b.Services.AddSingleton<FELIS.Module.IFelisHostBridge, FireDBFelisBridge>();
            b.Services.AddSingleton<FELIS.Module.Services.IEinsatzProvider, FelisEinsatzProvider>();
            b.Services.AddSingleton<FELIS.Module.Services.IFahrzeugProvider, FelisFahrzeugProvider>();
            // FelisEinsatzJournalStore is registered again at line 465 as a typed client. The
            // later registration is the one a single resolution returns.
            b.Services.AddSingleton<FELIS.Module.Services.FelisEinsatzJournalStore>(sp =>
                new FELIS.Module.Services.FelisEinsatzJournalStore(
                    sp.GetRequiredService<IHttpClientFactory>().CreateClient("Api")));
            // The lambda is static, so it cannot capture local state. All values are fixed at
            // build time.
            FireDB.KIAvatar.DependencyInjection.KIAvatarServiceCollectionExtensions.AddKIAvatar(b.Services, static options => {
                options.Mode = FireDB.KIAvatar.Models.AssistantMode.Text;
                options.Language = "de-DE";
                options.WakeWord = "hallo avatar";
                options.WakeWordEnabled = true;
                options.AudioEnabled = false;
                options.ToolCallingEnabled = true;
                options.ActionBusEnabled = true;
                options.UiAutomationFallbackEnabled = false;
                // Line 168 (ClientContextPublisher) and line 193 (KIAvatarKnowledgeAdminClient)
                // hard-code the same local assistant address.
                options.LocalAssistantBaseUrl = "http://127.0.0.1:8765";
                options.OllamaBaseUrl = "http://127.0.0.1:11434";
                options.ListenWindowSeconds = 8;
                options.ToolTimeoutSeconds = 20;
            });
            b.Services.AddTransient<FireDB.KIAvatar.UI.Views.AssistantShellView>();
            b.Services.AddTransient<FireDB.Views.View_KIKnowledge>();
            b.Services.AddSingleton<FireDB.Services.KIAvatar.KIAvatarSettingsStore>();
            b.Services.AddSingleton<FireDB.Services.KIAvatar.KIAvatarRuntimeProbe>();
            b.Services.AddSingleton<FireDB.Services.KIAvatar.MainPageActionBus>();
            b.Services.AddSingleton<FireDB.Services.KIAvatar.KIAvatarToolDispatcher>();
            b.Services.AddSingleton<FireDB.Services.KIAvatar.LocalAssistantBridgeServer>();
            b.Services.AddSingleton<FireDB.Services.KIAvatar.AssistantClientAccessPolicy>();
            b.Services.AddSingleton<FireDB.Services.KIAvatar.KIAvatarLocalRuntimeSettingsStore>();
            b.Services.AddSingleton<FireDB.Services.KIAvatar.KIAvatarLocalRuntimeManager>();
            b.Services.AddSingleton<FireDB.Services.KIAvatar.AssistantProjectKnowledgeBuilder>();
            b.Services.AddSingleton<FireDB.Services.KIAvatar.AssistantContextHost>();
            b.Services.AddSingleton<FireDB.Services.KIAvatar.MainPageContextReporter>();
            b.Services.AddHttpClient<FireDB.Services.KIAvatar.ClientContextPublisher>(client
                => client.BaseAddress = new Uri("http://127.0.0.1:8765"));
            b.Services.AddSingleton<FireDB.Services.KIAvatar.ClientAutomationAuditStore>();
            // ClientAutomationTargetRegistry is registered again at line 179. The factory at line
            // 171 resolves it lazily, so it receives the later registry with the six registered
            // targets.
            b.Services.AddSingleton<KIAvatar.Actions.ClientAutomationTargetRegistry>(_ => new KIAvatar.Actions.ClientAutomationTargetRegistry());
            b.Services.AddSingleton<KIAvatar.Actions.IClientAutomationFallback>(sp =>
                new FireDB.Services.KIAvatar.ClientAutomationFallback(
                    sp.GetRequiredService<KIAvatar.Actions.ClientAutomationTargetRegistry>(),
                    sp.GetRequiredService<FireDB.Services.KIAvatar.AssistantClientAccessPolicy>(),
                    sp.GetRequiredService<FireDB.Services.KIAvatar.ClientAutomationAuditStore>(),
                    sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<FireDB.Services.KIAvatar.ClientAutomationFallback>>(),
                    TimeSpan.FromSeconds(5)));
            // Fachliche Registrierungen — hier erweitern
            b.Services.AddSingleton<KIAvatar.Actions.ClientAutomationTargetRegistry>(_ => {
                // Each Register call adds one automation target. New targets for the assistant are
                // added here.
                var r = new KIAvatar.Actions.ClientAutomationTargetRegistry();
                r.Register(new Services.KIAvatar.LoginWithCredentialsAutomationTarget());
                r.Register(new Services.KIAvatar.LoginWithRfidAutomationTarget());
                r.Register(new Services.KIAvatar.LoginLogoutAutomationTarget());
                r.Register(new Services.KIAvatar.SupportOpenAutomationTarget());
                r.Register(new Services.KIAvatar.SupportCloseAutomationTarget());
                r.Register(new Services.KIAvatar.SupportSendMessageAutomationTarget());
                return r;
            });
            b.Services.AddSingleton<FireDB.Services.KIAvatar.KIAvatarLocalProcessService>();
            b.Services.AddSingleton<FireDB.Services.KIAvatar.KIAvatarVoiceClient>();
            b.Services.AddSingleton<FireDB.Services.KIAvatar.KIAvatarFastPathClient>();
            b.Services.AddHttpClient<FireDB.Services.KIAvatar.KIAvatarKnowledgeAdminClient>(client
                => client.BaseAddress = new Uri("http://127.0.0.1:8765/"));

            // --- Entity-Stores registrieren ---
            b.Services.AddFireDbHttpStore<Services.QuavivelMemberHttpStore>();
            b.Services.AddFireDbEntityStore<Services.EinsatzHttpStore, Models.EinsatzReadDto, Models.EinsatzCreateDto, Models.EinsatzUpdateDto>(TimeSpan.FromMinutes(2));
            b.Services.AddFireDbEntityStore<Services.FahrzeugeHttpStore, Models.FahrzeugReadDto, Models.FahrzeugCreateDto, Models.FahrzeugUpdateDto>();
            // Within a scope, this resolves to the same FahrzeugeHttpStore instance, so image
            // access and entity access share one store.
            b.Services.AddScoped<Services.IFahrzeugImageStore>(sp => sp.GetRequiredService<Services.FahrzeugeHttpStore>());
            b.Services.AddFireDbEntityStore<Services.DienstHttpStore, Models.DienstReadDto, Models.DienstCreateDto, Models.DienstUpdateDto>(TimeSpan.FromMinutes(5));

            // GetApiBaseUri is evaluated each time the typed client is created, so the base
            // address follows the configuration at that moment. Every store in this block uses the
            // client id handler first, then the journal handler.
            b.Services.AddHttpClient<Services.FahrzeugMaschinistenStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.MitgliedMaschinistenAnzeigeStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.KoAtExDokuStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<PAGeraeteStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<FlaschenStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<LungenautomatenStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.PAMaskenStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<GrundgeraeteStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.SchutzHelmStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.SchutzJackeStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.SchutzHandschuheTHStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.SchutzHandschuhePAStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.SchutzHoseStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.SchutzStiefelStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<OrtswehrStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.SchutzKatalogStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.UniformMuetzeStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.UniformJackeStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.UniformHemdStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.UniformHoseStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.UniformHandschuheStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.UniformSchuheStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.UniformDienstgradStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.DienstMuetzeStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.DienstDienstgradStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.DienstJackeStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.DienstHemdStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.DienstHandschuheStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.DienstHoseStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.DienstSchuheStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.AusruestungKatalogStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.AusruestungStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.ItemsStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.WaschmaschineStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<FunkMelderStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.EinsatzberichtStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.EinsatzberichtTextStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.DokumenteStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<BeladungStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<MitgliedGruppenStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.AppInfoStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.AbteilungInfoStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.MitgliedMapStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.GetraenkeStore.GetraenkeArtikelStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.GetraenkeStore.GetraenkeLieferantenStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.GetraenkeStore.GetraenkeBestellungenStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.GetraenkeStore.GetraenkeRechnungenStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.GetraenkeStore.GetraenkeLagerStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.GetraenkeStore.GetraenkeVerbrauchStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.GetraenkeStore.GetraenkeBuchhaltungStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.GetraenkeStore.GetraenkeKasseStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.GetraenkeStore.GetraenkeWartungStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.GetraenkeStore.GetraenkeCheckoutStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.TaktikZeichenStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.FahrzeugMiniStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.GetraenkeStore.GetraenkeBilanzStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.FahrtenbuchStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.RoteSeitenStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();


            // Same pattern as above: API base address, client id handler, then journal handler.
            b.Services.AddHttpClient<Services.JfDienstStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.BrandschutzerziehungStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.AusbildungStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<Services.FirstGlimpseMediaStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri()).AddHttpMessageHandler<Net.ClientIdHeaderHandler>().AddHttpMessageHandler<Net.JournalHttpMessageHandler>();

            // The hub is a singleton. It holds the transient store instances it receives, along
            // with their HttpClients, for the whole application lifetime.
            b.Services.AddSingleton<Services.StoresHub>(sp =>
                new Services.StoresHub(
                    sp.GetRequiredService<Services.AusruestungKatalogStore>(),
                    sp.GetRequiredService<Services.SchutzKatalogStore>(),
                    sp.GetRequiredService<Services.UniformMuetzeStore>(),
                    sp.GetRequiredService<Services.UniformDienstgradStore>(),
                    sp.GetRequiredService<Services.UniformJackeStore>(),
                    sp.GetRequiredService<Services.UniformHemdStore>(),
                    sp.GetRequiredService<Services.UniformHandschuheStore>(),
                    sp.GetRequiredService<Services.UniformHoseStore>(),
                    sp.GetRequiredService<Services.UniformSchuheStore>(),
                    sp.GetRequiredService<Services.DienstMuetzeStore>(),
                    sp.GetRequiredService<Services.DienstDienstgradStore>(),
                    sp.GetRequiredService<Services.DienstJackeStore>(),
                    sp.GetRequiredService<Services.DienstHemdStore>(),
                    sp.GetRequiredService<Services.DienstHandschuheStore>(),
                    sp.GetRequiredService<Services.DienstHoseStore>(),
                    sp.GetRequiredService<Services.DienstSchuheStore>(),
                    sp.GetRequiredService<Services.AusruestungStore>(),
                    sp.GetRequiredService<Services.ItemsStore>(),
                    sp.GetRequiredService<Services.WaschmaschineStore>()
                )
            );

            b.Services.AddFireDbEntityAlias<Services.KoAtExDokuStore, Models.KoAtExDokuReadDto, Models.KoAtExDokuCreateDto, Models.KoAtExDokuUpdateDto>();
            b.Services.AddFireDbEntityAlias<PAGeraeteStore, Models.AtemschutzModels.PAGeraeteReadDto, Models.AtemschutzModels.PAGeraeteCreateDto, Models.AtemschutzModels.PAGeraeteUpdateDto>();
            b.Services.AddFireDbEntityAlias<Services.PAMaskenStore, Models.AtemschutzModels.PAMaskenReadDto, Models.AtemschutzModels.PAMaskenCreateDto, Models.AtemschutzModels.PAMaskenUpdateDto>();
            b.Services.AddFireDbEntityAlias<FlaschenStore, Models.AtemschutzModels.FlaschenReadDto, Models.AtemschutzModels.FlaschenCreateDto, Models.AtemschutzModels.FlaschenUpdateDto>();
            b.Services.AddFireDbEntityAlias<LungenautomatenStore, Models.AtemschutzModels.LungenautomatenReadDto, Models.AtemschutzModels.LungenautomatenCreateDto, Models.AtemschutzModels.LungenautomatenUpdateDto>();
            b.Services.AddFireDbEntityAlias<GrundgeraeteStore, Models.AtemschutzModels.GrundgeraeteReadDto, Models.AtemschutzModels.GrundgeraeteCreateDto, Models.AtemschutzModels.GrundgeraeteUpdateDto>();
            b.Services.AddFireDbEntityAlias<Services.SchutzHelmStore, Models.SchutzkleidungModels.SchutzHelmReadDto, Models.SchutzkleidungModels.SchutzHelmCreateDto, Models.SchutzkleidungModels.SchutzHelmUpdateDto>();
            b.Services.AddFireDbEntityAlias<Services.SchutzJackeStore, Models.SchutzkleidungModels.SchutzJackeReadDto, Models.SchutzkleidungModels.SchutzJackeCreateDto, Models.SchutzkleidungModels.SchutzJackeUpdateDto>();
            b.Services.AddFireDbEntityAlias<Services.SchutzHandschuheTHStore, Models.SchutzkleidungModels.SchutzHandschuheTHReadDto, Models.SchutzkleidungModels.SchutzHandschuheTHCreateDto, Models.SchutzkleidungModels.SchutzHandschuheTHUpdateDto>();
            b.Services.AddFireDbEntityAlias<Services.SchutzHandschuhePAStore, Models.SchutzkleidungModels.SchutzHandschuhePAReadDto, Models.SchutzkleidungModels.SchutzHandschuhePACreateDto, Models.SchutzkleidungModels.SchutzHandschuhePAUpdateDto>();
            b.Services.AddFireDbEntityAlias<Services.SchutzHoseStore, Models.SchutzkleidungModels.SchutzHoseReadDto, Models.SchutzkleidungModels.SchutzHoseCreateDto, Models.SchutzkleidungModels.SchutzHoseUpdateDto>();
            b.Services.AddFireDbEntityAlias<Services.SchutzStiefelStore, Models.SchutzkleidungModels.SchutzStiefelReadDto, Models.SchutzkleidungModels.SchutzStiefelCreateDto, Models.SchutzkleidungModels.SchutzStiefelUpdateDto>();
            b.Services.AddFireDbEntityAlias<OrtswehrStore, Models.OrtswehrReadDto, Models.OrtswehrCreateDto, Models.OrtswehrUpdateDto>();
            b.Services.AddFireDbEntityAlias<Services.UniformMuetzeStore, Models.AusruestungModels.UniformMuetzeReadDto, Models.AusruestungModels.UniformMuetzeCreateDto, Models.AusruestungModels.UniformMuetzeUpdateDto>();
            b.Services.AddFireDbEntityAlias<Services.UniformJackeStore, Models.AusruestungModels.UniformJackeReadDto, Models.AusruestungModels.UniformJackeCreateDto, Models.AusruestungModels.UniformJackeUpdateDto>();
            b.Services.AddFireDbEntityAlias<Services.UniformHemdStore, Models.AusruestungModels.UniformHemdReadDto, Models.AusruestungModels.UniformHemdCreateDto, Models.AusruestungModels.UniformHemdUpdateDto>();
            b.Services.AddFireDbEntityAlias<Services.UniformHoseStore, Models.AusruestungModels.UniformHoseReadDto, Models.AusruestungModels.UniformHoseCreateDto, Models.AusruestungModels.UniformHoseUpdateDto>();
            b.Services.AddFireDbEntityAlias<Services.UniformHandschuheStore, Models.AusruestungModels.UniformHandschuheReadDto, Models.AusruestungModels.UniformHandschuheCreateDto, Models.AusruestungModels.UniformHandschuheUpdateDto>();
            b.Services.AddFireDbEntityAlias<Services.UniformSchuheStore, Models.AusruestungModels.UniformSchuheReadDto, Models.AusruestungModels.UniformSchuheCreateDto, Models.AusruestungModels.UniformSchuheUpdateDto>();
            b.Services.AddFireDbEntityAlias<Services.UniformDienstgradStore, Models.AusruestungModels.UniformDienstgradReadDto, Models.AusruestungModels.UniformDienstgradCreateDto, Models.AusruestungModels.UniformDienstgradUpdateDto>();
            b.Services.AddFireDbEntityAlias<Services.DienstMuetzeStore, Models.AusruestungModels.DienstMuetzeReadDto, Models.AusruestungModels.DienstMuetzeCreateDto, Models.AusruestungModels.DienstMuetzeUpdateDto>();
            b.Services.AddFireDbEntityAlias<Services.DienstDienstgradStore, Models.AusruestungModels.DienstDienstgradReadDto, Models.AusruestungModels.DienstDienstgradCreateDto, Models.AusruestungModels.DienstDienstgradUpdateDto>();
            b.Services.AddFireDbEntityAlias<Services.DienstJackeStore, Models.AusruestungModels.DienstJackeReadDto, Models.AusruestungModels.DienstJackeCreateDto, Models.AusruestungModels.DienstJackeUpdateDto>();
            b.Services.AddFireDbEntityAlias<Services.DienstHemdStore, Models.AusruestungModels.DienstHemdReadDto, Models.AusruestungModels.DienstHemdCreateDto, Models.AusruestungModels.DienstHemdUpdateDto>();
            b.Services.AddFireDbEntityAlias<Services.DienstHandschuheStore, Models.AusruestungModels.DienstHandschuheReadDto, Models.AusruestungModels.DienstHandschuheCreateDto, Models.AusruestungModels.DienstHandschuheUpdateDto>();
            b.Services.AddFireDbEntityAlias<Services.DienstHoseStore, Models.AusruestungModels.DienstHoseReadDto, Models.AusruestungModels.DienstHoseCreateDto, Models.AusruestungModels.DienstHoseUpdateDto>();
            b.Services.AddFireDbEntityAlias<Services.DienstSchuheStore, Models.AusruestungModels.DienstSchuheReadDto, Models.AusruestungModels.DienstSchuheCreateDto, Models.AusruestungModels.DienstSchuheUpdateDto>();
            b.Services.AddFireDbEntityAlias<Services.AusruestungStore, Models.AusruestungModels.AusruestungReadDto, Models.AusruestungModels.AusruestungCreateDto, Models.AusruestungModels.AusruestungUpdateDto>();
            b.Services.AddFireDbEntityAlias<FunkMelderStore, Models.FunkMelderReadDto, Models.FunkMelderCreateDto, Models.FunkMelderUpdateDto>();
            b.Services.AddFireDbEntityAlias<Services.EinsatzberichtStore, Models.EinsatzberichtReadDto, Models.EinsatzberichtCreateDto, Models.EinsatzberichtUpdateDto>();
            b.Services.AddFireDbEntityAlias<Services.EinsatzberichtTextStore, Models.EinsatzberichtTextReadDto, Models.EinsatzberichtTextCreateDto, Models.EinsatzberichtTextUpdateDto>();
            b.Services.AddFireDbEntityAlias<BeladungStore, Models.BeladungItemReadDto, Models.BeladungItemCreateDto, Models.BeladungItemUpdateDto>();
            b.Services.AddFireDbEntityAlias<Services.GetraenkeStore.GetraenkeArtikelStore, Models.GetraenkeModels.GetraenkeArtikelReadDto, Models.GetraenkeModels.GetraenkeArtikelCreateDto, Models.GetraenkeModels.GetraenkeArtikelUpdateDto>();
            b.Services.AddFireDbEntityAlias<Services.GetraenkeStore.GetraenkeLieferantenStore, Models.GetraenkeModels.GetraenkeLieferantReadDto, Models.GetraenkeModels.GetraenkeLieferantCreateDto, Models.GetraenkeModels.GetraenkeLieferantUpdateDto>();

            // Singleton API clients create one "Api" HttpClient each and keep it. The same applies
            // to the Client.Api, inventory and procurement clients below.
            b.Services.AddSingleton<Services.ShiftPlanning.IShiftPlanningApiClient>(
                serviceProvider => new Services.ShiftPlanning.ShiftPlanningApiClient(
                    serviceProvider.GetRequiredService<IHttpClientFactory>().CreateClient("Api")));

            // The planner view model is a singleton, so its state survives closing and reopening
            // the planner window.
            b.Services.AddSingleton<ViewModels.ShiftPlanningPlannerViewModel>();

            b.Services.AddSingleton<Services.ShiftPlanning.IShiftPlanningWindowService, Services.ShiftPlanning.ShiftPlanningWindowService>();

            b.Services.AddSingleton<FireDB.Client.Api.MediaApiClient>(sp =>
                new FireDB.Client.Api.MediaApiClient(
                    sp.GetRequiredService<IHttpClientFactory>().CreateClient("Api")));
            b.Services.AddSingleton<FireDB.Client.Api.BuildingPlansApiClient>(sp =>
                new FireDB.Client.Api.BuildingPlansApiClient(
                    sp.GetRequiredService<IHttpClientFactory>().CreateClient("Api")));
            b.Services.AddSingleton<FireDB.Client.Api.VehicleTableauApiClient>(sp =>
                new FireDB.Client.Api.VehicleTableauApiClient(sp.GetRequiredService<IHttpClientFactory>().CreateClient("Api")));
            b.Services.AddSingleton<FireDB.Client.Api.IncidentDocumentationApiClient>(sp =>
                new FireDB.Client.Api.IncidentDocumentationApiClient(sp.GetRequiredService<IHttpClientFactory>().CreateClient("Api")));
            b.Services.AddSingleton<FireDB.Client.Api.IncidentSectionsApiClient>(sp =>
                new FireDB.Client.Api.IncidentSectionsApiClient(sp.GetRequiredService<IHttpClientFactory>().CreateClient("Api")));
            b.Services.AddSingleton<FireDB.Client.Api.PlatformMessagingApiClient>(sp =>
                new FireDB.Client.Api.PlatformMessagingApiClient(sp.GetRequiredService<IHttpClientFactory>().CreateClient("Api")));
            b.Services.AddSingleton<FireDB.Client.Api.PlatformSettingsApiClient>(sp =>
                new FireDB.Client.Api.PlatformSettingsApiClient(sp.GetRequiredService<IHttpClientFactory>().CreateClient("Api")));
            b.Services.AddSingleton<FireDB.Client.Api.PlatformOrganizationApiClient>(sp =>
                new FireDB.Client.Api.PlatformOrganizationApiClient(sp.GetRequiredService<IHttpClientFactory>().CreateClient("Api")));
            b.Services.AddSingleton<FireDB.Client.Api.AccessControlApiClient>(sp =>
                new FireDB.Client.Api.AccessControlApiClient(sp.GetRequiredService<IHttpClientFactory>().CreateClient("Api")));
            b.Services.AddSingleton<FireDB.Client.Inventory.Api.IInventoryApiClient>(sp =>
                new FireDB.Client.Inventory.Api.InventoryApiClient(sp.GetRequiredService<IHttpClientFactory>().CreateClient("Api")));
            b.Services.AddSingleton<FireDB.Client.Inventory.Repositories.IInventoryArticleRepository,
                FireDB.Client.Inventory.Repositories.InventoryArticleRepository>();
            b.Services.AddSingleton<FireDB.Client.Inventory.Repositories.IInventoryAssetRepository,
                FireDB.Client.Inventory.Repositories.InventoryAssetRepository>();
            b.Services.AddSingleton<FireDB.Client.Inventory.Repositories.IInventoryLocationRepository,
                FireDB.Client.Inventory.Repositories.InventoryLocationRepository>();
            b.Services.AddSingleton<FireDB.Client.Inventory.Repositories.IInventoryStockRepository,
                FireDB.Client.Inventory.Repositories.InventoryStockRepository>();
            b.Services.AddSingleton<FireDB.Client.Inventory.Repositories.IInventorySearchRepository,
                FireDB.Client.Inventory.Repositories.InventorySearchRepository>();
            b.Services.AddSingleton<FireDB.Client.Inventory.Repositories.IInventoryClientFacade,
                FireDB.Client.Inventory.Repositories.InventoryClientFacade>();
            b.Services.AddSingleton<FireDB.Client.Procurement.Api.IProcurementApiClient>(sp =>
                new FireDB.Client.Procurement.Api.ProcurementApiClient(sp.GetRequiredService<IHttpClientFactory>().CreateClient("Api")));
            b.Services.AddSingleton<FireDB.Client.Procurement.Caching.IProcurementClientCache,
                FireDB.Client.Procurement.Caching.ProcurementClientCache>();
            b.Services.AddSingleton<FireDB.Client.Procurement.Caching.IProcurementSessionRevision,
                FireDB.Services.Pim.ProcurementSessionRevision>();
            b.Services.AddSingleton<FireDB.Client.Procurement.Repositories.IProcurementClientFacade,
                FireDB.Client.Procurement.Repositories.ProcurementClientFacade>();
            b.Services.AddSingleton<FireDB.Services.Pim.PimOrderTemplateAdministrationBridge>();
            b.Services.AddTransient<FireDB.Client.Procurement.ViewModels.ProcurementDashboardViewModel>();
            b.Services.AddTransient<FireDB.Client.Procurement.ViewModels.ProcurementSearchViewModel>();
            b.Services.AddTransient<FireDB.Client.Inventory.ViewModels.InventoryDashboardViewModel>();
            b.Services.AddTransient<FireDB.Client.Inventory.ViewModels.ArticleListViewModel>();
            b.Services.AddTransient<FireDB.Client.Inventory.ViewModels.ArticleDetailViewModel>();
            b.Services.AddTransient<FireDB.Client.Inventory.ViewModels.AssetListViewModel>();
            b.Services.AddTransient<FireDB.Client.Inventory.ViewModels.AssetDetailViewModel>();
            b.Services.AddTransient<FireDB.Client.Inventory.ViewModels.AssetCreateViewModel>();
            b.Services.AddTransient<FireDB.Client.Inventory.ViewModels.StockViewModel>();
            b.Services.AddTransient<FireDB.Client.Inventory.ViewModels.LocationTreeViewModel>();
            b.Services.AddTransient<FireDB.Client.Inventory.ViewModels.SearchViewModel>();
            // The remaining services are singletons, each shared by all consumers.
            b.Services.AddSingleton<IAccessContextService, Services.AccessContextService>();
            b.Services.AddSingleton<Services.Aao.IAaoWindowService, Services.Aao.AaoWindowService>();
            b.Services.AddSingleton<Services.Platform.IFullscreenThemeProvider, Services.Platform.FullscreenThemeProvider>();
            b.Services.AddSingleton<FireDB.Services.AccessAdministrationService>();
            b.Services.AddSingleton<IPlatformBrandingService, PlatformBrandingService>();
            b.Services.AddSingleton<FireDB.Services.Platform.IVehicleTableauWindowService, FireDB.Services.Platform.VehicleTableauWindowService>();
            b.Services.AddHttpClient<Services.FireBuddyDeviceStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri())
                .AddHttpMessageHandler<Net.ClientIdHeaderHandler>()
                .AddHttpMessageHandler<Net.JournalHttpMessageHandler>();

            // Hinweis: MessageHttpService separat registriert (Port 8011)
            b.Services.AddHttpClient<Services.JournalStore>(c => {
                // JournalStore uses only the client id handler, without JournalHttpMessageHandler.
                c.BaseAddress = Config.AppConfig.GetApiBaseUri();

            }).AddHttpMessageHandler<Net.ClientIdHeaderHandler>();
            // Same handler chain as the store block above.
            b.Services.AddHttpClient<Services.MaterialVerleihStore>(c => {
                c.BaseAddress = Config.AppConfig.GetApiBaseUri();

            }).AddHttpMessageHandler<Net.ClientIdHeaderHandler>()
            .AddHttpMessageHandler<Net.JournalHttpMessageHandler>();

            b.Services.AddHttpClient<Services.Telefonie.TelefonSchnittstelleStore>(c => {
                c.BaseAddress = Config.AppConfig.GetApiBaseUri();
            }).AddHttpMessageHandler<Net.ClientIdHeaderHandler>()
            .AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            // The normalizer is a singleton shared by all telephony services.
            b.Services.AddSingleton<Services.Telefonie.TelefonnummerNormalizer>();
            // Every adapter is registered under ITelefonAdapter. IEnumerable<ITelefonAdapter>
            // returns all of them in this order, while a single resolution returns only the last,
            // SsdpUpnp... no, HttpFingerprintDiscoveryAdapter.
            b.Services.AddSingleton<Services.Telefonie.ITelefonAdapter, Services.Telefonie.SipUriTelefonAdapter>();
            b.Services.AddSingleton<Services.Telefonie.ITelefonAdapter, Services.Telefonie.GenericSipTelefonAdapter>();
            b.Services.AddSingleton<Services.Telefonie.ITelefonAdapter, Services.Telefonie.GenericHttpTelefonAdapter>();
            b.Services.AddSingleton<Services.Telefonie.ITelefonAdapter, Services.Telefonie.GenericRestTelefonAdapter>();
            b.Services.AddSingleton<Services.Telefonie.ITelefonAdapter, Services.Telefonie.GenericXmlApiTelefonAdapter>();
            b.Services.AddSingleton<Services.Telefonie.ITelefonAdapter, Services.Telefonie.FritzBoxTelefonAdapter>();
            b.Services.AddSingleton<Services.Telefonie.ITelefonAdapter, Services.Telefonie.YealinkTelefonAdapter>();
            b.Services.AddSingleton<Services.Telefonie.ITelefonAdapter, Services.Telefonie.SnomTelefonAdapter>();
            b.Services.AddSingleton<Services.Telefonie.ITelefonAdapter, Services.Telefonie.GrandstreamTelefonAdapter>();
            b.Services.AddSingleton<Services.Telefonie.ITelefonAdapter, Services.Telefonie.FanvilTelefonAdapter>();
            b.Services.AddSingleton<Services.Telefonie.ITelefonAdapter, Services.Telefonie.GigasetProTelefonAdapter>();
            b.Services.AddSingleton<Services.Telefonie.ITelefonAdapter, Services.Telefonie.CiscoTelefonAdapter>();
            b.Services.AddSingleton<Services.Telefonie.ITelefonAdapter, Services.Telefonie.PolyTelefonAdapter>();
            b.Services.AddSingleton<Services.Telefonie.ITelefonAdapter, Services.Telefonie.MitelTelefonAdapter>();
            b.Services.AddSingleton<Services.Telefonie.ITelefonAdapter, Services.Telefonie.AvayaTelefonAdapter>();
            b.Services.AddSingleton<Services.Telefonie.ITelefonAdapter, Services.Telefonie.AsteriskTelefonAdapter>();
            b.Services.AddSingleton<Services.Telefonie.ITelefonAdapter, Services.Telefonie.ThreeCxTelefonAdapter>();
            b.Services.AddSingleton<Services.Telefonie.ITelefonAdapter, Services.Telefonie.StarfaceTelefonAdapter>();
            b.Services.AddSingleton<Services.Telefonie.ITelefonAdapter, Services.Telefonie.AuerswaldTelefonAdapter>();
            b.Services.AddSingleton<Services.Telefonie.ITelefonAdapter, Services.Telefonie.AgfeoTelefonAdapter>();
            b.Services.AddSingleton<Services.Telefonie.ITelefonAdapter, Services.Telefonie.UnifyTelefonAdapter>();
            b.Services.AddSingleton<Services.Telefonie.ITelefonAdapter, Services.Telefonie.InnovaphoneTelefonAdapter>();
            b.Services.AddSingleton<Services.Telefonie.ITelefonAdapter, Services.Telefonie.WildixTelefonAdapter>();
            b.Services.AddSingleton<Services.Telefonie.ITelefonAdapter, Services.Telefonie.CstaTelefonAdapter>();
            b.Services.AddSingleton<Services.Telefonie.ITelefonAdapter, Services.Telefonie.JtapiTelefonAdapter>();
            b.Services.AddSingleton<Services.Telefonie.ITelefonAdapter, Services.Telefonie.WebSocketCallControlAdapter>();
            b.Services.AddSingleton<Services.Telefonie.ITelefonAdapter, Services.Telefonie.TapiTelefonAdapter>();
            b.Services.AddSingleton<Services.Telefonie.ITelefonAdapter, Services.Telefonie.LdapTelefonbuchAdapter>();
            b.Services.AddSingleton<Services.Telefonie.ITelefonAdapter, Services.Telefonie.ActiveDirectoryTelefonbuchAdapter>();
            b.Services.AddSingleton<Services.Telefonie.ITelefonAdapter, Services.Telefonie.MdnsDiscoveryAdapter>();
            b.Services.AddSingleton<Services.Telefonie.ITelefonAdapter, Services.Telefonie.SsdpUpnpDiscoveryAdapter>();
            b.Services.AddSingleton<Services.Telefonie.ITelefonAdapter, Services.Telefonie.SnmpDiscoveryAdapter>();
            b.Services.AddSingleton<Services.Telefonie.ITelefonAdapter, Services.Telefonie.LldpDiscoveryAdapter>();
            b.Services.AddSingleton<Services.Telefonie.ITelefonAdapter, Services.Telefonie.SipPortDiscoveryAdapter>();
            b.Services.AddSingleton<Services.Telefonie.ITelefonAdapter, Services.Telefonie.HttpFingerprintDiscoveryAdapter>();
            // The registry and service are registered after all adapters, within the same
            // container build.
            b.Services.AddSingleton<Services.Telefonie.TelefonAdapterRegistry>();
            b.Services.AddSingleton<Services.Telefonie.TelefonService>();
            b.Services.AddSingleton<FELIS.Module.Services.IFelisTelefonDialer, Services.Telefonie.FelisTelefonDialer>();

            // Same handler chain as the store block above.
            b.Services.AddHttpClient<Services.OrtswehrMapStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri())
                .AddHttpMessageHandler<Net.ClientIdHeaderHandler>()
                .AddHttpMessageHandler<Net.JournalHttpMessageHandler>();

            b.Services.AddHttpClient<FELIS.Module.Services.FelisEinsatzStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri())
                .AddHttpMessageHandler<Net.ClientIdHeaderHandler>()
                .AddHttpMessageHandler<Net.JournalHttpMessageHandler>();

            b.Services.AddHttpClient<FELIS.Module.Services.FelisEinsatzFahrzeugLogStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri())
                .AddHttpMessageHandler<Net.ClientIdHeaderHandler>()
                .AddHttpMessageHandler<Net.JournalHttpMessageHandler>();

            // This is the later of the two FelisEinsatzJournalStore registrations, so single
            // resolutions get this transient typed client with both handlers.
            b.Services.AddHttpClient<FELIS.Module.Services.FelisEinsatzJournalStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri())
                .AddHttpMessageHandler<Net.ClientIdHeaderHandler>()
                .AddHttpMessageHandler<Net.JournalHttpMessageHandler>();

            b.Services.AddHttpClient<FELIS.Module.Services.FelisEinsatzFahrzeugDetailsStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri())
                .AddHttpMessageHandler<Net.ClientIdHeaderHandler>()
                .AddHttpMessageHandler<Net.JournalHttpMessageHandler>();

            b.Services.AddHttpClient<FireDB.Services.MediaPortalStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri())
                .AddHttpMessageHandler<Net.ClientIdHeaderHandler>()
                .AddHttpMessageHandler<Net.JournalHttpMessageHandler>();

            b.Services.AddHttpClient<FELIS.Module.Services.FelisEinsatzMapStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri())
                .AddHttpMessageHandler<Net.ClientIdHeaderHandler>()
                .AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            b.Services.AddHttpClient<FELIS.Module.Services.FelisRoteSeitenStore>(c => c.BaseAddress = Config.AppConfig.GetApiBaseUri())
                .AddHttpMessageHandler<Net.ClientIdHeaderHandler>()
                .AddHttpMessageHandler<Net.JournalHttpMessageHandler>();
            // The headers below are set once per client creation. The Bearer header uses the token
            // present at that moment and is omitted if no one is logged in yet.
            b.Services.AddHttpClient<FELIS.Module.Services.IFelisMessagingService, FELIS.Module.Services.FelisMessagingService>(c =>
            {
                c.BaseAddress = Config.AppConfig.GetApiBaseUri();
                var ws = Config.AppConfig.GetWorkstationId();
                // The client id is the workstation id prefixed with "felis:". For example,
                // workstation "WS1" gives "felis:WS1". TryAddWithoutValidation does not replace an
                // existing value.
                c.DefaultRequestHeaders.TryAddWithoutValidation("X-Client-Id", "felis:" + ws);
                c.DefaultRequestHeaders.TryAddWithoutValidation("X-Workstation-Id", ws);
                if (!string.IsNullOrWhiteSpace(SessionState.Token))
                    c.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", SessionState.Token);
            })
                .AddHttpMessageHandler<Net.ClientIdHeaderHandler>()
                .AddHttpMessageHandler<Net.JournalHttpMessageHandler>();

            // Nothing can be registered after Build.
            var app = b.Build();
            // The static helper must receive the built provider before any code uses it for
            // service lookup, which is why it runs before returning the app.
            FireDB.Helpers.ServiceHelper.Initialize(app.Services);
            return app;
        }
    }
}
