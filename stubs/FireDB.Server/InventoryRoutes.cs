// Stand-in for the FireDB server: the inventory's computed routes (part 002's PIM window): a stock
// position read by id, the stock bookings (receipt, issue, adjustment) that change its quantity
// and are kept as its append-only movement timeline, and who may book them; the location tree built
// from the flat locations; assets created (numbered), read, edited, given identifiers, moved to
// another location, owner or station and retired, their identifiers replaced and removed (kept
// inactive), with their timeline (filtered by type); an asset's metadata in the sections its article's
// category names (metadataSections), saved per record; an article with its assets and stock counted.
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
        api.MapPost($"/{Inventory}/assets", async (HttpRequest r) => CreateAsset(state, await Json.ReadObjectAsync(r), Actor(state, r)));
        api.MapGet($"/{Inventory}/assets/{{id:guid}}", (Guid id) =>
        {
            lock (state.Gate) return Asset(state, id) is { } asset ? Results.Json(Detail((JsonObject)asset.DeepClone())) : Results.NotFound();
        });
        api.MapGet($"/{Inventory}/articles/{{id:guid}}", (Guid id) => Article(state, id) is { } article ? Results.Json(article) : Results.NotFound());
        api.MapGet($"/{Inventory}/assets/{{id:guid}}/metadata", (Guid id, HttpRequest r) => Metadata(state, r, id, null, null, null));
        api.MapPut($"/{Inventory}/assets/{{id:guid}}/metadata/{{section}}/{{index:int}}", async (Guid id, string section, int index, HttpRequest r) =>
            Metadata(state, r, id, section, index, await Json.ReadObjectAsync(r)));
        api.MapGet($"/{Inventory}/assets/{{id:guid}}/timeline", (Guid id, HttpRequest r) => Timeline(state, "asset-events", "assetId", id, r.Query));
        api.MapPost($"/{Inventory}/assets/{{id:guid}}/move", async (Guid id, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            return ChangeAsset(state, id, body, "Standort geändert", Actor(state, r), asset =>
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
            return ChangeAsset(state, id, body, "Stammdaten geändert", Actor(state, r), asset =>
            {
                asset["condition"] = body["condition"]?.DeepClone() ?? "";
                asset["note"] = body["note"]?.DeepClone() ?? "";
                return true;
            });
        });
        // An identifier of a type and value no asset holds active yet (else 409 identifier_duplicate).
        api.MapPost($"/{Inventory}/assets/{{id:guid}}/identifiers", async (Guid id, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            lock (state.Gate)
            {
                if (IdentifierTaken(state, body["identifierType"], body["value"])) return Results.Json(new { reasonCode = "identifier_duplicate" }, statusCode: 409);
                return ChangeAsset(state, id, new JsonObject { ["expectedRowVersion"] = Asset(state, id)?["rowVersion"]?.DeepClone() }, "Identifier hinzugefügt", Actor(state, r), asset =>
                {
                    asset["identifiers"]!.AsArray().Add(Identifier(body));
                    return true;
                });
            }
        });
        // Replacing (PUT) keeps the old identifier inactive and adds one of its type with the new value; removing (DELETE) deactivates it.
        api.MapPut($"/{Inventory}/identifiers/{{id:guid}}", async (Guid id, HttpRequest r) => ChangeIdentifier(state, id, await Json.ReadObjectAsync(r), Actor(state, r)));
        api.MapDelete($"/{Inventory}/identifiers/{{id:guid}}", (Guid id, HttpRequest r) => ChangeIdentifier(state, id, null, Actor(state, r)));
        api.MapPost($"/{Inventory}/assets/{{id:guid}}/ownership", async (Guid id, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            return ChangeAsset(state, id, body, "Eigentümer geändert", Actor(state, r), asset =>
            {
                var owner = state.Collection($"{Inventory}/owners").FirstOrDefault(o => Json.Text(o["legalEntityId"]) == Json.Text(body["ownerEntityId"]));
                if (owner is null) return false;
                asset["ownerEntityId"] = owner["legalEntityId"]?.DeepClone();
                asset["ownerName"] = owner["displayName"]?.DeepClone();
                return true;
            });
        });
        api.MapPost($"/{Inventory}/assets/{{id:guid}}/organization", async (Guid id, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            return ChangeAsset(state, id, body, "Ortswehr geändert", Actor(state, r), asset =>
            {
                var station = state.Collection("ortswehr").FirstOrDefault(o => Json.Text(o["ortswehr_id"]) == Json.Text(body["ortswehrId"]));
                if (station is null && body["ortswehrId"] is not null) return false;   // none: the assignment lifted
                asset["ortswehrId"] = body["ortswehrId"]?.DeepClone();
                asset["ortswehrName"] = station?["ortswehr_name"]?.DeepClone();
                return true;
            });
        });
        api.MapPost($"/{Inventory}/assets/{{id:guid}}/retire", async (Guid id, HttpRequest r) =>
            ChangeAsset(state, id, await Json.ReadObjectAsync(r), "Ausgesondert", Actor(state, r), asset =>
            {
                if (Json.Text(asset["status"]) == "Retired") return false;
                asset["status"] = "Retired";
                asset["lifecycleStatus"] = "Retired";
                return true;
            }));
        foreach (var (route, sign, title) in new[] { ("receipts", 1, "Zugang"), ("issues", -1, "Entnahme"), ("adjustments", 0, "Bestandskorrektur") })
            api.MapPost($"/{Inventory}/stocks/{{id:guid}}/{route}", async (Guid id, HttpRequest r) =>
                Book(state, id, await Json.ReadObjectAsync(r), sign, title, Actor(state, r)));
    }

    /// <summary>Who makes the change: the signed-in user's name, as the entries of the timelines name him.</summary>
    private static string Actor(ServerState state, HttpRequest r) => ShellRoutes.CurrentUser(state, r) is { } user ? ShellRoutes.DisplayName(user) : "";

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
    private static IResult CreateAsset(ServerState state, JsonObject body, string actor)
    {
        lock (state.Gate)
        {
            var article = state.Collection($"{Inventory}/articles").FirstOrDefault(a => Json.Text(a["articleId"]) == Json.Text(body["articleId"]));
            var owner = state.Collection($"{Inventory}/owners").FirstOrDefault(o => Json.Text(o["legalEntityId"]) == Json.Text(body["ownerEntityId"]));
            if (article is null || owner is null) return Results.Json(new { reasonCode = "article_or_owner_not_found" }, statusCode: 400);
            if ((body["identifiers"]?.AsArray() ?? []).Any(i => IdentifierTaken(state, i?["identifierType"], i?["value"])))
                return Results.Json(new { reasonCode = "identifier_duplicate" }, statusCode: 409);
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
                ["identifiers"] = new JsonArray((body["identifiers"]?.AsArray() ?? []).OfType<JsonObject>().Select(i => (JsonNode)Identifier(i)).ToArray()),
            };
            assets.Add(asset);
            AssetEvent(state, asset, "Angelegt", null, actor);
            return Results.Json(asset.DeepClone(), statusCode: 201);
        }
    }

    /// <summary>Changes the asset when the body's expectedRowVersion is its row version (else 409) and <paramref name="change"/> applies (else 409 invalid_state).</summary>
    private static IResult ChangeAsset(ServerState state, Guid id, JsonObject body, string title, string actor, Func<JsonObject, bool> change)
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
            AssetEvent(state, asset, title, Json.Text(body["reason"]), actor);
            return Results.NoContent();
        }
    }

    /// <summary>Replaces (the old identifier kept inactive, a new one of its type with the new value) or removes (deactivates) an identifier.</summary>
    private static IResult ChangeIdentifier(ServerState state, Guid id, JsonObject? replacement, string actor)
    {
        lock (state.Gate)
        {
            var asset = state.Collection($"{Inventory}/assets").FirstOrDefault(a => a["identifiers"]?.AsArray().Any(i => Json.Text(i?["identifierId"]) == id.ToString("D")) == true);
            if (asset is null) return Results.NotFound();
            var old = (JsonObject)asset["identifiers"]!.AsArray().First(i => Json.Text(i?["identifierId"]) == id.ToString("D"))!;
            if (replacement is not null && IdentifierTaken(state, old["identifierType"], replacement["value"])) return Results.Json(new { reasonCode = "identifier_duplicate" }, statusCode: 409);
            return ChangeAsset(state, Guid.Parse(Json.Text(asset["assetId"])!), new JsonObject { ["expectedRowVersion"] = asset["rowVersion"]?.DeepClone() },
                replacement is null ? "Identifier entfernt" : "Identifier ersetzt", actor, asset =>
                {
                    old["active"] = false;
                    if (replacement is null) return true;
                    var added = Identifier(replacement);
                    added["identifierType"] = old["identifierType"]?.DeepClone();
                    asset["identifiers"]!.AsArray().Add(added);
                    return true;
                });
        }
    }

    private static JsonObject Identifier(JsonObject body)
    {
        var identifier = (JsonObject)body.DeepClone();
        identifier["identifierId"] = Guid.NewGuid().ToString("D");
        identifier["active"] = true;
        return identifier;
    }

    private static bool IdentifierTaken(ServerState state, JsonNode? type, JsonNode? value) => state.Collection($"{Inventory}/assets").SelectMany(a => a["identifiers"]?.AsArray() ?? [])
        .Any(i => Json.Text(i?["active"]) != "false" && Json.Text(i?["identifierType"]) == Json.Text(type) && string.Equals(Json.Text(i?["value"]), Json.Text(value), StringComparison.OrdinalIgnoreCase));

    /// <summary>The asset as the detail reads it: only its active identifiers.</summary>
    private static JsonObject Detail(JsonObject asset)
    {
        asset["identifiers"] = new JsonArray((asset["identifiers"]?.AsArray() ?? []).Where(i => Json.Text(i?["active"]) != "false").Select(i => i!.DeepClone()).ToArray());
        return asset;
    }

    /// <summary>The article with the count of its assets and stock positions and its total stock.</summary>
    private static JsonObject? Article(ServerState state, Guid id)
    {
        lock (state.Gate)
        {
            if (state.Collection($"{Inventory}/articles").FirstOrDefault(a => Json.Text(a["articleId"]) == id.ToString("D"))?.DeepClone() is not JsonObject article) return null;
            var stocks = state.Collection($"{Inventory}/stocks").Where(s => Json.Text(s["articleId"]) == id.ToString("D")).ToList();
            article["assetCount"] = state.Collection($"{Inventory}/assets").Count(a => Json.Text(a["articleId"]) == id.ToString("D"));
            article["stockPositionCount"] = stocks.Count;
            article["totalStockQuantity"] = stocks.Sum(s => Number(s["quantity"]));
            article["metadata"] ??= new JsonObject();
            article["identifiers"] ??= new JsonArray();
            return article;
        }
    }

    /// <summary>
    /// The asset's metadata sections, from its category's metadataSections with the values of its records; with
    /// <paramref name="save"/>, saves one record first (refused when its row version is stale or a required field is empty)
    /// and answers with that section.
    /// </summary>
    private static IResult Metadata(ServerState state, HttpRequest r, Guid id, string? key, int? index, JsonObject? save)
    {
        bool canEdit = ShellRoutes.CurrentUser(state, r) is { } user && ShellRoutes.IsAdmin(state, user);
        lock (state.Gate)
        {
            if (Asset(state, id) is not { } asset) return Results.NotFound();
            var category = Json.Text(state.Collection($"{Inventory}/articles").FirstOrDefault(a => Json.Text(a["articleId"]) == Json.Text(asset["articleId"]))?["categoryId"]);
            var schema = state.Collection($"{Inventory}/categories").FirstOrDefault(c => Json.Text(c["categoryId"]) == category)?["metadataSections"]?.AsArray() ?? [];
            var records = (JsonObject)(asset["metadataRecords"] ??= new JsonObject());
            if (save is not null)
            {
                if (!canEdit) return Results.Json(new { reasonCode = "forbidden" }, statusCode: 403);
                if (schema.FirstOrDefault(x => Json.Text(x!["sectionKey"]) == key) is not { } definition) return Results.NotFound();
                var stored = records[$"{key}/{index}"] as JsonObject;
                if (Json.Text(save["expectedRowVersion"]) != Json.Text(stored?["rowVersion"])) return Results.Json(new { reasonCode = "row_version_conflict" }, statusCode: 409);
                var data = save["data"] as JsonObject ?? new JsonObject();
                if (definition["fields"]!.AsArray().Any(f => Json.Text(f!["required"]) == "true" && string.IsNullOrWhiteSpace(data[Json.Text(f["key"])!]?.ToJsonString().Trim('"', '[', ']'))))
                    return Results.Json(new { reasonCode = "metadata_required" }, statusCode: 422);
                records[$"{key}/{index}"] = new JsonObject
                {
                    ["recordId"] = Json.Text(stored?["recordId"]) ?? Guid.NewGuid().ToString("D"), ["rowVersion"] = (long)Number(stored?["rowVersion"]) + 1, ["data"] = data.DeepClone(),
                };
            }
            var sections = new JsonArray(schema.Select(x => (JsonNode)Section((JsonObject)x!, records, index ?? 0)).ToArray());
            return save is null
                ? Results.Json(new JsonObject { ["assetId"] = id.ToString("D"), ["canEdit"] = canEdit, ["sections"] = sections })
                : Results.Json(sections.First(x => Json.Text(x!["sectionKey"]) == key));
        }
    }

    private static JsonObject Section(JsonObject definition, JsonObject records, int index)
    {
        var record = records[$"{Json.Text(definition["sectionKey"])}/{index}"] as JsonObject;
        var section = (JsonObject)definition.DeepClone();
        section["recordIndex"] = index;
        section["recordId"] = Json.Text(record?["recordId"]);
        section["rowVersion"] = record?["rowVersion"]?.DeepClone();
        section["editable"] = true;
        foreach (var field in section["fields"]!.AsArray().OfType<JsonObject>())
        {
            foreach (var map in new[] { "options", "validation", "visibility" }) field[map] ??= new JsonObject();
            field["value"] = record?["data"]?[Json.Text(field["key"])!]?.DeepClone();
        }
        return section;
    }

    /// <summary>An event of the asset's timeline; its type (the history's filter) follows from the title.</summary>
    private static void AssetEvent(ServerState state, JsonObject asset, string title, string? reason, string actor) => state.Collection($"{Inventory}/asset-events").Add(new JsonObject
    {
        ["eventId"] = Guid.NewGuid().ToString("D"), ["assetId"] = asset["assetId"]?.DeepClone(), ["eventType"] = title switch
        {
            "Standort geändert" => "Location", "Eigentümer geändert" => "Ownership", "Ortswehr geändert" => "Organization",
            "Stammdaten geändert" => "MasterData", _ when title.StartsWith("Identifier") => "Identifier", _ => "Lifecycle",
        }, ["sourceType"] = "Asset", ["occurredAt"] = DateTimeOffset.UtcNow.ToString("O"),
        ["actorDisplay"] = actor, ["title"] = title, ["summary"] = $"{Json.Text(asset["inventoryNumber"])} · {Json.Text(asset["locationName"])}", ["reason"] = reason,
    });

    /// <summary>One page of the entries of <paramref name="route"/> naming the record (of the type asked for), newest first.</summary>
    private static IResult Timeline(ServerState state, string route, string idField, Guid id, IQueryCollection query)
    {
        List<JsonObject> entries;
        lock (state.Gate)
            entries = state.Collection($"{Inventory}/{route}").Where(m => Json.Text(m[idField]) == id.ToString("D"))
                .Where(m => query["type"].ToString() is not { Length: > 0 } type || Json.Text(m["eventType"]) == type)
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
    /// kept with the quantity it leaves. A correlation id already booked is not booked again (the same
    /// request repeated), unless it came with other values (409 idempotency_conflict).
    /// </summary>
    private static IResult Book(ServerState state, Guid id, JsonObject body, int sign, string title, string actor)
    {
        lock (state.Gate)
        {
            var stock = Stock(state, id);
            if (stock is null) return Results.NotFound();
            var delta = sign == 0 ? Number(body["quantityDelta"]) : sign * Number(body["quantity"]);
            if (sign != 0 && delta * sign <= 0 || sign == 0 && (delta == 0 || string.IsNullOrWhiteSpace(Json.Text(body["reason"]))))
                return Results.Json(new { reasonCode = sign != 0 ? "quantity_not_positive" : delta == 0 ? "zero_adjustment" : "reason_required" }, statusCode: 400);
            var movements = state.Collection($"{Inventory}/stock-movements");
            if (Json.Text(body["correlationId"]) is { Length: > 0 } correlation && movements.FirstOrDefault(m => Json.Text(m["correlationId"]) == correlation) is { } earlier)
                return Json.Text(earlier["stockId"]) == id.ToString("D") && Number(earlier["delta"]) == delta
                    ? Results.NoContent() : Results.Json(new { reasonCode = "idempotency_conflict" }, statusCode: 409);
            var quantity = Number(stock["quantity"]) + delta;
            if (quantity < 0) return Results.Json(new { reasonCode = "negative_stock" }, statusCode: 422);
            var now = DateTimeOffset.UtcNow.ToString("O");
            stock["quantity"] = quantity;
            stock["updatedAt"] = now;
            if (sign > 0) stock["lastReceiptAt"] = now;
            if (sign < 0) stock["lastIssueAt"] = now;
            movements.Add(new JsonObject
            {
                ["eventId"] = Guid.NewGuid().ToString("D"), ["stockId"] = id.ToString("D"), ["eventType"] = title, ["sourceType"] = "Stock", ["occurredAt"] = now,
                ["actorDisplay"] = actor, ["title"] = title, ["summary"] = Json.Text(stock["articleName"]) ?? "", ["reason"] = body["reason"]?.DeepClone(),
                ["correlationId"] = body["correlationId"]?.DeepClone(), ["delta"] = delta, ["unit"] = stock["unit"]?.DeepClone(), ["resultingQuantity"] = quantity,
            });
            return Results.NoContent();
        }
    }
}
