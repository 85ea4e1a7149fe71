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

        // The models the catalogue names for one maker, each once, sorted.
        api.MapGet("/schutz/katalog/modelle", (string? hersteller) =>
        {
            lock (state.Gate)
                return Results.Json(state.Collection("schutz/katalog")
                    .Where(o => string.Equals(Json.Field(o, "hersteller"), hersteller, StringComparison.OrdinalIgnoreCase))
                    .Select(o => Json.Field(o, "modell")).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).Order().ToList());
        });
    }

    /// <summary>The item of a collection with this barcode, or 404.</summary>
    public static IResult ByBarcode(ServerState state, string route, string code)
    {
        lock (state.Gate)
            return state.Collection(route).FirstOrDefault(o => string.Equals(Json.Text(o["barcode"]), code, StringComparison.OrdinalIgnoreCase)) is { } o
                ? Results.Json(o.DeepClone()) : Results.NotFound();
    }
}
