// Stand-in for the FireDB server: the admin tiles' routes that compute from the plain collections:
// the Einsätze with KoAtEx records and their participants, the drinks orders not yet invoiced
// (invoice picker) and the short vehicle list.
using System.Text.Json.Nodes;

namespace FireDB.Server;

public static class AdminRoutes
{
    public static void MapAdmin(this IEndpointRouteBuilder api, ServerState state)
    {
        // The Einsätze that KoAtEx records name, with the Einsatz's own fields.
        api.MapGet("/koatex_doku/per_einsatz", () =>
        {
            lock (state.Gate)
            {
                var ids = state.Collection("koatex_doku").Select(d => Json.Text(d["einsatz_id"])).Where(id => id is not null).ToHashSet();
                return Results.Json(state.Collection("einsatz").Where(e => ids.Contains(Json.Text(e["einsatz_id"]))).Select(e => e.DeepClone()).ToList());
            }
        });
        api.MapGet("/koatex_doku/per_einsatz/{einsatzId}/teilnehmer", (string einsatzId) =>
        {
            lock (state.Gate)
                return Results.Json(state.Collection("koatex_doku").Where(d => Json.Text(d["einsatz_id"]) == einsatzId).Select(d => d.DeepClone()).ToList());
        });

        // Orders that no invoice refers to yet.
        api.MapGet("/getraenke/rechnungen/bestellungen_for_picker", () =>
        {
            lock (state.Gate)
            {
                var invoiced = state.Collection("getraenke/rechnungen").Select(r => Json.Text(r["bestellung_id"])).ToHashSet();
                return Results.Json(state.Collection("getraenke/bestellungen").Where(b => !invoiced.Contains(Json.Text(b["bestellung_id"])))
                    .Select(b => new JsonObject { ["bestellung_id"] = b["bestellung_id"]?.DeepClone(), ["bestellnummer"] = b["bestellnummer"]?.DeepClone(), ["bestell_datum"] = b["bestell_datum"]?.DeepClone() }).ToList());
            }
        });

        // Vehicles as id, type and identifier; q searches type and identifier.
        api.MapGet("/fahrzeuge/mini", (string? q) =>
        {
            lock (state.Gate)
                return Results.Json(state.Collection("fahrzeug")
                    .Select(f => new JsonObject { ["fahrzeug_id"] = f["fahrzeug_id"]?.DeepClone(), ["fahrzeug_typ"] = f["fahrzeug_typ"]?.DeepClone(), ["fahrzeug_kennung"] = f["fahrzeug_kennung"]?.DeepClone() })
                    .Where(f => string.IsNullOrWhiteSpace(q) || $"{Json.Text(f["fahrzeug_typ"])} {Json.Text(f["fahrzeug_kennung"])}".Contains(q, StringComparison.OrdinalIgnoreCase)).ToList());
        });
    }
}
