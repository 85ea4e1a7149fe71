// Stand-in for the FireDB server: messaging to groups (api/v1/platform/messaging). The function
// groups a message can go to are the member groups (mitglied_gruppen) with their members; a group
// message is delivered into the message service's inbox (8011) of each member of its groups. The media
// portal's press reports (api/v1/media-portal) are kept with the preview image they are posted with.
// Incident media (api/v1/mobile/media): the mobile side's uploads (multipart: metadata and file) are
// kept with their bytes, size and SHA-256, listed by the view's filters and downloaded.
using System.Security.Cryptography;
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
            var form = r.HasFormContentType ? await r.ReadFormAsync() : null;   // a message with a photo: its JSON part and the file
            var body = form is null ? await Json.ReadObjectAsync(r) : JsonNode.Parse(form["message"].ToString()) as JsonObject ?? new JsonObject();
            var sender = ShellRoutes.CurrentUser(state, r);
            var text = Json.Text(body["bodyText"])?.Trim();
            if (sender is null && !IncidentCommandRoutes.IsDevice(state, r)) return Results.Unauthorized();   // a user, or a FireBuddy device by its header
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
            return Results.Json(IncidentCommandRoutes.Keep(state, r, body, form?.Files["file"]), statusCode: 201);
        });
        // A press report the media portal posts keeps its image ("preview", base64) under its preview_media_id (a new one if it has none); the view loads it as the report's preview.
        api.MapPost("/api/v1/media-portal/publications", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            lock (state.Gate)
            {
                if (Json.Text(body["preview"]) is { Length: > 0 } image)
                {
                    body["preview_media_id"] ??= Guid.NewGuid().ToString("D");
                    state.Collection("api/v1/media-portal/media").Add(new JsonObject { ["id"] = Json.Text(body["preview_media_id"]), ["content"] = image });
                }
                body.Remove("preview");
                return Results.Json(Collections.Create(state, Collections.Info("api/v1/media-portal/publications"), body), statusCode: 201);
            }
        }).WithOrder(-1);
        api.MapGet("/api/v1/media-portal/media/{id}/preview", (string id) =>
        {
            lock (state.Gate)
                return state.Collection("api/v1/media-portal/media").FirstOrDefault(m => Json.Text(m["id"]) == id) is { } m
                    ? Results.File(Convert.FromBase64String(Json.Text(m["content"])!), "application/octet-stream") : Results.NotFound();
        });
    }

    private const string Media = "/api/v1/mobile/media";
    private static readonly string[] MediaTypes = ["photo", "video", "audio"];

    public static void MapIncidentMedia(this IEndpointRouteBuilder api, ServerState state)
    {
        api.MapPost(Media, async (HttpRequest r) =>
        {
            var form = await r.ReadFormAsync();
            var meta = JsonNode.Parse(form["metadata"].ToString() is { Length: > 0 } m ? m : "{}") as JsonObject ?? new JsonObject();
            if (form.Files["file"] is not { Length: > 0 } file || string.IsNullOrWhiteSpace(Json.Text(meta["einsatznummer"])))
                return Results.Json(new { detail = "Einsatznummer und Datei sind erforderlich." }, statusCode: 422);
            using var content = new MemoryStream();
            await file.CopyToAsync(content);
            var id = Guid.NewGuid().ToString("D");
            var type = Json.Text(meta["mediaType"]) ?? "0";
            meta["mediaId"] = id;
            meta["mediaType"] = int.TryParse(type, out var n) ? n : Array.IndexOf(MediaTypes, type.ToLowerInvariant());
            meta["sizeBytes"] = content.Length;
            meta["sha256"] = Convert.ToHexStringLower(SHA256.HashData(content.ToArray()));
            meta["storedFilename"] = id + Path.GetExtension(file.FileName);
            meta["uploadedAtUtc"] = DateTimeOffset.UtcNow;
            meta["syncState"] = "synced";
            meta["downloadUrl"] = $"api/v1/mobile/media/{id}/download";
            lock (state.Gate)
            {
                state.Collection("api/v1/mobile/media").Add(meta);
                state.Collection("api/v1/mobile/media/files").Add(new JsonObject { ["mediaId"] = id, ["content"] = Convert.ToBase64String(content.ToArray()) });
            }
            return Results.Json(new { mediaId = id, clientMediaId = Json.Text(meta["clientMediaId"]), einsatznummer = Json.Text(meta["einsatznummer"]), status = "synced", uploadedAtUtc = meta["uploadedAtUtc"]!.DeepClone() }, statusCode: 201);
        });
        // The media newest first, of an einsatz, a source (source app or client), a media type, a vehicle (__none__: none) and a capture span.
        api.MapGet(Media, (string? einsatznummer, string? source_app, string? media_type, string? fahrzeug_id, DateTimeOffset? date_from, DateTimeOffset? date_to, int? limit, int? offset) =>
        {
            bool Is(string? value, string? wanted) => wanted is null || string.Equals(value ?? "__none__", wanted, StringComparison.OrdinalIgnoreCase);
            lock (state.Gate)
                return Results.Json(state.Collection("api/v1/mobile/media")
                    .Where(m => Is(Json.Text(m["einsatznummer"]), einsatznummer) && Is(Json.Text(m["sourceApp"]) ?? Json.Text(m["clientId"]), source_app)
                        && Is(MediaTypes.ElementAtOrDefault((int)m["mediaType"]!), media_type) && Is(Json.Text(m["fahrzeugId"]), fahrzeug_id))
                    .Select(m => (Media: m, Captured: DateTimeOffset.TryParse(Json.Text(m["capturedAtUtc"]), out var c) ? c : DateTimeOffset.MinValue))
                    .Where(m => (date_from is null || m.Captured >= date_from) && (date_to is null || m.Captured <= date_to))
                    .OrderByDescending(m => m.Captured).Skip(offset ?? 0).Take(limit ?? int.MaxValue).Select(m => m.Media.DeepClone()).ToList());
        });
        api.MapGet(Media + "/{id}/download", (string id) =>
        {
            lock (state.Gate)
                return state.Collection("api/v1/mobile/media/files").FirstOrDefault(f => Json.Text(f["mediaId"]) == id) is { } f
                    && state.Collection("api/v1/mobile/media").First(m => Json.Text(m["mediaId"]) == id) is var m
                    ? Results.File(Convert.FromBase64String(Json.Text(f["content"])!), Json.Text(m["contentType"]) ?? "application/octet-stream", Json.Text(m["originalFilename"]))
                    : Results.NotFound();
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
