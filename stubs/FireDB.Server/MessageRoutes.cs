// Stand-in for the FireDB server: the message service (port 8011) the app's MessageHttpService
// calls: send, inbox, last-unread, message, ack, delete, receipts, receipts/clear.
using System.Text.Json.Nodes;

namespace FireDB.Server;

public static class MessageRoutes
{
    public static void MapMessages(this IEndpointRouteBuilder msg, ServerState state)
    {
        msg.MapPost("/send", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            var subject = Json.Text(body["subject"])?.Trim();
            var text = Json.Text(body["body"])?.Trim();
            var sender = state.FindUserById(Json.Text(body["sender_uuid"]));
            var recipient = state.FindUserById(Json.Text(body["recipient_uuid"]));
            if (!Guid.TryParse(Json.Text(body["sender_uuid"]), out _) || string.IsNullOrEmpty(subject) || string.IsNullOrEmpty(text)
                || (recipient is null && Json.Text(body["recipient_id_int"]) is null && !Guid.TryParse(Json.Text(body["recipient_uuid"]), out _)))
                return Results.Json(new { detail = "Absender, Empfänger, Betreff und Text sind erforderlich." }, statusCode: 422);
            var message = Add(state, subject, text, sender, Json.Text(body["sender_uuid"]), recipient, Json.Text(body["recipient_uuid"]));
            lock (state.Gate) message["recipient_id_int"] = body["recipient_id_int"]?.DeepClone();
            return Results.Json(message.DeepClone(), statusCode: 201);
        });

        msg.MapGet("/inbox/{me}", (string me) => Results.Json(Inbox(state, me).Select(m => m.DeepClone()).ToList()));
        // Newest unread message of the recipient, or JSON null.
        msg.MapGet("/last-unread/{me}", (string me) =>
            Json.Body(Inbox(state, me).LastOrDefault(m => Json.Text(m["is_read"]) != "true")?.DeepClone()));
        msg.MapGet("/message/{id:long}", (long id) => Find(state, id) is { } m ? Results.Json(m.DeepClone()) : Results.NotFound());

        msg.MapPost("/ack/{id:long}/{me}", (long id, string me) =>
        {
            lock (state.Gate)
            {
                if (Find(state, id) is not { } m) return Results.NotFound();
                if (Json.Text(m["is_read"]) != "true")
                {
                    m["is_read"] = true;
                    m["read_at"] = DateTime.UtcNow;
                    m["read_by"] = me;
                }
                return Results.Json(m.DeepClone());
            }
        });
        msg.MapPost("/delete/{id:long}/{me}", (long id, string me) =>
        {
            lock (state.Gate)
            {
                if (Find(state, id) is not { } m || !Same(m["recipient_uuid"], me)) return Results.NotFound();
                m["deleted"] = true;
                return Results.NoContent();
            }
        });

        // Read receipts: the messages the sender sent, with their read time (null while unread).
        msg.MapGet("/receipts/{me}", (string me) =>
        {
            lock (state.Gate)
                return Results.Json(state.Messages.Where(m => Same(m["sender_uuid"], me) && Json.Text(m["receipt_cleared"]) != "true")
                    .Select(m => new
                    {
                        message_id = (long)m["message_id"]!,
                        recipient_uuid = Guid.TryParse(Json.Text(m["recipient_uuid"]), out var g) ? g : Guid.Empty,
                        subject = Json.Text(m["subject"]),
                        recipient_name = Json.Text(m["recipient_name"]),
                        read_at = m["read_at"]?.DeepClone(),
                    }).ToList());
        });
        msg.MapPost("/receipts/clear/{sender}", (string sender) =>
        {
            lock (state.Gate)
                foreach (var m in state.Messages.Where(m => Same(m["sender_uuid"], sender)))
                    m["receipt_cleared"] = true;
            return Results.NoContent();
        });
    }

    /// <summary>Keeps a new message from the sender to the recipient, unread.</summary>
    public static JsonObject Add(ServerState state, string subject, string text, JsonObject? sender, string? senderId, JsonObject? recipient, string? recipientId)
    {
        lock (state.Gate)
        {
            var message = new JsonObject
            {
                ["message_id"] = state.Messages.Count + 1L,
                ["subject"] = subject,
                ["body"] = text,
                ["sender_uuid"] = senderId,
                ["sender_name"] = sender is null ? null : ShellRoutes.DisplayName(sender),
                ["recipient_uuid"] = recipientId,
                ["recipient_id_int"] = null,
                ["recipient_name"] = recipient is null ? null : ShellRoutes.DisplayName(recipient),
                ["created_at"] = DateTime.UtcNow,
                ["is_read"] = false,
                ["read_at"] = null,
                ["read_by"] = null,
                ["deleted"] = false,
                ["receipt_cleared"] = false,
            };
            state.Messages.Add(message);
            return message;
        }
    }

    private static List<JsonObject> Inbox(ServerState state, string me)
    {
        lock (state.Gate)
            return state.Messages.Where(m => Same(m["recipient_uuid"], me) && Json.Text(m["deleted"]) != "true").ToList();
    }

    private static JsonObject? Find(ServerState state, long id)
    {
        lock (state.Gate) return state.Messages.FirstOrDefault(m => (long)m["message_id"]! == id);
    }

    private static bool Same(JsonNode? node, string id) => string.Equals(Json.Text(node), id, StringComparison.OrdinalIgnoreCase);
}
