// Stand-in for the FireDB server: messaging to groups (api/v1/platform/messaging). The function
// groups a message can go to are the member groups (mitglied_gruppen) with their members; a group
// message is delivered into the message service's inbox (8011) of each member of its groups.
using System.Text.Json.Nodes;

namespace FireDB.Server;

public static class CommunicationRoutes
{
    private const string Messaging = "/api/v1/platform/messaging";

    public static void MapCommunication(this IEndpointRouteBuilder api, ServerState state)
    {
        api.MapGet(Messaging + "/function-groups", () =>
        {
            lock (state.Gate) return Results.Json(state.Collection("mitglied_gruppen").Select(Group).ToList());
        });
        api.MapGet(Messaging + "/function-groups/{id}/resolve", (string id) =>
        {
            lock (state.Gate)
                return FindGroup(state, id) is { } g ? Results.Json(Group(g)) : Results.NotFound();
        });
        api.MapPost(Messaging + "/messages", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            var sender = ShellRoutes.CurrentUser(state, r);
            var text = Json.Text(body["bodyText"])?.Trim();
            if (sender is null) return Results.Unauthorized();
            if (string.IsNullOrEmpty(text)) return Results.Json(new { detail = "Nachrichtentext fehlt." }, statusCode: 422);
            var recipients = new List<string>();
            lock (state.Gate)
            {
                foreach (var id in body["functionGroupIds"]?.AsArray().Select(Json.Text) ?? [])
                    recipients.AddRange(MemberIds(FindGroup(state, id ?? "")));
                recipients.AddRange(body["recipientIds"]?.AsArray().Select(Json.Text).OfType<string>() ?? []);
            }
            var senderId = Json.Field(sender, "mitglied_id");
            foreach (var id in recipients.Distinct(StringComparer.OrdinalIgnoreCase))
                MessageRoutes.Add(state, Json.Text(body["subject"]) ?? "", text, sender, senderId, state.FindUserById(id), id);
            body["messageId"] = Guid.NewGuid().ToString("D");
            body["senderUserId"] = senderId;
            body["createdAtUtc"] = DateTimeOffset.UtcNow;
            body["status"] = "delivered";
            body["recipients"] = new JsonArray();
            return Results.Json(body, statusCode: 201);
        });
    }

    private static JsonObject? FindGroup(ServerState state, string id) =>
        state.Collection("mitglied_gruppen").FirstOrDefault(g => string.Equals(Json.Text(g["gruppe_id"]), id, StringComparison.OrdinalIgnoreCase));

    private static List<string> MemberIds(JsonObject? group) =>
        group?["mitglied_ids"] is JsonArray ids ? ids.Select(Json.Text).OfType<string>().ToList() : [];

    private static object Group(JsonObject g) => new
    {
        groupId = Json.Text(g["gruppe_id"]),
        displayName = Json.Text(g["name"]),
        memberCount = MemberIds(g).Count,
    };
}
