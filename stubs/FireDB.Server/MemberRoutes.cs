// Stand-in for the FireDB server: the members' routes that check or compute: a member (mitglied-quavivel)
// is stored only with a name (NACHNAME and VORNAME of its Personenstammdaten); otherwise the plain collection.
using System.Text.Json.Nodes;

namespace FireDB.Server;

public static class MemberRoutes
{
    public static void MapMembers(this IEndpointRouteBuilder api, ServerState state)
    {
        var members = Collections.Info("mitglied-quavivel");
        // Ordered before the generic handlers of the same routes.
        api.MapPost("/mitglied-quavivel", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            return MissingName(body) ?? Results.Json(Collections.Create(state, members, body), statusCode: 201);
        }).WithOrder(-1);
        api.MapPut("/mitglied-quavivel/{id}", async (string id, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            return MissingName(body) ?? Collections.Update(state, members, id, body, replace: true);
        }).WithOrder(-1);
    }

    /// <summary>422 naming the first of NACHNAME, VORNAME that the member's Personenstammdaten leave blank.</summary>
    private static IResult? MissingName(JsonObject member)
    {
        var personal = member["records"]?["Personenstammdaten"];
        return new[] { "NACHNAME", "VORNAME" }.FirstOrDefault(f => Json.Field(personal, f) is null) is { } missing
            ? Results.Json(new { detail = $"Pflichtfeld fehlt: {missing}" }, statusCode: 422)
            : null;
    }
}
