// Stand-in for the FireDB server: the incident area's routes that compute from what is stored:
// the participations in incidents (einsatzteilnahmen) with the member's name and the vehicle's type,
// kept one per member and incident (upsert), and the incidents a member took part in.
using System.Text.Json.Nodes;

namespace FireDB.Server;

public static class IncidentRoutes
{
    private const string Teilnahmen = "einsatzteilnahmen";

    public static void MapIncidents(this IEndpointRouteBuilder api, ServerState state)
    {
        api.MapGet("/einsatzteilnahmen", (string? einsatznummer) => Results.Json(Rows(state, einsatznummer)));

        // One participation per member and incident: a new one or a changed one counts 1, the same again 0.
        api.MapPost("/einsatzteilnahmen", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            lock (state.Gate)
            {
                var list = state.Collection(Teilnahmen);
                var old = list.FirstOrDefault(t => Json.Text(t["einsatznummer"]) == Json.Text(body["einsatznummer"])
                    && string.Equals(Json.Text(t["mitglied_id"]), Json.Text(body["mitglied_id"]), StringComparison.OrdinalIgnoreCase));
                if (old is not null && old.ToJsonString() == body.ToJsonString()) return Results.Json(0);
                if (old is not null) list.Remove(old);
                list.Add(body);
                return Results.Json(1);
            }
        });

        api.MapGet("/einsatzteilnahmen/einsaetze", (string? mitglied_id) =>
        {
            lock (state.Gate)
            {
                var nummern = state.Collection(Teilnahmen).Where(t => string.Equals(Json.Text(t["mitglied_id"]), mitglied_id, StringComparison.OrdinalIgnoreCase))
                    .Select(t => Json.Text(t["einsatznummer"])).ToHashSet();
                return Results.Json(state.Collection("einsatz").Where(e => nummern.Contains(Json.Text(e["einsatznummer"]))).Select(e => e.DeepClone()).ToList());
            }
        });
    }

    /// <summary>The participations of one incident, each with the member's names and the vehicle's type.</summary>
    public static List<JsonObject> Rows(ServerState state, string? einsatznummer)
    {
        lock (state.Gate)
            return state.Collection(Teilnahmen).Where(t => Json.Text(t["einsatznummer"]) == einsatznummer).Select(t =>
            {
                var member = state.FindUserById(Json.Text(t["mitglied_id"]));
                var fahrzeug = state.Collection("fahrzeug").FirstOrDefault(f => Json.Text(f["fahrzeug_kennung"]) is { } k && k == Json.Text(t["fahrzeug_kennung"]));
                var row = (JsonObject)t.DeepClone();
                row["mitglied_vorname"] = Json.Field(member, "VORNAME") ?? Json.Field(member, "display_name");
                row["mitglied_nachname"] = Json.Field(member, "NACHNAME") ?? "";
                row["fahrzeug_typ"] = Json.Text(fahrzeug?["fahrzeug_typ"]) ?? "";
                row["fahrzeug_kennung"] ??= "";
                return row;
            }).ToList();
    }
}
