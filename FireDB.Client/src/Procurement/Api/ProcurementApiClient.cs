/*
 * Wraps an injected HttpClient as a typed client for the procurement REST API, plus a few task and
 * regulatory-admin routes. Each public method checks its ids and arguments locally, builds a
 * relative route, adds a JSON, multipart or empty body, and usually sets an Idempotency-Key header
 * from a caller-supplied Guid. Most calls end in SendJsonAsync, directly or through GetJsonAsync
 * or the SendSolicitation, PostOperational and SendOperational helpers. SendJsonAsync turns a
 * non-success status into an ApiException that carries the response text, and otherwise
 * deserializes the body. Calls that expect no result, and the two binary downloads, read the
 * HttpResponseMessage themselves. Query strings come from Build and Format, with paging clamped by
 * ClampOffset and ClampLimit.
 */
using System.Globalization;
using System.Linq;
using System.Net.Http.Headers;
using System.Text.Json;
using FireDB.Client.Http;
using FireDB.Client.Json;
using FireDB.Shared.DTOs.Platform;
using FireDB.Shared.DTOs.Procurement;

namespace FireDB.Client.Procurement.Api;

/// <summary>
/// Holds no mutable state besides the injected HttpClient, so instances keep no per-call data
/// between requests. Because every route is relative, the HttpClient must have a BaseAddress, or
/// HttpClient rejects the request.
/// </summary>
public sealed class ProcurementApiClient : IProcurementApiClient
{
    /// <summary>
    /// Supplied by the constructor and never disposed here, so its lifetime and BaseAddress are set
    /// by whoever creates this client.
    /// </summary>
    private readonly HttpClient httpClient;
    /// <summary>
    /// Has no leading slash, so it resolves against the BaseAddress path. Several methods below
    /// spell "api/v1/procurement" literally instead, so changing this constant alone does not move
    /// those routes.
    /// </summary>
    private const string BaseRoute = "api/v1/procurement";
    /// <summary>
    /// Stores the client as given, without a null check, so a null client only fails on the first
    /// request.
    /// </summary>
    public ProcurementApiClient(HttpClient httpClient) { this.httpClient = httpClient; }

    /// <summary>
    /// Both dashboards are plain GETs with no parameters, deserialized through GetJsonAsync.
    /// </summary>
    public Task<ProcurementDashboardDto> GetDashboardAsync(CancellationToken ct = default) => GetJsonAsync<ProcurementDashboardDto>($"{BaseRoute}/dashboard", ct);
    public Task<PimPersonalDashboardDto> GetPersonalDashboardAsync(CancellationToken ct = default) => GetJsonAsync<PimPersonalDashboardDto>($"{BaseRoute}/dashboard/mine", ct);
    /// <summary>
    /// ValidateId rejects Guid.Empty with an ArgumentException before any request is built. The "D"
    /// format writes the id as 32 hex digits in hyphenated groups of 8-4-4-4-12.
    /// </summary>
    public Task<ProcurementCaseProcessDto> GetCaseProcessAsync(Guid caseId, CancellationToken ct = default)
    {
        ValidateId(caseId);
        return GetJsonAsync<ProcurementCaseProcessDto>($"{BaseRoute}/cases/{caseId:D}/process", ct);
    }
    /// <summary>
    /// Reads the path readiness that the regulatory evaluate, apply and control-input calls below
    /// also return, so callers can refresh with the same DTO type.
    /// </summary>
    public Task<ProcurementPathReadinessDto> GetProcurementPathAsync(Guid caseId, CancellationToken ct = default)
    {
        ValidateId(caseId);
        return GetJsonAsync<ProcurementPathReadinessDto>($"{BaseRoute}/cases/{caseId:D}/procurement-path", ct);
    }
    /// <summary>
    /// Posts an empty JSON object rather than no content, so the request still carries a JSON body.
    /// The key goes out verbatim in "D" format, so a retry with the same Guid repeats the identical
    /// header.
    /// </summary>
    public async Task<ProcurementPathReadinessDto> EvaluateCaseRegulatoryAsync(Guid caseId, Guid key, CancellationToken ct = default)
    {
        ValidateId(caseId);
        // The using declaration disposes the request only after the awaited SendJsonAsync has
        // finished reading the response.
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{BaseRoute}/cases/{caseId:D}/regulatory/evaluate") { Content = JsonDefaults.CreateJsonContent(new { }) };
        request.Headers.Add("Idempotency-Key", key.ToString("D"));
        return await SendJsonAsync<ProcurementPathReadinessDto>(request, ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Same shape as the evaluate call. Only the final path segment differs, and both return the
    /// readiness DTO.
    /// </summary>
    public async Task<ProcurementPathReadinessDto> ApplyCaseRegulatoryRequirementsAsync(Guid caseId, Guid key, CancellationToken ct = default)
    {
        ValidateId(caseId);
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{BaseRoute}/cases/{caseId:D}/regulatory/apply-requirements") { Content = JsonDefaults.CreateJsonContent(new { }) };
        request.Headers.Add("Idempotency-Key", key.ToString("D"));
        return await SendJsonAsync<ProcurementPathReadinessDto>(request, ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Uses PUT with the caller's DTO as the JSON body, and returns the recomputed readiness
    /// instead of the stored inputs.
    /// </summary>
    public async Task<ProcurementPathReadinessDto> UpdateCaseControlInputsAsync(Guid caseId, ProcurementCaseControlInputDto body, Guid key, CancellationToken ct = default)
    {
        ValidateId(caseId);
        using var request = new HttpRequestMessage(HttpMethod.Put, $"{BaseRoute}/cases/{caseId:D}/control-inputs") { Content = JsonDefaults.CreateJsonContent(body) };
        request.Headers.Add("Idempotency-Key", key.ToString("D"));
        return await SendJsonAsync<ProcurementPathReadinessDto>(request, ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Returns a decision DTO rather than readiness, so the confirmation result is typed separately
    /// from the path state.
    /// </summary>
    public async Task<ProcurementPathDecisionDto> ConfirmProcurementPathAsync(Guid caseId, ProcurementPathConfirmDto body, Guid key, CancellationToken ct = default)
    {
        ValidateId(caseId);
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{BaseRoute}/cases/{caseId:D}/procurement-path/confirm") { Content = JsonDefaults.CreateJsonContent(body) };
        request.Headers.Add("Idempotency-Key", key.ToString("D"));
        return await SendJsonAsync<ProcurementPathDecisionDto>(request, ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Posts the handoff DTO and returns a handoff result, the same type that
    /// PrepareFormalSolicitationAsync returns.
    /// </summary>
    public async Task<ProcurementPathHandoffResultDto> StartProcurementPathHandoffAsync(Guid caseId, ProcurementPathHandoffDto body, Guid key, CancellationToken ct = default)
    {
        ValidateId(caseId);
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{BaseRoute}/cases/{caseId:D}/procurement-path/handoff") { Content = JsonDefaults.CreateJsonContent(body) };
        request.Headers.Add("Idempotency-Key", key.ToString("D"));
        return await SendJsonAsync<ProcurementPathHandoffResultDto>(request, ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Addressed by procedure id under the procedures route, not by case id. The body is an empty
    /// JSON object, and the result reuses the handoff result type.
    /// </summary>
    public async Task<ProcurementPathHandoffResultDto> PrepareFormalSolicitationAsync(
        Guid procedureId,
        Guid key,
        CancellationToken ct = default)
    {
        ValidateId(procedureId);
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            $"{BaseRoute}/procedures/{procedureId:D}/solicitation-draft") {
            Content = JsonDefaults.CreateJsonContent(new { })
        };
        request.Headers.Add("Idempotency-Key", key.ToString("D"));
        return await SendJsonAsync<ProcurementPathHandoffResultDto>(request, ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Returns the raw JsonElement, so callers read the workspace structure themselves instead of
    /// binding it to a DTO.
    /// </summary>
    public Task<JsonElement> GetSolicitationWorkspaceAsync(Guid id, CancellationToken ct = default) =>
        GetJsonAsync<JsonElement>($"{BaseRoute}/solicitations/{id:D}/workspace", ct);
    /// <summary>
    /// Every solicitation mutation delegates to SendSolicitation and passes only the HTTP method
    /// and a fixed route suffix. For example, PUT with "draft" becomes
    /// api/v1/procurement/solicitations/{id}/draft.
    /// </summary>
    public Task<JsonElement> UpdateSolicitationDraftAsync(
        Guid id,
        SolicitationDraftUpdateDto body,
        Guid key,
        CancellationToken ct = default) => SendSolicitation(HttpMethod.Put, id, "draft", body, key, ct);
    public Task<JsonElement> AddSolicitationParticipantAsync(
        Guid id,
        SolicitationParticipantCreateDto body,
        Guid key,
        CancellationToken ct = default) => SendSolicitation(HttpMethod.Post, id, "participants", body, key, ct);
    /// <summary>
    /// Issuing, distribution, publication evidence and bid receipt are separate POST suffixes on
    /// the same solicitation id. Each call sends its own DTO and idempotency key.
    /// </summary>
    public Task<JsonElement> IssueSolicitationAsync(
        Guid id,
        SolicitationIssueDto body,
        Guid key,
        CancellationToken ct = default) => SendSolicitation(HttpMethod.Post, id, "issue", body, key, ct);
    public Task<JsonElement> MarkSolicitationDistributedAsync(
        Guid id,
        SolicitationDistributionDto body,
        Guid key,
        CancellationToken ct = default) => SendSolicitation(HttpMethod.Post, id, "distribution", body, key, ct);
    public Task<JsonElement> RecordSolicitationPublicationAsync(
        Guid id,
        SolicitationPublicationEvidenceDto body,
        Guid key,
        CancellationToken ct = default) => SendSolicitation(HttpMethod.Post, id, "publication-evidence", body, key, ct);
    /// <summary>
    /// The "new-version" suffix creates an amended version from the amendment DTO. The result stays
    /// an untyped JsonElement, like the other solicitation calls.
    /// </summary>
    public Task<JsonElement> CreateSolicitationVersionAsync(
        Guid id,
        SolicitationAmendmentDto body,
        Guid key,
        CancellationToken ct = default) => SendSolicitation(HttpMethod.Post, id, "new-version", body, key, ct);
    /// <summary>
    /// Targets the procedures route rather than solicitations, so it builds its request inline
    /// instead of using SendSolicitation, which always inserts "solicitations".
    /// </summary>
    public async Task<JsonElement> CancelProcedureAsync(
        Guid id, ProcedureCancelDto body, Guid key, CancellationToken ct = default)
    {
        ValidateId(id);
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{BaseRoute}/procedures/{id:D}/cancel")
        { Content = JsonDefaults.CreateJsonContent(body) };
        request.Headers.Add("Idempotency-Key", key.ToString("D"));
        return await SendJsonAsync<JsonElement>(request, ct).ConfigureAwait(false);
    }
    public Task<JsonElement> ReceiveSolicitationBidAsync(
        Guid id,
        SolicitationBidReceiptDto body,
        Guid key,
        CancellationToken ct = default) => SendSolicitation(HttpMethod.Post, id, "bids", body, key, ct);
    /// <summary>
    /// Shared by the solicitation mutations. The route argument is inserted without escaping, which
    /// works because every caller passes a fixed literal. The body is typed as object so one helper
    /// serves all the DTO types.
    /// </summary>
    private async Task<JsonElement> SendSolicitation(
        HttpMethod method,
        Guid id,
        string route,
        object body,
        Guid key,
        CancellationToken ct)
    {
        ValidateId(id);
        using var request = new HttpRequestMessage(method, $"{BaseRoute}/solicitations/{id:D}/{route}") { Content = JsonDefaults.CreateJsonContent(body) };
        request.Headers.Add("Idempotency-Key", key.ToString("D"));
        return await SendJsonAsync<JsonElement>(request, ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Finance, authorization and exception decisions take the same request DTO and return the same
    /// result type. Only the path segment between the case id and "decide" differs.
    /// </summary>
    public async Task<ProcurementControlDecisionResultDto> DecideFinanceAsync(Guid caseId, ProcurementControlDecisionRequestDto body, Guid key, CancellationToken ct = default)
    { ValidateId(caseId); using var request = new HttpRequestMessage(HttpMethod.Post, $"{BaseRoute}/cases/{caseId:D}/finance/decide") { Content = JsonDefaults.CreateJsonContent(body) }; request.Headers.Add("Idempotency-Key", key.ToString("D")); return await SendJsonAsync<ProcurementControlDecisionResultDto>(request, ct).ConfigureAwait(false); }
    public async Task<ProcurementControlDecisionResultDto> DecideAuthorizationAsync(Guid caseId, ProcurementControlDecisionRequestDto body, Guid key, CancellationToken ct = default)
    { ValidateId(caseId); using var request = new HttpRequestMessage(HttpMethod.Post, $"{BaseRoute}/cases/{caseId:D}/authorization/decide") { Content = JsonDefaults.CreateJsonContent(body) }; request.Headers.Add("Idempotency-Key", key.ToString("D")); return await SendJsonAsync<ProcurementControlDecisionResultDto>(request, ct).ConfigureAwait(false); }
    public async Task<ProcurementControlDecisionResultDto> DecideExceptionAsync(Guid caseId, ProcurementControlDecisionRequestDto body, Guid key, CancellationToken ct = default)
    { ValidateId(caseId); using var request = new HttpRequestMessage(HttpMethod.Post, $"{BaseRoute}/cases/{caseId:D}/exceptions/decide") { Content = JsonDefaults.CreateJsonContent(body) }; request.Headers.Add("Idempotency-Key", key.ToString("D")); return await SendJsonAsync<ProcurementControlDecisionResultDto>(request, ct).ConfigureAwait(false); }
    /// <summary>
    /// The response is still parsed as a JsonElement, so a non-success status raises ApiException,
    /// but the parsed value is discarded and the method completes without a result.
    /// </summary>
    public async Task DeclareExceptionAsync(Guid caseId, ProcurementExceptionRequestDto body, Guid key, CancellationToken ct = default)
    { ValidateId(caseId); using var request = new HttpRequestMessage(HttpMethod.Post, $"{BaseRoute}/cases/{caseId:D}/exceptions") { Content = JsonDefaults.CreateJsonContent(body) }; request.Headers.Add("Idempotency-Key", key.ToString("D")); await SendJsonAsync<JsonElement>(request, ct).ConfigureAwait(false); }
    /// <summary>
    /// Follows the same discard pattern as DeclareExceptionAsync: only a failure status is
    /// surfaced, through SendJsonAsync.
    /// </summary>
    public async Task SelfDeclareConflictAsync(Guid caseId, ProcurementConflictRequestDto body, Guid key, CancellationToken ct = default)
    { ValidateId(caseId); using var request = new HttpRequestMessage(HttpMethod.Post, $"{BaseRoute}/cases/{caseId:D}/conflicts/self-declare") { Content = JsonDefaults.CreateJsonContent(body) }; request.Headers.Add("Idempotency-Key", key.ToString("D")); await SendJsonAsync<JsonElement>(request, ct).ConfigureAwait(false); }
    /// <summary>
    /// A null, empty or whitespace query throws before any request; otherwise it is trimmed. With
    /// query "  pump ", offset -5 and limit 500, the route ends in
    /// "/search?q=pump&amp;offset=0&amp;limit=200".
    /// </summary>
    public Task<ProcurementPageDto<ProcurementSearchResultDto>> SearchAsync(string query, int offset = 0, int limit = 50, CancellationToken ct = default)
    { ArgumentException.ThrowIfNullOrWhiteSpace(query); return GetJsonAsync<ProcurementPageDto<ProcurementSearchResultDto>>(BaseRoute + "/search" + Build(("q", query.Trim()), ("offset", ClampOffset(offset)), ("limit", ClampLimit(limit))), ct); }
    /// <summary>
    /// ValidateResource checks resourceKind against ProcurementRoutes.ResourceKinds before it is
    /// concatenated unescaped into the path. Build then drops null or blank filters. With only
    /// Status "open" set, Offset 0 and Limit 0, the query is
    /// "?status=open&amp;offset=0&amp;limit=1", because Format(0) is "0" and is kept.
    /// </summary>
    public Task<ProcurementPageDto<ProcurementResourceDto>> ListAsync(string resourceKind, ProcurementQuery query, CancellationToken ct = default) { ValidateResource(resourceKind); var q = BaseRoute + "/" + resourceKind + Build(("q", query.Search), ("status", query.Status), ("legalEntityId", query.LegalEntityId), ("creatorId", query.CreatorId), ("categoryId", query.CategoryId), ("ortswehrId", query.OrtswehrId), ("dateFrom", query.DateFrom), ("dateTo", query.DateTo), ("sortBy", query.SortBy), ("direction", query.Direction), ("offset", ClampOffset(query.Offset)), ("limit", ClampLimit(query.Limit))); return GetJsonAsync<ProcurementPageDto<ProcurementResourceDto>>(q, ct); }
    /// <summary>
    /// Goes through the same kind check as ListAsync. GetBidAsync calls this with "bids", so that
    /// path only works while ResourceKinds contains "bids".
    /// </summary>
    public Task<ProcurementResourceDto> GetAsync(string resourceKind, Guid resourceId, CancellationToken ct = default) { ValidateResource(resourceKind); ValidateId(resourceId); return GetJsonAsync<ProcurementResourceDto>($"{BaseRoute}/{resourceKind}/{resourceId:D}", ct); }
    /// <summary>
    /// Checks a separate set, ProcurementRoutes.TimelineKinds, so a kind valid for ListAsync may
    /// still be refused here. Both paging values are ints, so Build always emits offset and limit
    /// after "/timeline".
    /// </summary>
    public Task<ProcurementPageDto<ProcurementTimelineEntryDto>> GetTimelineAsync(string resourceKind, Guid resourceId, int offset = 0, int limit = 50, CancellationToken ct = default)
    { if (!ProcurementRoutes.TimelineKinds.Contains(resourceKind)) throw new ArgumentOutOfRangeException(nameof(resourceKind)); ValidateId(resourceId); return GetJsonAsync<ProcurementPageDto<ProcurementTimelineEntryDto>>($"{BaseRoute}/{resourceKind}/{resourceId:D}/timeline{Build(("offset", ClampOffset(offset)), ("limit", ClampLimit(limit)))}", ct); }
    /// <summary>
    /// Fetches the bid as a generic resource and lifts its loosely typed Fields into one of two
    /// detail records. Sealed bids carry only metadata. Opened bids must also embed an
    /// "openedBidVersion" object, which is deserialized into the typed version.
    /// </summary>
    public async Task<ProcurementBidDetailDto> GetBidAsync(Guid bidId, CancellationToken ct = default)
    {
        var resource = await GetAsync("bids", bidId, ct).ConfigureAwait(false);
        // ReadGuid and ReadDateTimeOffset return null for a missing field, a non-string value or
        // an unparseable string, so these three values are nullable in both records.
        var procedureId = ReadGuid(resource.Fields, "procedure_id");
        var participantId = ReadGuid(resource.Fields, "participant_id");
        var receivedAt = ReadDateTimeOffset(resource.Fields, "received_at");
        // Local helper that closes over resource. It returns null for missing keys and for
        // non-string JSON values such as numbers or nested objects.
        string? ReadText(string key) => resource.Fields.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        var participant = ReadText("participant_display_name"); var solNumber = ReadText("solicitation_number");
        var solTitle = ReadText("solicitation_title"); var caseNumber = ReadText("case_number");
        var caseTitle = ReadText("case_title"); var supplier = ReadText("external_reference");
        // The sealed branch returns before the opened-version lookup, so a sealed bid never needs
        // an "openedBidVersion" field.
        if (resource.Sealed)
            return new SealedProcurementBidDetailDto(resource.ResourceId, resource.Number, resource.Title,
                resource.Status, resource.LegalEntityId, resource.RowVersion, resource.CreatedAt,
                resource.UpdatedAt, procedureId, participantId, receivedAt, participant, solNumber,
                solTitle, caseNumber, caseTitle, supplier);
        // A missing version on a bid that is not sealed is reported as a BadGateway ApiException
        // with a null body, which callers handle like any other API failure.
        if (!resource.Fields.TryGetValue("openedBidVersion", out var version)) {
            throw new ApiException(System.Net.HttpStatusCode.BadGateway, null, "An opened bid did not contain an opened bid version.");
        }
        // The element is turned back into raw JSON text and deserialized with fresh options from
        // JsonDefaults. A literal JSON null yields null and throws, with the raw text attached for
        // diagnosis.
        var opened = JsonSerializer.Deserialize<OpenedProcurementBidVersionDto>(version.GetRawText(), JsonDefaults.CreateOptions())
            ?? throw new ApiException(System.Net.HttpStatusCode.BadGateway, version.GetRawText(), "The opened bid version was invalid.");
        return new OpenedProcurementBidDetailDto(resource.ResourceId, resource.Number, resource.Title,
            resource.Status, resource.LegalEntityId, resource.RowVersion, resource.CreatedAt,
            resource.UpdatedAt, procedureId, participantId, receivedAt, participant, solNumber, solTitle,
            caseNumber, caseTitle, supplier, opened);
    }
    /// <summary>
    /// Uses the same unwrap pattern as the opened bid. The server returns a generic resource, and
    /// the "explainability" field inside it is deserialized into the typed DTO, with BadGateway
    /// ApiExceptions when it is absent or null.
    /// </summary>
    public async Task<RegulatoryExplainabilityDto> ExplainRegulatoryDecisionAsync(Guid snapshotId, CancellationToken ct = default)
    {
        ValidateId(snapshotId);
        var resource = await GetJsonAsync<ProcurementResourceDto>(
            $"{BaseRoute}/regulatory/decisions/{snapshotId:D}/explain",
            ct).ConfigureAwait(false);
        if (!resource.Fields.TryGetValue("explainability", out var value)) {
            throw new ApiException(System.Net.HttpStatusCode.BadGateway, null,
                "The regulatory explanation was missing.");
        }
        return JsonSerializer.Deserialize<RegulatoryExplainabilityDto>(value.GetRawText(), JsonDefaults.CreateOptions())
            ?? throw new ApiException(System.Net.HttpStatusCode.BadGateway, value.GetRawText(),
                "The regulatory explanation was invalid.");
    }
    /// <summary>
    /// Checks run in order: the id must be non-empty, the idempotency key must be non-empty, and
    /// the action must appear in ProcurementRoutes.Actions for the kind. A kind with no entry there
    /// also throws, naming action. resourceKind reaches the path only after that lookup succeeds.
    /// </summary>
    public async Task<ProcurementResourceDto> ExecuteAsync(string resourceKind, Guid resourceId, string action, ProcurementCommandDto command, Guid idempotencyKey, CancellationToken ct = default)
    { ValidateId(resourceId); if (idempotencyKey == Guid.Empty) throw new ArgumentException("An idempotency key is required.", nameof(idempotencyKey)); if (!ProcurementRoutes.Actions.TryGetValue(resourceKind, out var actions) || !actions.Contains(action)) throw new ArgumentOutOfRangeException(nameof(action)); using var request = new HttpRequestMessage(HttpMethod.Post, $"{BaseRoute}/{resourceKind}/{resourceId:D}/{action}") { Content = JsonDefaults.CreateJsonContent(command) }; request.Headers.Add("Idempotency-Key", idempotencyKey.ToString("D")); return await SendJsonAsync<ProcurementResourceDto>(request, ct).ConfigureAwait(false); }
    /// <summary>
    /// Regulatory-admin routes are written with the literal prefix, not BaseRoute.
    /// </summary>
    public Task<RegulatoryAdminCatalogDto> GetRegulatoryCatalogAsync(CancellationToken ct = default) => GetJsonAsync<RegulatoryAdminCatalogDto>("api/v1/procurement/regulatory-admin/catalogs", ct);
    /// <summary>
    /// POSTs the simulation request with the caller's idempotency key. The result is the typed
    /// simulation DTO, not an untyped JsonElement.
    /// </summary>
    public async Task<RegulatorySimulationResultDto> SimulateRegulatoryAsync(RegulatorySimulationRequestDto command, Guid idempotencyKey, CancellationToken ct = default)
    { using var request = new HttpRequestMessage(HttpMethod.Post, "api/v1/procurement/regulatory-admin/simulate") { Content = JsonDefaults.CreateJsonContent(command) }; request.Headers.Add("Idempotency-Key", idempotencyKey.ToString("D")); return await SendJsonAsync<RegulatorySimulationResultDto>(request, ct).ConfigureAwait(false); }
    /// <summary>
    /// The pattern admits exactly four kinds, and anything else throws ArgumentOutOfRangeException
    /// before a request exists. The command is typed as object, so any shape is serialized as
    /// given.
    /// </summary>
    public async Task<JsonElement> CreateRegulatoryAdminAsync(string resourceKind, object command, Guid idempotencyKey, CancellationToken ct = default)
    { if (resourceKind is not ("jurisdictions" or "regulatory-sources" or "regulatory" or "regulatory-rules")) throw new ArgumentOutOfRangeException(nameof(resourceKind)); using var request = new HttpRequestMessage(HttpMethod.Post, "api/v1/procurement/" + resourceKind) { Content = JsonDefaults.CreateJsonContent(command) }; request.Headers.Add("Idempotency-Key", idempotencyKey.ToString("D")); return await SendJsonAsync<JsonElement>(request, ct).ConfigureAwait(false); }
    /// <summary>
    /// The query is written by hand without escaping, which works because "D"-formatted Guids
    /// contain only hex digits and hyphens.
    /// </summary>
    public Task<JsonElement> DiffRegulatoryProfilesAsync(Guid left, Guid right, CancellationToken ct = default) => GetJsonAsync<JsonElement>($"{BaseRoute}/regulatory-admin/diff?left={left:D}&right={right:D}", ct);
    public Task<RegulatoryRuleBuilderCatalogDto> GetRuleBuilderCatalogAsync(CancellationToken ct = default) => GetJsonAsync<RegulatoryRuleBuilderCatalogDto>("api/v1/procurement/regulatory-admin/rule-builder/catalog", ct);
    /// <summary>
    /// A preview sends the rule without an Idempotency-Key header. CreateGuidedRuleAsync below
    /// sends the same DTO with a key.
    /// </summary>
    public async Task<GuidedRegulatoryRulePreviewDto> PreviewGuidedRuleAsync(GuidedRegulatoryRuleDto command, CancellationToken ct = default)
    { using var r = new HttpRequestMessage(HttpMethod.Post, "api/v1/procurement/regulatory-admin/rule-builder/preview") { Content = JsonDefaults.CreateJsonContent(command) }; return await SendJsonAsync<GuidedRegulatoryRulePreviewDto>(r, ct).ConfigureAwait(false); }
    public async Task<JsonElement> CreateGuidedRuleAsync(GuidedRegulatoryRuleDto command, Guid idempotencyKey, CancellationToken ct = default)
    { using var r = new HttpRequestMessage(HttpMethod.Post, "api/v1/procurement/regulatory-admin/rule-builder/rules") { Content = JsonDefaults.CreateJsonContent(command) }; r.Headers.Add("Idempotency-Key", idempotencyKey.ToString("D")); return await SendJsonAsync<JsonElement>(r, ct).ConfigureAwait(false); }
    /// <summary>
    /// Validates the rule id before reading its detail, unlike the catalog and diff reads above,
    /// which take no id or pass ids straight into the query.
    /// </summary>
    public Task<RegulatoryRuleDetailDto> GetGuidedRuleDetailAsync(Guid id, CancellationToken ct = default)
    { ValidateId(id); return GetJsonAsync<RegulatoryRuleDetailDto>($"{BaseRoute}/regulatory-admin/rules/{id:D}/detail", ct); }
    /// <summary>
    /// Copies the command's properties one by one into an anonymous object and adds
    /// AmendmentReason. A property added to GuidedRegulatoryRuleDto is therefore not sent by this
    /// call until it is listed here too.
    /// </summary>
    public async Task<JsonElement> CreateGuidedRuleVersionAsync(Guid id, GuidedRegulatoryRuleDto command, string amendmentReason, Guid key, CancellationToken ct = default)
    { ValidateId(id); var body = new { command.RuleTypeKey, command.StableKey, command.Name, command.Description, command.AuthorityClass, command.Scope, command.EffectiveFrom, command.EffectiveTo, command.SourceRefs, command.Values, AmendmentReason = amendmentReason }; using var r = new HttpRequestMessage(HttpMethod.Post, $"{BaseRoute}/regulatory-admin/rules/{id:D}/guided-version") { Content = JsonDefaults.CreateJsonContent(body) }; r.Headers.Add("Idempotency-Key", key.ToString("D")); return await SendJsonAsync<JsonElement>(r, ct).ConfigureAwait(false); }
    /// <summary>
    /// The GET reads the current bootstrap state. The PUT below stores a selection and returns the
    /// updated bootstrap in the same DTO.
    /// </summary>
    public Task<GermanyRegulatoryBootstrapDto> GetGermanyRegulatoryBootstrapAsync(CancellationToken ct = default) => GetJsonAsync<GermanyRegulatoryBootstrapDto>("api/v1/procurement/regulatory-admin/germany-bootstrap", ct);
    public async Task<GermanyRegulatoryBootstrapDto> SelectGermanyRegulatoryStateAsync(GermanyRegulatorySelectionDto command, Guid idempotencyKey, CancellationToken ct = default)
    { using var r = new HttpRequestMessage(HttpMethod.Put, "api/v1/procurement/regulatory-admin/germany-bootstrap/selection") { Content = JsonDefaults.CreateJsonContent(command) }; r.Headers.Add("Idempotency-Key", idempotencyKey.ToString("D")); return await SendJsonAsync<GermanyRegulatoryBootstrapDto>(r, ct).ConfigureAwait(false); }
    /// <summary>
    /// Uses the tasks route outside the procurement prefix, so it neither uses nor shares
    /// BaseRoute.
    /// </summary>
    public Task<UserTaskPageDto> GetMyTasksAsync(CancellationToken ct = default) => GetJsonAsync<UserTaskPageDto>("api/v1/tasks/mine", ct);
    public Task<ProcurementDocumentFamilyPageDto> GetCaseDocumentFamiliesAsync(Guid caseId, CancellationToken ct = default)
    {
        ValidateId(caseId);
        return GetJsonAsync<ProcurementDocumentFamilyPageDto>($"{BaseRoute}/cases/{caseId:D}/document-families", ct);
    }
    /// <summary>
    /// targetType is a free string, so it is escaped with Uri.EscapeDataString, turning "a b" into
    /// "a%20b". A null targetType throws ArgumentNullException from EscapeDataString.
    /// </summary>
    public Task<ProcurementDocumentFamilyPageDto> GetResourceDocumentFamiliesAsync(string targetType, Guid targetId, CancellationToken ct = default)
    {
        ValidateId(targetId);
        return GetJsonAsync<ProcurementDocumentFamilyPageDto>(
            $"{BaseRoute}/resources/{Uri.EscapeDataString(targetType)}/{targetId:D}/document-families", ct);
    }
    public Task<ProcurementDocumentFamilyPageDto> GetRegulatorySourceDocumentFamiliesAsync(Guid sourceId, CancellationToken ct = default)
    {
        ValidateId(sourceId);
        return GetJsonAsync<ProcurementDocumentFamilyPageDto>($"{BaseRoute}/regulatory-sources/{sourceId:D}/document-families", ct);
    }
    /// <summary>
    /// Returns a single family, whereas the three listing calls above return pages scoped to a
    /// case, resource or regulatory source.
    /// </summary>
    public Task<ProcurementDocumentFamilyDto> GetDocumentFamilyAsync(Guid familyId, CancellationToken ct = default)
    {
        ValidateId(familyId);
        return GetJsonAsync<ProcurementDocumentFamilyDto>($"{BaseRoute}/document-families/{familyId:D}", ct);
    }
    /// <summary>
    /// Sends a multipart form with metadata fields and one file part. It rejects content over 25 *
    /// 1024 * 1024 = 26,214,400 bytes locally, so a 26,214,401-byte file throws before the form is
    /// built.
    /// </summary>
    public async Task<ProcurementDocumentFamilyDto> UploadDocumentAsync(
        ProcurementDocumentUploadDto upload,
        Guid idempotencyKey,
        CancellationToken ct = default)
    {
        if (upload.Content.Length > 25 * 1024 * 1024) {
            throw new ArgumentOutOfRangeException(nameof(upload), "Die Datei überschreitet 25 MB.");
        }
        using var form = new MultipartFormDataContent();
        // Skips null values, so optional metadata is left out of the form instead of sent as an
        // empty part. An empty string is still sent.
        void Add(string name, string? value)
        {
            if (value == null) return;
            form.Add(new StringContent(value), name);
        }
        Add("title", upload.Title);
        Add("description", upload.Description);
        Add("documentType", upload.DocumentType);
        Add("targetType", upload.TargetType);
        // TargetId and LegalEntityId are always sent. The null-conditional ToString on
        // DocumentFamilyId and RequirementInstanceId yields null when absent, so Add leaves those
        // fields out.
        Add("targetId", upload.TargetId.ToString("D"));
        Add("legalEntityId", upload.LegalEntityId.ToString("D"));
        Add("documentFamilyId", upload.DocumentFamilyId?.ToString("D"));
        Add("changeReason", upload.ChangeReason);
        Add("requirementInstanceId", upload.RequirementInstanceId?.ToString("D"));
        Add("confidentiality", upload.Confidentiality);
        Add("retentionProfileReference", upload.RetentionProfileReference);
        // The file part's media type comes from upload.MimeType. An empty or malformed value makes
        // the MediaTypeHeaderValue constructor throw before anything is sent.
        var content = new ByteArrayContent(upload.Content);
        content.Headers.ContentType = new MediaTypeHeaderValue(upload.MimeType);
        // The part is named "file" and carries OriginalFilename as its Content-Disposition
        // filename.
        form.Add(content, "file", upload.OriginalFilename);
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/v1/procurement/document-workspace/upload") { Content = form };
        request.Headers.Add("Idempotency-Key", idempotencyKey.ToString("D"));
        return await SendJsonAsync<ProcurementDocumentFamilyDto>(request, ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Expects no result body, so it bypasses SendJsonAsync. It reads the response text only on
    /// failure, to put it into the ApiException.
    /// </summary>
    public async Task MarkDocumentRequirementNotRequiredAsync(
        Guid requirementInstanceId, string reason, Guid idempotencyKey, CancellationToken ct = default)
    {
        ValidateId(requirementInstanceId);
        using var request = new HttpRequestMessage(HttpMethod.Post,
            $"{BaseRoute}/document-requirements/{requirementInstanceId:D}/not-required")
        {
            Content = JsonDefaults.CreateJsonContent(new { Reason = reason })
        };
        request.Headers.Add("Idempotency-Key", idempotencyKey.ToString("D"));
        // SendAsync without a completion option buffers the whole response before returning, so
        // the error text is already in memory when it is read.
        using var response = await httpClient.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) {
            throw new ApiException(response.StatusCode, await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        }
    }
    /// <summary>
    /// Lists the specification versions the requirement can use. One of them is chosen by id in the
    /// next call.
    /// </summary>
    public Task<IReadOnlyList<ProcurementStructuredSpecificationCandidateDto>> GetDocumentRequirementStructuredSpecificationsAsync(
        Guid requirementInstanceId, CancellationToken ct = default)
    {
        ValidateId(requirementInstanceId);
        return GetJsonAsync<IReadOnlyList<ProcurementStructuredSpecificationCandidateDto>>(
            $"{BaseRoute}/document-requirements/{requirementInstanceId:D}/structured-specifications", ct);
    }
    /// <summary>
    /// Both ids must be non-empty. The chosen version id is wrapped as SpecificationVersionId in
    /// the JSON body.
    /// </summary>
    public async Task SelectDocumentRequirementStructuredSpecificationAsync(
        Guid requirementInstanceId, Guid specificationVersionId, Guid idempotencyKey, CancellationToken ct = default)
    {
        ValidateId(requirementInstanceId);
        ValidateId(specificationVersionId);
        using var request = new HttpRequestMessage(HttpMethod.Post,
            $"{BaseRoute}/document-requirements/{requirementInstanceId:D}/structured-specification")
        {
            Content = JsonDefaults.CreateJsonContent(new { SpecificationVersionId = specificationVersionId })
        };
        request.Headers.Add("Idempotency-Key", idempotencyKey.ToString("D"));
        using var response = await httpClient.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) {
            throw new ApiException(response.StatusCode, await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        }
    }
    /// <summary>
    /// Same pattern as the specification selection, but it links an existing document id to the
    /// requirement instead.
    /// </summary>
    public async Task SelectDocumentRequirementExistingDocumentAsync(
        Guid requirementInstanceId, Guid documentId, Guid idempotencyKey, CancellationToken ct = default)
    {
        ValidateId(requirementInstanceId);
        ValidateId(documentId);
        using var request = new HttpRequestMessage(HttpMethod.Post,
            $"{BaseRoute}/document-requirements/{requirementInstanceId:D}/existing-document")
        {
            Content = JsonDefaults.CreateJsonContent(new { DocumentId = documentId })
        };
        request.Headers.Add("Idempotency-Key", idempotencyKey.ToString("D"));
        using var response = await httpClient.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) {
            throw new ApiException(response.StatusCode, await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        }
    }
    /// <summary>
    /// Returns the document bytes with a filename, media type and ETag. ResponseHeadersRead lets
    /// the status and headers be checked first. ReadAsByteArrayAsync then loads the whole content
    /// into memory.
    /// </summary>
    public async Task<ProcurementDocumentDownloadDto> DownloadDocumentAsync(Guid documentId, CancellationToken ct = default)
    {
        ValidateId(documentId);
        using var response = await httpClient.GetAsync(
            $"{BaseRoute}/documents/{documentId:D}/content",
            HttpCompletionOption.ResponseHeadersRead,
            ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) {
            throw new ApiException(response.StatusCode,
                await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        }
        // Prefers the encoded filename* value, then the plain filename with surrounding quotes
        // trimmed, then a fallback built from the id. filename="offer.pdf" gives offer.pdf.
        var filename = response.Content.Headers.ContentDisposition?.FileNameStar
            ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"')
            ?? $"document-{documentId:D}";
        // Uses a generic binary type when the response declares none.
        var mime = response.Content.Headers.ContentType?.MediaType ?? "application/octet-stream";
        var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        // The ETag is passed on as given, and is null when the header is absent.
        return new ProcurementDocumentDownloadDto(filename, mime, bytes, response.Headers.ETag?.Tag);
    }
    public Task<ProcurementOrderTemplateReadinessDto> GetOrderTemplateReadinessAsync(
        Guid orderId, CancellationToken ct = default)
    {
        ValidateId(orderId);
        return GetJsonAsync<ProcurementOrderTemplateReadinessDto>(
            $"{BaseRoute}/orders/{orderId:D}/document-template-readiness", ct);
    }
    /// <summary>
    /// Same flow as DownloadDocumentAsync, but the filename is a fixed literal and a missing
    /// content type defaults to PDF.
    /// </summary>
    public async Task<ProcurementDocumentDownloadDto> GetOrderDocumentPreviewAsync(
        Guid orderId, CancellationToken ct = default)
    {
        ValidateId(orderId);
        using var response = await httpClient.GetAsync(
            $"{BaseRoute}/orders/{orderId:D}/document-preview",
            HttpCompletionOption.ResponseHeadersRead,
            ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) {
            throw new ApiException(response.StatusCode,
                await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        }
        var mime = response.Content.Headers.ContentType?.MediaType ?? "application/pdf";
        var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        return new ProcurementDocumentDownloadDto("bestellung-entwurf.pdf", mime, bytes, response.Headers.ETag?.Tag);
    }
    /// <summary>
    /// Adds the legalEntityId query only when an id is given. With null, the route has no query
    /// string at all.
    /// </summary>
    public Task<ProcurementOrderTemplatePageDto> GetOrderTemplatesAsync(Guid? legalEntityId, CancellationToken ct = default)
        => GetJsonAsync<ProcurementOrderTemplatePageDto>("api/v1/procurement/document-templates/order" + (legalEntityId is null ? string.Empty : $"?legalEntityId={legalEntityId:D}"), ct);
    /// <summary>
    /// legalEntityId is sent only when present. installationDefault is written as lowercase "true"
    /// or "false". The file part is always labeled with the Word .docx media type, whatever the
    /// filename. No idempotency key is sent.
    /// </summary>
    public async Task<ProcurementOrderTemplateVersionDto> UploadOrderTemplateAsync(
        Guid? legalEntityId, bool installationDefault, string filename, byte[] content, CancellationToken ct = default)
    {
        using var form = new MultipartFormDataContent();
        if (legalEntityId != null) form.Add(new StringContent(legalEntityId.Value.ToString("D")), "legalEntityId");
        form.Add(new StringContent(installationDefault ? "true" : "false"), "installationDefault");
        var file = new ByteArrayContent(content);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.openxmlformats-officedocument.wordprocessingml.document");
        form.Add(file, "file", filename);
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/v1/procurement/document-templates/order/upload") { Content = form };
        return await SendJsonAsync<ProcurementOrderTemplateVersionDto>(request, ct).ConfigureAwait(false);
    }
    /// <summary>
    /// POSTs with no content at all, only the idempotency header, and returns the generation
    /// result.
    /// </summary>
    public async Task<ProcurementOrderDocumentGenerationDto> GenerateOrderDocumentAsync(
        Guid orderId, Guid idempotencyKey, CancellationToken ct = default)
    {
        ValidateId(orderId);
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{BaseRoute}/orders/{orderId:D}/documents");
        request.Headers.Add("Idempotency-Key", idempotencyKey.ToString("D"));
        return await SendJsonAsync<ProcurementOrderDocumentGenerationDto>(request, ct).ConfigureAwait(false);
    }
    public Task<JsonElement> GetDocumentFieldCatalogAsync(CancellationToken ct = default)
        => GetJsonAsync<JsonElement>("api/v1/procurement/document-templates/field-catalog", ct);
    /// <summary>
    /// The anonymous object wraps the dictionary under a member named mappings, so the body is an
    /// object containing the map rather than the bare map.
    /// </summary>
    public async Task<JsonElement> ConfigureOrderTemplateMappingAsync(
        Guid templateVersionId, IReadOnlyDictionary<string, string> mappings, CancellationToken ct = default)
    {
        ValidateId(templateVersionId);
        using var request = new HttpRequestMessage(HttpMethod.Post,
            $"{BaseRoute}/document-templates/order/{templateVersionId:D}/mapping")
        {
            Content = JsonDefaults.CreateJsonContent(new { mappings })
        };
        return await SendJsonAsync<JsonElement>(request, ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Sends neither a body nor an idempotency key, and only inspects the status code.
    /// </summary>
    public async Task SubmitDocumentForReviewAsync(Guid documentId, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{BaseRoute}/documents/{documentId:D}/submit-review");
        using var response = await httpClient.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new ApiException(response.StatusCode, await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
    }
    /// <summary>
    /// Review and approval share DocumentWorkflowAsync and differ only in the final path segment,
    /// "review" or "approve".
    /// </summary>
    public Task ReviewDocumentAsync(Guid documentId, string decision, string reason, Guid key, CancellationToken ct = default)
        => DocumentWorkflowAsync(documentId, "review", decision, reason, key, ct);
    public Task ApproveDocumentAsync(Guid documentId, string decision, string reason, Guid key, CancellationToken ct = default)
        => DocumentWorkflowAsync(documentId, "approve", decision, reason, key, ct);
    public Task<ProcurementOperationalCatalogDto> GetOperationalCatalogAsync(CancellationToken ct = default) => GetJsonAsync<ProcurementOperationalCatalogDto>("api/v1/procurement/operational/catalog", ct);
    /// <summary>
    /// The query text is escaped, and the limit is fixed at 30 in the route rather than passed
    /// through ClampLimit.
    /// </summary>
    public Task<IReadOnlyList<ProcurementArticleCatalogItemDto>> SearchOperationalArticlesAsync(string query, CancellationToken ct = default) => GetJsonAsync<IReadOnlyList<ProcurementArticleCatalogItemDto>>("api/v1/procurement/operational/articles?query=" + Uri.EscapeDataString(query) + "&limit=30", ct);
    /// <summary>
    /// Operational creates go through PostOperational. Updates, line and item changes go through
    /// SendOperational with an explicit method. The DELETE variants still carry a JSON body, such
    /// as the line-remove or version DTO.
    /// </summary>
    public Task<ProcurementResourceDto> CreateRequirementAsync(OperationalRequirementCreateDto body, Guid key, CancellationToken ct = default) => PostOperational("requirements", body, key, ct);
    public Task<ProcurementResourceDto> UpdateRequirementAsync(Guid id, OperationalRequirementUpdateDto body, Guid key, CancellationToken ct = default) => SendOperational(HttpMethod.Put, $"requirements/{id:D}", body, key, ct);
    public Task<ProcurementResourceDto> AddRequirementLineAsync(Guid id, OperationalRequirementLineMutationDto body, Guid key, CancellationToken ct = default) => SendOperational(HttpMethod.Post, $"requirements/{id:D}/lines", body, key, ct);
    public Task<ProcurementResourceDto> UpdateRequirementLineAsync(Guid id, Guid lineId, OperationalRequirementLineMutationDto body, Guid key, CancellationToken ct = default) => SendOperational(HttpMethod.Put, $"requirements/{id:D}/lines/{lineId:D}", body, key, ct);
    public Task<ProcurementResourceDto> RemoveRequirementLineAsync(Guid id, Guid lineId, OperationalRequirementLineRemoveDto body, Guid key, CancellationToken ct = default) => SendOperational(HttpMethod.Delete, $"requirements/{id:D}/lines/{lineId:D}", body, key, ct);
    public Task<ProcurementResourceDto> CreateCaseAsync(OperationalCaseCreateDto body, Guid key, CancellationToken ct = default) => PostOperational("cases", body, key, ct);
    public Task<ProcurementResourceDto> UpdateCaseAsync(Guid id, OperationalCaseUpdateDto body, Guid key, CancellationToken ct = default) => SendOperational(HttpMethod.Put, $"cases/{id:D}", body, key, ct);
    /// <summary>
    /// The query is always sent. An empty string produces "q=" instead of leaving the parameter
    /// out, unlike Build-based routes.
    /// </summary>
    public Task<ProcurementPageDto<ProcurementResourceDto>> EligibleRequirementsAsync(Guid id, string query, CancellationToken ct = default) => GetJsonAsync<ProcurementPageDto<ProcurementResourceDto>>($"{BaseRoute}/operational/cases/{id:D}/eligible-requirements?q={Uri.EscapeDataString(query)}", ct);
    public Task<ProcurementResourceDto> AttachRequirementAsync(Guid id, CaseRequirementMutationDto body, Guid key, CancellationToken ct = default) => SendOperational(HttpMethod.Post, $"cases/{id:D}/requirements", body, key, ct);
    public Task<ProcurementResourceDto> DetachRequirementAsync(Guid id, CaseRequirementMutationDto body, Guid key, CancellationToken ct = default) => SendOperational(HttpMethod.Delete, $"cases/{id:D}/requirements", body, key, ct);
    public Task<ProcurementResourceDto> CreateSpecificationAsync(SpecificationCreateDto body, Guid key, CancellationToken ct = default) => PostOperational("specifications", body, key, ct);
    public Task<ProcurementResourceDto> UpdateSpecificationAsync(Guid id, SpecificationUpdateDto body, Guid key, CancellationToken ct = default) => SendOperational(HttpMethod.Put, $"specifications/{id:D}", body, key, ct);
    public Task<ProcurementResourceDto> AddSpecificationItemAsync(Guid id, SpecificationItemMutationDto body, Guid key, CancellationToken ct = default) => SendOperational(HttpMethod.Post, $"specifications/{id:D}/items", body, key, ct);
    public Task<ProcurementResourceDto> UpdateSpecificationItemAsync(Guid id, Guid itemId, SpecificationItemMutationDto body, Guid key, CancellationToken ct = default) => SendOperational(HttpMethod.Put, $"specifications/{id:D}/items/{itemId:D}", body, key, ct);
    public Task<ProcurementResourceDto> RemoveSpecificationItemAsync(Guid id, Guid itemId, VersionMutationDto body, Guid key, CancellationToken ct = default) => SendOperational(HttpMethod.Delete, $"specifications/{id:D}/items/{itemId:D}", body, key, ct);
    public Task<ProcurementResourceDto> AddSpecificationCriterionAsync(Guid id, SpecificationCriterionMutationDto body, Guid key, CancellationToken ct = default) => SendOperational(HttpMethod.Post, $"specifications/{id:D}/criteria", body, key, ct);
    public Task<ProcurementResourceDto> UpdateSpecificationCriterionAsync(Guid id, Guid criterionId, SpecificationCriterionMutationDto body, Guid key, CancellationToken ct = default) => SendOperational(HttpMethod.Put, $"specifications/{id:D}/criteria/{criterionId:D}", body, key, ct);
    public Task<ProcurementResourceDto> RemoveSpecificationCriterionAsync(Guid id, Guid criterionId, VersionMutationDto body, Guid key, CancellationToken ct = default) => SendOperational(HttpMethod.Delete, $"specifications/{id:D}/criteria/{criterionId:D}", body, key, ct);
    public Task<ProcurementResourceDto> PublishSpecificationAsync(Guid id, VersionMutationDto body, Guid key, CancellationToken ct = default) => SendOperational(HttpMethod.Post, $"specifications/{id:D}/publish", body, key, ct);
    /// <summary>
    /// Has no caller DTO and sends an empty JSON object through SendOperational.
    /// </summary>
    public Task<ProcurementResourceDto> CreateSpecificationVersionAsync(Guid id, Guid key, CancellationToken ct = default) => SendOperational(HttpMethod.Post, $"specifications/{id:D}/new-version", new { }, key, ct);
    public Task<ProcurementResourceDto> CreateOrderAsync(OperationalOrderCreateDto body, Guid key, CancellationToken ct = default) => PostOperational("orders", body, key, ct);
    /// <summary>
    /// Returns a catalog item DTO instead of a ProcurementResourceDto, so it builds its request
    /// inline rather than using SendOperational.
    /// </summary>
    public async Task<ProcurementCatalogItemDto> CreateSupplierAsync(OperationalSupplierCreateDto body, Guid key, CancellationToken ct = default)
    { using var request = new HttpRequestMessage(HttpMethod.Post, "api/v1/procurement/operational/suppliers") { Content = JsonDefaults.CreateJsonContent(body) }; request.Headers.Add("Idempotency-Key", key.ToString("D")); return await SendJsonAsync<ProcurementCatalogItemDto>(request, ct).ConfigureAwait(false); }
    /// <summary>
    /// Rejects Guid.Empty as the idempotency key before building the request. It behaves like
    /// SendOperational with POST.
    /// </summary>
    private async Task<ProcurementResourceDto> PostOperational(string route, object body, Guid key, CancellationToken ct)
    { if (key == Guid.Empty) throw new ArgumentException("An idempotency key is required.", nameof(key)); using var request = new HttpRequestMessage(HttpMethod.Post, "api/v1/procurement/operational/" + route) { Content = JsonDefaults.CreateJsonContent(body) }; request.Headers.Add("Idempotency-Key", key.ToString("D")); return await SendJsonAsync<ProcurementResourceDto>(request, ct).ConfigureAwait(false); }
    private async Task<ProcurementResourceDto> SendOperational(HttpMethod method, string route, object body, Guid key, CancellationToken ct)
    { if (key == Guid.Empty) throw new ArgumentException("An idempotency key is required.", nameof(key)); using var request = new HttpRequestMessage(method, "api/v1/procurement/operational/" + route) { Content = JsonDefaults.CreateJsonContent(body) }; request.Headers.Add("Idempotency-Key", key.ToString("D")); return await SendJsonAsync<ProcurementResourceDto>(request, ct).ConfigureAwait(false); }
    /// <summary>
    /// Wraps decision and reason in a JSON body and checks only the status code. Any success body
    /// is ignored.
    /// </summary>
    private async Task DocumentWorkflowAsync(Guid id, string action, string decision, string reason, Guid key, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{BaseRoute}/documents/{id:D}/{action}") { Content = JsonDefaults.CreateJsonContent(new { Decision = decision, Reason = reason }) };
        request.Headers.Add("Idempotency-Key", key.ToString("D"));
        using var response = await httpClient.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new ApiException(response.StatusCode, await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
    }
    /// <summary>
    /// The request is disposed once SendJsonAsync has read and deserialized the response.
    /// </summary>
    private async Task<T> GetJsonAsync<T>(string route, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, route);
        return await SendJsonAsync<T>(request, ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Central send path. The body is read as text before the status check, so ApiException carries
    /// the server's error text. A null deserialization result becomes a BadGateway ApiException.
    /// For value types such as JsonElement the ?? fallback never applies, because the result cannot
    /// be null.
    /// </summary>
    private async Task<T> SendJsonAsync<T>(HttpRequestMessage request, CancellationToken ct)
    {
        // ResponseHeadersRead returns once headers arrive. The following ReadAsStringAsync then
        // pulls the body under the same cancellation token.
        using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new ApiException(response.StatusCode, text);
        return JsonDefaults.Deserialize<T>(text) ?? throw new ApiException(
            System.Net.HttpStatusCode.BadGateway, text, "The Procurement API returned invalid JSON.");
    }
    /// <summary>
    /// Always returns at least "?". Pairs whose value is null or formats to blank are dropped, and
    /// keys and values are escaped. ("q","a&amp;b"), ("status",null), ("limit",50) gives
    /// "?q=a%26b&amp;limit=50". If every pair is dropped, the result is a bare "?".
    /// </summary>
    private static string Build(params (string Key, object? Value)[] values)
        => "?" + string.Join("&", values.Where(x => x.Value != null && !string.IsNullOrWhiteSpace(Format(x.Value))).Select(x => Uri.EscapeDataString(x.Key) + "=" + Uri.EscapeDataString(Format(x.Value!))));
    /// <summary>
    /// Bools become lowercase, Guids use "D", DateOnly uses yyyy-MM-dd, and everything else uses
    /// the invariant culture, so 1.5 is written "1.5" and never "1,5".
    /// </summary>
    private static string Format(object value) => value switch { bool b => b ? "true" : "false", Guid g => g.ToString("D"), DateOnly d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty };
    /// <summary>
    /// Membership in ProcurementRoutes.ResourceKinds is the only check before the kind is placed
    /// unescaped in the path.
    /// </summary>
    private static void ValidateResource(string kind) { if (!ProcurementRoutes.ResourceKinds.Contains(kind)) throw new ArgumentOutOfRangeException(nameof(kind)); }
    /// <summary>
    /// The exception carries a message but no parameter name, so callers cannot tell which id was
    /// empty.
    /// </summary>
    private static void ValidateId(Guid id) { if (id == Guid.Empty) throw new ArgumentException("A resource id is required."); }
    /// <summary>
    /// Negative offsets become 0. Zero and positive values pass unchanged.
    /// </summary>
    private static int ClampOffset(int value) => Math.Max(0, value);
    /// <summary>
    /// Limits are forced into 1 to 200: 0 becomes 1, 500 becomes 200, and 50 stays 50.
    /// </summary>
    private static int ClampLimit(int value) => Math.Clamp(value, 1, 200);
    /// <summary>
    /// Only string-valued fields are parsed. Numbers, objects, nulls and unparseable strings all
    /// give null.
    /// </summary>
    private static Guid? ReadGuid(IReadOnlyDictionary<string, JsonElement> fields, string key) => fields.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.String && Guid.TryParse(value.GetString(), out var id) ? id : null;
    /// <summary>
    /// DateTimeOffset.TryParse uses the current culture, and a timestamp without an offset gets the
    /// local offset. Unparseable strings give null.
    /// </summary>
    private static DateTimeOffset? ReadDateTimeOffset(IReadOnlyDictionary<string, JsonElement> fields, string key) => fields.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.String && DateTimeOffset.TryParse(value.GetString(), out var timestamp) ? timestamp : null;
}
