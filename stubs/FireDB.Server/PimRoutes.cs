// Stand-in for the FireDB server: what the procurement & inventory window (002) reads when it opens:
// the inventory lists as pages (articles, assets, stocks: search, filters, sort, offset/limit), the
// category tree built from the flat categories, the user's open tasks and the personal procurement
// dashboard. No procurement workflow runs here, so no case involves the user.
using System.Text.Json.Nodes;

namespace FireDB.Server;

public static class PimRoutes
{
    private const string Inventory = "api/v1/inventory";

    /// <summary>Query fields that shape the page instead of filtering by a field of the same name.</summary>
    private static readonly HashSet<string> PageFields = new(StringComparer.OrdinalIgnoreCase) { "q", "sortBy", "direction", "offset", "limit" };

    public static void MapPim(this IEndpointRouteBuilder api, ServerState state)
    {
        foreach (var kind in new[] { "articles", "assets", "stocks" })
            api.MapGet($"/{Inventory}/{kind}", (HttpRequest r) => Results.Json(Page(state, $"{Inventory}/{kind}", r.Query)));

        api.MapGet($"/{Inventory}/category-tree", () =>
        {
            List<JsonObject> all;
            lock (state.Gate) all = state.Collection($"{Inventory}/categories").Select(c => (JsonObject)c.DeepClone()).ToList();
            return Results.Json(Children(all, null));
        });

        api.MapGet("/api/v1/tasks/mine", (HttpRequest r) => Results.Json(MyTasks(state, r)));
        api.MapGet("/api/v1/procurement/dashboard/mine", (HttpRequest r) =>
            Results.Json(new JsonObject { ["tasks"] = MyTasks(state, r), ["involvedCases"] = new JsonArray() }));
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
