// Stand-in for the FireDB server: what the procurement & inventory window (002) reads when it opens:
// the inventory lists as pages (articles, assets, stocks: search, filters, sort, offset/limit), the
// category tree built from the flat categories, the user's open tasks and the personal procurement
// dashboard. No procurement workflow runs here, so no case involves the user.
using System.Text.Json.Nodes;

namespace FireDB.Server;

public static class PimRoutes
{
    private const string Inventory = "api/v1/inventory";
    private const string Procurement = "api/v1/procurement";

    /// <summary>Query fields that shape the page instead of filtering by a field of the same name.</summary>
    private static readonly HashSet<string> PageFields = new(StringComparer.OrdinalIgnoreCase) { "q", "sortBy", "direction", "offset", "limit" };

    public static void MapPim(this IEndpointRouteBuilder api, ServerState state)
    {
        foreach (var kind in new[] { "articles", "assets", "stocks" })
            api.MapGet($"/{Inventory}/{kind}", (HttpRequest r) => Results.Json(Page(state, $"{Inventory}/{kind}", r.Query)));

        // What the user may do with assets (the admin everything), the owners (legal entities) and stations to choose.
        api.MapGet($"/{Inventory}/asset-creation-context", (HttpRequest r) =>
        {
            var may = ShellRoutes.CurrentUser(state, r) is { } user && ShellRoutes.IsAdmin(state, user);
            lock (state.Gate)
                return Results.Json(new JsonObject
                {
                    ["canCreate"] = may, ["canEdit"] = may, ["canManageOwnership"] = may, ["canManageOrganization"] = may, ["canManageLocation"] = may, ["canRetire"] = may,
                    ["owners"] = new JsonArray(state.Collection($"{Inventory}/owners").Select(o => o.DeepClone()).ToArray()),
                    ["stations"] = new JsonArray(state.Collection("ortswehr").Select(o => (JsonNode)new JsonObject { ["ortswehrId"] = o["ortswehr_id"]?.DeepClone(), ["displayName"] = o["ortswehr_name"]?.DeepClone() }).ToArray()),
                });
        });

        api.MapGet($"/{Inventory}/category-tree", () =>
        {
            List<JsonObject> all;
            lock (state.Gate) all = state.Collection($"{Inventory}/categories").Select(c => (JsonObject)c.DeepClone()).ToList();
            return Results.Json(Children(all, null));
        });

        api.MapGet($"/{Procurement}/cases/{{id:guid}}/process", (Guid id) => Resource(state, "cases", id) is { } c ? Results.Json(Process(state, c)) : Results.NotFound());
        api.MapGet($"/{Procurement}/search", (HttpRequest r) => Results.Json(Search(state, r.Query)));
        api.MapGet($"/{Procurement}/{{kind}}", (string kind, HttpRequest r) => Results.Json(Page(state, $"{Procurement}/{kind}", r.Query)));
        api.MapGet($"/{Procurement}/{{kind}}/{{id:guid}}", (string kind, Guid id) => Resource(state, kind, id) is { } o ? Results.Json(o) : Results.NotFound());

        api.MapGet("/api/v1/tasks/mine", (HttpRequest r) => Results.Json(MyTasks(state, r)));
        api.MapGet("/api/v1/procurement/dashboard/mine", (HttpRequest r) =>
        {
            var tasks = MyTasks(state, r);
            var caseIds = tasks["items"]!.AsArray().Where(t => Json.Text(t!["resourceKind"]) == "cases").Select(t => Json.Text(t!["resourceId"])).Distinct();
            var involved = caseIds.Select(id => Guid.TryParse(id, out var g) ? Resource(state, "cases", g) : null).OfType<JsonObject>().Select(c => (JsonNode)new JsonObject
            {
                ["caseId"] = c["resourceId"]?.DeepClone(), ["caseNumber"] = c["number"]?.DeepClone(), ["title"] = c["title"]?.DeepClone(), ["status"] = c["status"]?.DeepClone(),
                ["currentStep"] = Process(state, c)["currentStage"]?.DeepClone(), ["involvementReasons"] = new JsonArray("Offene Aufgabe"), ["hasOpenTask"] = true,
                ["updatedAt"] = c["updatedAt"]?.DeepClone() ?? DateTimeOffset.UtcNow, ["navigation"] = new JsonObject(),
            });
            return Results.Json(new JsonObject { ["tasks"] = tasks, ["involvedCases"] = new JsonArray(involved.ToArray()) });
        });
    }

    /// <summary>One page of the collection: fields filtered, q searched in every text, sorted by sortBy (direction asc/desc).</summary>
    private static JsonObject Page(ServerState state, string route, IQueryCollection query)
    {
        IEnumerable<JsonObject> items;
        lock (state.Gate) items = state.Collection(route).Select(o => (JsonObject)o.DeepClone()).ToList();
        foreach (var (field, value) in query.Where(q => !PageFields.Contains(q.Key)))
            items = items.Where(o => string.Equals(Json.Field(o, field), value.ToString(), StringComparison.OrdinalIgnoreCase));
        if (query["q"].ToString() is { Length: > 0 } search)
            items = items.Where(o => o.Any(p => Json.Text(p.Value)?.Contains(search, StringComparison.OrdinalIgnoreCase) == true));
        if (query["sortBy"].ToString() is { Length: > 0 } sortBy)
            items = string.Equals(query["direction"], "desc", StringComparison.OrdinalIgnoreCase)
                ? items.OrderByDescending(o => Json.Field(o, sortBy), StringComparer.OrdinalIgnoreCase)
                : items.OrderBy(o => Json.Field(o, sortBy), StringComparer.OrdinalIgnoreCase);
        var all = items.ToList();
        int offset = int.TryParse(query["offset"], out var o) ? Math.Max(o, 0) : 0;
        int limit = int.TryParse(query["limit"], out var l) ? Math.Max(l, 0) : all.Count;
        return new JsonObject
        {
            ["items"] = new JsonArray(all.Skip(offset).Take(limit).Select(x => (JsonNode)x).ToArray()),
            ["total"] = all.Count,
            ["offset"] = offset,
            ["limit"] = limit,
        };
    }

    /// <summary>The procurement resources of every kind holding q in a text, as search results, one page of them.</summary>
    private static JsonObject Search(ServerState state, IQueryCollection query)
    {
        var q = query["q"].ToString();
        List<JsonObject> found;
        lock (state.Gate)
            found = state.Collections.Where(c => c.Key.StartsWith(Procurement + "/")).SelectMany(c => c.Value)
                .Where(o => o.Any(p => Json.Text(p.Value)?.Contains(q, StringComparison.OrdinalIgnoreCase) == true))
                .Select(o => new JsonObject
                {
                    ["resourceId"] = o["resourceId"]?.DeepClone(), ["resourceKind"] = o["resourceKind"]?.DeepClone(), ["title"] = $"{Json.Text(o["number"])} · {Json.Text(o["title"])}",
                    ["subtitle"] = o["subtitle"]?.DeepClone(), ["status"] = o["status"]?.DeepClone(), ["deepLink"] = $"{Json.Text(o["resourceKind"])}/{Json.Text(o["resourceId"])}",
                }).ToList();
        int offset = int.TryParse(query["offset"], out var o) ? o : 0, limit = int.TryParse(query["limit"], out var l) ? l : 50;
        return new JsonObject { ["items"] = new JsonArray(found.Skip(offset).Take(limit).Select(x => (JsonNode)x).ToArray()), ["total"] = found.Count, ["offset"] = offset, ["limit"] = limit };
    }

    /// <summary>The stored procurement resource of that kind and id (resourceId), or null.</summary>
    public static JsonObject? Resource(ServerState state, string kind, Guid id)
    {
        lock (state.Gate)
            return (JsonObject?)state.Collection($"{Procurement}/{kind}").FirstOrDefault(o => Json.Text(o["resourceId"]) == id.ToString("D"))?.DeepClone();
    }

    /// <summary>The kinds of a case's steps with their stage keys, in their order.</summary>
    private static readonly (string Kind, string Key)[] Stages =
        [("requirements", "requirement"), ("specifications", "specification"), ("procedures", "procedure"), ("solicitations", "solicitation"), ("bids", "bids"), ("awards", "award"), ("orders", "order"), ("receipts", "receipt")];

    /// <summary>
    /// The case's process: the resources whose fields name it (caseId), one stage per kind of step, done
    /// where one of its kind is there; the current stage is the first one not done.
    /// </summary>
    private static JsonObject Process(ServerState state, JsonObject c)
    {
        var id = Json.Text(c["resourceId"]);
        List<JsonObject> related;
        lock (state.Gate)
            related = Stages.SelectMany(s => state.Collection($"{Procurement}/{s.Kind}"))
                .Where(o => Json.Text(o["fields"]?["caseId"]) == id).Select(o => (JsonObject)o.DeepClone()).ToList();
        JsonObject Link(JsonObject o) => new()
        {
            ["resourceKind"] = o["resourceKind"]?.DeepClone(), ["resourceId"] = o["resourceId"]?.DeepClone(),
            ["label"] = $"{Json.Text(o["number"])} {Json.Text(o["title"])}".Trim(), ["deepLink"] = $"{Json.Text(o["resourceKind"])}/{Json.Text(o["resourceId"])}",
        };
        var stages = Stages.Select(s => (s.Key, first: related.FirstOrDefault(o => Json.Text(o["resourceKind"]) == s.Kind))).ToList();
        int done = stages.Count(s => s.first is not null);
        return new JsonObject
        {
            ["caseId"] = id, ["caseNumber"] = c["number"]?.DeepClone(), ["title"] = c["title"]?.DeepClone(), ["overallStatus"] = c["status"]?.DeepClone(),
            ["currentStage"] = stages.FirstOrDefault(s => s.first is null).Key ?? "completed", ["completionPercentage"] = done * 100 / Stages.Length,
            ["stages"] = new JsonArray(stages.Select(s => (JsonNode)new JsonObject
            {
                ["stageKey"] = s.Key, ["labelKey"] = s.Key, ["status"] = s.first is null ? "NotStarted" : "Completed", ["blockingCount"] = 0, ["warningCount"] = 0,
                ["primaryResource"] = s.first is null ? null : Link(s.first),
            }).ToArray()),
            ["blockers"] = new JsonArray(), ["nextActions"] = new JsonArray(), ["relatedResources"] = new JsonArray(related.Select(o => (JsonNode)Link(o)).ToArray()),
            ["outcomeSummary"] = new JsonObject(), ["regulatorySummary"] = new JsonObject(), ["phase3Controls"] = new JsonObject(),
            ["documentGateSummary"] = new JsonObject(), ["completionReadiness"] = new JsonObject(), ["lastUpdated"] = DateTimeOffset.UtcNow,
        };
    }

    /// <summary>The categories whose parentCategoryId is <paramref name="parent"/>, each with its own children.</summary>
    private static JsonArray Children(List<JsonObject> all, string? parent) => new(all
        .Where(c => string.Equals(Json.Text(c["parentCategoryId"]), parent, StringComparison.OrdinalIgnoreCase))
        .Select(c =>
        {
            var node = (JsonObject)c.DeepClone();
            node["children"] = Children(all, Json.Text(c["categoryId"]));
            return (JsonNode)node;
        }).ToArray());

    /// <summary>The open tasks of the signed-in user's role (requiredRoleId), or of everyone where no role is named.</summary>
    private static JsonObject MyTasks(ServerState state, HttpRequest r)
    {
        var user = ShellRoutes.CurrentUser(state, r);
        var role = user is null ? null : ShellRoutes.RoleOf(state, user);
        List<JsonObject> open;
        lock (state.Gate)
            open = state.Collection("api/v1/tasks")
                .Where(t => string.Equals(Json.Text(t["state"]) ?? "Open", "Open", StringComparison.OrdinalIgnoreCase))
                .Where(t => Json.Text(t["requiredRoleId"]) is not { Length: > 0 } required || string.Equals(required, role, StringComparison.OrdinalIgnoreCase))
                .Select(t => (JsonObject)t.DeepClone()).ToList();
        return new JsonObject { ["openCount"] = open.Count, ["items"] = new JsonArray(open.Select(t => (JsonNode)t).ToArray()) };
    }
}
