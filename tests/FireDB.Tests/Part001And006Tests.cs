/*
 * Pins down the rules of the shared and HTTP-client classes through xUnit theories: address and
 * API-base resolution, version compatibility, mapping of HTTP failures to typed exceptions and
 * error kinds, the order of navigation checks, wall-clock-to-UTC conversion, shift coverage,
 * refresh backoff, release signature checks and the procurement client's argument checks. HTTP
 * tests go through FakeHandler, which records each request and answers with a fixed status and
 * body. A test can therefore assert both the outcome and the exact request sent, or that nothing
 * was sent. Each test builds its own fakes, so no state carries over between tests.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using FireDB.Client.Http;
using FireDB.Client.Installer;
using FireDB.Client.Procurement.Api;
using FireDB.Client.Procurement.Errors;
using FireDB.Shared.Configuration;
using FireDB.Shared.DTOs.Procurement;
using FireDB.Shared.Navigation;
using FireDB.Shared.ShiftPlanning;
using Xunit;

namespace FireDB.Tests;

/// <summary>Rules of parts 001 (shared) and 006 (HTTP clients) that the jobs rest on.</summary>
public sealed class Part001And006Tests
{
    /// <summary>
    /// Answers every request with the same status and a JSON-typed body (by default an empty
    /// object) without using the network. Requests keeps the requests in order, so a test can check
    /// the URI and headers, or assert that validation stopped the call before it was sent.
    /// </summary>
    private sealed class FakeHandler(HttpStatusCode status, string body = "{}") : HttpMessageHandler
    {
        public List<HttpRequestMessage> Requests { get; } = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Requests.Add(request);
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }

    /// <summary>
    /// The cases expect the input to be trimmed and a trailing slash added. TryResolve must return
    /// false for null, a non-http scheme, a query, a fragment, user info, or a missing scheme.
    /// </summary>
    [Theory]
    [InlineData(" https://firedb.example.org/base/ ", "https://firedb.example.org/base/")]
    [InlineData("http://localhost:8000", "http://localhost:8000/")]
    [InlineData(null, null)]
    [InlineData("ftp://firedb.example.org/", null)]
    [InlineData("https://firedb.example.org/?tenant=1", null)]
    [InlineData("https://firedb.example.org/#top", null)]
    [InlineData("https://admin@firedb.example.org/", null)]
    [InlineData("firedb.example.org/api", null)]
    public void PlatformEndpointResolver_accepts_only_plain_http_addresses(string? value, string? expectedBase)
    {
        Assert.Equal(expectedBase is not null, PlatformEndpointResolver.TryResolve(value, out var endpoints));
        // After a failed resolution the out value is not inspected.
        if (expectedBase is null) return;
        Assert.Equal(expectedBase, endpoints.ApiBaseUri.ToString());
        Assert.Equal(expectedBase + "media/", endpoints.MediaPortalUri.ToString());
    }

    /// <summary>
    /// Only the contract, the API base and the supported client range vary in the tests below; the
    /// remaining positional arguments stay fixed and are never checked.
    /// </summary>
    private static FireDbDiscovery Discovery(string contract = "1", string apiBase = "/api/v1", string min = "1.0.0", string max = "2.x")
        => new("FireDB", 1, "srv", "Server", "2.0.0", contract, apiBase, "ready", "1", min, max);

    /// <summary>
    /// From the cases: with max "2.x" any 2.* client fits (2.7.3 yes, 3.0.0 no); with max 1.9.0 the
    /// bound is inclusive (1.9.0 yes, 1.9.1 no); 1.1.9 below min 1.2.0 fails. Contract "2" is
    /// refused even though 2.0.0 lies in range, and a client version that does not parse is
    /// incompatible.
    /// </summary>
    [Theory]
    [InlineData("1", "1.0.0", "2.x", "2.7.3", true)]
    [InlineData("1", "1.0.0", "2.x", "3.0.0", false)]
    [InlineData("1", "1.2.0", "1.9.0", "1.1.9", false)]
    [InlineData("1", "1.0.0", "1.9.0", "1.9.0", true)]
    [InlineData("1", "1.0.0", "1.9.0", "1.9.1", false)]
    [InlineData("2", "1.0.0", "2.x", "2.0.0", false)]
    [InlineData("1", "1.0.0", "2.x", "zwei", false)]
    public void ServerDiscoveryClient_IsCompatible(string contract, string min, string max, string client, bool expected)
        => Assert.Equal(expected, ServerDiscoveryClient.IsCompatible(Discovery(contract, min: min, max: max), client));

    [Theory]
    [InlineData("https://srv.local/", "/api/v1", "https://srv.local/api/v1/")]
    [InlineData("https://srv.local:8443/", "api/", "https://srv.local:8443/api/")]
    [InlineData("https://srv.local/", "https://other.local/api", null)]
    [InlineData("https://srv.local/", "http://srv.local/api", null)]
    public void ServerDiscoveryClient_ResolveApiBase_stays_on_https_and_the_same_host(string server, string apiBase, string? expected)
    {
        // A relative base such as "api/" is joined onto the server address, keeping the port and
        // ending in a slash. An absolute base on another host, or on plain http even for the same
        // host, must throw InvalidDataException instead of returning a URI.
        if (expected is null)
            Assert.Throws<InvalidDataException>(() => ServerDiscoveryClient.ResolveApiBase(new Uri(server), Discovery(apiBase: apiBase)));
        else
            Assert.Equal(expected, ServerDiscoveryClient.ResolveApiBase(new Uri(server), Discovery(apiBase: apiBase)).ToString());
    }

    /// <summary>
    /// Only 204 completes; 403 alone gives the wrong-code message, while 401 and 500 both give the
    /// generic could-not-be-checked message.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.NoContent, null)]
    [InlineData(HttpStatusCode.Forbidden, "Der Gerätecode ist ungültig")]
    [InlineData(HttpStatusCode.Unauthorized, "konnte nicht geprüft werden")]
    [InlineData(HttpStatusCode.InternalServerError, "konnte nicht geprüft werden")]
    public async Task DeviceAuthorizationClient_maps_only_403_to_a_wrong_code(HttpStatusCode status, string? message)
    {
        var handler = new FakeHandler(status);
        var client = new DeviceAuthorizationClient(new HttpClient(handler));
        var validate = () => client.ValidateAsync(new Uri("https://srv.local/api/v1/"), new("ABCD-1234", "desktop", "ws-1"));
        if (message is null) await validate();
        else Assert.Contains(message, (await Assert.ThrowsAsync<DeviceAuthorizationException>(validate)).Message);
        // In every case, exactly one request must go to device-authorization/validate, resolved
        // relative to the given API base.
        Assert.Equal("https://srv.local/api/v1/device-authorization/validate", handler.Requests.Single().RequestUri!.ToString());
    }

    /// <summary>
    /// The code is read from a top-level code field or from detail.reason_code. Known codes map to
    /// their own messages. A lower-case "invalid_product_key" is kept as the code but gets the
    /// generic message, so matching is case-sensitive. A body without a code, or one that is not
    /// JSON, falls back to BOOTSTRAP_FAILED.
    /// </summary>
    [Theory]
    [InlineData("{\"code\":\"SERVER_ALREADY_INITIALIZED\",\"reasonCode\":\"X\"}", "SERVER_ALREADY_INITIALIZED", "Dieser FireDB-Server ist bereits eingerichtet.")]
    [InlineData("{\"detail\":{\"reason_code\":\"INVALID_PRODUCT_KEY\"}}", "INVALID_PRODUCT_KEY", "Der Produkt-Key ist ungültig.")]
    [InlineData("{\"code\":\"invalid_product_key\"}", "invalid_product_key", "FireDB konnte nicht initialisiert werden.")]
    [InlineData("{\"detail\":\"kaputt\"}", "BOOTSTRAP_FAILED", "FireDB konnte nicht initialisiert werden.")]
    [InlineData("<html>", "BOOTSTRAP_FAILED", "FireDB konnte nicht initialisiert werden.")]
    public async Task BootstrapApiClient_maps_error_codes_to_messages(string body, string code, string message)
    {
        var handler = new FakeHandler(HttpStatusCode.Conflict, body);
        var key = Guid.NewGuid();
        var error = await Assert.ThrowsAsync<BootstrapException>(() => new BootstrapApiClient(new HttpClient(handler))
            .InitializeAsync(new Uri("https://srv.local/api/v1/"), new("code", "key", "admin", "pw"), key));
        Assert.Equal((code, message), (error.Code, error.Message));
        // The key passed to InitializeAsync must arrive as the single Idempotency-Key header in
        // the D format (hyphen-separated hex digits).
        Assert.Equal(key.ToString("D"), handler.Requests.Single().Headers.GetValues("Idempotency-Key").Single());
    }

    /// <summary>
    /// A reason code in the body wins over the status: a 404 carrying row_version_mismatch is
    /// VersionConflict, not NotFound. The code may sit at top level or under detail. Without a
    /// readable code the status decides and the reason becomes http_ plus the status number, e.g.
    /// 422 with "kein json" gives Validation and http_422. Of these rows, only the
    /// compliance-blocked one is expected to be retryable.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.NotFound, null, ProcurementClientErrorKind.NotFound, "http_404", false)]
    [InlineData(HttpStatusCode.NotFound, "{\"reasonCode\":\"row_version_mismatch\"}", ProcurementClientErrorKind.VersionConflict, "row_version_mismatch", false)]
    [InlineData(HttpStatusCode.Conflict, "{\"reasonCode\":\"idempotency_concurrency\"}", ProcurementClientErrorKind.IdempotencyConflict, "idempotency_concurrency", false)]
    [InlineData(HttpStatusCode.Forbidden, "{\"detail\":{\"reasonCode\":\"bid_sealed\"}}", ProcurementClientErrorKind.Confidentiality, "bid_sealed", false)]
    [InlineData(HttpStatusCode.BadRequest, "{\"reasonCode\":\"document_security_scan_rejected\"}", ProcurementClientErrorKind.DocumentSecurityRejected, "document_security_scan_rejected", false)]
    [InlineData(HttpStatusCode.ServiceUnavailable, "{\"reasonCode\":\"procurement_case_compliance_blocked_documents\"}", ProcurementClientErrorKind.ComplianceBlocked, "procurement_case_compliance_blocked_documents", true)]
    [InlineData(HttpStatusCode.UnprocessableEntity, "kein json", ProcurementClientErrorKind.Validation, "http_422", false)]
    public void ProcurementClientErrorMapper_reads_the_reason_code_before_the_status(HttpStatusCode status, string? body, ProcurementClientErrorKind kind, string reason, bool retryable)
    {
        var mapped = ProcurementClientErrorMapper.Map(new ApiException(status, body));
        Assert.Equal((kind, reason, retryable), (mapped.Error.Kind, mapped.Error.ReasonCode, mapped.Error.IsRetryable));
        // Mapping an exception that is already mapped must return that same instance instead of
        // wrapping it again.
        Assert.Same(mapped, ProcurementClientErrorMapper.Map(mapped));
    }

    /// <summary>
    /// Failures without a status are classified by exception type: HttpRequestException is Network,
    /// TaskCanceledException is a retryable TimeoutOrCancellation, and any other type is Unknown.
    /// </summary>
    [Fact]
    public void ProcurementClientErrorMapper_maps_transport_failures_as_retryable()
    {
        Assert.Equal(ProcurementClientErrorKind.Network, ProcurementClientErrorMapper.Map(new HttpRequestException()).Error.Kind);
        Assert.True(ProcurementClientErrorMapper.Map(new TaskCanceledException()).Error is { Kind: ProcurementClientErrorKind.TimeoutOrCancellation, IsRetryable: true });
        Assert.Equal(ProcurementClientErrorKind.Unknown, ProcurementClientErrorMapper.Map(new InvalidOperationException()).Error.Kind);
    }

    /// <summary>
    /// Each check answers from a constructor flag. CanAccess is true only for "pim.read", the
    /// handler's required target, so the flag alone never grants some other target.
    /// </summary>
    private sealed class FakeAuthorization(bool current, bool authenticated, bool canAccess) : IResourceNavigationAuthorization
    {
        public ResourceNavigationSession CaptureSession() => new(1, "u1");
        public bool IsAuthenticated(ResourceNavigationSession session) => authenticated;
        public bool IsCurrent(ResourceNavigationSession session) => current;
        public bool CanAccess(string targetId) => canAccess && targetId == "pim.read";
    }

    /// <summary>
    /// Counts OpenAsync calls, so a test can prove that the dispatcher reached the handler only
    /// when every check passed.
    /// </summary>
    private sealed class FakeNavigationHandler : IResourceNavigationHandler
    {
        public int Calls;
        public string Module => "pim";
        public string RequiredAccessTarget => "pim.read";
        public Task<ResourceNavigationResult> OpenAsync(ResourceNavigationRequest request, CancellationToken cancellationToken = default)
        { Calls++; return Task.FromResult(new ResourceNavigationResult(ResourceNavigationStatus.Opened)); }
    }

    /// <summary>
    /// Each row makes a later check the first to fail, which fixes the order: stale session, then
    /// sign-in, then module lookup, then access. The stale row also has sign-in false yet expects
    /// RejectedStaleSession. The " PIM " rows show that the module name is trimmed and matched
    /// case-insensitively against "pim".
    /// </summary>
    [Theory]
    [InlineData(false, false, "crm", false, ResourceNavigationStatus.RejectedStaleSession)]
    [InlineData(true, false, "crm", false, ResourceNavigationStatus.RejectedUnauthenticated)]
    [InlineData(true, true, "crm", false, ResourceNavigationStatus.RejectedUnknownModule)]
    [InlineData(true, true, " PIM ", false, ResourceNavigationStatus.RejectedMissingCapability)]
    [InlineData(true, true, " PIM ", true, ResourceNavigationStatus.Opened)]
    public async Task ResourceNavigationDispatcher_checks_session_sign_in_module_and_access_in_order(bool current, bool authenticated, string module, bool canAccess, ResourceNavigationStatus expected)
    {
        var handler = new FakeNavigationHandler();
        using var dispatcher = new ResourceNavigationDispatcher([handler], new FakeAuthorization(current, authenticated, canAccess));
        var result = await dispatcher.OpenAsync(new ResourceNavigationRequest(module, "case", Guid.NewGuid().ToString()));
        Assert.Equal(expected, result.Status);
        Assert.Equal(expected == ResourceNavigationStatus.Opened ? 1 : 0, handler.Calls);
    }

    /// <summary>
    /// Berlin is UTC+2 in summer (12:00 gives 10:00Z) and UTC+1 in winter; the Windows ID "W.
    /// Europe Standard Time" is accepted too (08:00 gives 07:00Z). 02:30 on the October fall-back
    /// day occurs twice, and the case expects the earlier, summer-time reading, 00:30Z. 02:30 on
    /// the March spring-forward day does not exist and must throw ArgumentException.
    /// </summary>
    [Theory]
    [InlineData("Europe/Berlin", "2024-07-01T12:00:00", "2024-07-01T10:00:00Z")]
    [InlineData("Europe/Berlin", "2024-10-27T02:30:00", "2024-10-27T00:30:00Z")]
    [InlineData("W. Europe Standard Time", "2024-01-15T08:00:00", "2024-01-15T07:00:00Z")]
    [InlineData("Europe/Berlin", "2024-03-31T02:30:00", null)]
    public void ShiftParticipation_ResolveLocal_turns_wall_clock_time_into_utc(string zone, string local, string? expectedUtc)
    {
        var wallClock = DateTime.Parse(local, System.Globalization.CultureInfo.InvariantCulture);
        if (expectedUtc is null)
            Assert.Throws<ArgumentException>(() => ShiftParticipation.ResolveLocal(wallClock, zone));
        else
            Assert.Equal(DateTimeOffset.Parse(expectedUtc, System.Globalization.CultureInfo.InvariantCulture), ShiftParticipation.ResolveLocal(wallClock, zone));
    }

    /// <summary>
    /// Segments are hour ranges checked against a required 8–16 window. No segments is unfilled,
    /// with the whole window as the gap. 8–12 and 12–16 touch and are complete, so shared ends are
    /// not overlap. Unsorted 12–16 and 8–10 are partial with gap 10–12. Overlapping 9–12 and 11–16
    /// are overstaffed and still report gap 8–9. A segment starting before the window (7–10) or of
    /// zero length (10–10) is invalid, with no gaps.
    /// </summary>
    [Theory]
    [InlineData("", "unfilled", "8-16")]
    [InlineData("8-12,12-16", "complete", "")]
    [InlineData("12-16,8-10", "partial", "10-12")]
    [InlineData("9-12,11-16", "overstaffed", "8-9")]
    [InlineData("7-10", "invalid", "")]
    [InlineData("10-10", "invalid", "")]
    public void ShiftParticipation_Coverage_reports_gaps_and_state(string segments, string state, string gaps)
    {
        var day = new DateTimeOffset(2024, 5, 6, 0, 0, 0, TimeSpan.Zero);
        // Turns "a-b,c-d" into segments on the test day; an empty string gives no segments, which
        // also stands for an expected empty gap list.
        IEnumerable<ShiftTimeSegment> Parse(string text) => text.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Split('-')).Select(x => new ShiftTimeSegment(day.AddHours(int.Parse(x[0])), day.AddHours(int.Parse(x[1]))));
        var result = ShiftParticipation.Coverage(Parse(segments), day.AddHours(8), day.AddHours(16));
        Assert.Equal(state, result.State);
        Assert.Equal(Parse(gaps), result.Gaps);
    }

    /// <summary>
    /// Every refresh fails, and the injected delay only records the wait. The ranges allow 30 s
    /// ±10% after the first failure and up to 10% below 120 s after the third, so each failure must
    /// lengthen the wait.
    /// </summary>
    [Fact]
    public async Task ShiftRefreshLoop_waits_a_growing_backoff_after_each_failed_refresh()
    {
        var waits = new List<TimeSpan>();
        var done = new TaskCompletionSource();
        await using var loop = new ShiftRefreshLoop(async _ => { await Task.Yield(); throw new HttpRequestException("404"); }, _ => { }, (time, ct) =>
        {
            waits.Add(time);
            if (waits.Count == 3) done.TrySetResult();
            // From the third wait on, the delay ends only when ct is cancelled, which parks the
            // loop so FailureCount stays at three.
            return waits.Count >= 3 ? Task.Delay(Timeout.Infinite, ct) : Task.CompletedTask;
        });
        await loop.SetActiveAsync(true);
        await done.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(3, loop.FailureCount);
        Assert.InRange(waits[0].TotalSeconds, 27, 33);
        Assert.InRange(waits[2].TotalSeconds, 108, 120);
    }

    /// <summary>
    /// One P-256 key signs the manifest, and each variant breaks one link. unknown-key names a key
    /// the verifier was not given. tampered changes the version after signing. wrong-hash passes an
    /// all-zero expected hash, and bad-hex passes one that is not hex. Every failure must surface
    /// as CryptographicException or a subtype.
    /// </summary>
    [Theory]
    [InlineData("valid")]
    [InlineData("unknown-key")]
    [InlineData("tampered")]
    [InlineData("wrong-hash")]
    [InlineData("bad-hex")]
    public async Task ReleaseIntegrityVerifier_refuses_a_wrong_signature_key_or_hash(string variant)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var package = Path.GetTempFileName();
        await File.WriteAllBytesAsync(package, "FireDB-Paket"u8.ToArray());
        try
        {
            // Lower-case hex SHA-256 of the package bytes, the form the manifest's package_sha256
            // field carries.
            var hash = Convert.ToHexString(SHA256.HashData("FireDB-Paket"u8)).ToLowerInvariant();
            var keyId = variant == "unknown-key" ? "other" : "release-1";
            var manifest = Encoding.UTF8.GetBytes($"{{\"schema\":1,\"product\":\"FireDB.Client\",\"channel\":\"stable\",\"version\":\"2.1.0\",\"package_sha256\":\"{hash}\",\"published_at\":\"2024-05-06T00:00:00Z\",\"signing_key_id\":\"{keyId}\"}}");
            // The signature is DER-encoded, so the valid case proves the verifier accepts that
            // encoding.
            var signature = key.SignData(manifest, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            if (variant == "tampered") manifest = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(manifest).Replace("2.1.0", "9.9.9"));
            var verifier = new ReleaseIntegrityVerifier(new Dictionary<string, string> { ["release-1"] = key.ExportSubjectPublicKeyInfoPem() });
            var expected = variant switch { "wrong-hash" => new string('0', 64), "bad-hex" => "xyz", _ => hash };
            async Task Verify()
            {
                var verified = verifier.VerifyManifest(manifest, signature);
                // The valid, unknown-key and tampered variants take the hash from the verified
                // manifest, so the failing ones among them must fail in VerifyManifest. wrong-hash
                // and bad-hex reach VerifyPackageAsync with their own expected hash.
                await ReleaseIntegrityVerifier.VerifyPackageAsync(package, expected == hash ? verified.PackageSha256 : expected);
            }
            if (variant == "valid") await Verify();
            else await Assert.ThrowsAnyAsync<CryptographicException>(Verify);
        }
        finally { File.Delete(package); }
    }

    /// <summary>
    /// Each call breaks one rule: an unknown kind, an empty id, a kind without a timeline,
    /// Guid.Empty as the idempotency key, an action not listed for the kind, a blank search, and an
    /// upload one byte over 25 MiB (25 × 1024 × 1024 + 1). Each must throw ArgumentException with
    /// the named ParamName (null for the empty id), and no request may reach the handler.
    /// </summary>
    [Theory]
    [InlineData("list-unknown-kind", "kind")]
    [InlineData("get-empty-id", null)]
    [InlineData("timeline-unsupported-kind", "resourceKind")]
    [InlineData("execute-without-key", "idempotencyKey")]
    [InlineData("execute-unlisted-action", "action")]
    [InlineData("search-blank", "query")]
    [InlineData("upload-too-large", "upload")]
    public async Task ProcurementApiClient_refuses_bad_arguments_before_sending(string call, string? parameter)
    {
        var handler = new FakeHandler(HttpStatusCode.OK);
        var api = new ProcurementApiClient(new HttpClient(handler) { BaseAddress = new Uri("https://srv.local/") });
        var id = Guid.NewGuid();
        Func<Task> act = call switch
        {
            "list-unknown-kind" => () => api.ListAsync("widgets", new ProcurementQuery()),
            "get-empty-id" => () => api.GetAsync("cases", Guid.Empty),
            "timeline-unsupported-kind" => () => api.GetTimelineAsync("participants", id),
            "execute-without-key" => () => api.ExecuteAsync("cases", id, "start", new(1), Guid.Empty),
            "execute-unlisted-action" => () => api.ExecuteAsync("cases", id, "approve", new(1), Guid.NewGuid()),
            "search-blank" => () => api.SearchAsync("  "),
            _ => () => api.UploadDocumentAsync(new("T", null, "Offer", "ProcurementCase", id, id, "a.pdf", "application/pdf", new byte[25 * 1024 * 1024 + 1]), Guid.NewGuid()),
        };
        var error = await Assert.ThrowsAnyAsync<ArgumentException>(act);
        Assert.Equal(parameter, error.ParamName);
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public async Task ProcurementApiClient_lists_with_clamped_paging()
    {
        var handler = new FakeHandler(HttpStatusCode.OK, "{\"items\":[],\"total\":0,\"offset\":0,\"limit\":200}");
        var api = new ProcurementApiClient(new HttpClient(handler) { BaseAddress = new Uri("https://srv.local/") });
        await api.ListAsync("orders", new ProcurementQuery(Search: "Schlauch", Offset: -5, Limit: 1000));
        // Offset -5 is raised to 0 and limit 1000 is cut to 200. The URI also fixes the path
        // api/v1/procurement/{kind}, direction desc when the query names none, and the parameter
        // order q, direction, offset, limit.
        Assert.Equal("https://srv.local/api/v1/procurement/orders?q=Schlauch&direction=desc&offset=0&limit=200", handler.Requests.Single().RequestUri!.ToString());
    }
}
