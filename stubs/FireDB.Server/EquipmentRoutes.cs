// Stand-in for the FireDB server: the equipment area's routes that compute from the plain collections:
// protective clothing looked up by barcode per kind, assigned with the member's names, and the catalogue's models of one maker.
using System.Text.Json.Nodes;

namespace FireDB.Server;

public static class EquipmentRoutes
{
    public static void MapEquipment(this IEndpointRouteBuilder api, ServerState state)
    {
        foreach (var kind in new[] { "helm", "jacke", "hose", "stiefel", "handschuhe_th", "handschuhe_pa" })
        {
            var c = Collections.Info("schutz/" + kind);
            api.MapGet($"/schutz/{kind}/barcode/{{code}}", (string code) => ByBarcode(state, c.Route, code));
            // An assignment (zugewiesen_zu: a member's id or "pool") answers with the member's id and names, as the view shows them.
            api.MapPatch($"/schutz/{kind}/{{id}}", async (string id, HttpRequest r) =>
            {
                if (Collections.Update(state, c, id, await Json.ReadObjectAsync(r), replace: false) is not IValueHttpResult { Value: JsonObject item })
                    return Results.NotFound();
                var member = Collections.Find(state, Collections.Info("mitglied-quavivel"), Json.Text(item["zugewiesen_zu"]) ?? "");
                item["mitglied_id"] = member?["mitglied_id"]?.DeepClone();
                item["mitgliedvorname"] = Json.Field(member, "VORNAME") ?? Json.Field(member, "vorname");
                item["mitgliednachname"] = Json.Field(member, "NACHNAME") ?? Json.Field(member, "nachname");
                return Results.Json(item);
            }).WithOrder(-1);
        }

        // The models a catalogue names for one maker, each once, sorted.
        foreach (var katalog in new[] { "schutz/katalog", "ausruestung/katalog" })
            api.MapGet($"/{katalog}/modelle", (string? hersteller) =>
            {
                lock (state.Gate)
                    return Results.Json(state.Collection(katalog)
                        .Where(o => string.Equals(Json.Field(o, "hersteller"), hersteller, StringComparison.OrdinalIgnoreCase))
                        .Select(o => Json.Field(o, "modell")).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).Order().ToList());
            });

        // Service clothing and equipment items: each item has a placement, the pool or a member ("mitglied", the member's id);
        // location filters as "pool" or "mitglied:<id>", the other query fields as given.
        var items = Collections.Info("items");
        api.MapGet("/items", (HttpRequest r) =>
        {
            var query = new QueryCollection(r.Query.Where(q => q.Key != "location").ToDictionary(q => q.Key, q => q.Value));
            return Results.Json(Collections.List(state, items, query).Where(o => r.Query["location"].ToString() is not { Length: > 0 } at || Location(o) == at).ToList());
        }).WithOrder(-1);
        // count items alike, placed at initial_location (type, id); answers their ids.
        api.MapPost("/items/batch", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            var ids = new List<string>();
            for (var i = 0; i < Math.Max(1, int.TryParse(Json.Text(body["count"]), out var n) ? n : 1); i++)
            {
                var item = (JsonObject)body.DeepClone();
                item.Remove("count"); item.Remove("initial_location");
                item["item_id"] = Guid.NewGuid().ToString("D");
                Place(item, Json.Field(body["initial_location"], "type") ?? "pool", Json.Field(body["initial_location"], "id"));
                ids.Add(Json.Text(Collections.Create(state, items, item)["item_id"])!);
            }
            return Results.Json(ids);
        });
        // The first pool item matching the given fields goes to the member; 404 when the pool holds none.
        api.MapPost("/items/assign_from_pool", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            lock (state.Gate)
            {
                var item = state.Collection("items").FirstOrDefault(o => Location(o) == "pool"
                    && new[] { "gruppe", "typ", "hersteller", "modell", "groesse", "barcode" }.All(k => Json.Field(body, k) is not { Length: > 0 } v || Json.Field(o, k) == v));
                if (item is null) return Results.NotFound(new { detail = "Kein passendes Item im Pool." });
                Place(item, "mitglied", Json.Field(body, "mitglied_id"));
                return Results.Json(new { item_id = Json.Text(item["item_id"]) });
            }
        });
        api.MapPost("/items/return_to_pool", async (HttpRequest r) =>
        {
            var id = Json.Field(await Json.ReadObjectAsync(r), "item_id");
            lock (state.Gate)
            {
                if (state.Collection("items").FirstOrDefault(o => Json.Text(o["item_id"]) == id) is not { } item) return Results.NotFound();
                Place(item, "pool", null);
                return Results.Json(new { item_id = id });
            }
        });

        // Laundry: the items in the wash; mitglied filters by a part of the member's name; an item already in the wash is refused (409).
        var wash = Collections.Info("waschmaschine");
        api.MapGet("/waschmaschine", (string? mitglied) => Results.Json(Collections.List(state, wash, new QueryCollection())
            .Where(o => string.IsNullOrWhiteSpace(mitglied) || $"{Json.Field(o, "mitgliedvorname")} {Json.Field(o, "mitgliednachname")}".Contains(mitglied.Trim(), StringComparison.OrdinalIgnoreCase)).ToList())).WithOrder(-1);
        api.MapPost("/waschmaschine", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            lock (state.Gate)
                return state.Collection(wash.Route).Any(o => string.Equals(Json.Field(o, "barcode"), Json.Field(body, "barcode"), StringComparison.OrdinalIgnoreCase))
                    ? Results.Conflict(new { detail = "Das Teil ist bereits in der Wäscherei." })
                    : Results.Json(Collections.Create(state, wash, body), statusCode: 201);
        }).WithOrder(-1);

        // Pagers: the client names the id, a taken one is refused (409); an update keeps what it leaves out (the assignment);
        // the groups a pager is programmed with are kept on the pager.
        var pager = Collections.Info("funkmelder");
        api.MapPost("/funkmelder", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            lock (state.Gate)
                return string.IsNullOrWhiteSpace(Json.Field(body, "funkmelder_id")) || Collections.Find(state, pager, Json.Field(body, "funkmelder_id")!) is not null
                    ? Results.Conflict(new { detail = $"Funkmelder-ID '{Json.Field(body, "funkmelder_id")}' ist leer oder bereits vergeben." })
                    : Results.Json(Collections.Create(state, pager, body), statusCode: 201);
        }).WithOrder(-1);
        api.MapPut("/funkmelder/{id}", async (string id, HttpRequest r) => Collections.Update(state, pager, id, await Json.ReadObjectAsync(r), replace: false)).WithOrder(-1);
        api.MapGet("/funkmelder/{id}/gruppen", (string id) => Collections.Find(state, pager, id) is { } o
            ? Results.Json(o["gruppen"] ?? new JsonObject { ["alarmierungsgruppe_ids"] = new JsonArray(), ["bereitschaftsgruppe_ids"] = new JsonArray() })
            : Results.NotFound());
        api.MapPut("/funkmelder/{id}/gruppen", async (string id, HttpRequest r) =>
            Collections.Update(state, pager, id, new JsonObject { ["gruppen"] = await Json.ReadObjectAsync(r) }, replace: false));

        // Lending: the items with their loans; a loan that would lend more than the item's count in an overlapping period is refused (409).
        var things = Collections.Info("material-verleih/gegenstaende");
        var loans = Collections.Info("material-verleih/ausleihen");
        JsonObject WithLoans(JsonObject item)
        {
            item["ausleihen"] = new JsonArray(Collections.List(state, loans, ByItem(Json.Text(item["gegenstand_id"]))).ToArray<JsonNode>());
            return item;
        }
        api.MapGet("/material-verleih/gegenstaende", () => Results.Json(Collections.List(state, things, new QueryCollection()).Select(WithLoans).ToList())).WithOrder(-1);
        api.MapGet("/material-verleih/gegenstaende/{id}", (string id) => Collections.Find(state, things, id) is { } o ? Results.Json(WithLoans(o)) : Results.NotFound()).WithOrder(-1);
        api.MapGet("/material-verleih/gegenstaende/{id}/ausleihen", (string id) => Results.Json(Collections.List(state, loans, ByItem(id))));
        api.MapPost("/material-verleih/ausleihen", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            static string From(JsonObject o) => $"{Json.Field(o, "lend_start_date")}T{Json.Field(o, "lend_start_time")}";
            static string To(JsonObject o) => $"{Json.Field(o, "lend_end_date")}T{Json.Field(o, "lend_end_time")}";
            lock (state.Gate)
            {
                if (Collections.Find(state, things, Json.Field(body, "gegenstand_id") ?? "") is not { } item)
                    return Results.NotFound(new { detail = "Gegenstand nicht gefunden." });
                var lent = state.Collection(loans.Route).Where(l => Json.Field(l, "gegenstand_id") == Json.Field(item, "gegenstand_id")
                    && string.CompareOrdinal(From(l), To(body)) < 0 && string.CompareOrdinal(From(body), To(l)) < 0).Sum(l => int.Parse(Json.Field(l, "anzahl_lend") ?? "1"));
                var count = int.Parse(Json.Field(item, "anzahl") ?? "0");
                var wanted = int.Parse(Json.Field(body, "anzahl_lend") ?? "1");
                return lent + wanted > count
                    ? Results.Conflict(new { detail = $"Nicht genug verfuegbar: {count - lent} von {count} im Zeitraum frei." })
                    : Results.Json(Collections.Create(state, loans, body), statusCode: 201);
            }
        }).WithOrder(-1);
    }

    private static QueryCollection ByItem(string? id) => new(new Dictionary<string, Microsoft.Extensions.Primitives.StringValues> { ["gegenstand_id"] = id });

    private static string? Location(JsonObject item)
        => Json.Field(item, "location_id") is { } id ? $"{Json.Field(item, "location_type")}:{id}" : Json.Field(item, "location_type");

    private static void Place(JsonObject item, string type, string? id)
    {
        item["location_type"] = type;
        item["location_id"] = id;
        item["updated_at"] = DateTime.UtcNow;
        item["placement"] = new JsonObject { ["item_id"] = item["item_id"]?.DeepClone(), ["location_type"] = type, ["location_id"] = id, ["updated_at"] = DateTime.UtcNow };
    }

    /// <summary>The item of a collection with this barcode, or 404.</summary>
    public static IResult ByBarcode(ServerState state, string route, string code)
    {
        lock (state.Gate)
            return state.Collection(route).FirstOrDefault(o => string.Equals(Json.Text(o["barcode"]), code, StringComparison.OrdinalIgnoreCase)) is { } o
                ? Results.Json(o.DeepClone()) : Results.NotFound();
    }
}
