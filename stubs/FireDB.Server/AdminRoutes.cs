// Stand-in for the FireDB server: the admin tiles' routes that compute from the plain collections:
// the Einsätze with KoAtEx records and their participants, the drinks orders not yet invoiced
// (invoice picker), the short vehicle list, the members' station readiness, the QUAVIVEL scope mode and
// the shift planning change feed, unread notifications, inbox counts and exchange boxes.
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

        api.MapGet("/api/v1/access/organization/readiness", () => Results.Json(Readiness(state)));
        // The QUAVIVEL scope mode (Disabled until an administrator sets Observe or Enforced); no denials are counted here.
        api.MapGet("/api/v1/access/quavivel-scope", () =>
        {
            lock (state.Gate)
                return Results.Json(new JsonObject
                {
                    ["mode"] = Json.Text(state.Collection("api/v1/access/quavivel-scope").FirstOrDefault()?["mode"]) ?? "Disabled",
                    ["readiness"] = Readiness(state),
                    ["observeDenialsLast24h"] = new JsonObject(),
                });
        });
        api.MapPut("/api/v1/access/quavivel-scope", async (HttpRequest r) =>
        {
            var mode = Json.Field(await Json.ReadObjectAsync(r), "mode");
            if (mode is not ("Disabled" or "Observe" or "Enforced")) return Results.Json(new { detail = "Unbekannter Modus." }, statusCode: 400);
            lock (state.Gate)
            {
                var list = state.Collection("api/v1/access/quavivel-scope");
                list.Clear();
                list.Add(new JsonObject { ["mode"] = mode });
            }
            return Results.NoContent();
        });
    }

    public static void MapShiftPlanning(this IEndpointRouteBuilder api, ServerState state)
    {
        ShiftPlanningRoutes.Map(api, state);
        api.MapGet("/api/v1/shiftplanning/notifications/unread-count", (HttpRequest r) =>
        {
            lock (state.Gate)
                return Results.Json(new { count = state.Collection("api/v1/shiftplanning/notifications").Count(n => Json.Text(n["is_read"]) != "true" && Json.Text(n["member_id"]) == Json.Field(ShellRoutes.CurrentUser(state, r), "mitglied_id")) });
        });
    }

    /// <summary>Members counted by active flag (AKTIV) and station (ortswehr_id or ORTSWEHR, valid when an Ortswehr has that id or name).</summary>
    private static JsonObject Readiness(ServerState state)
    {
        lock (state.Gate)
        {
            var stations = state.Collection("ortswehr").SelectMany(o => new[] { Json.Text(o["ortswehr_id"]), Json.Text(o["ortswehr_name"]) }).Where(x => x is not null).ToHashSet();
            var members = state.Collection("mitglied-quavivel").Select(m => (
                Active: Json.Field(m, "AKTIV") is not ("false" or "0"),
                Station: Json.Field(m, "ortswehr_id") ?? Json.Field(m, "ORTSWEHR"))).ToList();
            int missing = members.Count(m => m.Station is null), activeMissing = members.Count(m => m.Active && m.Station is null);
            int invalid = members.Count(m => m.Station is not null && !stations.Contains(m.Station));
            return new JsonObject
            {
                ["membersTotal"] = members.Count,
                ["activeMembers"] = members.Count(m => m.Active),
                ["stationAssigned"] = members.Count - missing,
                ["stationMissing"] = missing,
                ["activeStationMissing"] = activeMissing,
                ["stationInvalid"] = invalid,
                ["readyFor037B"] = activeMissing == 0 && invalid == 0,
            };
        }
    }
}
