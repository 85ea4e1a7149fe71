/*
 * Wraps an HttpClient for the inventory REST routes under api/v1/inventory, with one method per
 * operation. Reads go through GetAsync, which fetches a route, reads the body as text, throws
 * ApiException with the status and body on a non-success status, and otherwise deserializes it,
 * reporting a null result as BadGateway. Writes that carry a JSON body and need no result go
 * through SendAsync. The metadata save, create, update and identifier removal methods repeat the
 * same read-then-check pattern inline. Query strings come from Build, which drops null or blank
 * values, formats values invariantly and receives offset and limit already clamped. All routes are
 * relative, so they resolve against the HttpClient's base address.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using FireDB.Client.Http;
using FireDB.Shared.DTOs.Inventory;
using FireDB.Client.Json;

namespace FireDB.Client.Inventory.Api;


/// <summary>
/// The HttpClient is injected and never disposed here, so its lifetime belongs to whoever supplies
/// it.
/// </summary>
public sealed class InventoryApiClient(HttpClient httpClient) : IInventoryApiClient
{
    /// <summary>
    /// Only the interpolated routes use this prefix; the list, context and tree routes spell it out
    /// literally, so changing the prefix means editing both kinds.
    /// </summary>
    private const string BaseRoute = "api/v1/inventory";

    /// <summary>
    /// The query always includes offset and limit, because both are clamped ints that are never
    /// null or blank, so the route always gets a non-empty query string.
    /// </summary>
    public Task<InventoryPageDto<InventoryArticleSummaryDto>> GetArticlesAsync(
        InventoryArticleQuery query,
        CancellationToken ct = default)
        => GetAsync<InventoryPageDto<InventoryArticleSummaryDto>>(
            "api/v1/inventory/articles" + BuildArticleQuery(query),
            ct);

    /// <summary>
    /// The D format gives the hyphenated 36-character Guid form without braces, matching the format
    /// Build uses for Guid filters.
    /// </summary>
    public Task<InventoryArticleDetailDto> GetArticleAsync(
        Guid articleId,
        CancellationToken ct = default)
        => GetAsync<InventoryArticleDetailDto>(
            $"{BaseRoute}/articles/{articleId:D}",
            ct);

    public Task<InventoryPageDto<InventoryAssetSummaryDto>> GetAssetsAsync(
        InventoryAssetQuery query,
        CancellationToken ct = default)
        => GetAsync<InventoryPageDto<InventoryAssetSummaryDto>>(
            "api/v1/inventory/assets" + BuildAssetQuery(query),
            ct);

    public Task<InventoryAssetDetailDto> GetAssetAsync(
        Guid assetId,
        CancellationToken ct = default)
        => GetAsync<InventoryAssetDetailDto>(
            $"{BaseRoute}/assets/{assetId:D}",
            ct);

    public Task<InventoryAssetMetadataDto> GetAssetMetadataAsync(
        Guid assetId,
        CancellationToken ct = default)
        => GetAsync<InventoryAssetMetadataDto>(
            $"{BaseRoute}/assets/{assetId:D}/metadata",
            ct);

    public async Task<InventoryMetadataSectionDto> SaveAssetMetadataAsync(
        Guid assetId,
        string sectionKey,
        int recordIndex,
        InventoryMetadataRecordSaveDto record,
        CancellationToken ct = default)
    {
        // sectionKey is percent-escaped so a key containing '/' or spaces stays a single path
        // segment; recordIndex is inserted as given, with no range check here.
        var route = $"{BaseRoute}/assets/{assetId:D}/metadata/{Uri.EscapeDataString(sectionKey)}/{recordIndex}";
        using var request = new HttpRequestMessage(HttpMethod.Put, route)
        {
            Content = JsonDefaults.CreateJsonContent(record)
        };
        using var response = await httpClient
            .SendAsync(request, ct)
            .ConfigureAwait(false);
        // The body is read before the status check so that a failure can carry the server's text
        // inside the ApiException.
        var body = await response.Content
            .ReadAsStringAsync(ct)
            .ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
            throw new ApiException(response.StatusCode, body);

        // The call itself succeeded, so a body that deserializes to null is reported as BadGateway
        // together with the raw body.
        return JsonDefaults.Deserialize<InventoryMetadataSectionDto>(body)
            ?? throw new ApiException(
                HttpStatusCode.BadGateway,
                body,
                "The Inventory API returned invalid metadata.");
    }

    /// <summary>
    /// type is left out of the query when null or blank; offset -5 and limit 500 become
    /// offset=0&amp;limit=200.
    /// </summary>
    public Task<InventoryTimelinePageDto> GetAssetTimelineAsync(
        Guid assetId,
        string? type = null,
        int offset = 0,
        int limit = 25,
        CancellationToken ct = default)
        => GetAsync<InventoryTimelinePageDto>(
            $"{BaseRoute}/assets/{assetId:D}/timeline" +
            Build(("type", type), ("offset", ClampOffset(offset)), ("limit", ClampLimit(limit))),
            ct);

    public Task<InventoryPageDto<InventoryStockSummaryDto>> GetStocksAsync(
        InventoryStockQuery query,
        CancellationToken ct = default)
        => GetAsync<InventoryPageDto<InventoryStockSummaryDto>>(
            "api/v1/inventory/stocks" + BuildStockQuery(query),
            ct);

    public Task<InventoryStockSummaryDto> GetStockAsync(
        Guid stockId,
        CancellationToken ct = default)
        => GetAsync<InventoryStockSummaryDto>(
            $"{BaseRoute}/stocks/{stockId:D}",
            ct);

    public Task<InventoryTimelinePageDto> GetStockTimelineAsync(
        Guid stockId,
        int offset = 0,
        int limit = 25,
        CancellationToken ct = default)
        => GetAsync<InventoryTimelinePageDto>(
            $"{BaseRoute}/stocks/{stockId:D}/timeline" +
            Build(("offset", ClampOffset(offset)), ("limit", ClampLimit(limit))),
            ct);

    public Task<InventoryStockContextDto> GetStockContextAsync(
        CancellationToken ct = default)
        => GetAsync<InventoryStockContextDto>(
            $"api/v1/inventory/stock-context",
            ct);

    /// <summary>
    /// Receipts, issues and adjustments post their DTO as JSON and return nothing; a failed status
    /// surfaces as an ApiException thrown by SendAsync.
    /// </summary>
    public Task ReceiveStockAsync(
        Guid stockId,
        InventoryStockMovementDto movement,
        CancellationToken ct = default)
        => SendAsync(
            HttpMethod.Post,
            $"{BaseRoute}/stocks/{stockId:D}/receipts",
            movement,
            ct);

    public Task IssueStockAsync(
        Guid stockId,
        InventoryStockMovementDto movement,
        CancellationToken ct = default)
        => SendAsync(
            HttpMethod.Post,
            $"{BaseRoute}/stocks/{stockId:D}/issues",
            movement,
            ct);

    public Task AdjustStockAsync(
        Guid stockId,
        InventoryStockAdjustmentDto adjustment,
        CancellationToken ct = default)
        => SendAsync(
            HttpMethod.Post,
            $"{BaseRoute}/stocks/{stockId:D}/adjustments",
            adjustment,
            ct);

    /// <summary>
    /// search is sent as q; with the default arguments and no search, the query is
    /// ?offset=0&amp;limit=50.
    /// </summary>
    public Task<InventoryPageDto<InventoryLocationDto>> GetLocationsAsync(
        string? search = null,
        int offset = 0,
        int limit = 50,
        CancellationToken ct = default)
        => GetAsync<InventoryPageDto<InventoryLocationDto>>(
            "api/v1/inventory/locations" +
            Build(("q", search), ("offset", ClampOffset(offset)), ("limit", ClampLimit(limit))),
            ct);
    /// <summary>
    /// The body is deserialized as a List and returned as IReadOnlyList; the await is needed
    /// because Task&lt;List&lt;T&gt;&gt; does not convert to Task&lt;IReadOnlyList&lt;T&gt;&gt;.
    /// </summary>
    public async Task<IReadOnlyList<InventoryLocationTreeNodeDto>> GetLocationTreeAsync(
        CancellationToken ct = default)
        => await GetAsync<List<InventoryLocationTreeNodeDto>>(
            "api/v1/inventory/location-tree",
            ct).ConfigureAwait(false);
    public async Task<IReadOnlyList<InventoryCategoryTreeNodeDto>> GetCategoryTreeAsync(
        CancellationToken ct = default)
        => await GetAsync<List<InventoryCategoryTreeNodeDto>>(
            "api/v1/inventory/category-tree",
            ct).ConfigureAwait(false);

    public Task<InventoryAssetCreationContextDto> GetAssetCreationContextAsync(
        CancellationToken ct = default)
        => GetAsync<InventoryAssetCreationContextDto>(
            $"api/v1/inventory/asset-creation-context",
            ct);

    /// <summary>
    /// Posts through PostAsync and, unlike the SendAsync writes, deserializes the body into the
    /// create result, with a null result treated as BadGateway.
    /// </summary>
    public async Task<InventoryAssetCreateResultDto> CreateAssetAsync(
        InventoryAssetCreateDto asset,
        CancellationToken ct = default)
    {
        using var response = await httpClient
            .PostAsync(
                "api/v1/inventory/assets",
                JsonDefaults.CreateJsonContent(asset),
                ct)
            .ConfigureAwait(false);

        var body = await response.Content
            .ReadAsStringAsync(ct)
            .ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
            throw new ApiException(response.StatusCode, body);

        return JsonDefaults.Deserialize<InventoryAssetCreateResultDto>(body)
            ?? throw new ApiException(
                HttpStatusCode.BadGateway,
                body,
                "The Inventory API returned an invalid create response.");
    }

    /// <summary>
    /// PATCH with a JSON body; the response body is read only so it can go into the ApiException on
    /// failure.
    /// </summary>
    public async Task UpdateAssetAsync(
        Guid assetId,
        InventoryAssetUpdateDto asset,
        CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Patch,
            $"{BaseRoute}/assets/{assetId:D}")
        {
            Content = JsonDefaults.CreateJsonContent(asset)
        };

        using var response = await httpClient
            .SendAsync(request, ct)
            .ConfigureAwait(false);

        var body = await response.Content
            .ReadAsStringAsync(ct)
            .ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
            throw new ApiException(response.StatusCode, body);
    }

    public Task TransferOwnershipAsync(
        Guid assetId,
        InventoryOwnershipTransferDto transfer,
        CancellationToken ct = default)
        => SendAsync(
            HttpMethod.Post,
            $"{BaseRoute}/assets/{assetId:D}/ownership",
            transfer,
            ct);

    public Task AssignOrganizationAsync(
        Guid assetId,
        InventoryOrganizationAssignmentDto assignment,
        CancellationToken ct = default)
        => SendAsync(
            HttpMethod.Post,
            $"{BaseRoute}/assets/{assetId:D}/organization",
            assignment,
            ct);

    public Task ChangeAssetLocationAsync(
        Guid assetId,
        InventoryAssetLocationChangeDto change,
        CancellationToken ct = default)
        => SendAsync(
            HttpMethod.Post,
            $"{BaseRoute}/assets/{assetId:D}/move",
            change,
            ct);

    public Task RetireAssetAsync(
        Guid assetId,
        InventoryAssetRetirementDto retirement,
        CancellationToken ct = default)
        => SendAsync(
            HttpMethod.Post,
            $"{BaseRoute}/assets/{assetId:D}/retire",
            retirement,
            ct);

    public Task AddAssetIdentifierAsync(
        Guid assetId,
        InventoryIdentifierCreateDto identifier,
        CancellationToken ct = default)
        => SendAsync(
            HttpMethod.Post,
            $"{BaseRoute}/assets/{assetId:D}/identifiers",
            identifier,
            ct);

    public Task ReplaceIdentifierAsync(
        Guid identifierId,
        InventoryIdentifierReplaceDto replacement,
        CancellationToken ct = default)
        => SendAsync(
            HttpMethod.Put,
            $"{BaseRoute}/identifiers/{identifierId:D}",
            replacement,
            ct);

    /// <summary>
    /// DELETE sends no body, so it cannot go through SendAsync, which always attaches JSON content.
    /// </summary>
    public async Task RemoveIdentifierAsync(
        Guid identifierId,
        CancellationToken ct = default)
    {
        using var response = await httpClient
            .DeleteAsync($"{BaseRoute}/identifiers/{identifierId:D}", ct)
            .ConfigureAwait(false);

        var body = await response.Content
            .ReadAsStringAsync(ct)
            .ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
            throw new ApiException(response.StatusCode, body);
    }

    /// <summary>
    /// Shared path for body-carrying writes: any HTTP method, the value serialized as JSON and a
    /// status check. On success the response body is read and ignored.
    /// </summary>
    private async Task SendAsync<T>(
        HttpMethod method,
        string route,
        T bodyValue,
        CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, route)
        {
            Content = JsonDefaults.CreateJsonContent(bodyValue)
        };

        using var response = await httpClient
            .SendAsync(request, ct)
            .ConfigureAwait(false);

        var responseBody = await response.Content
            .ReadAsStringAsync(ct)
            .ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
            throw new ApiException(response.StatusCode, responseBody);
    }

    /// <summary>
    /// Shared read path for every query method; T is the concrete wire type, so callers wanting a
    /// read-only interface deserialize into a List.
    /// </summary>
    private async Task<T> GetAsync<T>(string route, CancellationToken ct)
    {
        using var response = await httpClient
            .GetAsync(route, ct)
            .ConfigureAwait(false);

        var body = await response.Content
            .ReadAsStringAsync(ct)
            .ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
            throw new ApiException(response.StatusCode, body);

        return JsonDefaults.Deserialize<T>(body)
            ?? throw new ApiException(
                HttpStatusCode.BadGateway,
                body,
                "The Inventory API returned an empty or invalid response.");
    }

    /// <summary>
    /// Each filter maps to a fixed query name and null filters drop out in Build. For example,
    /// Search "hose", Archived false, Offset 0 and Limit 25 with everything else null gives
    /// ?q=hose&amp;archived=false&amp;offset=0&amp;limit=25.
    /// </summary>
    private static string BuildArticleQuery(InventoryArticleQuery q)
        => Build(
            ("q", q.Search),
            ("categoryId", q.CategoryId),
            ("assetMode", q.AssetMode),
            ("archived", q.Archived),
            ("sortBy", q.SortBy),
            ("direction", q.Direction),
            ("offset", ClampOffset(q.Offset)),
            ("limit", ClampLimit(q.Limit)));

    /// <summary>
    /// Tuple order is the parameter order in the URL; unset owner, location or article filters are
    /// simply omitted.
    /// </summary>
    private static string BuildAssetQuery(InventoryAssetQuery q)
        => Build(
            ("q", q.Search),
            ("categoryId", q.CategoryId),
            ("status", q.Status),
            ("ownerId", q.OwnerId),
            ("ortswehrId", q.OrtswehrId),
            ("locationId", q.LocationId),
            ("articleId", q.ArticleId),
            ("sortBy", q.SortBy),
            ("direction", q.Direction),
            ("offset", ClampOffset(q.Offset)),
            ("limit", ClampLimit(q.Limit)));

    private static string BuildStockQuery(InventoryStockQuery q)
        => Build(
            ("q", q.Search),
            ("articleId", q.ArticleId),
            ("categoryId", q.CategoryId),
            ("sortBy", q.SortBy),
            ("direction", q.Direction),
            ("offset", ClampOffset(q.Offset)),
            ("limit", ClampLimit(q.Limit)));

    /// <summary>
    /// Values are tested by their raw ToString but written through Format, and both names and
    /// values are percent-escaped. Whitespace-only strings are dropped, so a search of " " never
    /// reaches the server. If every value drops out, the result is just "?".
    /// </summary>
    private static string Build(params (string Name, object? Value)[] values)
    {
        var parts = values
            .Where(x => x.Value is not null && !string.IsNullOrWhiteSpace(x.Value.ToString()))
            .Select(x => Uri.EscapeDataString(x.Name)
                       + "="
                       + Uri.EscapeDataString(Format(x.Value!)));

        return "?" + string.Join("&", parts);
    }

    /// <summary>
    /// bool is written in lower case because bool.ToString gives "True"/"False". Guid uses the D
    /// form. Everything else goes through the invariant culture, so a decimal 1.5 stays "1.5"
    /// rather than "1,5".
    /// </summary>
    private static string Format(object value)
        => value switch
        {
            bool b => b ? "true" : "false",
            Guid id => id.ToString("D"),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty
        };

    /// <summary>
    /// Negative offsets become 0, and the limit is held within 1 to 200, so 0 becomes 1 and 1000
    /// becomes 200.
    /// </summary>
    private static int ClampOffset(int value) => Math.Max(0, value);
    private static int ClampLimit(int value) => Math.Clamp(value, 1, 200);
}
