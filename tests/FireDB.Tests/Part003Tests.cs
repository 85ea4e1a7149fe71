/*
 * Exercises the incident-command view model, the messaging outbox and the recordings popup against
 * FakeServer, an HttpMessageHandler that records every request and answers with a body and status
 * chosen per request. The static constructor first swaps in Essentials, so main-thread dispatch,
 * preferences and app folders work outside a device. Outbox tests call ClearAppData first because
 * the outbox is kept as files under the shared app-data folder, and items from an earlier test
 * would break their single-item asserts. The effects being checked can arrive after a command call
 * returns, so tests poll with WaitForAsync or Until rather than asserting at once.
 */
using System.Net;
using System.Reflection;
using System.Text;
using FELIS.Module;
using FELIS.Module.Models;
using FELIS.Module.Popups;
using FELIS.Module.Services;
using FireDB.Client.Api;
using FireDB.Shared.DTOs.Messaging;
using FireDB.Shared.Enums;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Xunit;

namespace FireDB.Tests;

/// <summary>
/// Rules of the incident-command module (part 003): journal, vehicle status and the messaging
/// outbox, run against an HTTP handler that answers like the server.
/// </summary>
public sealed class Part003Tests
{
    /// <summary>
    /// Runs once, before the first test of this class touches MainThread, Preferences or
    /// FileSystem.
    /// </summary>
    static Part003Tests() => Essentials.Install();

    [Fact]
    public async Task Journal_marks_feedback_entries_and_orders_by_time()
    {
        // Only the journal path gets entries, and they arrive out of time order (10:05, 10:00,
        // 10:02); every other request gets an empty array.
        var http = new FakeServer(r => r.Path.EndsWith("/journal")
            ? """
              [{"event_utc":"2024-05-01T10:05:00Z","kind":"note","message":"RÜCKMELDUNG Lage stabil"},
               {"event_utc":"2024-05-01T10:00:00Z","kind":"status_change","message":"HLF Status 3"},
               {"event_utc":"2024-05-01T10:02:00Z","kind":"rueckmeldung","message":"Wasser marsch"}]
              """
            : "[]");
        var (vm, _) = CreateViewModel(http);
        vm.Einsatznummer = "E-1";

        await vm.OpenJournalOverlayCommand.ExecuteAsync(null);

        Assert.True(vm.IsJournalOverlayVisible);
        // The count line reflects all three entries, so none is dropped while they are
        // reclassified.
        Assert.Equal("3 Einträge.", vm.JournalStatusText);
        // Sorted ascending by event_utc: 10:00, 10:02, 10:05. The note whose message starts with
        // "RÜCKMELDUNG" counts as feedback, and both feedback entries get the 🚩 prefix while the
        // status change keeps its text.
        Assert.Equal(new[] { "HLF Status 3", "🚩 Wasser marsch", "🚩 RÜCKMELDUNG Lage stabil" }, vm.JournalEvents.Select(x => x.Message));
        Assert.Equal(new[] { "status_change", "rueckmeldung", "rueckmeldung" }, vm.JournalEvents.Select(x => x.Kind));
    }

    /// <summary>
    /// From 4 only 1 may follow, so 2 and 3 are refused; from 3, status 2 needs a 1 first.
    /// </summary>
    [Theory]
    [InlineData(4, "2", "Aus Status 4 ist nur Status 1 zulässig.")]
    [InlineData(4, "3", "Aus Status 4 ist nur Status 1 zulässig.")]
    [InlineData(3, "2", "Status 2 ist erst nach Status 1 zulässig.")]
    public void Fms_jump_that_the_rules_forbid_is_refused(int current, string digit, string toast)
    {
        var http = new FakeServer(_ => "[]");
        var (vm, host) = CreateViewModel(http);
        vm.Einsatznummer = "E-1";
        var vehicle = new FahrzeugStatusItemVm(new FahrzeugListDto { FahrzeugId = "F1", FahrzeugKennung = "HLF 1", FmsStatus = current });
        vm.FahrzeugSelectedItem = vehicle;

        vm.SetFmsDigitCommand.Execute(digit);

        // A refused jump leaves the status as it was, shows exactly that one toast and sends no
        // request at all.
        Assert.Equal(current, vehicle.FmsStatus);
        Assert.Equal(new[] { toast }, host.Toasts);
        Assert.Empty(http.Requests);
    }

    [Fact]
    public async Task Status_3_binds_the_vehicle_and_status_1_releases_it()
    {
        var http = new FakeServer(_ => "[]");
        var (vm, _) = CreateViewModel(http);
        vm.Einsatznummer = "E-1";
        // No FmsStatus is given, so the vehicle starts from the DTO's own default, and the step to
        // 3 must be allowed from it.
        var vehicle = new FahrzeugStatusItemVm(new FahrzeugListDto { FahrzeugId = "F1", FahrzeugKennung = "HLF 1", FahrzeugTyp = "HLF" });

        vm.FahrzeugSelectedItem = vehicle;
        vm.SetFmsDigitCommand.Execute("3");
        // The journal write is what this test waits for, for up to about two seconds (200 polls of
        // 10 ms).
        await http.WaitForAsync(r => r.Path.EndsWith("/journal"));

        var card = Assert.Single(vm.EinsatzFahrzeuge);
        Assert.Equal(("F1", 3), (card.FahrzeugId, card.FmsStatus));
        var events = http.Requests.Where(r => r.Path.EndsWith("/fahrzeuge/events")).Select(r => r.Body).ToList();
        // Status 3 produces two vehicle events in this order: the binding to the incident, then
        // the status change carrying fms_status 3.
        Assert.Equal(2, events.Count);
        Assert.Contains("\"event_type\":\"bound_to_einsatz\"", events[0]);
        Assert.Contains("\"event_type\":\"status_change\"", events[1]);
        Assert.Contains("\"fms_status\":3", events[1]);

        // Clears the log so that the second half counts only the requests made for status 1.
        http.Requests.Clear();
        vm.FahrzeugSelectedItem = vehicle;
        vm.SetFmsDigitCommand.Execute("1");
        await http.WaitForAsync(r => r.Path.EndsWith("/journal"));

        // Status 1 removes the card and sends exactly one vehicle event, which carries fms_status
        // 1.
        Assert.Empty(vm.EinsatzFahrzeuge);
        Assert.Contains("\"fms_status\":1", Assert.Single(http.Requests, r => r.Path.EndsWith("/fahrzeuge/events")).Body);
    }

    /// <summary>
    /// 401 and 403 need a new login, 400 marks the delivery as failed, and 503 stays pending for a
    /// later pass; in each case the message remains as the only outbox item.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, PlatformMessageOutboxState.NeedsLogin, "authentication_required")]
    [InlineData(HttpStatusCode.Forbidden, PlatformMessageOutboxState.NeedsLogin, "message_access_denied")]
    [InlineData(HttpStatusCode.BadRequest, PlatformMessageOutboxState.DeliveryFailed, "recipient_not_available")]
    [InlineData(HttpStatusCode.ServiceUnavailable, PlatformMessageOutboxState.Pending, "server_unavailable")]
    public async Task Failed_send_stays_in_the_outbox_classified(HttpStatusCode status, PlatformMessageOutboxState state, string errorCode)
    {
        Essentials.ClearAppData();
        // Every request gets this status with body "{}", so the send fails whatever it posts.
        var http = new FakeServer(_ => "{}", status);
        var service = new FelisMessagingService(http.Client);

        await Assert.ThrowsAnyAsync<Exception>(() => service.SendAsync(new PlatformMessageCreateDto { BodyText = "Lage?" }));

        var item = Assert.Single(await service.GetOutboxItemsAsync());
        Assert.Equal((state, errorCode), (item.State, item.LastErrorCode));
    }

    [Fact]
    public async Task Message_refused_for_a_rejected_credential_waits_for_an_explicit_retry()
    {
        Essentials.ClearAppData();
        var status = HttpStatusCode.Unauthorized;
        // The status lambda captures the local variable, so setting it to OK afterwards changes
        // the answers to all later requests.
        var http = new FakeServer(r => r.Path.EndsWith("/messages") && r.Method == "POST" ? """{"messageId":"m1"}""" : "[]", () => status);
        var service = new FelisMessagingService(http.Client);
        await Assert.ThrowsAsync<FireBuddyDeviceCredentialRejectedException>(() => service.SendAsync(new PlatformMessageCreateDto { BodyText = "Lage?" }));
        status = HttpStatusCode.OK;

        // With the server now answering 200, the incoming poll still does not resend the held
        // message: there is one POST, and the item stays.
        await service.CheckIncomingAsync();
        Assert.Single(http.Requests, r => r.Method == "POST");
        Assert.Single(await service.GetOutboxItemsAsync());

        // Only the explicit retry sends it, which makes the second POST and empties the outbox.
        await service.RetryOutboxAsync();
        Assert.Equal(2, http.Requests.Count(r => r.Method == "POST"));
        Assert.Empty(await service.GetOutboxItemsAsync());
    }

    [Fact]
    public async Task Send_cancelled_by_the_caller_stays_in_the_outbox_for_a_retry()
    {
        Essentials.ClearAppData();
        using var cancel = new CancellationTokenSource();
        // The first request cancels the source and throws, as if the caller gave up mid-send.
        // Every later request sees the token cancelled and succeeds with a message id.
        var http = new FakeServer(_ =>
        {
            if (cancel.IsCancellationRequested) return """{"messageId":"m1"}""";
            cancel.Cancel();   // the caller gives up while the first send is under way
            throw new OperationCanceledException(cancel.Token);
        });
        var service = new FelisMessagingService(http.Client);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service.SendAsync(new PlatformMessageCreateDto { BodyText = "Lage?" }, cancellationToken: cancel.Token));
        Assert.Equal(PlatformMessageOutboxState.Pending, Assert.Single(await service.GetOutboxItemsAsync()).State);

        // The poll gets the already cancelled token and must return without throwing; the POST
        // count below shows it did not resend the message.
        await service.CheckIncomingAsync(cancellationToken: cancel.Token);   // a poll cancelled in turn
        // No token is passed, so the retry does not depend on the cancelled source.
        await service.RetryOutboxAsync();
        Assert.Equal(2, http.Requests.Count(r => r.Method == "POST"));
        Assert.Empty(await service.GetOutboxItemsAsync());
    }

    [Fact]
    public async Task Message_left_in_sending_by_an_earlier_run_is_sent_by_the_next_pass()
    {
        Essentials.ClearAppData();
        // Writes an outbox item into the service's pending folder directly: it is left InProgress
        // with a last attempt a day old, as if an earlier process stopped mid-send.
        var folder = Directory.CreateDirectory(Path.Combine(FileSystem.AppDataDirectory, "felis_message_pending")).FullName;
        File.WriteAllText(Path.Combine(folder, "o1.json"), FireDB.Client.Json.JsonDefaults.Serialize(new PlatformMessageOutboxItemDto
        {
            OutboxId = "o1", State = PlatformMessageOutboxState.InProgress, LastAttemptAtUtc = DateTimeOffset.UtcNow.AddDays(-1), Message = new PlatformMessageCreateDto { BodyText = "Lage?" },
        }));
        var http = new FakeServer(_ => """{"messageId":"m1"}""");
        var service = new FelisMessagingService(http.Client);

        // The retry pass takes the stale in-progress item and posts it exactly once.
        await service.RetryOutboxAsync();
        Assert.Single(http.Requests, r => r.Method == "POST");
        Assert.Empty(await service.GetOutboxItemsAsync());
    }

    [Fact]
    public async Task Another_felis_instance_is_never_taken_for_this_one()
    {
        Essentials.ClearAppData();
        // The response lambda reads own when each request is answered, so it holds the service's
        // id before the first request is made.
        var own = "";
        // The participant list names a different felis instance, and the message reply is sent by
        // felis:elw-2 and addressed to this service's own id.
        var http = new FakeServer(r => r.Path.EndsWith("/participants")
            ? """[{"participantId":"felis:elw-2","participantType":"felis","displayName":"ELW 2","isOnline":true}]"""
            : $$"""[{"messageId":"m1","senderParticipantId":"felis:elw-2","senderType":"felis","recipients":[{"recipientParticipantId":"{{own}}"}]}]""");
        var service = new FelisMessagingService(http.Client);
        own = service.OwnParticipantId;
        var incoming = new List<string>();
        service.IncomingMessageReceived += (_, m) => incoming.Add(m.MessageId);

        await service.GetParticipantsAsync("E-1");
        // Seeing another felis participant must leave the own id unchanged.
        Assert.Equal(own, service.OwnParticipantId);
        await service.CheckIncomingAsync("E-1");   // an unread message from the other instance
        // The other instance's message is delivered as incoming and not treated as this instance's
        // own.
        Assert.Equal(["m1"], incoming);
        Assert.Equal(own, service.OwnParticipantId);
    }

    [Fact]
    public async Task Recording_preview_that_ends_late_stays_with_its_own_row()
    {
        Essentials.ClearAppData();
        Directory.CreateDirectory(FileSystem.CacheDirectory);
        using var gate = new ManualResetEventSlim();
        // Two photos are listed. A download whose path contains /a/ blocks on the gate for up to 5
        // s and then answers "A"; every other request answers "B".
        var http = new FakeServer(r => r.Path.EndsWith("/media")
            ? """[{"mediaId":"a","einsatznummer":"E-1","mediaType":"photo","originalFilename":"a.png"},{"mediaId":"b","einsatznummer":"E-1","mediaType":"photo","originalFilename":"b.png"}]"""
            : r.Path.Contains("/a/") && gate.Wait(5000) ? "A" : "B");
        var popup = new FelisAufnahmenOverlayPopup(new MediaApiClient(http.Client), () => "E-1");
        var all = popup.GetVisualTreeDescendants();
        ((IButtonController)all.OfType<Button>().Single(b => b.Text == "Neu laden")).SendClicked();
        var list = all.OfType<CollectionView>().Single();
        var preview = all.OfType<Image>().First();
        // The preview's file name ends in "-a.png" or "-b.png" depending on which row's download
        // produced it.
        string? Shown() => (preview.Source as FileImageSource)?.File;
        // Polls up to 100 times at 10 ms, about one second, and returns quietly on timeout; the
        // asserts that follow catch a failure.
        async Task Until(Func<bool> done) { for (var i = 0; i < 100 && !done(); i++) await Task.Delay(10); }
        object Row(string id) => list.ItemsSource.Cast<FelisAufnahmenOverlayPopup.FelisAufnahmeListItem>().Single(x => x.MediaId == id);
        await Until(() => list.ItemsSource.Cast<object>().Count() == 2);

        // Selecting a runs on another thread because its download blocks inside the handler; b is
        // selected only once a's request has been recorded.
        var first = Task.Run(() => list.SelectedItem = Row("a"));   // its download hangs
        await http.WaitForAsync(r => r.Path.Contains("/a/"));
        list.SelectedItem = Row("b");
        await Until(() => Shown()?.EndsWith("-b.png") == true);
        gate.Set();
        await first;
        // Gives a's late download up to a second to replace the preview; the assert then requires
        // that b's file is still shown.
        await Until(() => Shown()?.EndsWith("-a.png") == true);
        Assert.EndsWith("-b.png", Shown());
    }

    /// <summary>
    /// Wires the view model through a service provider holding the recording host and both stores
    /// on the fake client, and returns the host so tests can read the toasts.
    /// </summary>
    private static (FelisMainViewModel Vm, RecordingHost Host) CreateViewModel(FakeServer http)
    {
        var host = new RecordingHost();
        var services = new ServiceCollection()
            .AddSingleton<IFelisHostBridge>(host)
            .AddSingleton(new FelisEinsatzJournalStore(http.Client))
            .AddSingleton(new FelisEinsatzFahrzeugLogStore(http.Client))
            .BuildServiceProvider();
        return (new FelisMainViewModel(services), host);
    }

    private sealed class RecordingHost : IFelisHostBridge
    {
        /// <summary>
        /// Toasts in the order they were shown.
        /// </summary>
        public List<string> Toasts { get; } = new();
        public Task ShowToastAsync(string message) { Toasts.Add(message); return Task.CompletedTask; }
        public Task OpenMitgliedAsync(string mitgliedId) => Task.CompletedTask;
    }

    /// <summary>Answers every request with the given JSON and status, recording what was asked.</summary>
    private sealed class FakeServer : HttpMessageHandler
    {
        /// <summary>
        /// Called per request; an exception it throws becomes the failure of that HTTP call, as the
        /// cancellation test uses.
        /// </summary>
        private readonly Func<Request, string> _body;
        /// <summary>
        /// Evaluated per request, so a test can change the status between calls.
        /// </summary>
        private readonly Func<HttpStatusCode> _status;

        public FakeServer(Func<Request, string> body, HttpStatusCode status = HttpStatusCode.OK) : this(body, () => status) { }

        public FakeServer(Func<Request, string> body, Func<HttpStatusCode> status)
        {
            _body = body;
            _status = status;
            // Every request through this client is answered by the handler itself, whatever its
            // address.
            Client = new HttpClient(this) { BaseAddress = new Uri("https://localhost:8000/") };
        }

        public HttpClient Client { get; }
        public List<Request> Requests { get; } = new();

        /// <summary>
        /// Searches a copy of Requests every 10 ms, up to 200 times (about two seconds), and
        /// returns without error on timeout.
        /// </summary>
        public async Task WaitForAsync(Func<Request, bool> match)
        {
            for (var i = 0; i < 200 && !Requests.ToList().Any(match); i++)
                await Task.Delay(10);
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Records the method, the path without host or query, and the body text, or "" when
            // there is no content.
            var r = new Request(request.Method.Method, request.RequestUri!.AbsolutePath,
                request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken));
            // Requests can arrive from several threads at once, as in the popup test.
            lock (Requests) Requests.Add(r);
            // The body function runs only after the request is recorded, so WaitForAsync sees a
            // request even while its answer is still blocked.
            return new HttpResponseMessage(_status()) { Content = new StringContent(_body(r), Encoding.UTF8, "application/json") };
        }
    }

    private sealed record Request(string Method, string Path, string Body);

    /// <summary>
    /// MAUI's portable build has no main thread, preferences or app folders; these stand in for
    /// the platform's (calling test thread as main thread, memory, a temp folder).
    /// </summary>
    private static class Essentials
    {
        /// <summary>
        /// One fixed folder shared by every test of this class; ClearAppData deletes it with all
        /// its contents.
        /// </summary>
        private static readonly string AppData = Path.Combine(Path.GetTempPath(), "firedb-tests-003");

        public static void Install()
        {
            const BindingFlags flags = BindingFlags.Static | BindingFlags.NonPublic;
            // Calls non-public static setters through reflection: every thread counts as the main
            // thread, and dispatched actions run at once on the caller.
            typeof(MainThread).GetMethod("SetCustomImplementation", flags)!.Invoke(null, new object[] { (Func<bool>)(() => true), (Action<Action>)(a => a()) });
            typeof(Preferences).GetMethod("SetDefault", flags)!.Invoke(null, new object[] { new MemoryPreferences() });
            typeof(FileSystem).GetMethod("SetCurrent", flags)!.Invoke(null, new object[] { new TempFileSystem() });
        }

        public static void ClearAppData()
        {
            if (Directory.Exists(AppData))
                Directory.Delete(AppData, true);
        }

        private sealed class MemoryPreferences : IPreferences
        {
            private readonly Dictionary<string, object?> _values = new();
            public bool ContainsKey(string key, string? sharedName = null) => _values.ContainsKey(key);
            public void Remove(string key, string? sharedName = null) => _values.Remove(key);
            public void Clear(string? sharedName = null) => _values.Clear();
            public void Set<T>(string key, T value, string? sharedName = null) => _values[key] = value;
            /// <summary>
            /// Casts the stored object to T with no conversion, so reading a key as a different
            /// type than it was stored with throws.
            /// </summary>
            public T Get<T>(string key, T defaultValue, string? sharedName = null) => _values.TryGetValue(key, out var v) ? (T)v! : defaultValue;
        }

        private sealed class TempFileSystem : IFileSystem
        {
            /// <summary>
            /// Cache lies inside the app-data folder, so ClearAppData removes it too, and the popup
            /// test must recreate it.
            /// </summary>
            public string CacheDirectory => Path.Combine(AppData, "cache");
            public string AppDataDirectory => AppData;
            /// <summary>
            /// The app package holds no files.
            /// </summary>
            public Task<Stream> OpenAppPackageFileAsync(string filename) => throw new FileNotFoundException(filename);
            public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(false);
        }
    }
}
