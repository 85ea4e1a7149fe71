// Stand-in for the FireDB server: the incident-command module's (FELIS) routes that compute from
// what is stored: an incident's FELIS record (got or created by its number, changed, completed) with
// its action flags; the incident journal, where the server writes an entry for each note, ELW crew,
// feedback, change, vehicle event and completion, listed by time and exported as PDF; the vehicles'
// FMS events, from which the vehicles bound to an incident follow (status 3 and up binds, 1 or 2
// releases), with their crew details (a building plan's PDF versions: AdministrationRoutes). An incident's sections board: its sections with their leader,
// radio channel, order and the bound vehicles assigned to them (the other bound vehicles are
// unassigned), saved against the version it was read in; members searched as section leaders.
// Messaging between this FELIS instance (registered by its instance header) and the FireBuddy
// devices assigned to vehicles (a device sends by its device header): participants, the messages kept with their recipients' states
// (displayed, acknowledged, with reply) and photo attachments. The tactical map: the incident's
// position (stored with its record or its row, else where its first geotagged recording was taken; no
// geocoder is rebuilt, so an address alone is not found), its overlays kept by the PUT, the map page
// the WebViews load (static/einsatz_map.html, copied beside the server), the DV 102 catalog of the
// stored tactical signs with their uploaded PNG (fahrzeug_id empty: a mission sign); the snapshot
// render is a renderer, not rebuilt here, so it is refused with its reason.
using System.Text.Json.Nodes;

namespace FireDB.Server;

public static class IncidentCommandRoutes
{
    private const string Records = "felis/einsatz", Journal = "felis/journal", Events = "felis/fahrzeug_events", Details = "felis/fahrzeug_details";
    private static readonly string[] Editable = ["felis_einsatzschadenart", "felis_einsatzstrasse", "einsatzort", "einsatzpostleitzahl", "einsatzleiter", "einsatzlage", "einsatzinfo"];

    public static void MapIncidentCommand(this IEndpointRouteBuilder api, ServerState state)
    {
        MapSections(api, state);
        MapMessaging(api, state);
        MapTacticalMap(api, state);
        api.MapPost("/felis/einsatz/get_or_create", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            var nummer = Json.Text(body["einsatznummer"])?.Trim();
            if (string.IsNullOrEmpty(nummer)) return Results.Json(new JsonObject { ["detail"] = "einsatznummer fehlt" }, statusCode: 422);
            lock (state.Gate)
            {
                if (Record(state, nummer) is { } found) return Results.Json(found.DeepClone());
                var record = new JsonObject
                {
                    ["id"] = Guid.NewGuid().ToString("D"), ["einsatznummer"] = nummer, ["status"] = "offen",
                    ["felis_einsatzschadenart"] = body["einsatzschadenart"]?.DeepClone(), ["felis_einsatzstrasse"] = body["einsatzstrasse"]?.DeepClone(),
                    ["einsatzort"] = body["einsatzort"]?.DeepClone(), ["einsatzpostleitzahl"] = body["einsatzpostleitzahl"]?.DeepClone(),
                    ["created_at"] = DateTimeOffset.UtcNow, ["action_a_started"] = false, ["action_b_status4_seen"] = false, ["action_c_completed"] = false,
                };
                state.Collection(Records).Add(record);
                Write(state, nummer, "created", "Einsatz in FELIS angelegt.");
                return Results.Json(record.DeepClone());
            }
        });

        api.MapGet("/felis/einsatz/flags", (HttpRequest r) =>
        {
            lock (state.Gate)
                return Results.Json(r.Query["einsatznummer"].Select(n => Record(state, n)).OfType<JsonObject>().Select(o => new JsonObject
                {
                    ["einsatznummer"] = Json.Text(o["einsatznummer"]), ["action_a_started"] = o["action_a_started"]?.DeepClone(),
                    ["action_b_status4_seen"] = o["action_b_status4_seen"]?.DeepClone(), ["action_c_completed"] = o["action_c_completed"]?.DeepClone(),
                }).ToList());
        });

        api.MapGet("/felis/einsatz/{nummer}", (string nummer) => { lock (state.Gate) return Record(state, nummer) is { } o ? Results.Json(o.DeepClone()) : NotFound(nummer); });

        // Writes the changed fields into the journal, one entry for the save.
        api.MapPut("/felis/einsatz/{nummer}", async (string nummer, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            lock (state.Gate)
            {
                if (Record(state, nummer) is not { } record) return NotFound(nummer);
                var changes = Editable.Where(f => body.ContainsKey(f) && (Json.Text(body[f]) ?? "") != (Json.Text(record[f]) ?? "")).ToList();
                foreach (var f in changes) record[f] = body[f]?.DeepClone();
                record["updated_at"] = DateTimeOffset.UtcNow;
                if (changes.Count > 0) Write(state, nummer, "update", "Einsatzdaten geändert: " + string.Join(", ", changes.Select(f => $"{f}={Json.Text(record[f])}")));
                return Results.Json(record.DeepClone());
            }
        });

        api.MapPut("/felis/einsatz/{nummer}/complete", (string nummer) =>
        {
            lock (state.Gate)
            {
                if (Record(state, nummer) is not { } record) return NotFound(nummer);
                if (Bound(state, nummer).Count > 0) return Results.Json(new JsonObject { ["detail"] = "Es sind noch Fahrzeuge gebunden." }, statusCode: 409);
                record["status"] = "abgeschlossen";
                record["abgeschlossen_utc"] = DateTimeOffset.UtcNow;
                record["action_c_completed_utc"] = DateTimeOffset.UtcNow;
                record["action_c_completed"] = true;
                Write(state, nummer, "completed", "Einsatz abgeschlossen.");
                return Results.Json(record.DeepClone());
            }
        });

        api.MapGet("/felis/einsatz/{nummer}/journal", (string nummer) =>
        {
            lock (state.Gate) return Results.Json(Entries(state, nummer).Select(e => e.DeepClone()).ToList());
        });

        api.MapPost("/felis/einsatz/{nummer}/journal/manual", async (string nummer, HttpRequest r) =>
            Add(state, nummer, "manual", Json.Text((await Json.ReadObjectAsync(r))["message"])));

        api.MapPost("/felis/einsatz/{nummer}/journal/rueckmeldung", async (string nummer, HttpRequest r) =>
            Add(state, nummer, "rueckmeldung", Json.Text((await Json.ReadObjectAsync(r))["message"]) is { Length: > 0 } m ? "RÜCKMELDUNG: " + m : null));

        api.MapPost("/felis/einsatz/{nummer}/journal/elw", async (string nummer, HttpRequest r) =>
        {
            var b = await Json.ReadObjectAsync(r);
            string? Of(string f) => Json.Text(b[f])?.Trim() is { Length: > 0 } v ? v : null;
            if (Of("elw_fuehrungsassistent") is null || Of("elw_maschinist") is null)
                return Results.Json(new JsonObject { ["detail"] = "elw_fuehrungsassistent und elw_maschinist sind Pflicht." }, statusCode: 422);
            return Add(state, nummer, "elw", $"ELW-Besatzung: Führungsassistent {Of("elw_fuehrungsassistent")}, Maschinist {Of("elw_maschinist")}, " +
                $"Funker {Of("funker") ?? "-"}, Melder {Of("melder") ?? "-"}, Standort {Of("standort_elw") ?? "-"}");
        });

        api.MapGet("/felis/einsatz/{nummer}/journal/pdf", (string nummer) =>
        {
            lock (state.Gate)
            {
                if (Record(state, nummer) is null) return NotFound(nummer);
                var lines = new[] { $"Einsatzjournal {nummer}", "" }.Concat(Entries(state, nummer).Select(e => $"{Json.Text(e["event_utc"])}  [{Json.Text(e["kind"])}]  {Json.Text(e["message"])}"));
                return Results.File(IncidentRoutes.Pdf(lines), "application/pdf", $"felis_journal_{nummer}.pdf");
            }
        });

        // A vehicle's FMS event: status 3 and up marks the incident started (A), 4 and up the arrival seen (B).
        api.MapPost("/felis/einsatz/fahrzeuge/events", async (HttpRequest r) =>
        {
            var e = await Json.ReadObjectAsync(r);
            var nummer = Json.Text(e["einsatznummer"]) ?? "";
            int.TryParse(Json.Text(e["fms_status"]), out var status);
            lock (state.Gate)
            {
                if (Record(state, nummer) is not { } record) return NotFound(nummer);
                if (status is < 1 or > 9) return Results.Json(new JsonObject { ["detail"] = "fms_status muss 1 bis 9 sein." }, statusCode: 422);
                e["id"] = Guid.NewGuid().ToString("D");
                state.Collection(Events).Add(e);
                foreach (var (flag, from) in new[] { ("action_a_started", 3), ("action_b_status4_seen", 4) })
                    if (status >= from && Json.Text(record[flag]) != "true") { record[flag] = true; record[flag + "_utc"] = DateTimeOffset.UtcNow; }
                var vehicle = $"{Json.Text(e["fahrzeug_typ"])} {Json.Text(e["fahrzeug_kennung"])}";
                Write(state, nummer, Json.Text(e["event_type"]) ?? "status_change", Json.Text(e["event_type"]) == "bound_to_einsatz"
                    ? $"{vehicle} an den Einsatz gebunden (Status {status})." : $"{vehicle} Status {status}");
                return Results.Json(e.DeepClone(), statusCode: 201);
            }
        });

        api.MapGet("/felis/einsatz/{nummer}/fahrzeuge/bound", (string nummer) => { lock (state.Gate) return Results.Json(Bound(state, nummer)); });

        api.MapPut("/felis/einsatz/{nummer}/fahrzeuge/{fahrzeugId}/details", async (string nummer, string fahrzeugId, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            lock (state.Gate)
            {
                var list = state.Collection(Details);
                list.RemoveAll(d => Json.Text(d["einsatznummer"]) == nummer && Json.Text(d["fahrzeug_id"]) == fahrzeugId);
                body["einsatznummer"] = nummer;
                body["fahrzeug_id"] = fahrzeugId;
                list.Add(body);
                return Results.Json(body.DeepClone());
            }
        });
    }

    private const string SignPngs = "taktikzeichen/png";

    private static void MapTacticalMap(IEndpointRouteBuilder api, ServerState state)
    {
        api.MapGet("/static/einsatz_map.html", () => Results.File(Path.Combine(AppContext.BaseDirectory, "static", "einsatz_map.html"), "text/html; charset=utf-8"));
        api.MapGet("/felis/einsatz/{nummer}/map", (string nummer) =>
        {
            lock (state.Gate)
            {
                if (Record(state, nummer) is not { } record) return NotFound(nummer);
                var address = string.Join(", ", new[] { Json.Text(record["felis_einsatzstrasse"]), $"{Json.Text(record["einsatzpostleitzahl"])} {Json.Text(record["einsatzort"])}".Trim() }.Where(t => !string.IsNullOrWhiteSpace(t)));
                var stored = new[] { record }.Concat(state.Collection("einsatz").Where(e => Json.Text(e["einsatznummer"]) == nummer))
                    .Concat(state.Collection("api/v1/mobile/media").Where(m => Json.Text(m["einsatznummer"]) == nummer))
                    .Select(o => (Lat: Coordinate(o, "lat", "latitude"), Lon: Coordinate(o, "lon", "longitude"))).FirstOrDefault(p => p.Lat is not null && p.Lon is not null);
                return Results.Json(new JsonObject
                {
                    ["found"] = stored.Lat is not null, ["lat"] = stored.Lat ?? 0, ["lon"] = stored.Lon ?? 0, ["display_name"] = stored.Lat is null ? null : $"{nummer} {address}".Trim(),
                    ["address_query"] = address, ["reason"] = stored.Lat is null ? "Zum Einsatz ist keine Position gespeichert." : null,
                });
            }
        });
        api.MapGet("/felis/einsatz/{nummer}/map_overlays", (string nummer) => { lock (state.Gate) return Record(state, nummer) is { } o ? Results.Json(Overlays(o)) : NotFound(nummer); });
        api.MapPut("/felis/einsatz/{nummer}/map_overlays", async (string nummer, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            lock (state.Gate)
            {
                if (Record(state, nummer) is not { } record) return NotFound(nummer);
                record["map_overlays"] = body["overlays"]?.DeepClone() ?? new JsonArray();
                return Results.Json(Overlays(record));
            }
        });
        api.MapPost("/felis/einsatz/{nummer}/map_snapshot/render", (string nummer) =>
        {
            lock (state.Gate)
                return Record(state, nummer) is null ? NotFound(nummer)
                    : Results.Json(new JsonObject { ["detail"] = "Kein Karten-Renderer auf diesem Server: das Lagebild wird nicht erzeugt." }, statusCode: 503);
        });

        var signs = Collections.Info("taktikzeichen");
        // A sign's update keeps its png_url (its DTO does not carry it); the constrained id takes this route before the plain collection's replacing PUT.
        api.MapPut("/taktikzeichen/{id:guid}", async (string id, HttpRequest r) => Collections.Update(state, signs, id, await Json.ReadObjectAsync(r), replace: false));
        api.MapGet("/taktikzeichen/dv102/catalog", () =>
        {
            lock (state.Gate)
                return Results.Json(state.Collection(signs.Route).Where(z => Json.Text(z["png_url"]) is not null).Select(z => new JsonObject
                {
                    ["icon_key"] = Json.Text(z["png_url"]), ["taktik_zeichen_id"] = Json.Text(z["taktik_zeichen_id"]), ["name"] = Json.Text(z["name"]),
                    ["fahrzeug_id"] = Json.Text(z["fahrzeug_id"]) ?? "", ["png_url"] = Json.Text(z["png_url"]),
                }).ToList());
        });
        // The sign's PNG (multipart "file", optionally "fahrzeug_id" binding the sign to that vehicle): the bytes kept, served under its png_url.
        api.MapPost("/taktikzeichen/{id}/upload_png", async (string id, HttpRequest r) =>
        {
            if (Collections.Find(state, signs, id) is null) return Results.NotFound();
            var form = await r.ReadFormAsync();
            if (form.Files["file"] is not { } file) return Results.BadRequest();
            using var content = new MemoryStream();
            await file.CopyToAsync(content);
            lock (state.Gate)
            {
                state.Collection(SignPngs).RemoveAll(p => Json.Text(p["taktik_zeichen_id"]) == id);
                state.Collection(SignPngs).Add(new JsonObject { ["taktik_zeichen_id"] = id, ["content"] = Convert.ToBase64String(content.ToArray()) });
            }
            var change = new JsonObject { ["png_url"] = $"/static/taktikzeichen/{id}.png" };
            if (!string.IsNullOrWhiteSpace(form["fahrzeug_id"])) change["fahrzeug_id"] = form["fahrzeug_id"].ToString();
            return Collections.Update(state, signs, id, change, replace: false);
        });
        api.MapGet("/static/taktikzeichen/{id}.png", (string id) =>
        {
            lock (state.Gate)
                return state.Collection(SignPngs).FirstOrDefault(p => Json.Text(p["taktik_zeichen_id"]) == id) is { } png
                    ? Results.File(Convert.FromBase64String(Json.Text(png["content"])!), "image/png") : Results.NotFound();
        });
    }

    private static JsonObject Overlays(JsonObject record) => new()
    {
        ["einsatznummer"] = Json.Text(record["einsatznummer"]), ["overlays"] = record["map_overlays"]?.DeepClone() ?? new JsonArray(),
    };

    private static double? Coordinate(JsonObject o, string name, string longName) =>
        double.TryParse(Json.Text(o[name]) ?? Json.Text(o[longName]), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;

    private const string Boards = "felis/sections";

    private static void MapSections(IEndpointRouteBuilder api, ServerState state)
    {
        const string Route = "/api/v1/platform/incidents/by-einsatznummer/{nummer}/sections";
        api.MapGet(Route, (string nummer) => { lock (state.Gate) return Results.Json(Board(state, nummer)); });
        api.MapPut(Route, async (string nummer, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            lock (state.Gate)
            {
                var old = state.Collection(Boards).FirstOrDefault(b => Json.Text(b["einsatznummer"]) == nummer);
                var version = (int?)old?["version"] ?? 0;
                if (Json.Text(body["expected_version"]) != version.ToString())
                    return Results.Json(new JsonObject { ["detail"] = $"Die Einsatzabschnitte wurden inzwischen geändert (Version {version})." }, statusCode: 409);
                var sections = body["sections"]?.AsArray() ?? [];
                if (sections.Count > 4) return Results.Json(new JsonObject { ["detail"] = "Maximal vier Einsatzabschnitte sind erlaubt." }, statusCode: 422);
                foreach (var section in sections.OfType<JsonObject>())
                    section["section_id"] = Json.Text(section["section_id"]) ?? Guid.NewGuid().ToString("D");
                if (old is not null) state.Collection(Boards).Remove(old);
                state.Collection(Boards).Add(new JsonObject
                {
                    ["einsatznummer"] = nummer, ["version"] = version + 1, ["updated_at_utc"] = DateTimeOffset.UtcNow, ["updated_by"] = body["updated_by"]?.DeepClone(),
                    ["incident_commander_display_name"] = body["incident_commander_display_name"]?.DeepClone(), ["sections"] = sections.DeepClone(),
                });
                return Results.Json(Board(state, nummer));
            }
        });
        api.MapGet("/api/v1/platform/incident-sections/members/search", (string? q) => Results.Json(state.Users()
            .Select(u => new JsonObject
            {
                ["member_id"] = Json.Field(u, "mitglied_id"), ["dienstgrad"] = Json.Field(u, "dienstgrad"),
                ["display_name"] = Json.Field(u, "VORNAME") is { } vorname ? $"{vorname} {Json.Field(u, "NACHNAME")}" : Json.Field(u, "display_name"),
            })
            .Where(m => Json.Text(m["display_name"])?.Contains(q ?? "", StringComparison.OrdinalIgnoreCase) == true).ToList()));
    }

    /// <summary>The stored board (a new one at version 0) with each section's vehicles and the incident's other bound vehicles.</summary>
    private static JsonObject Board(ServerState state, string nummer)
    {
        var stored = state.Collection(Boards).FirstOrDefault(b => Json.Text(b["einsatznummer"]) == nummer) ?? new JsonObject { ["version"] = 0, ["sections"] = new JsonArray() };
        var vehicles = Bound(state, nummer).ToDictionary(v => Json.Text(v["fahrzeug_id"])!, v => new JsonObject
        {
            ["vehicle_id"] = Json.Text(v["fahrzeug_id"]), ["kennung"] = Json.Text(v["fahrzeug_kennung"]), ["fahrzeugart"] = Json.Text(v["fahrzeug_typ"]),
            ["fahrzeugfuehrer"] = Json.Text(v["fahrzeugfuehrer"]), ["staerke"] = v["staerke"]?.DeepClone(), ["pa_traeger"] = v["pa_traeger"]?.DeepClone(), ["fms_status"] = v["fms_status"]?.DeepClone(),
        });
        var board = (JsonObject)stored.DeepClone();
        board["einsatznummer"] = nummer;
        board["incident_id"] = Json.Text(Record(state, nummer)?["id"]) ?? "";
        foreach (var section in board["sections"]!.AsArray().OfType<JsonObject>())
        {
            var ids = section["vehicle_ids"]?.AsArray().Select(Json.Text).ToList() ?? [];
            section["vehicles"] = new JsonArray([.. ids.Where(id => id is not null && vehicles.ContainsKey(id)).Select(id => vehicles[id!].DeepClone())]);
            foreach (var id in ids) vehicles.Remove(id ?? "");
        }
        board["unassigned_vehicles"] = new JsonArray([.. vehicles.Values]);
        return board;
    }

    private const string Messaging = "/api/v1/platform/messaging", Instances = "felis/instances", Messages = "platform/messages";

    private static void MapMessaging(IEndpointRouteBuilder api, ServerState state)
    {
        api.MapGet(Messaging + "/felis-instances/current", (HttpRequest r) => { lock (state.Gate) return Instance(state, r) is { } i ? Results.Json(i.DeepClone()) : Results.NotFound(); });
        api.MapPost(Messaging + "/felis-instances", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            var id = Json.Text(body["instanceId"]);
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(Json.Text(body["displayName"]))) return Results.Json(new JsonObject { ["detail"] = "instanceId und displayName sind Pflicht." }, statusCode: 422);
            lock (state.Gate)
            {
                state.Collection(Instances).RemoveAll(i => Json.Text(i["instanceId"]) == id);
                var instance = new JsonObject { ["instanceId"] = id, ["participantId"] = "felis:" + id, ["displayName"] = Json.Text(body["displayName"])!.Trim(), ["lastSeenAtUtc"] = DateTimeOffset.UtcNow };
                state.Collection(Instances).Add(instance);
                return Results.Json(instance.DeepClone());
            }
        });
        api.MapDelete(Messaging + "/felis-instances/{id}", (string id) => { lock (state.Gate) return state.Collection(Instances).RemoveAll(i => Json.Text(i["instanceId"]) == id) > 0 ? Results.NoContent() : Results.NotFound(); });
        api.MapGet(Messaging + "/participants", () => { lock (state.Gate) return Results.Json(Participants(state)); });

        // A message counts as unread for the caller while the caller is a recipient that has not displayed it.
        api.MapGet(Messaging + "/messages", (HttpRequest r, string? einsatznummer, bool? unread_only) =>
        {
            lock (state.Gate)
            {
                var me = Json.Text(Instance(state, r)?["participantId"]);
                return Results.Json(state.Collection(Messages).Where(m => einsatznummer is null || Json.Text(m["einsatznummer"]) == einsatznummer)
                    .Where(m => unread_only != true || Recipient(m, me) is { } mine && Json.Text(mine["deliveryStatus"]) == "delivered").Select(m => m.DeepClone()).ToList());
            }
        });
        api.MapGet(Messaging + "/messages/{id}", (string id) => { lock (state.Gate) return Message(state, id) is { } m ? Results.Json(m.DeepClone()) : Results.NotFound(); });
        api.MapPost(Messaging + "/messages/{id}/displayed", (string id, HttpRequest r) => Mark(state, r, id, null));
        api.MapPost(Messaging + "/messages/{id}/acknowledge", async (string id, HttpRequest r) => Mark(state, r, id, await Json.ReadObjectAsync(r)));
        api.MapGet(Messaging + "/messages/{id}/attachments/{attachmentId}/download", (string id, string attachmentId) =>
        {
            lock (state.Gate)
                return state.Collection(Messages + "/files").FirstOrDefault(f => Json.Text(f["attachmentId"]) == attachmentId) is { } f
                    ? Results.File(Convert.FromBase64String(Json.Text(f["content"])!), Json.Text(f["contentType"]) ?? "application/octet-stream") : Results.NotFound();
        });
    }

    /// <summary>Keeps a message sent through the messaging route: its sender (this FELIS instance, by its header), its recipients among the participants and its photo.</summary>
    public static JsonObject Keep(ServerState state, HttpRequest r, JsonObject message, IFormFile? photo)
    {
        lock (state.Gate)
        {
            var sender = Instance(state, r) ?? Device(state, r);
            var participants = Participants(state);
            var id = Json.Text(message["messageId"])!;
            message["senderParticipantId"] = Json.Text(sender?["participantId"]) ?? "user:" + Json.Text(message["senderUserId"]);
            message["senderType"] = sender is null ? "fireDBDesktop" : Json.Text(sender["participantType"]) ?? "felis";
            message["senderDisplayName"] = Json.Text(sender?["displayName"]);
            message["recipients"] = new JsonArray([.. (message["recipientIds"]?.AsArray().Select(Json.Text) ?? []).Select(p => participants.FirstOrDefault(x => Json.Text(x["participantId"]) == p))
                .OfType<JsonObject>().Select(p => new JsonObject
                {
                    ["recipientId"] = Guid.NewGuid().ToString("D"), ["messageId"] = id, ["recipientParticipantId"] = Json.Text(p["participantId"]), ["recipientType"] = Json.Text(p["participantType"]),
                    ["recipientDisplayName"] = Json.Text(p["displayName"]), ["deliveryStatus"] = "delivered", ["deliveredAtUtc"] = DateTimeOffset.UtcNow,
                })]);
            if (photo is not null)
            {
                using var content = new MemoryStream();
                photo.CopyTo(content);
                var attachmentId = Guid.NewGuid().ToString("D");
                message["attachments"] = new JsonArray(new JsonObject
                {
                    ["attachmentId"] = attachmentId, ["messageId"] = id, ["attachmentType"] = "photo", ["contentType"] = photo.ContentType, ["originalFilename"] = photo.FileName,
                    ["sizeBytes"] = content.Length, ["createdAtUtc"] = DateTimeOffset.UtcNow, ["downloadUrl"] = $"{Messaging.TrimStart('/')}/messages/{id}/attachments/{attachmentId}/download",
                });
                state.Collection(Messages + "/files").Add(new JsonObject { ["attachmentId"] = attachmentId, ["contentType"] = photo.ContentType, ["content"] = Convert.ToBase64String(content.ToArray()) });
            }
            state.Collection(Messages).Add(message);
            return (JsonObject)message.DeepClone();
        }
    }

    private static JsonObject? Instance(ServerState state, HttpRequest r) =>
        state.Collection(Instances).FirstOrDefault(i => Json.Text(i["instanceId"]) == r.Headers["X-FELIS-Instance-Id"].ToString());

    /// <summary>A FireBuddy device assigned to a vehicle sends by its X-FireBuddy-Device-Id header, in place of a user's token.</summary>
    public static bool IsDevice(ServerState state, HttpRequest r) { lock (state.Gate) return Device(state, r) is not null; }

    private static JsonObject? Device(ServerState state, HttpRequest r) =>
        Participants(state).FirstOrDefault(p => Json.Text(p["participantId"]) == "firebuddy:" + r.Headers["X-FireBuddy-Device-Id"].ToString());

    private static JsonObject? Message(ServerState state, string id) => state.Collection(Messages).FirstOrDefault(m => Json.Text(m["messageId"]) == id);

    private static JsonObject? Recipient(JsonObject message, string? participantId) =>
        message["recipients"]?.AsArray().OfType<JsonObject>().FirstOrDefault(x => participantId is not null && Json.Text(x["recipientParticipantId"]) == participantId);

    /// <summary>The FELIS instances and the FireBuddy devices assigned to a vehicle (online), each with its vehicle.</summary>
    private static List<JsonObject> Participants(ServerState state) =>
    [
        .. state.Collection(Instances).Select(i => new JsonObject { ["participantId"] = Json.Text(i["participantId"]), ["participantType"] = "felis", ["displayName"] = Json.Text(i["displayName"]), ["isOnline"] = true }),
        .. state.Collection("api/v1/mobile/firebuddy/device/pending").Where(d => Json.Text(d["status"]) == "assigned").Select(d =>
        {
            var kennung = Json.Text(state.Collection("fahrzeug").FirstOrDefault(f => Json.Text(f["fahrzeug_id"]) == Json.Text(d["fahrzeugId"]))?["fahrzeug_kennung"]);
            return new JsonObject { ["participantId"] = "firebuddy:" + Json.Text(d["deviceId"]), ["participantType"] = "fireBuddy", ["displayName"] = $"{kennung} ({Json.Text(d["deviceId"])})", ["fahrzeugKennung"] = kennung, ["isOnline"] = true };
        }),
    ];

    /// <summary>The caller's receipt of a message: displayed, or acknowledged (with a reply where it gives one).</summary>
    private static IResult Mark(ServerState state, HttpRequest r, string id, JsonObject? acknowledgement)
    {
        lock (state.Gate)
        {
            if (Message(state, id) is not { } message) return Results.NotFound();
            if (Recipient(message, Json.Text(Instance(state, r)?["participantId"])) is not { } mine) return Results.Json(new JsonObject { ["detail"] = "Kein Empfänger dieser Nachricht." }, statusCode: 403);
            if (acknowledgement is null) { mine["deliveryStatus"] = "displayed"; mine["displayedAtUtc"] = DateTimeOffset.UtcNow; return Results.NoContent(); }
            var reply = Json.Text(acknowledgement["replyText"]);
            mine["deliveryStatus"] = string.IsNullOrWhiteSpace(reply) ? "acknowledged" : "acknowledgedWithReply";
            mine["acknowledgementType"] = string.IsNullOrWhiteSpace(reply) ? "verstanden" : "verstandenUndAntwort";
            mine["acknowledgedAtUtc"] = DateTimeOffset.UtcNow;
            mine["replyText"] = reply;
            return Results.NoContent();
        }
    }

    private static IResult NotFound(string nummer) => Results.Json(new JsonObject { ["detail"] = $"Einsatz {nummer} nicht gefunden." }, statusCode: 404);

    private static JsonObject? Record(ServerState state, string? nummer) =>
        state.Collection(Records).FirstOrDefault(o => string.Equals(Json.Text(o["einsatznummer"]), nummer?.Trim(), StringComparison.OrdinalIgnoreCase));

    private static IEnumerable<JsonObject> Entries(ServerState state, string nummer) =>
        state.Collection(Journal).Where(e => Json.Text(e["einsatznummer"]) == nummer).OrderBy(e => Json.Text(e["event_utc"]), StringComparer.Ordinal);

    private static void Write(ServerState state, string nummer, string kind, string message) => state.Collection(Journal).Add(new JsonObject
    {
        ["id"] = Guid.NewGuid().ToString("D"), ["einsatznummer"] = nummer, ["event_utc"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ"),
        ["kind"] = kind, ["message"] = message, ["source"] = "felis",
    });

    private static IResult Add(ServerState state, string nummer, string kind, string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) return Results.Json(new JsonObject { ["detail"] = "message fehlt" }, statusCode: 422);
        lock (state.Gate)
        {
            if (Record(state, nummer) is null) return NotFound(nummer);
            Write(state, nummer, kind, message.Trim());
            return Results.Json(new JsonObject { ["ok"] = true }, statusCode: 201);
        }
    }

    /// <summary>The vehicles whose last event in the incident has status 3 or up, bound since their last binding, with their crew details.</summary>
    private static List<JsonObject> Bound(ServerState state, string nummer) =>
        state.Collection(Events).Where(e => Json.Text(e["einsatznummer"]) == nummer).GroupBy(e => Json.Text(e["fahrzeug_id"]) ?? "").Select(g =>
        {
            var last = g.Last();
            if (!int.TryParse(Json.Text(last["fms_status"]), out var status) || status < 3) return null;
            var details = state.Collection(Details).LastOrDefault(d => Json.Text(d["einsatznummer"]) == nummer && Json.Text(d["fahrzeug_id"]) == g.Key);
            return new JsonObject
            {
                ["einsatznummer"] = nummer, ["fahrzeug_id"] = g.Key, ["fahrzeug_kennung"] = Json.Text(last["fahrzeug_kennung"]), ["fahrzeug_typ"] = Json.Text(last["fahrzeug_typ"]),
                ["fms_status"] = status, ["bound_at_utc"] = Json.Text(g.LastOrDefault(e => Json.Text(e["event_type"]) == "bound_to_einsatz")?["event_utc"]),
                ["fahrzeugfuehrer"] = Json.Text(details?["fahrzeugfuehrer"]), ["staerke"] = details?["staerke"]?.DeepClone() ?? 0, ["pa_traeger"] = details?["pa_traeger"]?.DeepClone() ?? 0,
            };
        }).OfType<JsonObject>().ToList();
}
