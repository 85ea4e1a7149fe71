// Stand-in for the FireDB server: the duties' routes that compute from the plain collections:
// who took part in a duty (dienstteilnahmen: one row per duty and member, by number or id, with the
// member's names).
using System.Text.Json.Nodes;

namespace FireDB.Server;

public static class DutyRoutes
{
    public static void MapDuties(this IEndpointRouteBuilder api, ServerState state)
    {
        // Adds the member to the duty with that number; answers how many rows were added (0: already there).
        api.MapPost("/dienstteilnahmen", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            string? nummer = Json.Text(body["dienstnummer"]), mitglied = Json.Text(body["mitglied_id"]);
            lock (state.Gate)
            {
                var dienst = state.Collection("dienst").FirstOrDefault(d => Json.Text(d["dienstnummer"]) == nummer);
                if (dienst is null || string.IsNullOrWhiteSpace(mitglied))
                    return Results.Json(new { detail = $"Dienst {nummer} nicht gefunden." }, statusCode: 404);
                var rows = state.Collection("dienstteilnahmen");
                var dienstId = Json.Text(dienst["dienst_id"]);
                if (rows.Any(t => Json.Text(t["dienst_id"]) == dienstId && Json.Text(t["mitglied_id"]) == mitglied))
                    return Results.Json(0);
                rows.Add(new JsonObject { ["dienst_id"] = dienstId, ["dienstnummer"] = nummer, ["mitglied_id"] = mitglied });
                return Results.Json(1);
            }
        });

        api.MapGet("/dienstteilnahmen", (string? dienstnummer, string? dienst_id) =>
        {
            List<JsonObject> rows;
            lock (state.Gate)
                rows = state.Collection("dienstteilnahmen")
                    .Where(t => (dienstnummer is null || Json.Text(t["dienstnummer"]) == dienstnummer) && (dienst_id is null || Json.Text(t["dienst_id"]) == dienst_id))
                    .ToList();
            return Results.Json(rows.Select(t =>
            {
                var user = state.FindUserById(Json.Text(t["mitglied_id"]));
                return new
                {
                    dienst_id = Json.Text(t["dienst_id"]),
                    mitglied_id = Json.Text(t["mitglied_id"]),
                    mitgliedvorname = user is null ? "" : Json.Field(user, "VORNAME") ?? Json.Field(user, "vorname") ?? ShellRoutes.DisplayName(user),
                    mitgliednachname = user is null ? "" : Json.Field(user, "NACHNAME") ?? Json.Field(user, "nachname") ?? "",
                };
            }).ToList());
        });
    }
}
