// Stand-in for the FireDB server: the inventory's computed routes (part 002's PIM window): a stock
// position read by id, the stock bookings (receipt, issue, adjustment) that change its quantity
// and are kept as its append-only movement timeline, and who may book them; the location tree built
// from the flat locations; assets created (numbered), read, edited, given identifiers, moved to
// another location or owner and retired, with their timeline.
using System.Globalization;
using System.Text.Json.Nodes;

namespace FireDB.Server;

public static class InventoryRoutes
{
    private const string Inventory = "api/v1/inventory";

    public static void MapInventory(this IEndpointRouteBuilder api, ServerState state)
    {
        api.MapGet($"/{Inventory}/stock-context", (HttpRequest r) =>
            Results.Json(new { canManageStock = ShellRoutes.CurrentUser(state, r) is { } user && ShellRoutes.IsAdmin(state, user) }));
        api.MapGet($"/{Inventory}/stocks/{{id:guid}}", (Guid id) =>
        {
            lock (state.Gate) return Stock(state, id) is { } stock ? Results.Json(stock.DeepClone()) : Results.NotFound();
        });
        api.MapGet($"/{Inventory}/stocks/{{id:guid}}/timeline", (Guid id, HttpRequest r) => Timeline(state, "stock-movements", "stockId", id, r.Query));
        api.MapGet($"/{Inventory}/location-tree", () =>
        {
            lock (state.Gate) return Results.Json(Locations(state.Collection($"{Inventory}/locations"), null, ""));
        });
        api.MapPost($"/{Inventory}/assets", async (HttpRequest r) => CreateAsset(state, await Json.ReadObjectAsync(r)));
        api.MapGet($"/{Inventory}/assets/{{id:guid}}", (Guid id) =>
        {
            lock (state.Gate) return Asset(state, id) is { } asset ? Results.Json(asset.DeepClone()) : Results.NotFound();
        });
        api.MapGet($"/{Inventory}/assets/{{id:guid}}/metadata", (Guid id, HttpRequest r) => Results.Json(new JsonObject
        {
            ["assetId"] = id.ToString("D"), ["canEdit"] = ShellRoutes.CurrentUser(state, r) is { } user && ShellRoutes.IsAdmin(state, user), ["sections"] = new JsonArray(),
        }));
        api.MapGet($"/{Inventory}/assets/{{id:guid}}/timeline", (Guid id, HttpRequest r) => Timeline(state, "asset-events", "assetId", id, r.Query));
        api.MapPost($"/{Inventory}/assets/{{id:guid}}/move", async (Guid id, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            return ChangeAsset(state, id, body, "Standort geändert", asset =>
            {
                var location = state.Collection($"{Inventory}/locations").FirstOrDefault(l => Json.Text(l["locationId"]) == Json.Text(body["locationId"]));
                if (location is null) return false;
                asset["locationId"] = location["locationId"]?.DeepClone();
                asset["locationName"] = location["name"]?.DeepClone();
                asset["locationPath"] = location["name"]?.DeepClone();
                return true;
            });
        });
        api.MapPatch($"/{Inventory}/assets/{{id:guid}}", async (Guid id, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            return ChangeAsset(state, id, body, "Stammdaten geändert", asset =>
            {
                asset["condition"] = body["condition"]?.DeepClone() ?? "";
                asset["note"] = body["note"]?.DeepClone() ?? "";
                return true;
            });
        });
        // An identifier of a type and value no asset holds yet (else 409 identifier_duplicate).
        api.MapPost($"/{Inventory}/assets/{{id:guid}}/identifiers", async (Guid id, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            lock (state.Gate)
            {
                if (state.Collection($"{Inventory}/assets").SelectMany(a => a["identifiers"]?.AsArray() ?? []).Any(i =>
                        Json.Text(i?["identifierType"]) == Json.Text(body["identifierType"]) && string.Equals(Json.Text(i?["value"]), Json.Text(body["value"]), StringComparison.OrdinalIgnoreCase)))
                    return Results.Json(new { reasonCode = "identifier_duplicate" }, statusCode: 409);
                body["identifierId"] = Guid.NewGuid().ToString("D");
                return ChangeAsset(state, id, new JsonObject { ["expectedRowVersion"] = Asset(state, id)?["rowVersion"]?.DeepClone() }, "Identifier hinzugefügt", asset =>
                {
                    asset["identifiers"]!.AsArray().Add(body);
                    return true;
                });
            }
        });
        api.MapPost($"/{Inventory}/assets/{{id:guid}}/ownership", async (Guid id, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            return ChangeAsset(state, id, body, "Eigentümer geändert", asset =>
            {
                var owner = state.Collection($"{Inventory}/owners").FirstOrDefault(o => Json.Text(o["legalEntityId"]) == Json.Text(body["ownerEntityId"]));
                if (owner is null) return false;
                asset["ownerEntityId"] = owner["legalEntityId"]?.DeepClone();
                asset["ownerName"] = owner["displayName"]?.DeepClone();
                return true;
            });
        });
        api.MapPost($"/{Inventory}/assets/{{id:guid}}/retire", async (Guid id, HttpRequest r) =>
            ChangeAsset(state, id, await Json.ReadObjectAsync(r), "Ausgesondert", asset =>
            {
                if (Json.Text(asset["status"]) == "Retired") return false;
                asset["status"] = "Retired";
                asset["lifecycleStatus"] = "Retired";
                return true;
            }));
        foreach (var (route, sign, title) in new[] { ("receipts", 1, "Zugang"), ("issues", -1, "Entnahme"), ("adjustments", 0, "Bestandskorrektur") })
            api.MapPost($"/{Inventory}/stocks/{{id:guid}}/{route}", async (Guid id, HttpRequest r) =>
                Book(state, id, await Json.ReadObjectAsync(r), sign, title, ShellRoutes.CurrentUser(state, r) is { } user ? ShellRoutes.DisplayName(user) : ""));
    }

    private static JsonObject? Asset(ServerState state, Guid id) =>
        state.Collection($"{Inventory}/assets").FirstOrDefault(s => Json.Text(s["assetId"]) == id.ToString("D"));

    /// <summary>The locations under <paramref name="parent"/>, each with its path (names from the root) and children.</summary>
    private static JsonArray Locations(List<JsonObject> all, string? parent, string path) => new(all
        .Where(l => Json.Text(l["parentLocationId"]) == parent)
        .Select(l =>
        {
            var node = (JsonObject)l.DeepClone();
            node["path"] = path + Json.Text(l["name"]);
            node["children"] = Locations(all, Json.Text(l["locationId"]), path + Json.Text(l["name"]) + " / ");
            return (JsonNode)node;
        }).ToArray());

    /// <summary>An individual asset of a stored article and owner, numbered INV-n, with its identifiers.</summary>
    private static IResult CreateAsset(ServerState state, JsonObject body)
    {
        lock (state.Gate)
        {
            var article = state.Collection($"{Inventory}/articles").FirstOrDefault(a => Json.Text(a["articleId"]) == Json.Text(body["articleId"]));
            var owner = state.Collection($"{Inventory}/owners").FirstOrDefault(o => Json.Text(o["legalEntityId"]) == Json.Text(body["ownerEntityId"]));
            if (article is null || owner is null) return Results.Json(new { reasonCode = "article_or_owner_not_found" }, statusCode: 400);
            var location = state.Collection($"{Inventory}/locations").FirstOrDefault(l => Json.Text(l["locationId"]) == Json.Text(body["locationId"]));
            var station = state.Collection("ortswehr").FirstOrDefault(o => Json.Text(o["ortswehr_id"]) == Json.Text(body["ortswehrId"]));
            var assets = state.Collection($"{Inventory}/assets");
            var now = DateTimeOffset.UtcNow.ToString("O");
            var asset = new JsonObject
            {
                ["assetId"] = Guid.NewGuid().ToString("D"), ["inventoryNumber"] = $"INV-{assets.Count + 1:00000}", ["articleId"] = article["articleId"]?.DeepClone(),
                ["articleName"] = article["name"]?.DeepClone(), ["categoryId"] = article["categoryId"]?.DeepClone(), ["categoryName"] = article["categoryName"]?.DeepClone(),
                ["status"] = "Inventoried", ["lifecycleStatus"] = "Inventoried", ["ownerEntityId"] = owner["legalEntityId"]?.DeepClone(), ["ownerName"] = owner["displayName"]?.DeepClone(),
                ["ortswehrId"] = body["ortswehrId"]?.DeepClone(), ["ortswehrName"] = station?["ortswehr_name"]?.DeepClone() ?? "", ["locationId"] = location?["locationId"]?.DeepClone(),
                ["locationName"] = location?["name"]?.DeepClone() ?? "", ["locationPath"] = location?["name"]?.DeepClone() ?? "", ["condition"] = body["condition"]?.DeepClone() ?? "",
                ["note"] = body["note"]?.DeepClone() ?? "", ["createdAt"] = now, ["updatedAt"] = now, ["lastChangedAt"] = now, ["rowVersion"] = 1, ["metadata"] = new JsonArray(),
                ["identifiers"] = new JsonArray((body["identifiers"]?.AsArray() ?? []).OfType<JsonObject>().Select(i =>
                {
                    var identifier = (JsonObject)i.DeepClone();
                    identifier["identifierId"] = Guid.NewGuid().ToString("D");
                    return (JsonNode)identifier;
                }).ToArray()),
            };
            assets.Add(asset);
            AssetEvent(state, asset, "Angelegt", null);
            return Results.Json(asset.DeepClone(), statusCode: 201);
        }
    }

    /// <summary>Changes the asset when the body's expectedRowVersion is its row version (else 409) and <paramref name="change"/> applies (else 409 invalid_state).</summary>
    private static IResult ChangeAsset(ServerState state, Guid id, JsonObject body, string title, Func<JsonObject, bool> change)
    {
        lock (state.Gate)
        {
            var asset = Asset(state, id);
            if (asset is null) return Results.NotFound();
            if (Json.Text(body["expectedRowVersion"]) != Json.Text(asset["rowVersion"])) return Results.Json(new { reasonCode = "row_version_conflict" }, statusCode: 409);
            if (!change(asset)) return Results.Json(new { reasonCode = "invalid_state" }, statusCode: 409);
            asset["rowVersion"] = (long)Number(asset["rowVersion"]) + 1;
            asset["updatedAt"] = DateTimeOffset.UtcNow.ToString("O");
            asset["lastChangedAt"] = asset["updatedAt"]!.DeepClone();
            AssetEvent(state, asset, title, Json.Text(body["reason"]));
            return Results.NoContent();
        }
    }

    private static void AssetEvent(ServerState state, JsonObject asset, string title, string? reason) => state.Collection($"{Inventory}/asset-events").Add(new JsonObject
    {
        ["eventId"] = Guid.NewGuid().ToString("D"), ["assetId"] = asset["assetId"]?.DeepClone(), ["eventType"] = title, ["sourceType"] = "Asset", ["occurredAt"] = DateTimeOffset.UtcNow.ToString("O"),
        ["actorDisplay"] = "", ["title"] = title, ["summary"] = $"{Json.Text(asset["inventoryNumber"])} · {Json.Text(asset["locationName"])}", ["reason"] = reason,
    });

    /// <summary>One page of the entries of <paramref name="route"/> naming the record, newest first.</summary>
    private static IResult Timeline(ServerState state, string route, string idField, Guid id, IQueryCollection query)
    {
        List<JsonObject> entries;
        lock (state.Gate)
            entries = state.Collection($"{Inventory}/{route}").Where(m => Json.Text(m[idField]) == id.ToString("D"))
                .OrderByDescending(m => Json.Text(m["occurredAt"]), StringComparer.Ordinal).Select(m => (JsonObject)m.DeepClone()).ToList();
        int offset = int.TryParse(query["offset"], out var o) ? o : 0, limit = int.TryParse(query["limit"], out var l) ? l : 25;
        return Results.Json(new JsonObject
        {
            ["items"] = new JsonArray(entries.Skip(offset).Take(limit).Select(x => (JsonNode)x).ToArray()), ["total"] = entries.Count, ["offset"] = offset, ["limit"] = limit,
        });
    }

    private static JsonObject? Stock(ServerState state, Guid id) =>
        state.Collection($"{Inventory}/stocks").FirstOrDefault(s => Json.Text(s["stockId"]) == id.ToString("D"));

    private static decimal Number(JsonNode? node) => decimal.TryParse(Json.Text(node), NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? n : 0;

    /// <summary>
    /// Receipts add a positive quantity, issues take one off (never more than is there), an
    /// adjustment adds its signed delta (not zero, with a reason, never below zero); the movement is
    /// kept with the quantity it leaves.
    /// </summary>
    private static IResult Book(ServerState state, Guid id, JsonObject body, int sign, string title, string actor)
    {
        lock (state.Gate)
        {
            var stock = Stock(state, id);
            if (stock is null) return Results.NotFound();
            var delta = sign == 0 ? Number(body["quantityDelta"]) : sign * Number(body["quantity"]);
            if (sign != 0 && delta * sign <= 0 || sign == 0 && (delta == 0 || string.IsNullOrWhiteSpace(Json.Text(body["reason"]))))
                return Results.Json(new { reasonCode = "invalid_quantity" }, statusCode: 400);
            var quantity = Number(stock["quantity"]) + delta;
            if (quantity < 0) return Results.Json(new { reasonCode = "insufficient_stock" }, statusCode: 409);
            var now = DateTimeOffset.UtcNow.ToString("O");
            stock["quantity"] = quantity;
            stock["updatedAt"] = now;
            if (sign > 0) stock["lastReceiptAt"] = now;
            if (sign < 0) stock["lastIssueAt"] = now;
            state.Collection($"{Inventory}/stock-movements").Add(new JsonObject
            {
                ["eventId"] = Guid.NewGuid().ToString("D"), ["stockId"] = id.ToString("D"), ["eventType"] = title, ["sourceType"] = "Stock", ["occurredAt"] = now,
                ["actorDisplay"] = actor, ["title"] = title, ["summary"] = Json.Text(stock["articleName"]) ?? "", ["reason"] = body["reason"]?.DeepClone(),
                ["correlationId"] = body["correlationId"]?.DeepClone(), ["delta"] = delta, ["unit"] = stock["unit"]?.DeepClone(), ["resultingQuantity"] = quantity,
            });
            return Results.NoContent();
        }
    }
}
