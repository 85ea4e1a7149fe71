/*
 * Tests for the shared client layer: the bottle store, API address and workstation configuration,
 * the saved client configuration, the identity and journal HTTP handlers, the shift planning
 * client, and the drinks, logbook and contact stores. Each store or handler is built over a
 * recording HttpMessageHandler, which answers with a chosen status and body and records every
 * request, so the tests can check paths, headers and how answers are read. Several tests change
 * process-wide state, such as environment variables, SessionState and ShiftRefreshSession, and
 * restore it in finally blocks.
 */
using System.Net;
using FireDB;
using FireDB.Config;
using FireDB.Net;
using FireDB.Services.ShiftPlanning;
using FireDB.Shared.ShiftPlanning;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace FireDB.Tests;

/// <summary>
/// Parallel runs are turned off for this collection because the tests write environment variables
/// and static session state that other tests read.
/// </summary>
[CollectionDefinition("Part005Layer", DisableParallelization = true)]
public sealed class Part005LayerCollection { }

/// <summary>
/// Rules of 005's shared layer (stores, configuration, HTTP handlers, shift client), through the
/// project's own classes with a recording HTTP handler in place of the server.
/// </summary>
[Collection("Part005Layer")]
public sealed class Part005LayerTests
{
    /// <summary>
    /// The status is chosen per request, while the body is the same JSON text for every answer.
    /// Requests are kept in order for later checks.
    /// </summary>
    private sealed class Recorder(Func<HttpRequestMessage, HttpStatusCode> status, string body = "{}") : HttpMessageHandler
    {
        public List<HttpRequestMessage> Requests { get; } = new();
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Requests.Add(request);
            return Task.FromResult(new HttpResponseMessage(status(request)) { Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json") });
        }
    }

    /// <summary>
    /// Every client name gets whatever the given delegate builds, so a test decides which handler
    /// stands behind the factory.
    /// </summary>
    private sealed class Factory(Func<string, HttpClient> create) : IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => create(name);
    }

    /// <summary>
    /// The base address is only used to resolve relative paths, because the handler answers without
    /// opening a connection.
    /// </summary>
    private static HttpClient Client(HttpMessageHandler handler) => new(handler) { BaseAddress = new Uri("http://127.0.0.1:1/") };

    // --- Atemschutz stores: a missing item is "nothing deleted", other failures throw ---
    [Theory]
    [InlineData(HttpStatusCode.NoContent, true)]
    [InlineData(HttpStatusCode.NotFound, false)]
    [InlineData(HttpStatusCode.InternalServerError, null)]
    public async Task FlaschenStore_Delete_IsFalseOn404_AndThrowsOnOtherErrors(HttpStatusCode status, bool? expected)
    {
        // 204 means deleted (true), 404 means nothing to delete (false), and 500 throws
        // HttpRequestException.
        var recorder = new Recorder(_ => status);
        var store = new FlaschenStore(new Factory(_ => Client(recorder)));
        if (expected is null)
            await Assert.ThrowsAsync<HttpRequestException>(() => store.DeleteAsync("a/b"));
        else
            Assert.Equal(expected, await store.DeleteAsync("a/b"));
        // In all three cases the id "a/b" is escaped as a single path segment, "a%2Fb", rather
        // than being split into two segments.
        Assert.Equal("/flasche/a%2Fb", recorder.Requests.Single().RequestUri!.AbsolutePath);
    }

    // --- Configuration: address lookup order and workstation ids ---
    [Fact]
    public void AppConfig_ApiAddress_SessionBeforeEnvironmentBeforeDefault()
    {
        // The previous values are saved so the finally block can restore them for other tests.
        var env = Environment.GetEnvironmentVariable("FIREDB_API_BASEURL");
        var session = SessionState.ApiBaseUrl;
        try
        {
            SessionState.ApiBaseUrl = null;
            Environment.SetEnvironmentVariable("FIREDB_API_BASEURL", null);
            // Both variables are cleared so that only the default can answer the first lookup.
            Environment.SetEnvironmentVariable("FIREDB_PUBLIC_BASE_URL", null);
            Assert.Equal(AppConfig.DefaultApiBaseUrl, AppConfig.GetApiBaseUrl());
            Environment.SetEnvironmentVariable("FIREDB_API_BASEURL", "https://localhost:8000");
            Assert.Equal(new Uri("https://localhost:8000/"), AppConfig.GetApiBaseUri());
            // The session value set here wins over the environment variable, which is still set at
            // this point.
            AppConfig.SetApiBaseUrl("https://127.0.0.1:9000/");
            Assert.Equal("https://127.0.0.1:9000/", AppConfig.GetApiBaseUrl());
            // A relative address is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => AppConfig.SetApiBaseUrl("relative/path"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("FIREDB_API_BASEURL", env);
            SessionState.ApiBaseUrl = session;
        }
    }

    /// <summary>
    /// Only "WS-01" is accepted. The two-character id, the id with a space and the 34-character id
    /// are each refused.
    /// </summary>
    [Theory]
    [InlineData("WS-01", true)]
    [InlineData("ab", false)]
    [InlineData("WS 01", false)]
    [InlineData("abcdefghijklmnopqrstuvwxyz_0123456", false)]
    public void AppConfig_WorkstationId_IsCheckedBeforeItIsKept(string id, bool valid)
    {
        var before = SessionState.WorkstationId;
        try
        {
            if (valid)
            {
                AppConfig.SetWorkstationId(id);
                // An accepted id leads the client id as "WS-<id>:", so "WS-01" gives a client id
                // starting "WS-WS-01:".
                Assert.StartsWith($"WS-{id}:", ClientIdProvider.GetClientId());
            }
            else
            {
                Assert.Throws<ArgumentException>(() => AppConfig.SetWorkstationId(id));
                // A refused id leaves the stored workstation id as it was.
                Assert.Equal(before, SessionState.WorkstationId);
            }
        }
        finally { SessionState.WorkstationId = before; }
    }

    /// <summary>
    /// Only schema 2 with absolute URLs counts as configured. Schema 1, the bare "localhost" and
    /// text that is not JSON all leave the store unconfigured and the session address null.
    /// </summary>
    [Theory]
    [InlineData("""{"Schema":2,"ServerBaseUrl":"https://localhost:8443/x","ApiBaseUrl":"https://localhost:8000/","ServerId":"s","ServerDisplayName":"d"}""", true)]
    [InlineData("""{"Schema":1,"ServerBaseUrl":"https://localhost:8443","ApiBaseUrl":"https://localhost:8000/","ServerId":"s","ServerDisplayName":"d"}""", false)]
    [InlineData("""{"Schema":2,"ServerBaseUrl":"localhost","ApiBaseUrl":"https://localhost:8000/","ServerId":"s","ServerDisplayName":"d"}""", false)]
    [InlineData("not json", false)]
    public void ClientConfigurationStore_Load_KeepsOnlySchema2WithAbsoluteUrls(string content, bool configured)
    {
        // XDG_DATA_HOME is pointed at a temp folder, and the file is written to
        // FireDB/Client/client-config.json under it, where the store loads it from.
        var home = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var session = SessionState.ApiBaseUrl;
        var dir = Directory.CreateTempSubdirectory("firedb-cfg");
        try
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir.FullName);
            Directory.CreateDirectory(Path.Combine(dir.FullName, "FireDB", "Client"));
            File.WriteAllText(Path.Combine(dir.FullName, "FireDB", "Client", "client-config.json"), content);
            SessionState.ApiBaseUrl = null;
            var store = new ClientConfigurationStore();
            store.Load();
            Assert.Equal(configured, store.IsConfigured);
            Assert.Equal(configured ? "https://localhost:8443" : null, SessionState.ApiBaseUrl);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            SessionState.ApiBaseUrl = session;
            dir.Delete(true);
        }
    }

    // --- HTTP handlers: identity headers and the journal of mutating calls ---
    [Theory]
    [InlineData("POST", "fahrzeuge", HttpStatusCode.Created, true)]
    [InlineData("DELETE", "flasche/0195f0c2-7a1b-7000-8000-000000000001", HttpStatusCode.OK, true)]
    [InlineData("GET", "fahrzeuge", HttpStatusCode.OK, false)]
    [InlineData("POST", "fahrzeuge", HttpStatusCode.BadRequest, false)]
    [InlineData("POST", "journal/entries", HttpStatusCode.Created, false)]
    [InlineData("POST", "auth/login", HttpStatusCode.OK, false)]
    [InlineData("PUT", "rfid/scan", HttpStatusCode.OK, false)]
    public async Task JournalHandler_JournalsOnlySuccessfulMutatingCalls(string method, string path, HttpStatusCode status, bool journaled)
    {
        var api = new Recorder(_ => status);
        var journal = new Recorder(_ => HttpStatusCode.Created);
        var services = new ServiceCollection().AddSingleton(new System.Text.Json.JsonSerializerOptions());
        services.AddSingleton<IHttpClientFactory>(new Factory(_ => Client(journal)));
        // The chain runs journal handler, then client-id handler, then the API recorder. Journal
        // entries go through the factory's client to a separate recorder, so the two sets of
        // requests can be counted apart.
        var handler = new JournalHttpMessageHandler(services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>(), new())
        {
            InnerHandler = new ClientIdHeaderHandler { InnerHandler = api }
        };
        using var client = Client(handler);
        await client.SendAsync(new HttpRequestMessage(new HttpMethod(method), path));

        Assert.Single(api.Requests);
        // Every call reaching the API carries X-Client-Id, whether or not it is journaled.
        Assert.True(api.Requests[0].Headers.Contains("X-Client-Id"));
        Assert.Equal(journaled ? 1 : 0, journal.Requests.Count);
        if (journaled)
        {
            var body = await journal.Requests[0].Content!.ReadAsStringAsync();
            // The journal body names the endpoint by the relative path as sent, without a leading
            // slash.
            Assert.Contains($"\"endpoint\":\"{path}\"", body);
        }
    }

    // --- Shift planning: writes carry the row version and are refused while the feed is stale ---
    [Fact]
    public async Task ShiftClient_Write_SendsVersion_AndIsRefusedWhileNotRevalidated()
    {
        // The handler is detached in finally so that later tests do not count mutations.
        var recorder = new Recorder(_ => HttpStatusCode.OK);
        var api = new ShiftPlanningApiClient(Client(recorder));
        var id = Guid.NewGuid();
        var changed = 0;
        Action onChange = () => changed++;
        ShiftRefreshSession.MutationCompleted += onChange;
        try
        {
            await api.MarkNotificationReadAsync(id, 5, default);
            Assert.Equal($"/api/v1/shiftplanning/notifications/{id}/read", recorder.Requests[0].RequestUri!.AbsolutePath);
            // Version 5 is sent as the weak entity tag W/"5" in If-Match.
            Assert.Equal("W/\"5\"", recorder.Requests[0].Headers.GetValues("If-Match").Single());
            Assert.Equal(1, changed);

            // While the session is attached but not revalidated, the batch write throws before
            // sending, so the recorder still holds only the first request.
            ShiftRefreshSession.Attached = true;
            ShiftRefreshSession.Revalidated = false;
            await Assert.ThrowsAsync<InvalidOperationException>(() => api.MarkNotificationsReadAsync(new([new ShiftNotificationRead(id, 5)]), default));
            Assert.Single(recorder.Requests);
        }
        finally
        {
            ShiftRefreshSession.MutationCompleted -= onChange;
            ShiftRefreshSession.Attached = false;
        }
    }
    // --- Drinks: checkout, server error texts, report rows ---
    [Fact]
    public async Task GetraenkeCheckout_RefusesEmptySale_AndDatesTheSaleToday()
    {
        // The answer's snake_case fields verkauf_id and total_eur map to VerkaufId and TotalEur.
        var answer = new Recorder(_ => HttpStatusCode.OK, "{\"verkauf_id\":\"v1\",\"total_eur\":2.5}");
        var store = new FireDB.Services.GetraenkeStore.GetraenkeCheckoutStore(Client(answer), null!);
        var sale = new FireDB.Models.GetraenkeModels.GetraenkeCheckoutCreateDto { MitgliedId = "m1" };
        // A sale with no positions throws ArgumentException before any request is sent.
        await Assert.ThrowsAsync<ArgumentException>(() => store.CheckoutAsync(sale));
        Assert.Empty(answer.Requests);

        sale.Positionen.Add(new() { ArtikelId = "a1", Menge = 2 });
        var result = await store.CheckoutAsync(sale);
        Assert.Equal(("v1", 2.5m), (result.VerkaufId, result.TotalEur));
        // Checkout writes today's local date into the DTO that the caller passed in.
        Assert.Equal(DateOnly.FromDateTime(DateTime.Now), sale.VerkaufDatum);
        Assert.Equal("/getraenke/checkout", answer.Requests.Single().RequestUri!.PathAndQuery);
    }

    /// <summary>
    /// A list detail becomes "&lt;loc joined with dots, indexes in brackets&gt;: &lt;msg&gt;", a
    /// string detail is used as is, and a body that is not JSON is quoted raw. Every message has
    /// the prefix "Serverfehler (422): ".
    /// </summary>
    [Theory]
    [InlineData("{\"detail\":[{\"loc\":[\"body\",\"positionen\",0,\"menge\"],\"msg\":\"field required\"}]}", "Serverfehler (422): body.positionen[0].menge: field required")]
    [InlineData("{\"detail\":\"Bestellung gesperrt\"}", "Serverfehler (422): Bestellung gesperrt")]
    [InlineData("<html>kaputt</html>", "Serverfehler (422): <html>kaputt</html>")]
    public async Task GetraenkeBestellung_ServerErrorText_IsReadFromFastApiDetail(string body, string expected)
    {
        var store = new FireDB.Services.GetraenkeStore.GetraenkeBestellungenStore(Client(new Recorder(_ => HttpStatusCode.UnprocessableEntity, body)));
        // ThrowsAsync matches the exact type, so the store throws a plain Exception, not a
        // subclass.
        var ex = await Assert.ThrowsAsync<Exception>(() => store.DeleteBestellungAsync("b1"));
        Assert.Equal(expected, ex.Message);
    }

    [Fact]
    public async Task GetraenkeBilanz_JournalRowsShowMoney_TransactionNotesLeadWithNoSale()
    {
        var rows = "{\"rows\":[{\"bewegung_typ\":\"zugang\",\"getraenke_marke\":\"Brau\",\"getraenke_name\":\"Pils\",\"menge\":12," +
                   "\"no_sale\":true,\"rechnungsnummer\":\"R1\",\"rechnung_position\":2,\"kaeufer_name\":\"Anna\",\"amount_eur\":-4.5}]}";
        var vm = new FireDB.ViewModels.GetraenkeBilanzViewModel(
            new FireDB.Services.GetraenkeStore.GetraenkeBilanzStore(Client(new Recorder(_ => HttpStatusCode.OK, rows))))
        { ReportType = "lager_transaktion" };
        await vm.LoadAsync();
        var row = vm.Rows.Single();
        // For lager_transaktion the title is the movement type and the subtitle is brand and name.
        // The note puts "No Sale" first and then joins invoice, position and buyer with " • ".
        Assert.Equal(("zugang", "Brau Pils", "No Sale • Rechnung R1 • Pos 2 • Anna", "12"), (row.Title, row.Sub, row.Note, row.MengeText));

        vm.ReportType = "kasse_journal";
        await vm.LoadAsync();
        // For kasse_journal the same row is marked as currency and carries amount_eur, -4.5, as
        // its amount.
        Assert.Equal((true, -4.5m), (vm.Rows.Single().IsCurrency, vm.Rows.Single().Menge));
    }

    // --- Logbook PDF export: both caller forms of the storno flag; the file name serves when no link comes ---
    private sealed class Export(string exportBody) : HttpMessageHandler
    {
        public List<string> Uris { get; } = new();
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Uris.Add(request.RequestUri!.PathAndQuery);
            var body = request.Method == HttpMethod.Post ? new StringContent(exportBody) : new ByteArrayContent([37, 80, 68, 70]);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = body });
        }
    }

    /// <summary>
    /// nurAktiv: false maps to include_storno=true, and includeStorno: false maps to
    /// include_storno=false. Without download_url the file is fetched from
    /// /fahrtenbuch/export/&lt;filename&gt;; with download_url "files/x.pdf" it is fetched from
    /// /files/x.pdf.
    /// </summary>
    [Theory]
    [InlineData(true, "{\"filename\":\"fb.pdf\"}", "include_storno=true", "/fahrtenbuch/export/fb.pdf")]
    [InlineData(false, "{\"filename\":\"fb.pdf\",\"download_url\":\"files/x.pdf\"}", "include_storno=false", "/files/x.pdf")]
    public async Task FahrtenbuchExport_StornoFlag_AndDownloadLink(bool nurAktivForm, string exportBody, string query, string download)
    {
        var http = new Export(exportBody);
        var store = new FireDB.Services.FahrtenbuchStore(Client(http), new System.Text.Json.JsonSerializerOptions());
        var (bytes, name) = nurAktivForm
            ? await store.DownloadExportPdfAsync("f1", nurAktiv: false)
            : await store.DownloadExportPdfAsync("f1", includeStorno: false);
        Assert.Equal(("fb.pdf", 4), (name, bytes.Length));
        Assert.Equal(["/fahrtenbuch/fahrzeug/f1/export/pdf?" + query, download], http.Uris);
    }

    /// <summary>
    /// A null area sends no query, and "b 1" is sent as bereich_id=b%201.
    /// </summary>
    [Theory]
    [InlineData(null, "/rote-seiten/kontakte")]
    [InlineData("b 1", "/rote-seiten/kontakte?bereich_id=b%201")]
    public async Task RoteSeitenKontakte_AllWithoutArea_ElseOneArea(string? bereich, string expected)
    {
        var answer = new Recorder(_ => HttpStatusCode.OK, "[]");
        var store = new FireDB.Services.RoteSeitenStore(Client(answer), new System.Text.Json.JsonSerializerOptions());
        Assert.Empty(await store.GetKontakteAsync(bereich));
        Assert.Equal(expected, answer.Requests.Single().RequestUri!.PathAndQuery);
    }
}
