// Stand-in for the FireDB server: the inventory's computed routes (002's inventory views through 006's
// InventoryApiClient): a stock position and its bookings (receipts, issues, signed adjustments; the
// quantity follows, never below zero, one booking per correlation id) with their timeline, and the
// permission context of the signed-in user; assets (created from an article with the next inventory number,
// their condition and note changed, moved, handed to another owner or station, retired, their identifiers
// added, replaced and removed; each change sent with the loaded row version, a stale one refused) with
// their timeline; the location tree built from the flat locations (parentLocationId); an article with
// the count of its assets and stock positions and its total stock; an asset's metadata, in the sections
// its article's category names (metadataSections), read and saved per record (row version, required fields).
using System.Text.Json.Nodes;

namespace FireDB.Server;

public static class InventoryRoutes
{
    private const string Inventory = "api/v1/inventory";

    public static void MapInventory(this IEndpointRouteBuilder api, ServerState state)
    {
        api.MapGet($"/{Inventory}/stock-context", (HttpRequest r) => Results.Json(new JsonObject { ["canManageStock"] = CanManage(state, r) }));
        api.MapGet($"/{Inventory}/stocks/{{id}}", (string id) => Find(state, "stocks", "stockId", id) is { } s ? Results.Json(s) : NotFound());
        api.MapGet($"/{Inventory}/stocks/{{id}}/timeline", (string id, HttpRequest r) => Results.Json(Timeline(state, "stock-movements", "stockId", id, r.Query)));
        foreach (var (kind, sign) in new[] { ("receipts", 1), ("issues", -1), ("adjustments", 0) })
            api.MapPost($"/{Inventory}/stocks/{{id}}/{kind}", async (string id, HttpRequest r) => Book(state, r, id, kind, sign, await Json.ReadObjectAsync(r)));

        api.MapGet($"/{Inventory}/articles/{{id}}", (string id) => Find(state, "articles", "articleId", id) is { } a ? Results.Json(Article(state, a)) : NotFound());
        api.MapGet($"/{Inventory}/location-tree", () => { lock (state.Gate) return Results.Json(LocationChildren(state.Collection($"{Inventory}/locations"), null, "")); });
        api.MapGet($"/{Inventory}/asset-creation-context", (HttpRequest r) => Results.Json(Context(state, r)));
        api.MapPost($"/{Inventory}/assets", async (HttpRequest r) => CreateAsset(state, r, await Json.ReadObjectAsync(r)));
        api.MapGet($"/{Inventory}/assets/{{id}}", (string id) => Find(state, "assets", "assetId", id) is { } a ? Results.Json(Detail(a)) : NotFound());
        api.MapGet($"/{Inventory}/assets/{{id}}/timeline", (string id, HttpRequest r) => Results.Json(Timeline(state, "asset-events", "assetId", id, r.Query)));
        api.MapGet($"/{Inventory}/assets/{{id}}/metadata", (string id, HttpRequest r) => Metadata(state, r, id, null, null, null));
        api.MapPut($"/{Inventory}/assets/{{id}}/metadata/{{section}}/{{index:int}}", async (string id, string section, int index, HttpRequest r) =>
            Metadata(state, r, id, section, index, await Json.ReadObjectAsync(r)));
        api.MapPatch($"/{Inventory}/assets/{{id}}", async (string id, HttpRequest r) => ChangeAsset(state, r, id, await Json.ReadObjectAsync(r), "Stammdaten geändert",
            (asset, body) => { asset["condition"] = Json.Text(body["condition"]); asset["note"] = Json.Text(body["note"]); }));
        api.MapPost($"/{Inventory}/assets/{{id}}/move", async (string id, HttpRequest r) => ChangeAsset(state, r, id, await Json.ReadObjectAsync(r), "Standort geändert",
            (asset, body) => asset["locationId"] = Json.Text(body["locationId"])));
        api.MapPost($"/{Inventory}/assets/{{id}}/ownership", async (string id, HttpRequest r) => ChangeAsset(state, r, id, await Json.ReadObjectAsync(r), "Eigentümer geändert",
            (asset, body) => asset["ownerEntityId"] = Json.Text(body["ownerEntityId"])));
        api.MapPost($"/{Inventory}/assets/{{id}}/organization", async (string id, HttpRequest r) => ChangeAsset(state, r, id, await Json.ReadObjectAsync(r), "Ortswehr geändert",
            (asset, body) => asset["ortswehrId"] = body["ortswehrId"]?.DeepClone()));
        api.MapPost($"/{Inventory}/assets/{{id}}/retire", async (string id, HttpRequest r) => ChangeAsset(state, r, id, await Json.ReadObjectAsync(r), "Ausgesondert",
            (asset, body) => { asset["status"] = "Retired"; asset["lifecycleStatus"] = "Retired"; }));
        api.MapPost($"/{Inventory}/assets/{{id}}/identifiers", async (string id, HttpRequest r) => ChangeAsset(state, r, id, await Json.ReadObjectAsync(r), "Identifier hinzugefügt",
            (asset, body) => ((JsonArray)(asset["identifiers"] ??= new JsonArray())).Add(Identifier(body)), rowVersioned: false));
        api.MapPut($"/{Inventory}/identifiers/{{id}}", async (string id, HttpRequest r) => ChangeIdentifier(state, r, id, await Json.ReadObjectAsync(r)));
        api.MapDelete($"/{Inventory}/identifiers/{{id}}", (string id, HttpRequest r) => ChangeIdentifier(state, r, id, null));
    }

    private static bool CanManage(ServerState state, HttpRequest r) => ShellRoutes.CurrentUser(state, r) is { } user && ShellRoutes.IsAdmin(state, user);

    private static IResult NotFound() => Results.Json(new JsonObject { ["reasonCode"] = "not_found" }, statusCode: 404);

    private static IResult Refused(string reasonCode, int status = 422) => Results.Json(new JsonObject { ["reasonCode"] = reasonCode }, statusCode: status);

    private static JsonObject? Find(ServerState state, string kind, string idField, string id)
    {
        lock (state.Gate)
            return (JsonObject?)state.Collection($"{Inventory}/{kind}").FirstOrDefault(o => string.Equals(Json.Text(o[idField]), id, StringComparison.OrdinalIgnoreCase))?.DeepClone();
    }

    /// <summary>The events of one position (of the type asked for), newest first, as a page (offset, limit).</summary>
    private static JsonObject Timeline(ServerState state, string kind, string idField, string id, IQueryCollection query)
    {
        List<JsonObject> events;
        lock (state.Gate)
            events = state.Collection($"{Inventory}/{kind}").Where(e => string.Equals(Json.Text(e[idField]), id, StringComparison.OrdinalIgnoreCase))
                .Where(e => query["type"].ToString() is not { Length: > 0 } type || Json.Text(e["eventType"]) == type)
                .Select(e => (JsonObject)e.DeepClone()).Reverse().ToList();
        int offset = int.TryParse(query["offset"], out var o) ? Math.Max(o, 0) : 0;
        int limit = int.TryParse(query["limit"], out var l) ? Math.Max(l, 0) : 25;
        return new JsonObject
        {
            ["items"] = new JsonArray(events.Skip(offset).Take(limit).Select(e => (JsonNode)e).ToArray()),
            ["total"] = events.Count, ["offset"] = offset, ["limit"] = limit,
        };
    }

    /// <summary>
    /// Books one movement: a receipt or issue takes a positive quantity, an adjustment a non-zero
    /// quantityDelta; the result may not fall below zero. A correlation id already booked is not
    /// booked again (the same request repeated), unless it came with other values.
    /// </summary>
    private static IResult Book(ServerState state, HttpRequest r, string id, string kind, int sign, JsonObject body)
    {
        if (!CanManage(state, r)) return Refused("forbidden", 403);
        decimal amount = decimal.TryParse(Json.Text(body[sign == 0 ? "quantityDelta" : "quantity"]), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var a) ? a : 0;
        if (sign != 0 && amount <= 0) return Refused("quantity_not_positive");
        if (sign == 0 && amount == 0) return Refused("zero_adjustment");
        decimal delta = sign == 0 ? amount : sign * amount;
        lock (state.Gate)
        {
            var stock = state.Collection($"{Inventory}/stocks").FirstOrDefault(o => string.Equals(Json.Text(o["stockId"]), id, StringComparison.OrdinalIgnoreCase));
            if (stock is null) return NotFound();
            var movements = state.Collection($"{Inventory}/stock-movements");
            var correlation = Json.Text(body["correlationId"]);
            if (movements.FirstOrDefault(m => Json.Text(m["correlationId"]) == correlation) is { } earlier)
                return Json.Text(earlier["stockId"]) == id && Json.Text(earlier["delta"]) == delta.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    ? Results.Ok() : Refused("idempotency_conflict", 409);
            decimal quantity = (decimal.TryParse(Json.Text(stock["quantity"]), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var q) ? q : 0) + delta;
            if (quantity < 0) return Refused("negative_stock");
            var now = DateTimeOffset.UtcNow;
            stock["quantity"] = quantity;
            stock["updatedAt"] = now;
            if (sign > 0) stock["lastReceiptAt"] = now;
            if (sign < 0) stock["lastIssueAt"] = now;
            var title = kind switch { "receipts" => "Zugang", "issues" => "Entnahme", _ => "Bestandskorrektur" };
            movements.Add(new JsonObject
            {
                ["eventId"] = Guid.NewGuid().ToString("D"), ["stockId"] = id, ["eventType"] = title, ["sourceType"] = "stock",
                ["occurredAt"] = now, ["actorDisplay"] = ShellRoutes.CurrentUser(state, r) is { } user ? ShellRoutes.DisplayName(user) : "",
                ["title"] = title, ["summary"] = $"{title} {Json.Text(stock["articleName"])}", ["reason"] = Json.Text(body["reason"]),
                ["correlationId"] = correlation, ["delta"] = delta, ["unit"] = Json.Text(stock["unit"]), ["resultingQuantity"] = quantity,
                ["reference"] = Json.Text(body["referenceId"]),
            });
            return Results.Ok();
        }
    }

    /// <summary>The locations under <paramref name="parent"/>, each with its path (names joined by " / ") and its own children.</summary>
    private static JsonArray LocationChildren(List<JsonObject> all, string? parent, string path) => new(all
        .Where(l => string.Equals(Json.Text(l["parentLocationId"]), parent, StringComparison.OrdinalIgnoreCase))
        .Select(l =>
        {
            var node = (JsonObject)l.DeepClone();
            node["path"] = path + Json.Text(l["name"]);
            node["children"] = LocationChildren(all, Json.Text(l["locationId"]), path + Json.Text(l["name"]) + " / ");
            return (JsonNode)node;
        }).ToArray());

    /// <summary>What the signed-in user may do with assets, the owners (legal entities) and the stations (Ortswehren) to choose from.</summary>
    private static JsonObject Context(ServerState state, HttpRequest r)
    {
        bool can = CanManage(state, r);
        var context = new JsonObject();
        foreach (var flag in new[] { "canCreate", "canEdit", "canManageOwnership", "canManageOrganization", "canManageLocation", "canRetire" })
            context[flag] = can;
        lock (state.Gate)
        {
            context["owners"] = new JsonArray(state.Collection($"{Inventory}/owners").Select(o => o.DeepClone()).ToArray());
            context["stations"] = new JsonArray(state.Collection("ortswehr").Where(o => int.TryParse(Json.Text(o["ortswehr_id"]), out _))
                .Select(o => (JsonNode)new JsonObject { ["ortswehrId"] = int.Parse(Json.Text(o["ortswehr_id"])!), ["displayName"] = Json.Text(o["ortswehr_name"]) }).ToArray());
        }
        return context;
    }

    private static JsonObject Identifier(JsonObject body)
    {
        var identifier = (JsonObject)body.DeepClone();
        identifier["identifierId"] = Guid.NewGuid().ToString("D");
        identifier["active"] = true;
        return identifier;
    }

    /// <summary>An asset of an individually kept article for an owner, numbered INV-000001, INV-000002, ...; an identifier value already active on an asset is refused.</summary>
    private static IResult CreateAsset(ServerState state, HttpRequest r, JsonObject body)
    {
        if (!CanManage(state, r)) return Refused("forbidden", 403);
        lock (state.Gate)
        {
            var assets = state.Collection($"{Inventory}/assets");
            if (state.Collection($"{Inventory}/articles").FirstOrDefault(a => Json.Text(a["articleId"]) == Json.Text(body["articleId"])) is not { } article) return NotFound();
            var identifiers = body["identifiers"] as JsonArray ?? new JsonArray();
            if (identifiers.Any(i => IdentifierTaken(assets, i!["identifierType"], i["value"]))) return Refused("identifier_conflict", 409);
            var now = DateTimeOffset.UtcNow;
            var asset = new JsonObject
            {
                ["assetId"] = Guid.NewGuid().ToString("D"), ["inventoryNumber"] = $"INV-{assets.Count + 1:D6}", ["articleId"] = Json.Text(article["articleId"]),
                ["status"] = "Inventoried", ["lifecycleStatus"] = "Active", ["condition"] = Json.Text(body["condition"]), ["note"] = Json.Text(body["note"]),
                ["ownerEntityId"] = Json.Text(body["ownerEntityId"]), ["ortswehrId"] = body["ortswehrId"]?.DeepClone(), ["locationId"] = Json.Text(body["locationId"]),
                ["identifiers"] = new JsonArray(identifiers.Select(i => (JsonNode)Identifier((JsonObject)i!)).ToArray()),
                ["createdAt"] = now, ["rowVersion"] = 0,
            };
            assets.Add(asset);
            Touch(state, r, asset, "Angelegt");
            return Results.Json(asset.DeepClone(), statusCode: 201);
        }
    }

    private static bool IdentifierTaken(List<JsonObject> assets, JsonNode? type, JsonNode? value) => assets.SelectMany(a => a["identifiers"]?.AsArray() ?? [])
        .Any(i => Json.Text(i!["active"]) == "true" && Json.Text(i["identifierType"]) == Json.Text(type) && string.Equals(Json.Text(i["value"]), Json.Text(value), StringComparison.OrdinalIgnoreCase));

    /// <summary>One change of an asset, refused when the expectedRowVersion sent is not the stored one (changed meanwhile) or the asset is retired.</summary>
    private static IResult ChangeAsset(ServerState state, HttpRequest r, string id, JsonObject body, string title, Action<JsonObject, JsonObject> change, bool rowVersioned = true)
    {
        if (!CanManage(state, r)) return Refused("forbidden", 403);
        lock (state.Gate)
        {
            var assets = state.Collection($"{Inventory}/assets");
            if (assets.FirstOrDefault(a => Json.Text(a["assetId"]) == id) is not { } asset) return NotFound();
            if (rowVersioned && Json.Text(body["expectedRowVersion"]) != Json.Text(asset["rowVersion"])) return Refused("row_version_conflict", 409);
            if (Json.Text(asset["status"]) == "Retired") return Refused("asset_retired", 409);
            if (body["value"] is { } value && IdentifierTaken(assets, body["identifierType"], value)) return Refused("identifier_conflict", 409);
            change(asset, body);
            Touch(state, r, asset, title, Json.Text(body["reason"]));
            return Results.Json(asset.DeepClone());
        }
    }

    /// <summary>Replaces (PUT: the old one kept inactive, a new one with the new value) or removes (deactivates) an identifier.</summary>
    private static IResult ChangeIdentifier(ServerState state, HttpRequest r, string id, JsonObject? replacement)
    {
        if (!CanManage(state, r)) return Refused("forbidden", 403);
        lock (state.Gate)
        {
            var assets = state.Collection($"{Inventory}/assets");
            var asset = assets.FirstOrDefault(a => a["identifiers"]?.AsArray().Any(i => Json.Text(i!["identifierId"]) == id) == true);
            if (asset is null) return NotFound();
            var old = (JsonObject)asset["identifiers"]!.AsArray().First(i => Json.Text(i!["identifierId"]) == id)!;
            if (replacement is not null && IdentifierTaken(assets, old["identifierType"], replacement["value"])) return Refused("identifier_conflict", 409);
            old["active"] = false;
            if (replacement is not null)
            {
                var added = Identifier(replacement);
                added["identifierType"] = Json.Text(old["identifierType"]);
                asset["identifiers"]!.AsArray().Add(added);
            }
            Touch(state, r, asset, replacement is null ? "Identifier entfernt" : "Identifier ersetzt");
            return Results.Ok();
        }
    }

    /// <summary>Counts the change (rowVersion, timestamps) and writes it into the asset's timeline under its type (the detail's history filters).</summary>
    private static void Touch(ServerState state, HttpRequest r, JsonObject asset, string title, string? reason = null)
    {
        var now = DateTimeOffset.UtcNow;
        var type = title switch
        {
            "Standort geändert" => "Location", "Eigentümer geändert" => "Ownership", "Ortswehr geändert" => "Organization",
            "Stammdaten geändert" => "MasterData", _ when title.StartsWith("Identifier") => "Identifier", _ => "Lifecycle",
        };
        asset["rowVersion"] = (long.TryParse(Json.Text(asset["rowVersion"]), out var v) ? v : 0) + 1;
        asset["updatedAt"] = now;
        asset["lastChangedAt"] = now;
        state.Collection($"{Inventory}/asset-events").Add(new JsonObject
        {
            ["eventId"] = Guid.NewGuid().ToString("D"), ["assetId"] = Json.Text(asset["assetId"]), ["eventType"] = type, ["sourceType"] = "asset", ["occurredAt"] = now,
            ["actorDisplay"] = ShellRoutes.CurrentUser(state, r) is { } user ? ShellRoutes.DisplayName(user) : "", ["title"] = title, ["summary"] = "", ["reason"] = reason,
        });
        Describe(state, asset);
    }

    /// <summary>Fills the names the lists and the detail show from the ids the asset holds (article, category, owner, station, location and its path).</summary>
    private static void Describe(ServerState state, JsonObject asset)
    {
        var article = state.Collection($"{Inventory}/articles").FirstOrDefault(a => Json.Text(a["articleId"]) == Json.Text(asset["articleId"]));
        asset["articleName"] = Json.Text(article?["name"]);
        asset["categoryId"] = Json.Text(article?["categoryId"]);
        asset["categoryName"] = Json.Text(article?["categoryName"]);
        asset["ownerName"] = Json.Text(state.Collection($"{Inventory}/owners").FirstOrDefault(o => Json.Text(o["legalEntityId"]) == Json.Text(asset["ownerEntityId"]))?["displayName"]);
        asset["ortswehrName"] = Json.Text(state.Collection("ortswehr").FirstOrDefault(o => Json.Text(o["ortswehr_id"]) == Json.Text(asset["ortswehrId"]))?["ortswehr_name"]);
        var locations = state.Collection($"{Inventory}/locations");
        var path = new List<string>();
        for (var l = locations.FirstOrDefault(x => Json.Text(x["locationId"]) == Json.Text(asset["locationId"])); l is not null && path.Count < 50;
             l = locations.FirstOrDefault(x => Json.Text(x["locationId"]) == Json.Text(l["parentLocationId"])))
            path.Insert(0, Json.Text(l["name"]) ?? "");
        asset["locationName"] = path.LastOrDefault();
        asset["locationPath"] = path.Count > 0 ? string.Join(" / ", path) : null;
    }

    /// <summary>The asset as the detail reads it: only its active identifiers.</summary>
    private static JsonObject Detail(JsonObject asset)
    {
        asset["identifiers"] = new JsonArray((asset["identifiers"]?.AsArray() ?? []).Where(i => Json.Text(i!["active"]) == "true").Select(i => i!.DeepClone()).ToArray());
        asset["metadata"] ??= new JsonArray();
        return asset;
    }

    private static JsonObject Article(ServerState state, JsonObject article)
    {
        var id = Json.Text(article["articleId"]);
        lock (state.Gate)
        {
            var stocks = state.Collection($"{Inventory}/stocks").Where(s => Json.Text(s["articleId"]) == id).ToList();
            article["assetCount"] = state.Collection($"{Inventory}/assets").Count(a => Json.Text(a["articleId"]) == id);
            article["stockPositionCount"] = stocks.Count;
            article["totalStockQuantity"] = stocks.Sum(s => decimal.TryParse(Json.Text(s["quantity"]), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var q) ? q : 0);
        }
        article["metadata"] ??= new JsonObject();
        article["identifiers"] ??= new JsonArray();
        return article;
    }

    /// <summary>
    /// The asset's metadata sections, from its category's metadataSections with the values of its records; with
    /// <paramref name="save"/>, saves one record first (refused when its row version is stale or a required field is empty)
    /// and answers with that section.
    /// </summary>
    private static IResult Metadata(ServerState state, HttpRequest r, string id, string? key, int? index, JsonObject? save)
    {
        lock (state.Gate)
        {
            if (state.Collection($"{Inventory}/assets").FirstOrDefault(a => Json.Text(a["assetId"]) == id) is not { } asset) return NotFound();
            var category = Json.Text(state.Collection($"{Inventory}/articles").FirstOrDefault(a => Json.Text(a["articleId"]) == Json.Text(asset["articleId"]))?["categoryId"]);
            var schema = state.Collection($"{Inventory}/categories").FirstOrDefault(c => Json.Text(c["categoryId"]) == category)?["metadataSections"]?.AsArray() ?? [];
            var records = (JsonObject)(asset["metadataRecords"] ??= new JsonObject());
            if (save is not null)
            {
                if (!CanManage(state, r)) return Refused("forbidden", 403);
                if (schema.FirstOrDefault(x => Json.Text(x!["sectionKey"]) == key) is not { } definition) return NotFound();
                var stored = records[$"{key}/{index}"] as JsonObject;
                if (Json.Text(save["expectedRowVersion"]) != Json.Text(stored?["rowVersion"])) return Refused("row_version_conflict", 409);
                var data = save["data"] as JsonObject ?? new JsonObject();
                if (definition["fields"]!.AsArray().Any(f => Json.Text(f!["required"]) == "true" && string.IsNullOrWhiteSpace(data[Json.Text(f["key"])!]?.ToJsonString().Trim('"', '[', ']'))))
                    return Refused("metadata_required");
                records[$"{key}/{index}"] = new JsonObject
                {
                    ["recordId"] = Json.Text(stored?["recordId"]) ?? Guid.NewGuid().ToString("D"), ["rowVersion"] = (long.TryParse(Json.Text(stored?["rowVersion"]), out var v) ? v : 0) + 1,
                    ["data"] = data.DeepClone(),
                };
            }
            var sections = new JsonArray(schema.Select(x => (JsonNode)Section((JsonObject)x!, records, index ?? 0)).ToArray());
            return save is null
                ? Results.Json(new JsonObject { ["assetId"] = id, ["canEdit"] = CanManage(state, r), ["sections"] = sections })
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
}
