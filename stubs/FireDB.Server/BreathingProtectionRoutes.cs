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
    }
}
