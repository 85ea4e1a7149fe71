// Stand-in for the FireDB server: the breathing protection routes that compute from the plain
// collections: creation of a component that refuses a barcode already held, and the move to the pool
// and to a vehicle (each view sends it in its own field), and mounting and unmounting a set's components. The look-up by barcode and the next id are in ShellRoutes.
using System.Text.Json.Nodes;

namespace FireDB.Server;

public static class BreathingProtectionRoutes
{
    /// <summary>Each component's collection and the field its barcode stands in.</summary>
    public static readonly Dictionary<string, string> Barcodes = new()
    {
        ["flasche"] = "flaschebarcode", ["grundgeraet"] = "grundgeraetbarcode", ["lungenautomat"] = "lungenautomatbarcode",
        ["pamaske"] = "pa_maskebarcode", ["pa_geraet"] = "pageraetbarcode",
    };

    public static void MapBreathingProtection(this IEndpointRouteBuilder api, ServerState state)
    {
        foreach (var (route, barcodeField) in Barcodes)
        {
            var c = Collections.Info(route);
            api.MapPost("/" + route, async (HttpRequest r) =>
            {
                var body = await Json.ReadObjectAsync(r);
                lock (state.Gate)
                    if (Json.Text(body[barcodeField]) is { Length: > 0 } code
                        && state.Collection(route).Any(o => string.Equals(Json.Text(o[barcodeField]), code, StringComparison.OrdinalIgnoreCase)))
                        return Results.Json(new { detail = $"Barcode {code} ist bereits vergeben." }, statusCode: 409);
                body["aktiv"] ??= true;
                body["zugewiesen_zu"] ??= "pool";
                return Results.Json(Collections.Create(state, c, body), statusCode: 201);
            }).WithOrder(-1);
            // PUT keeps what the update DTO does not carry (aktiv) or leaves empty (a mask's assignment).
            api.MapPut($"/{route}/{{id}}", async (string id, HttpRequest r) =>
            {
                var body = await Json.ReadObjectAsync(r);
                if (body["zugewiesen_zu"] is null) body.Remove("zugewiesen_zu");
                return Collections.Update(state, c, id, body, replace: false);
            }).WithOrder(-1);
            // "übernehmen": "pool" (cylinders) and "status": "pool" (demand valves) move to the pool as "zugewiesen_zu" does;
            // "fahrzeug" (the vehicle assignment's cards) assigns to that vehicle or the pool.
            api.MapPatch($"/{route}/{{id}}", async (string id, HttpRequest r) =>
            {
                var body = await Json.ReadObjectAsync(r);
                if ((Json.Text(body["übernehmen"] ?? body["status"]) is "pool" ? "pool" : Json.Text(body["fahrzeug"])) is { } to) body["zugewiesen_zu"] = to;
                foreach (var field in new[] { "übernehmen", "status", "fahrzeug" }) body.Remove(field);
                return Collections.Update(state, c, id, body, replace: false);
            }).WithOrder(-1);
        }

        // A mask that a recorded use names is not deleted but marked used up (aktiv false), as the mask view reads it.
        api.MapDelete("/pamaske/{id}", (string id) =>
        {
            lock (state.Gate)
            {
                if (!state.Collection("nutzung_pa_geraet").Any(u => Json.Text(u["pa_maske_id"]) == id))
                    return Collections.Delete(state, Collections.Info("pamaske"), id) ? Results.NoContent() : Results.NotFound();
                Collections.Update(state, Collections.Info("pamaske"), id, new JsonObject { ["aktiv"] = false }, replace: false);
                return Results.Json(new { detail = $"PA-Maske {id} ist in Nutzungen referenziert und wurde deaktiviert." });
            }
        }).WithOrder(-1);

        // A set's components: mount sets the ids (and the set's fields) sent, unmount clears one component or "all".
        var sets = Collections.Info("pa_geraet");
        api.MapPost("/pa_geraet/{id}/mount", async (string id, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            foreach (var (key, value) in body.ToList())
                if (value is null) body.Remove(key);
            return Collections.Update(state, sets, id, body, replace: false);
        });
        api.MapPost("/pa_geraet/{id}/unmount", async (string id, HttpRequest r) =>
        {
            var component = Json.Text((await Json.ReadObjectAsync(r))["component"]);
            var cleared = new JsonObject();
            foreach (var name in new[] { "flasche", "grundgeraet", "lungenautomat" }.Where(n => component is "all" || component == n))
                cleared[name + "_id"] = null;
            return cleared.Count == 0 ? Results.Json(new { detail = $"Unbekannter Bestandteil {component}." }, statusCode: 400)
                : Collections.Update(state, sets, id, cleared, replace: false);
        });

        // Usage at an incident or duty: the record names the incident's or duty's number, the wearer's
        // name and the parts the set holds now; the history lists the newest first; the export is an XLSX.
        var uses = Collections.Info("nutzung_pa_geraet");
        api.MapPost("/nutzung_pa_geraet", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            JsonObject? Find(string route, string? id) =>
                id is null ? null : state.Collection(route).FirstOrDefault(o => Json.Text(o[Collections.Info(route).IdField]) == id);
            int? Int(JsonNode? node) => int.TryParse(Json.Text(node), out var n) ? n : null;
            lock (state.Gate)
            {
                var einsatz = Find("einsatz", Json.Text(body["einsatz_id"]));
                var dienst = Find("dienst", Json.Text(body["dienst_id"]));
                var set = Find("pa_geraet", Json.Text(body["pageraet_id"]));
                var wearer = state.FindUserById(Json.Text(body["mitgliedUuid"]));
                return Results.Json(Collections.Create(state, uses, new JsonObject
                {
                    ["einsatz_id"] = body["einsatz_id"]?.DeepClone(), ["einsatznummer"] = Json.Text(einsatz?["einsatznummer"]) ?? Json.Text(body["einsatzstring"]),
                    ["dienst_id"] = body["dienst_id"]?.DeepClone(), ["dienstnummer"] = Json.Text(dienst?["dienstnummer"]) ?? Json.Text(body["dienststring"]),
                    ["mitglied_id"] = body["mitgliedUuid"]?.DeepClone(),
                    ["mitgliedvorname"] = Json.Field(wearer, "mitgliedvorname"), ["mitgliednachname"] = Json.Field(wearer, "mitgliednachname") ?? Json.Field(wearer, "display_name"),
                    ["pageraet_id"] = Int(body["pageraet_id"]), ["pa_maske_id"] = Int(body["pamaske_id"]),
                    ["flaschen_id"] = Int(set?["flasche_id"]), ["lungenautomat_id"] = Int(set?["lungenautomat_id"]), ["grundgeraet_id"] = Int(set?["grundgeraet_id"]),
                    ["created_at"] = DateTime.UtcNow,
                }), statusCode: 201);
            }
        }).WithOrder(-1);
        api.MapGet("/nutzung_pa_geraet", (HttpRequest r) => Results.Json(History(state, uses, r.Query))).WithOrder(-1);
        api.MapGet("/nutzung_pa_geraet/export.xlsx", (HttpRequest r) =>
        {
            string[] columns = ["nutzung_pa_geraet_id", "created_at", "einsatznummer", "dienstnummer", "mitgliednachname", "mitgliedvorname", "pageraet_id", "pa_maske_id", "flaschen_id", "lungenautomat_id", "grundgeraet_id"];
            var rows = History(state, uses, r.Query).Select(o => columns.Select(c => o[c] is JsonValue v && v.TryGetValue<DateTime>(out var at) ? at.ToString("dd.MM.yyyy HH:mm") : Json.Text(o[c]) ?? ""));
            return Results.File(Xlsx.Write([columns, .. rows]), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "nutzung_pa_geraet.xlsx");
        });
    }

    /// <summary>The usage records that match the query's fields, newest first, at most limit of them.</summary>
    private static IEnumerable<JsonObject> History(ServerState state, CollectionInfo uses, IQueryCollection query) =>
        Collections.List(state, uses, new QueryCollection(query.Where(q => q.Key != "limit").ToDictionary(q => q.Key, q => q.Value)))
            .OrderByDescending(o => o["created_at"]?.ToJsonString()).ThenByDescending(o => (int?)o["nutzung_pa_geraet_id"])
            .Take(int.TryParse(query["limit"], out var limit) ? limit : int.MaxValue);
}
