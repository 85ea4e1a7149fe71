// Stand-in for the FireDB server: the vehicle routes that compute from what is stored: a vehicle's
// three image slots, its station, its drivers (Maschinisten) and its FireBuddy device, loading-plan moves, the vehicle tableau, and the logbook (Fahrtenbuch): entries per vehicle, prefill
// defaults, the drivers, new entries, cancellation (Storno), correction and the PDF export.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace FireDB.Server;

public static class VehicleRoutes
{
    private static readonly CollectionInfo Bilder = new("fahrzeug-bilder", "bild_id", IdKind.Text);
    private static readonly CollectionInfo Fahrtenbuch = new("fahrtenbuch", "eintrag_id", IdKind.Uuid);

    public static void MapVehicles(this IEndpointRouteBuilder api, ServerState state)
    {
        var fahrzeug = Collections.Info("fahrzeug");
        // An update keeps what its DTO does not carry (a vehicle's station, which organization sets; an
        // item's vehicle); the constrained id takes these routes before the plain collection's replacing PUT.
        api.MapPut("/fahrzeug/{id:guid}", async (string id, HttpRequest r) => Collections.Update(state, fahrzeug, id, await Json.ReadObjectAsync(r), replace: false));
        api.MapPut("/fahrzeug/{id}/organization", async (string id, HttpRequest r) =>
            Collections.Update(state, fahrzeug, id, new JsonObject { ["ortswehr_id"] = (await Json.ReadObjectAsync(r))["ortswehr_id"]?.DeepClone() }, replace: false));

        // Image slots 1 to 3: the status, an image, an upload (multipart field "file") and a delete.
        api.MapGet("/fahrzeug/{id}/bilder", (string id) =>
        {
            var status = new JsonObject();
            foreach (var slot in new[] { 1, 2, 3 })
            {
                var bild = Find(state, Bilder, b => Json.Text(b["fahrzeug_id"]) == id && Json.Text(b["slot"]) == slot.ToString());
                status[$"slot{slot}"] = bild is not null;
                status[$"path{slot}"] = bild is null ? null : $"fahrzeug/{id}/bilder/{slot}";
            }
            return Results.Json(status);
        });
        api.MapGet("/fahrzeug/{id}/bilder/{slot:int}", (string id, int slot) =>
            Find(state, Bilder, b => Json.Text(b["fahrzeug_id"]) == id && Json.Text(b["slot"]) == slot.ToString()) is { } bild
                ? Results.File(Convert.FromBase64String(Json.Text(bild["content"])!), Json.Text(bild["content_type"]) ?? "application/octet-stream") : Results.NotFound());
        api.MapPost("/fahrzeug/{id}/bilder/{slot:int}", async (string id, int slot, HttpRequest r) =>
        {
            if (Collections.Find(state, fahrzeug, id) is null || slot is < 1 or > 3) return Results.NotFound();
            var file = (await r.ReadFormAsync()).Files["file"];
            if (file is null) return Results.BadRequest();
            using var content = new MemoryStream();
            await file.CopyToAsync(content);
            lock (state.Gate) state.Collection(Bilder.Route).RemoveAll(b => Json.Text(b["fahrzeug_id"]) == id && Json.Text(b["slot"]) == slot.ToString());
            return Results.Json(Collections.Create(state, Bilder, new JsonObject
            {
                ["fahrzeug_id"] = id, ["slot"] = slot, ["file_name"] = file.FileName, ["content_type"] = file.ContentType,
                ["content"] = Convert.ToBase64String(content.ToArray()),
            }), statusCode: 201);
        });
        api.MapDelete("/fahrzeug/{id}/bilder/{slot:int}", (string id, int slot) =>
        {
            lock (state.Gate)
                return state.Collection(Bilder.Route).RemoveAll(b => Json.Text(b["fahrzeug_id"]) == id && Json.Text(b["slot"]) == slot.ToString()) > 0
                    ? Results.NoContent() : Results.NotFound();
        });

        // The members who may drive the vehicle (Maschinisten): read and replaced as a whole; ids of no member are dropped.
        api.MapGet("/fahrzeug/{id}/maschinisten", (string id) => Results.Json(Drivers(state, id)));
        api.MapPut("/fahrzeug/{id}/maschinisten", async (string id, HttpRequest r) =>
        {
            var ids = (await JsonNode.ParseAsync(r.Body) as JsonArray ?? []).Select(Json.Text).Where(m => state.FindUserById(m) is not null).Distinct().ToList();
            lock (state.Gate)
            {
                var list = state.Collection("fahrzeug-maschinisten");
                list.RemoveAll(d => Json.Text(d["fahrzeug_id"]) == id);
                list.AddRange(ids.Select(m => new JsonObject { ["fahrzeug_id"] = id, ["mitglied_id"] = m }));
            }
            return Results.Json(Drivers(state, id));
        });

        // FireBuddy devices (kept under device/pending, whatever their state): one device per vehicle;
        // assigning takes the vehicle from any other device, releasing sets the vehicle's device waiting again.
        const string devices = "api/v1/mobile/firebuddy/device/pending";
        api.MapPost("/api/v1/mobile/firebuddy/device/{deviceId}/assign-vehicle", async (string deviceId, HttpRequest r) =>
        {
            var vehicleId = Json.Text((await Json.ReadObjectAsync(r))["fahrzeugId"]);
            if (vehicleId is null || Collections.Find(state, fahrzeug, vehicleId) is null) return Results.NotFound();
            lock (state.Gate)
            {
                var device = state.Collection(devices).FirstOrDefault(d => Json.Text(d["deviceId"]) == deviceId);
                if (device is null) return Results.NotFound();
                Release(state, vehicleId);
                (device["status"], device["fahrzeugId"], device["confirmedAtUtc"]) = ("assigned", vehicleId, DateTime.UtcNow.ToString("O"));
                var status = (JsonObject)device.DeepClone();
                (status["assigned"], status["registered"]) = (true, true);
                return Results.Json(status);
            }
        });
        api.MapDelete("/api/v1/mobile/firebuddy/device/vehicles/{vehicleId}/assignment", (string vehicleId) =>
        {
            lock (state.Gate) return Release(state, vehicleId) ? Results.NoContent() : Results.NotFound();
        });

        // Loading plan: an item moves to another vehicle or into the pool the client names, which is
        // kept as a vehicle of its own (type "Pool") so that it can be opened like one.
        var items = Collections.Info("beladung/items");
        api.MapPut("/beladung/items/{id:guid}", async (string id, HttpRequest r) => Collections.Update(state, items, id, await Json.ReadObjectAsync(r), replace: false));
        api.MapPost("/beladung/items/{id}/move_to_pool", (string id, string pool_id) =>
        {
            if (Collections.Find(state, fahrzeug, pool_id) is null)
                Collections.Create(state, fahrzeug, new JsonObject { ["fahrzeug_id"] = pool_id, ["fahrzeug_typ"] = "Pool", ["fahrzeug_kennung"] = "Pool", ["fahrzeug_aktiv"] = true });
            return Collections.Update(state, items, id, new JsonObject { ["fahrzeug_id"] = pool_id }, replace: false);
        });
        api.MapPost("/beladung/items/{id}/move", async (string id, HttpRequest r) =>
        {
            var target = Json.Text((await Json.ReadObjectAsync(r))["ziel_fahrzeug_id"]);
            return target is null || Collections.Find(state, fahrzeug, target) is null ? Results.NotFound()
                : Collections.Update(state, items, id, new JsonObject { ["fahrzeug_id"] = target }, replace: false);
        });

        // The vehicle tableau: the last state each vehicle's FireBuddy device reported, filtered by the query's fields.
        var tableau = new CollectionInfo("api/v1/vehicle-tableau", "vehicle_id", IdKind.Text);
        api.MapGet("/api/v1/vehicle-tableau", (HttpRequest r) =>
        {
            var rows = Collections.List(state, tableau, r.Query);
            return Results.Json(new JsonObject { ["items"] = new JsonArray([.. rows]), ["count"] = rows.Count });
        });

        // The logbook: nur_aktiv=true leaves out cancelled entries; the newest come first.
        api.MapGet("/fahrtenbuch/fahrzeug/{id}", (string id, bool? nur_aktiv) => Results.Json(Entries(state, id, includeStorno: nur_aktiv != true)));
        // A new entry starts where the newest active one ended, with its destination.
        api.MapGet("/fahrtenbuch/fahrzeug/{id}/defaults", (string id) =>
        {
            var latest = Entries(state, id, includeStorno: false).FirstOrDefault();
            return Results.Json(new JsonObject
            {
                ["latest_kilometer_ende"] = latest?["kilometer_ende"]?.DeepClone() ?? 0,
                ["fahrtziel"] = latest?["fahrtziel"]?.DeepClone() ?? "",
                ["einsatz_id"] = latest?["einsatz_id"]?.DeepClone(),
                ["einsatz_snapshot"] = latest?["einsatz_snapshot"]?.DeepClone(),
            });
        });
        // Drivers: the members with a driving licence of class C (FSCHEIN in their licence records).
        api.MapGet("/fahrtenbuch/maschinisten", () => Results.Json(state.Users()
            .Select(m => (Member: m, Klasse: Values(m, "FSCHEIN").FirstOrDefault(k => k.Contains('C'))))
            .Where(d => d.Klasse is not null)
            .Select(d => new JsonObject
            {
                ["mitglied_id"] = Json.Field(d.Member, "mitglied_id"),
                ["anzeigename"] = $"{Json.Field(d.Member, "VORNAME") ?? Json.Field(d.Member, "vorname")} {Json.Field(d.Member, "NACHNAME") ?? Json.Field(d.Member, "nachname")}".Trim(),
                ["fuehrerschein"] = d.Klasse,
            }).ToList()));
        api.MapPost("/fahrtenbuch", async (HttpRequest r) => Results.Json(CreateEntry(state, await Json.ReadObjectAsync(r), null), statusCode: 201));
        api.MapPost("/fahrtenbuch/{id}/storno", async (string id, HttpRequest r) =>
            Storno(state, id, await Json.ReadObjectAsync(r)) is { } entry ? Results.Json(entry) : Results.Conflict(new { detail = "Eintrag nicht gefunden oder bereits storniert." }));
        // A correction cancels the entry and records the corrected values as a new entry pointing back to it.
        api.MapPost("/fahrtenbuch/{id}/korrektur", async (string id, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            body["storno_grund"] ??= "Korrektur";
            if (Storno(state, id, body) is not { } old) return Results.Conflict(new { detail = "Eintrag nicht gefunden oder bereits storniert." });
            foreach (var field in new[] { "storno_grund", "storniert_by" }) body.Remove(field);
            body["fahrzeug_id"] = old["fahrzeug_id"]?.DeepClone();
            return Results.Json(CreateEntry(state, body, id), statusCode: 201);
        });

        // The export is kept under its file name until the client downloads it.
        var exports = new Dictionary<string, byte[]>();
        api.MapPost("/fahrtenbuch/fahrzeug/{id}/export/pdf", (string id, bool? include_storno) =>
        {
            var vehicle = Collections.Find(state, fahrzeug, id);
            var lines = new List<string> { $"Fahrtenbuch {Json.Text(vehicle?["fahrzeug_typ"])} {Json.Text(vehicle?["fahrzeug_kennung"])} ({Json.Text(vehicle?["fahrzeug_kennzeichen"])})", "" };
            foreach (var e in Entries(state, id, include_storno == true).AsEnumerable().Reverse())
                lines.Add(string.Join("  ", DateTime.TryParse(Json.Text(e["datum_uhrzeit"]), CultureInfo.InvariantCulture, out var d) ? d.ToString("dd.MM.yyyy") : "",
                    Json.Text(e["uhrzeit_start"]), Json.Text(e["kilometer_beginn"]) + "-" + Json.Text(e["kilometer_ende"]) + " km", Json.Text(e["gefahrene_kilometer"]) + " km",
                    Json.Text(e["zweck"]), Json.Text(e["fahrtziel"]), Json.Text(e["fahrer_name_snapshot"]), Json.Text(e["is_storniert"]) == "true" ? "STORNIERT: " + Json.Text(e["storno_grund"]) : ""));
            var name = $"Fahrtenbuch_{Json.Text(vehicle?["fahrzeug_kennung"]) ?? id}_{DateTime.Now:yyyyMMddHHmmss}.pdf".Replace('/', '-').Replace(' ', '_');
            lock (exports) exports[name] = IncidentRoutes.Pdf(lines);
            return vehicle is null ? Results.NotFound() : Results.Json(new JsonObject { ["filename"] = name, ["download_url"] = null });
        });
        api.MapGet("/fahrtenbuch/export/{name}", (string name) =>
        {
            lock (exports) return exports.TryGetValue(name, out var pdf) ? Results.File(pdf, "application/pdf", name) : Results.NotFound();
        });
    }

    private static JsonObject? Find(ServerState state, CollectionInfo c, Func<JsonObject, bool> match)
    {
        lock (state.Gate) return (JsonObject?)state.Collection(c.Route).FirstOrDefault(match)?.DeepClone();
    }

    /// <summary>Every value named <paramref name="name"/> (any case) anywhere in the object, as text.</summary>
    private static IEnumerable<string> Values(JsonNode? node, string name) => node switch
    {
        JsonObject o => o.SelectMany(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase) && Json.Text(p.Value) is { } text ? [text] : Values(p.Value, name)),
        JsonArray a => a.SelectMany(item => Values(item, name)),
        _ => [],
    };

    private static bool Release(ServerState state, string vehicleId)
    {
        var held = state.Collection("api/v1/mobile/firebuddy/device/pending").Where(d => Json.Text(d["fahrzeugId"]) == vehicleId).ToList();
        foreach (var device in held)
            (device["status"], device["fahrzeugId"], device["confirmedAtUtc"]) = ("pending", null, null);
        return held.Count > 0;
    }

    internal static List<string?> Drivers(ServerState state, string fahrzeugId)
    {
        lock (state.Gate)
            return state.Collection("fahrzeug-maschinisten").Where(d => Json.Text(d["fahrzeug_id"]) == fahrzeugId).Select(d => Json.Text(d["mitglied_id"])).ToList();
    }

    private static List<JsonObject> Entries(ServerState state, string fahrzeugId, bool includeStorno)
    {
        lock (state.Gate)
            return state.Collection(Fahrtenbuch.Route)
                .Where(e => Json.Text(e["fahrzeug_id"]) == fahrzeugId && (includeStorno || Json.Text(e["is_storniert"]) != "true"))
                .OrderByDescending(e => Json.Text(e["datum_uhrzeit"])).ThenByDescending(e => Json.Text(e["uhrzeit_start"])).ThenByDescending(e => Json.Text(e["created_at"]))
                .Select(e => (JsonObject)e.DeepClone()).ToList();
    }

    private static JsonObject CreateEntry(ServerState state, JsonObject body, string? korrekturVon)
    {
        body["eintrag_id"] = null;
        body["gefahrene_kilometer"] = Math.Max(0, (int?)body["kilometer_ende"] - (int?)body["kilometer_beginn"] ?? 0);
        body["is_storniert"] = false;
        body["korrektur_von_eintrag_id"] = korrekturVon;
        body["created_at"] = DateTime.UtcNow.ToString("O");
        return Collections.Create(state, Fahrtenbuch, body);
    }

    private static JsonObject? Storno(ServerState state, string id, JsonObject body)
    {
        lock (state.Gate)
        {
            var entry = state.Collection(Fahrtenbuch.Route).FirstOrDefault(e => Json.Text(e["eintrag_id"]) == id);
            if (entry is null || Json.Text(entry["is_storniert"]) == "true") return null;
            entry["is_storniert"] = true;
            entry["storniert_at"] = DateTime.UtcNow.ToString("O");
            entry["storniert_by"] = body["storniert_by"]?.DeepClone();
            entry["storno_grund"] = body["storno_grund"]?.DeepClone();
            return (JsonObject)entry.DeepClone();
        }
    }

}
