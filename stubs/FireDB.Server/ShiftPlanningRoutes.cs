// Stand-in for the FireDB server: the shift-planning routes the planner's client calls
// (005 ShiftPlanningApiClient): calendars, their shift types and assignment roles, shifts, staffing and exchanges. Each object
// carries a version; a write's If-Match (W/"n") must name the stored version, else 409
// version_conflict; codes are unique within a calendar; a role a shift type requires is not deleted.
using System.Text.Json.Nodes;

namespace FireDB.Server;

/// <summary>
/// Registers minimal-API handlers that keep calendars, shifts, assignments, exchanges,
/// availability, time entries and related objects as JsonObjects in named ServerState collections,
/// with state.Gate as the lock. New objects go through Create, which fills a missing id and sets
/// version 1 and is_active; changes go through Write, which merges fields and counts the version
/// up, and a request without If-Match skips the version check. Both call Changed, whose hints make
/// up the change feed, where the cursor is an index into that list; occurrence writes also notify
/// assigned members. Reads return deep clones, and Summary, Detail and Exchange recompute their
/// derived fields on every read.
/// </summary>
public static class ShiftPlanningRoutes
{
    private const string Base = "/api/v1/shiftplanning";
    private const string Calendars = "api/v1/shiftplanning/calendars", Types = "api/v1/shiftplanning/types", Roles = "api/v1/shiftplanning/assignment-roles",
        Occurrences = "api/v1/shiftplanning/occurrences", Assignments = "api/v1/shiftplanning/assignments", Changes = "api/v1/shiftplanning/changes", Series = "api/v1/shiftplanning/series", Availability = "api/v1/shiftplanning/availability", Notifications = "api/v1/shiftplanning/notifications", Times = "api/v1/shiftplanning/time-entries",
        Sources = "api/v1/shiftplanning/integrations", Mappings = "api/v1/shiftplanning/integration-mappings", Events = "api/v1/shiftplanning/events",
        Positions = "api/v1/shiftplanning/positions", Profiles = "api/v1/shiftplanning/vehicle-profiles", Exchanges = "api/v1/shiftplanning/exchanges", Requirements = "api/v1/shiftplanning/qualification-requirements";

    public static void Map(IEndpointRouteBuilder api, ServerState state)
    {
        // The change feed: every write leaves a hint; the cursor is the number of hints read.
        api.MapGet(Base + "/changes", (string? cursor) =>
        {
            lock (state.Gate)
            {
                var feed = state.Collection(Changes);
                var from = Math.Min(int.TryParse(cursor, out var n) ? n : 0, feed.Count);
                return Results.Json(new { changes = feed.Skip(from).Select(c => c.DeepClone()).ToList(), has_more = false, next_cursor = feed.Count.ToString(), access_stamp = "0" });
            }
        });
        api.MapGet(Base + "/calendars", () => Results.Json(Items(state, Calendars, _ => true)));
        api.MapPost(Base + "/calendars", async (HttpRequest r) => Create(state, Calendars, "calendar_id", await Json.ReadObjectAsync(r), null));
        api.MapPut(Base + "/calendars/{id}", async (string id, HttpRequest r) => Write(state, Calendars, "calendar_id", id, r, await Json.ReadObjectAsync(r)));
        api.MapPost(Base + "/calendars/{id}/deactivate", (string id, HttpRequest r) => Write(state, Calendars, "calendar_id", id, r, new JsonObject { ["is_active"] = false }));
        MapCatalog(api, state, "types", Types, "shift_type_id");
        // The planner's window; the own plan holds only the shifts the caller is assigned to.
        api.MapGet(Base + "/calendars/{calendar}/planner", (HttpRequest r, string calendar, DateTimeOffset start, DateTimeOffset end, string? status, string? shift_type_id, bool? own) =>
        {
            lock (state.Gate)
                return Results.Json(state.Collection(Occurrences)
                    .Where(o => Json.Text(o["calendar_id"]) == calendar && (DateTimeOffset)o["starts_at_utc"]! < end && (DateTimeOffset)o["ends_at_utc"]! > start && (own != true || Own(state, o, Me(state, r)) is not null))
                    .Where(o => (status ?? Json.Text(o["status"])) == Json.Text(o["status"]) && (shift_type_id ?? Json.Text(o["shift_type_id"])) == Json.Text(o["shift_type_id"]))
                    .OrderBy(o => (DateTimeOffset)o["starts_at_utc"]!).Select(o => Summary(state, o)).ToList());
        });
        api.MapGet(Base + "/calendars/{calendar}/series", (string calendar) => Results.Json(Items(state, Series, o => Json.Text(o["calendar_id"]) == calendar)));
        api.MapGet(Base + "/series/{id}", (string id) => { lock (state.Gate) return Find(state, Series, "series_id", id) is { } o ? Results.Json(o) : Refuse(404, "not_found"); });
        api.MapPost(Base + "/calendars/{calendar}/series", async (string calendar, HttpRequest r) =>
        {
            var created = Create(state, Series, "series_id", await Json.ReadObjectAsync(r), calendar);
            if (created is not IValueHttpResult { Value: JsonObject series }) return created;
            lock (state.Gate)
            {
                var count = Generate(state, series);
                foreach (var o in state.Collection(Occurrences).Where(o => Json.Text(o["series_id"]) == Json.Text(series["series_id"]))) Event(state, r, o, "created");
                return Results.Json(new { series, created = count, updated = 0, skipped = 0 }, statusCode: 201);
            }
        });
        api.MapGet(Base + "/occurrences/{id}", (string id, HttpRequest r) => { lock (state.Gate) return Find(state, Occurrences, "occurrence_id", id) is { } o ? Results.Json(Detail(state, o, Me(state, r))) : Refuse(404, "not_found"); });
        api.MapGet(Base + "/me/shifts", (HttpRequest r, DateTimeOffset start, DateTimeOffset end) =>
        {
            lock (state.Gate)
                return Results.Json(state.Collection(Occurrences).Where(o => (DateTimeOffset)o["starts_at_utc"]! < end && (DateTimeOffset)o["ends_at_utc"]! > start && Own(state, o, Me(state, r)) is not null)
                    .OrderBy(o => (DateTimeOffset)o["starts_at_utc"]!).Select(o => { var s = Summary(state, o); s["assignment"] = Own(state, o, Me(state, r))!.DeepClone(); s["assignment"]!["is_own"] = true; return s; }).ToList());
        });
        api.MapPost(Base + "/occurrences", async (HttpRequest r) => Occurrence(state, Create(state, Occurrences, "occurrence_id", await Json.ReadObjectAsync(r), null), r, "created"));
        // A changed occurrence of a series becomes its exception.
        api.MapPut(Base + "/occurrences/{id}", async (string id, HttpRequest r) =>
        {
            var fields = await Json.ReadObjectAsync(r);
            lock (state.Gate) fields["is_series_exception"] = Json.Text(Find(state, Occurrences, "occurrence_id", id)?["series_id"]) is not null;
            return Occurrence(state, Write(state, Occurrences, "occurrence_id", id, r, fields), r, "updated");
        });
        api.MapPost(Base + "/occurrences/{id}/cancel", (string id, HttpRequest r) => Occurrence(state, Write(state, Occurrences, "occurrence_id", id, r, new JsonObject { ["status"] = "cancelled" }), r, "cancelled"));
        MapCatalog(api, state, "assignment-roles", Roles, "assignment_role_id");
        // Notifications: each member's own (a change of a shift he is assigned to, his assignment made or removed), pointing at it; read one by one (with its version) or in a batch.
        api.MapGet(Base + "/notifications", (HttpRequest r, bool? unread, int? offset) =>
            Page([.. Items(state, Notifications, n => Json.Text(n["member_id"]) == Me(state, r) && (unread != true || Json.Text(n["is_read"]) != "true")).AsEnumerable().Reverse()], offset));
        api.MapGet(Base + "/notifications/{id}/target", (string id) => { lock (state.Gate) return Find(state, Notifications, "notification_id", id)?["target"] is { } t ? Results.Json(t.DeepClone()) : Refuse(404, "not_found"); });
        api.MapPost(Base + "/notifications/{id}/read", (string id, HttpRequest r) => Write(state, Notifications, "notification_id", id, r, new JsonObject { ["is_read"] = true }));
        api.MapPost(Base + "/notifications/read-batch", async (HttpRequest r) =>
        {
            var reads = (await Json.ReadObjectAsync(r))["notifications"] as JsonArray ?? [];
            lock (state.Gate)
            {
                var found = reads.Select(n => (Item: Find(state, Notifications, "notification_id", Json.Text(n?["notification_id"])), Version: Json.Text(n?["expected_version"]))).ToList();
                if (found.Any(n => n.Item is null || Json.Text(n.Item["version"]) != n.Version)) return Refuse(409, "version_conflict");
                foreach (var (item, _) in found) { item!["is_read"] = true; item["version"] = (int?)item["version"] + 1; }
                Changed(state, Notifications, new JsonObject());
                return Results.Json(new { updated = found.Count });
            }
        });
        MapIntegrations(api, state);
        MapStaffing(api, state);
        MapExchanges(api, state);
        MapFullscreenTheme(api, state);
        foreach (var own in new[] { false, true })
        {
            MapAvailability(api, state, own);
            MapTimes(api, state, own);
        }
        // The approver's inboxes: exchanges awaiting approval and submitted time entries are counted.
        api.MapGet(Base + "/inbox-counts", (DateTimeOffset start, DateTimeOffset end) => { lock (state.Gate) return Results.Json(new { exchange_approval = state.Collection(Exchanges).Count(x => Json.Text(x["status"]) == "awaiting_approval"), availability_conflicts = Conflicts(state, _ => true, start, end).Count(), submitted_times = state.Collection(Times).Count(e => Json.Text(e["status"]) == "submitted") }); });
        api.MapPost(Base + "/time-entries/approve-batch", async (HttpRequest r) =>
        {
            var entries = (await Json.ReadObjectAsync(r))["entries"] as JsonArray ?? [];
            lock (state.Gate)
            {
                var found = entries.Select(e => (Item: Find(state, Times, "entry_id", Json.Text(e?["entry_id"])), Version: Json.Text(e?["expected_version"]))).ToList();
                if (found.Any(e => e.Item is null || Json.Text(e.Item["version"]) != e.Version || Json.Text(e.Item["status"]) != "submitted")) return Refuse(409, "version_conflict");
                foreach (var (item, _) in found) Approve(item!);
                return Results.Json(new { approved = found.Count });
            }
        });
        // The approved entries of the window (kind and member filters) as CSV, one line each.
        api.MapPost(Base + "/time-entries/export", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            var rows = Approved(state, (DateTimeOffset)body["start"]!, (DateTimeOffset)body["end"]!, Json.Text(body["member_id"]), Json.Text(body["kind"]));
            var lines = rows.Select(e => string.Join(';', Json.Text(e["entry_id"]), Json.Text(e["member_id"]), Json.Text(e["kind"]), Json.Text(e["actual_start_utc"]), Json.Text(e["actual_end_utc"]), Seconds(e)));
            return Results.Text(string.Join("\n", lines.Prepend("entry_id;member_id;kind;start_utc;end_utc;seconds")) + "\n", "text/csv");
        });
    }

    /// <summary>
    /// Staffing: the vehicle functions (positions) and vehicle profiles (versioned catalogs), a vehicle slot's
    /// candidates (the active members of the calendar's station with their availability in the window), the
    /// qualification requirements of a position (groups of alternatives from the QUAVIVEL catalog, versioned), the
    /// qualification preview (each member against the position's requirements, from the member's records) and the whole
    /// staffing, written against the occurrence's version (If-Match), which then counts up.
    /// </summary>
    private static void MapStaffing(IEndpointRouteBuilder api, ServerState state)
    {
        api.MapGet(Base + "/qualification-requirement-catalog", () => Results.Json(new
        {
            qualifications = Items(state, "mitglied-quavivel/catalog/qualifications", c => Json.Text(c["is_active"]) != "false"),
            functions = Items(state, "mitglied-quavivel/catalog/functions", c => Json.Text(c["is_active"]) != "false"), capabilities = Array.Empty<object>(),
        }));
        api.MapGet(Base + "/positions/{id}/qualification-requirements", (string id) => { lock (state.Gate) return Results.Json(Find(state, Requirements, "position_id", id) ?? new JsonObject { ["position_id"] = id, ["version"] = 0, ["requirements"] = new JsonArray() }); });
        api.MapPut(Base + "/positions/{id}/qualification-requirements", async (string id, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            lock (state.Gate)
            {
                if (Find(state, Positions, "position_id", id) is null) return Refuse(404, "not_found");
                if (Find(state, Requirements, "position_id", id) is null) state.Collection(Requirements).Add(new JsonObject { ["position_id"] = id, ["version"] = 0 });
                return Write(state, Requirements, "position_id", id, r, new JsonObject { ["requirements"] = body["requirements"]?.DeepClone() ?? new JsonArray() });
            }
        });
        foreach (var (path, route, idField) in new[] { ("positions", Positions, "position_id"), ("vehicle-profiles", Profiles, "profile_id") })
        {
            api.MapGet($"{Base}/{path}", () => Results.Json(Items(state, route, _ => true)));
            api.MapPost($"{Base}/{path}", async (HttpRequest r) => Create(state, route, idField, await Json.ReadObjectAsync(r), null));
            api.MapPut($"{Base}/{path}/{{id}}", async (string id, HttpRequest r) => Write(state, route, idField, id, r, await Json.ReadObjectAsync(r)));
        }
        api.MapGet(Base + "/occurrences/{id}/positions/{position}/candidates", (string id, string position, string? q, int? offset, Guid? vehicle_id, Guid? profile_id, int? profile_version, int? slot_number,
            DateTimeOffset? participation_start_utc, DateTimeOffset? participation_end_utc) =>
        {
            lock (state.Gate)
            {
                if (Find(state, Occurrences, "occurrence_id", id) is not { } o) return Refuse(404, "not_found");
                DateTimeOffset start = participation_start_utc ?? (DateTimeOffset)o["starts_at_utc"]!, end = participation_end_utc ?? (DateTimeOffset)o["ends_at_utc"]!;
                var items = Members(state, o).Where(m => string.IsNullOrWhiteSpace(q) || ShellRoutes.DisplayName(m).Contains(q, StringComparison.CurrentCultureIgnoreCase))
                    .Select(m => new { member_id = Json.Field(m, "mitglied_id"), display_name = ShellRoutes.DisplayName(m), status = Assess(state, m, position, out var groups), groups, internal_availability = Declared(state, Json.Field(m, "mitglied_id"), start, end) }).ToList();
                return Results.Json(new
                {
                    occurrence_version = (int?)o["version"], total = items.Count, offset = offset ?? 0, limit = 25, items = items.Skip(offset ?? 0).Take(25), vehicle_id, profile_id, profile_version, slot_number,
                    occurrence_id = id, evaluated_at = DateTimeOffset.UtcNow, participation_start_utc = start, participation_end_utc = end,
                });
            }
        });
        api.MapPost(Base + "/occurrences/{id}/qualification-preview", async (string id, HttpRequest r) =>
        {
            var writes = (await Json.ReadObjectAsync(r))["assignments"] as JsonArray ?? [];
            lock (state.Gate)
            {
                if (Find(state, Occurrences, "occurrence_id", id) is not { } o) return Refuse(404, "not_found");
                var items = writes.OfType<JsonObject>().Select(w => new JsonObject
                {
                    ["member_id"] = Json.Text(w["mitglied_id"]), ["position_id"] = Json.Text(w["position_id"]), ["vehicle_id"] = Json.Text(w["fahrzeug_id"]), ["slot_number"] = w["slot_number"]?.DeepClone(),
                    ["assignment_role_id"] = Json.Text(w["assignment_role_id"]), ["status"] = Assess(state, state.FindUserById(Json.Text(w["mitglied_id"])), Json.Text(w["position_id"]), out var groups), ["groups"] = groups,
                    ["participation_start_utc"] = w["participation_start_utc"]?.DeepClone() ?? o["starts_at_utc"]!.DeepClone(), ["participation_end_utc"] = w["participation_end_utc"]?.DeepClone() ?? o["ends_at_utc"]!.DeepClone(),
                }).ToList();
                var fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(writes.ToJsonString() + o["version"])));
                return Results.Json(new { occurrence_version = (int?)o["version"], unknown_count = items.Count(i => Json.Text(i["status"]) == "unknown"), items, qualification_fingerprint = fingerprint });
            }
        });
        // The staffing replaces the occurrence's assignments: an unchanged entry keeps its assignment, the others are removed.
        api.MapPut(Base + "/occurrences/{id}/staffing", async (string id, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            lock (state.Gate)
            {
                if (Find(state, Occurrences, "occurrence_id", id) is not { } o) return Refuse(404, "not_found");
                if (Stale(o, r)) return Refuse(409, "version_conflict");
                var writes = (body["assignments"] as JsonArray ?? []).OfType<JsonObject>().ToList();
                if (writes.Any(w => state.FindUserById(Json.Text(w["mitglied_id"])) is null)) return Refuse(422, "member_not_found");
                static string Key(JsonObject a) => string.Join('|', new[] { "mitglied_id", "assignment_role_id", "fahrzeug_id", "position_id", "slot_number" }.Select(f => Json.Text(a[f])));
                var held = state.Collection(Assignments).Where(a => Json.Text(a["occurrence_id"]) == id && Json.Text(a["status"]) == "assigned").ToList();
                foreach (var a in held) a["status"] = "removed";
                foreach (var w in writes)
                {
                    var member = state.FindUserById(Json.Text(w["mitglied_id"]))!;
                    var assignment = held.FirstOrDefault(a => Key(a) == Key(w));
                    if (assignment is null) { state.Collection(Assignments).Add(assignment = new JsonObject { ["assignment_id"] = Guid.NewGuid().ToString("D"), ["occurrence_id"] = id, ["calendar_id"] = Json.Text(o["calendar_id"]), ["version"] = 0 }); Notify(state, Json.Field(member, "mitglied_id"), "AssignmentCreated", o); }
                    foreach (var f in new[] { "assignment_role_id", "fahrzeug_id", "position_id", "slot_number", "note" }) assignment[f] = w[f]?.DeepClone();
                    assignment["mitglied_id"] = Json.Field(member, "mitglied_id"); assignment["member_display_name"] = ShellRoutes.DisplayName(member);
                    assignment["role_display_name"] = Json.Text(Find(state, Roles, "assignment_role_id", Json.Text(w["assignment_role_id"]))?["display_name"]) ?? Json.Text(Find(state, Positions, "position_id", Json.Text(w["position_id"]))?["display_name"]) ?? "optional";
                    assignment["vehicle_display_name"] = Json.Text(state.Collection("fahrzeug").FirstOrDefault(v => Json.Text(v["fahrzeug_id"]) == Json.Text(w["fahrzeug_id"]))?["fahrzeug_kennung"]);
                    assignment["participation_full_shift"] = w["participation_start_utc"] is null;
                    assignment["participation_start_utc"] = w["participation_start_utc"]?.DeepClone() ?? o["starts_at_utc"]!.DeepClone();
                    assignment["participation_end_utc"] = w["participation_end_utc"]?.DeepClone() ?? o["ends_at_utc"]!.DeepClone();
                    assignment["status"] = "assigned"; assignment["version"] = (int?)assignment["version"] + 1;
                }
                foreach (var a in held.Where(a => Json.Text(a["status"]) == "removed")) Notify(state, Json.Text(a["mitglied_id"]), "AssignmentRemoved", o);
                o["vehicles"] = new JsonArray([.. (body["vehicles"] as JsonArray ?? []).OfType<JsonObject>().Select(v => Vehicle(state, o, v))]);
                o["version"] = (int?)o["version"] + 1;
                Changed(state, Assignments, o);
                Event(state, r, o, "staffing_changed");
                return Results.Json(Detail(state, o));
            }
        });
    }

    /// <summary>
    /// Exchanges: a member offers the replacement of an own assigned shift (open to every member of the station, or
    /// to one); another member accepts (awaiting approval); a planner approves, and the assignment passes to the
    /// accepting member; a swap asks another member for one of their assignments, and approving exchanges the two.
    /// Each step is taken with the request's version; the boxes list what concerns the caller.
    /// </summary>
    private static void MapExchanges(IEndpointRouteBuilder api, ServerState state)
    {
        api.MapGet(Base + "/exchanges", (HttpRequest r, string box, string? status, string? request_type, int? offset) =>
        {
            lock (state.Gate)
            {
                var me = Me(state, r);
                var rows = state.Collection(Exchanges).Select(x => Exchange(state, x, r)).Where(x => box switch
                {
                    "mine" => (bool)x["is_mine"]!, "incoming" => Json.Text(x["target_member_id"]) == me,
                    "open" => Json.Text(x["status"]) == "open" && x["target_member_id"] is null && !(bool)x["is_mine"]!,
                    _ => Json.Text(x["status"]) == "awaiting_approval",
                }).Where(x => (status ?? Json.Text(x["status"])) == Json.Text(x["status"]) && (request_type ?? Json.Text(x["request_type"])) == Json.Text(x["request_type"]));
                return Page([.. rows], offset);
            }
        });
        api.MapGet(Base + "/exchanges/{id}", (string id, HttpRequest r) => { lock (state.Gate) return Find(state, Exchanges, "request_id", id) is { } x ? Results.Json(Exchange(state, x, r)) : Refuse(404, "not_found"); });
        // The members of the station who are not on the shift yet can take it over; a swap is offered the other members'
        // assignments on the calendar's coming shifts, where neither of the two is on the other's shift yet.
        api.MapGet(Base + "/exchanges/options", (string source_assignment_id, string? request_type, int? offset) =>
        {
            lock (state.Gate)
            {
                if (Find(state, Assignments, "assignment_id", source_assignment_id) is not { } a || Find(state, Occurrences, "occurrence_id", Json.Text(a["occurrence_id"])) is not { } o) return Refuse(404, "not_found");
                if (request_type == "swap")
                    return Page([.. SwapTargets(state, a).Select(t => (JsonNode)new JsonObject
                    {
                        ["member_id"] = Json.Text(t["mitglied_id"]), ["member_display_name"] = Json.Text(t["member_display_name"]), ["assignment_id"] = Json.Text(t["assignment_id"]),
                        ["participation_start_utc"] = t["participation_start_utc"]?.DeepClone(), ["participation_end_utc"] = t["participation_end_utc"]?.DeepClone(),
                    })], offset);
                var taken = state.Collection(Assignments).Where(s => Json.Text(s["occurrence_id"]) == Json.Text(o["occurrence_id"]) && Json.Text(s["status"]) == "assigned").Select(s => Json.Text(s["mitglied_id"])).ToHashSet();
                return Page([.. Members(state, o).Where(m => !taken.Contains(Json.Field(m, "mitglied_id"))).Select(m => (JsonNode)new JsonObject { ["member_id"] = Json.Field(m, "mitglied_id"), ["member_display_name"] = ShellRoutes.DisplayName(m) })], offset);
            }
        });
        foreach (var preview in new[] { true, false })
            api.MapPost(Base + "/exchanges" + (preview ? "/preview" : ""), async (HttpRequest r) =>
            {
                var body = await Json.ReadObjectAsync(r);
                lock (state.Gate)
                {
                    var source = Find(state, Assignments, "assignment_id", Json.Text(body["source_assignment_id"]));
                    if (source is null || Json.Text(source["status"]) != "assigned") return Refuse(404, "not_found");
                    if (Json.Text(source["mitglied_id"]) != Me(state, r)) return Refuse(403, "not_own_assignment");
                    if (body["coverage_end_utc"] is { } end && (DateTimeOffset)end <= (DateTimeOffset)body["coverage_start_utc"]!) return Refuse(422, "invalid_range");
                    if (state.Collection(Exchanges).Any(x => Json.Text(x["source_assignment_id"]) == Json.Text(source["assignment_id"]) && Json.Text(x["status"]) is "open" or "awaiting_approval"))
                        return Refuse(409, "exchange_already_open");
                    var occurrence = Find(state, Occurrences, "occurrence_id", Json.Text(source["occurrence_id"]))!;
                    if (Json.Text(body["request_type"]) == "swap")
                    {
                        if (SwapTargets(state, source).FirstOrDefault(t => Json.Text(t["assignment_id"]) == Json.Text(body["target_assignment_id"])) is not { } target) return Refuse(422, "invalid_swap_target");
                        body["target_member_id"] = Json.Text(target["mitglied_id"]); body["target_occurrence_id"] = Json.Text(target["occurrence_id"]);
                    }
                    body["status"] = "open"; body["version"] = 1; body["requester_id"] = Me(state, r); body["source_occurrence_id"] = Json.Text(occurrence["occurrence_id"]);
                    body["calendar_id"] = Json.Text(occurrence["calendar_id"]); body["occurrence_id"] = Json.Text(occurrence["occurrence_id"]);
                    body["created_at"] = DateTimeOffset.UtcNow; body["expires_at"] = occurrence["starts_at_utc"]!.DeepClone(); body["history"] = new JsonArray();
                    if (!preview) { state.Collection(Exchanges).Add(body); Changed(state, Exchanges, body); }
                    return Results.Json(Exchange(state, body, r), statusCode: preview ? 200 : 201);
                }
            });
        api.MapPost(Base + "/exchanges/{id}/actions", async (string id, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            var action = Json.Text(body["action"]);
            lock (state.Gate)
            {
                if (Find(state, Exchanges, "request_id", id) is not { } x) return Refuse(404, "not_found");
                if (Stale(x, r)) return Refuse(409, "version_conflict");
                var (view, me, status) = (Exchange(state, x, r), Me(state, r), Json.Text(x["status"]));
                var planner = ShellRoutes.CurrentUser(state, r) is { } user && ShellRoutes.IsAdmin(state, user);
                string? next = action switch
                {
                    "accept" when (bool)view["can_accept"]! => "awaiting_approval", "approve" when (bool)view["can_approve"]! => "completed",
                    "withdraw" when (bool)view["is_mine"]! && status is "open" or "awaiting_approval" => "withdrawn",
                    "decline" when status is "open" or "awaiting_approval" && me is not null && (Json.Text(x["target_member_id"]) == me || Json.Text(x["accepted_member_id"]) == me) => "rejected",
                    "reject" when planner && status is "open" or "awaiting_approval" => "rejected", _ => null,
                };
                if (next is null) return Refuse(409, "invalid_transition");
                // A taker lacking a required qualification is accepted and approved only with the warning confirmed.
                if (action is "accept" or "approve" && (bool)view["warning_required"]! && Json.Text(body["warnings_confirmed"]) != "true") return Refuse(422, "warnings_not_confirmed");
                if (action == "accept") x["accepted_member_id"] = me;
                // Approved, the source assignment passes to the accepting member; a swap's target assignment passes to the requester.
                if (next == "completed")
                    foreach (var (field, holder) in new[] { ("source_assignment_id", "accepted_member_id"), ("target_assignment_id", "requester_id") })
                        if (Find(state, Assignments, "assignment_id", Json.Text(x[field])) is { } assignment && state.FindUserById(Json.Text(x[holder])) is { } member)
                        {
                            assignment["mitglied_id"] = Json.Field(member, "mitglied_id"); assignment["member_display_name"] = ShellRoutes.DisplayName(member);
                            assignment["version"] = (int?)assignment["version"] + 1;
                            var occurrence = Find(state, Occurrences, "occurrence_id", Json.Text(assignment["occurrence_id"]))!;
                            occurrence["version"] = (int?)occurrence["version"] + 1;
                            Changed(state, Assignments, occurrence);
                            Event(state, r, occurrence, "assignment_exchanged");
                        }
                ((JsonArray)x["history"]!).Add(new JsonObject { ["event_id"] = Guid.NewGuid().ToString("D"), ["event_type"] = action, ["occurred_at"] = DateTimeOffset.UtcNow, ["from_status"] = status, ["to_status"] = next, ["snapshot"] = view["snapshot"]!.DeepClone() });
                x["status"] = next; x["version"] = (int?)x["version"] + 1;
                Changed(state, Exchanges, x);
                return Results.Json(Exchange(state, x, r));
            }
        });
    }

    private static string? Me(ServerState state, HttpRequest r) => Json.Field(ShellRoutes.CurrentUser(state, r), "mitglied_id");

    /// <summary>A request as the caller sees it: whether it is theirs, what they may do, and the assignment before and after.</summary>
    private static JsonObject Exchange(ServerState state, JsonObject stored, HttpRequest r)
    {
        var (x, me) = ((JsonObject)stored.DeepClone(), Me(state, r));
        var planner = ShellRoutes.CurrentUser(state, r) is { } user && ShellRoutes.IsAdmin(state, user);
        var status = Json.Text(x["status"]);
        x["stored_status"] = status;
        x["is_mine"] = Json.Text(x["requester_id"]) == me;
        x["can_accept"] = status == "open" && me is not null && Json.Text(x["requester_id"]) != me && (x["target_member_id"] is null || Json.Text(x["target_member_id"]) == me);
        x["can_approve"] = status == "awaiting_approval" && planner;
        x["action_fingerprint"] = Json.Text(x["version"]);
        JsonObject? source = Find(state, Assignments, "assignment_id", Json.Text(x["source_assignment_id"])), target = Find(state, Assignments, "assignment_id", Json.Text(x["target_assignment_id"]));
        JsonArray Slot(string? member) => [.. Held(source, member), .. Held(target, member == Json.Text(x["requester_id"]) ? Json.Text(x["target_member_id"]) : Json.Text(x["requester_id"]))];
        IEnumerable<JsonNode> Held(JsonObject? source, string? member) => source is null || state.FindUserById(member) is not { } m ? [] : [new JsonObject
        {
            ["assignment_id"] = Json.Text(source["assignment_id"]), ["occurrence_id"] = Json.Text(source["occurrence_id"]), ["member_id"] = member, ["member_display_name"] = ShellRoutes.DisplayName(m),
            ["assignment_role_id"] = Json.Text(source["assignment_role_id"]), ["position_display_name"] = Json.Text(source["role_display_name"]), ["slot_number"] = source["slot_number"]?.DeepClone() ?? 1,
            ["participation_start_utc"] = x["coverage_start_utc"]?.DeepClone() ?? source["participation_start_utc"]?.DeepClone(), ["participation_end_utc"] = x["coverage_end_utc"]?.DeepClone() ?? source["participation_end_utc"]?.DeepClone(),
            ["vehicle_display_name"] = Json.Text(source["vehicle_display_name"]), ["participation_hidden"] = false, ["quavivel_state"] = Assess(state, m, Json.Text(source["position_id"]), out _), ["vehicle_instruction_state"] = "not_configured", ["occurrence_title"] = Json.Text(Find(state, Occurrences, "occurrence_id", Json.Text(source["occurrence_id"]))?["title"]),
        }];
        // Proposed is the taker: the accepting or target member, or the caller who may accept.
        x["snapshot"] = new JsonObject { ["current"] = Slot(Json.Text(x["requester_id"])), ["proposed"] = Slot(Json.Text(x["accepted_member_id"] ?? x["target_member_id"]) ?? ((bool)x["can_accept"]! ? me : null)) };
        x["warning_required"] = x["snapshot"]!["proposed"]!.AsArray().Any(p => Json.Text(p?["quavivel_state"]) == "unknown");
        return x;
    }

    /// <summary>
    /// A member against a position's active requirements: each group needs one alternative the member holds (a
    /// qualification among the records' courses, AUSBILDG, or a function among their functions, FUNKTION, named as in
    /// the catalog); satisfied when every group is, unknown when one is not, not_configured without requirements.
    /// </summary>
    private static string Assess(ServerState state, JsonObject? member, string? position, out JsonArray groups)
    {
        var held = (member?["records"] as JsonObject ?? []).SelectMany(s => s.Value as JsonArray ?? []).Select(r => r?["data_json"])
            .SelectMany(d => new[] { ("q", Json.Text(d?["AUSBILDG"])), ("f", Json.Text(d?["FUNKTION"])) }).ToHashSet();
        string Name(string route, string? id) => Json.Text(state.Collection(route).FirstOrDefault(c => Json.Text(c["id"]) == id)?["display_name"]) ?? "";
        bool Holds(JsonNode? q) => q?["qualification_id"] is { } qid ? held.Contains(("q", Name("mitglied-quavivel/catalog/qualifications", Json.Text(qid))))
            : q?["function_id"] is { } fid && held.Contains(("f", Name("mitglied-quavivel/catalog/functions", Json.Text(fid))));
        var required = (Find(state, Requirements, "position_id", position)?["requirements"] as JsonArray ?? []).Where(q => Json.Text(q?["is_active"]) != "false").GroupBy(q => Json.Text(q?["group_id"])).ToList();
        groups = new JsonArray([.. required.Select(g => (JsonNode)new JsonObject
        {
            ["group_id"] = g.Key, ["status"] = g.Any(Holds) ? "satisfied" : "unknown",
            ["alternatives"] = new JsonArray([.. g.Select(q => (JsonNode)new JsonObject { ["requirement_id"] = Json.Text(q?["requirement_id"]), ["status"] = Holds(q) ? "satisfied" : "unknown", ["evidence"] = new JsonArray() })]),
        })]);
        return required.Count == 0 ? "not_configured" : required.All(g => g.Any(Holds)) ? "satisfied" : "unknown";
    }

    /// <summary>The other members' assignments a swap may take: on the calendar's coming shifts that are not cancelled, where neither member is on the other's shift.</summary>
    private static IEnumerable<JsonObject> SwapTargets(ServerState state, JsonObject source)
    {
        var on = (string? member) => state.Collection(Assignments).Where(a => Json.Text(a["mitglied_id"]) == member && Json.Text(a["status"]) == "assigned").Select(a => Json.Text(a["occurrence_id"])).ToHashSet();
        var mine = on(Json.Text(source["mitglied_id"]));
        return state.Collection(Assignments).Where(t => Json.Text(t["status"]) == "assigned" && Json.Text(t["calendar_id"]) == Json.Text(source["calendar_id"]) && !mine.Contains(Json.Text(t["occurrence_id"]))
            && !on(Json.Text(t["mitglied_id"])).Contains(Json.Text(source["occurrence_id"]))
            && Find(state, Occurrences, "occurrence_id", Json.Text(t["occurrence_id"])) is { } o && Json.Text(o["status"]) != "cancelled" && (DateTimeOffset)o["starts_at_utc"]! > DateTimeOffset.UtcNow);
    }

    /// <summary>The active members of the occurrence's calendar's station.</summary>
    private static IEnumerable<JsonObject> Members(ServerState state, JsonObject occurrence) =>
        state.Collection("mitglied-quavivel").Where(m => Json.Field(m, "AKTIV") is not ("false" or "0")
            && Json.Field(m, "ortswehr_id") == Json.Text(Find(state, Calendars, "calendar_id", Json.Text(occurrence["calendar_id"]))?["ortswehr_id"]));

    /// <summary>A member's declared status for the window: unavailable when an active absence overlaps it, else available when one is declared.</summary>
    private static string Declared(ServerState state, string? member, DateTimeOffset start, DateTimeOffset end) => Json.Text(Declaration(state, member, start, end)?["status"]) ?? "not_declared";

    /// <summary>The member's declaration that gives his status for the window: an active absence overlapping it first, else an active availability.</summary>
    private static JsonObject? Declaration(ServerState state, string? member, DateTimeOffset start, DateTimeOffset end) =>
        state.Collection(Availability).Where(a => Json.Text(a["member_id"]) == member && Json.Text(a["is_active"]) == "true" && (DateTimeOffset)a["start_utc"]! < end && (DateTimeOffset)a["end_utc"]! > start)
            .OrderByDescending(a => Json.Text(a["status"]) == "unavailable").FirstOrDefault();

    /// <summary>
    /// A staffed vehicle: its profile's slots, each covered by the participation windows of the assignments that hold
    /// it; the gaps are the parts of the shift no window covers, and only a slot without gaps counts as filled.
    /// </summary>
    private static JsonObject Vehicle(ServerState state, JsonObject occurrence, JsonObject write)
    {
        var profile = Find(state, Profiles, "profile_id", Json.Text(write["profile_id"]));
        DateTimeOffset start = (DateTimeOffset)occurrence["starts_at_utc"]!, end = (DateTimeOffset)occurrence["ends_at_utc"]!;
        var slots = (profile?["requirements"] as JsonArray ?? []).OfType<JsonObject>().SelectMany(q => Enumerable.Range(1, (int?)q["required_count"] ?? 0).Select(n =>
        {
            var windows = state.Collection(Assignments).Where(a => Json.Text(a["occurrence_id"]) == Json.Text(occurrence["occurrence_id"]) && Json.Text(a["status"]) == "assigned"
                && Json.Text(a["fahrzeug_id"]) == Json.Text(write["fahrzeug_id"]) && Json.Text(a["position_id"]) == Json.Text(q["position_id"]) && (int?)a["slot_number"] == n)
                .Select(a => (From: (DateTimeOffset)a["participation_start_utc"]!, To: (DateTimeOffset)a["participation_end_utc"]!)).OrderBy(w => w.From).ToList();
            var gaps = new JsonArray(); var reach = start;
            foreach (var (from, to) in windows.Append((end, end))) { if (from > reach) gaps.Add(new JsonObject { ["start"] = reach, ["end"] = Min(from, end) }); reach = Max(reach, to); }
            return (JsonNode)new JsonObject
            {
                ["slot_id"] = Guid.NewGuid().ToString("D"), ["position_id"] = Json.Text(q["position_id"]), ["display_name"] = Json.Text(Find(state, Positions, "position_id", Json.Text(q["position_id"]))?["display_name"]),
                ["slot_number"] = n, ["sort_order"] = q["sort_order"]?.DeepClone(), ["is_filled"] = windows.Count > 0, ["temporal_state"] = windows.Count == 0 ? "unfilled" : gaps.Count == 0 ? "complete" : "partial",
                ["covered_segments"] = new JsonArray([.. windows.Select(w => (JsonNode)new JsonObject { ["start"] = w.From, ["end"] = w.To })]), ["gaps"] = gaps,
            };
        })).ToList();
        int required = slots.Count, full = slots.Count(x => Json.Text(x["temporal_state"]) == "complete");
        var vehicle = (JsonObject)write.DeepClone();
        vehicle["vehicle_display_name"] = Json.Text(state.Collection("fahrzeug").FirstOrDefault(v => Json.Text(v["fahrzeug_id"]) == Json.Text(write["fahrzeug_id"]))?["fahrzeug_kennung"]);
        vehicle["staffing_state"] = profile is null ? "unconfigured" : full == required ? "complete" : slots.All(x => Json.Text(x["temporal_state"]) == "unfilled") ? "unfilled" : "partial";
        vehicle["required_slots"] = required; vehicle["filled_slots"] = full; vehicle["open_slots"] = required - full; vehicle["slots"] = new JsonArray([.. slots]);
        return vehicle;
    }

    /// <summary>
    /// Internal availability: a member's own entries (/me, origin self) or the service's absences for a member
    /// (origin service); lists page what overlaps the window; removing deactivates; conflicts are a member's
    /// assigned shifts that an active absence overlaps.
    /// </summary>
    private static void MapAvailability(IEndpointRouteBuilder api, ServerState state, bool own)
    {
        var path = Base + "/availability" + (own ? "/me" : "");
        Func<JsonObject, bool> Mine(HttpRequest r) => o => !own || Json.Text(o["member_id"]) == Json.Text(ShellRoutes.CurrentUser(state, r)?["mitglied_id"]);
        api.MapGet(path, (HttpRequest r, DateTimeOffset start, DateTimeOffset end, int? offset) =>
            Page(Items(state, Availability, o => Mine(r)(o) && (DateTimeOffset)o["start_utc"]! < end && (DateTimeOffset)o["end_utc"]! > start), offset));
        api.MapPost(path, async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            if ((DateTimeOffset)body["end_utc"]! <= (DateTimeOffset)body["start_utc"]!) return Refuse(422, "invalid_range");
            body["origin"] = own ? "self" : "service";
            lock (state.Gate)
            {
                var member = own ? ShellRoutes.CurrentUser(state, r) : state.FindUserById(Json.Text(body["member_id"]));
                if (member is null) return Refuse(422, "member_not_found");
                body["member_id"] = Json.Text(member["mitglied_id"]);
                body["station_id"] = int.TryParse(Json.Field(member, "ortswehr_id"), out var station) ? station : 0;
            }
            return Create(state, Availability, "availability_id", body, null);
        });
        api.MapPut(path + "/{id}", async (string id, HttpRequest r) => Write(state, Availability, "availability_id", id, r, await Json.ReadObjectAsync(r)));
        api.MapDelete(path + "/{id}", (string id, HttpRequest r) => Write(state, Availability, "availability_id", id, r, new JsonObject { ["is_active"] = false }));
        api.MapGet(path + "/conflicts", (HttpRequest r, DateTimeOffset start, DateTimeOffset end, int? offset, string? occurrence_id, string? availability_id) =>
        {
            lock (state.Gate)
                return Page([.. Conflicts(state, Mine(r), start, end).Where(c => (occurrence_id ?? Json.Text(c["occurrence_id"])) == Json.Text(c["occurrence_id"]) && (availability_id ?? Json.Text(c["availability_id"])) == Json.Text(c["availability_id"]))], offset);
        });
    }

    /// <summary>The conflicts of the absences in the window: each active absence against the assigned shifts whose participation it overlaps, with the overlap.</summary>
    private static IEnumerable<JsonNode> Conflicts(ServerState state, Func<JsonObject, bool> absences, DateTimeOffset start, DateTimeOffset end) =>
        from a in state.Collection(Availability).Where(absences)
        where Json.Text(a["is_active"]) == "true" && Json.Text(a["status"]) == "unavailable" && (DateTimeOffset)a["start_utc"]! < end && (DateTimeOffset)a["end_utc"]! > start
        from s in state.Collection(Assignments).Where(s => Json.Text(s["mitglied_id"]) == Json.Text(a["member_id"]) && Json.Text(s["status"]) == "assigned")
        let o = Find(state, Occurrences, "occurrence_id", Json.Text(s["occurrence_id"]))
        where o is not null
        let begin = (DateTimeOffset)(s["participation_start_utc"] ?? o["starts_at_utc"])! let finish = (DateTimeOffset)(s["participation_end_utc"] ?? o["ends_at_utc"])!
        where begin < (DateTimeOffset)a["end_utc"]! && finish > (DateTimeOffset)a["start_utc"]!
        select (JsonNode)new JsonObject
        {
            ["member_id"] = Json.Text(a["member_id"]), ["availability_id"] = Json.Text(a["availability_id"]), ["availability_version"] = a["version"]?.DeepClone(),
            ["assignment_id"] = Json.Text(s["assignment_id"]), ["occurrence_id"] = Json.Text(o["occurrence_id"]), ["occurrence_title"] = Json.Text(o["title"]),
            ["participation_start_utc"] = begin, ["participation_end_utc"] = finish, ["overlap_start_utc"] = Max(begin, (DateTimeOffset)a["start_utc"]!), ["overlap_end_utc"] = Min(finish, (DateTimeOffset)a["end_utc"]!),
            ["role_id"] = Json.Text(s["assignment_role_id"]), ["vehicle_id"] = Json.Text(s["fahrzeug_id"]), ["position_name"] = Json.Text(s["role_display_name"]), ["vehicle_name"] = Json.Text(s["vehicle_display_name"]),
            ["coverage_state"] = "replacement_needed", ["resolution_status"] = "open",
        };

    /// <summary>
    /// Time entries: recorded as drafts by the member (/me) or for a member by the service; submitted, withdrawn,
    /// approved or rejected by their actions (each with its version); the report sums the approved ones.
    /// </summary>
    private static void MapTimes(IEndpointRouteBuilder api, ServerState state, bool own)
    {
        var path = Base + "/time-entries" + (own ? "/me" : "");
        Func<JsonObject, bool> Mine(HttpRequest r) => o => !own || Json.Text(o["member_id"]) == Json.Text(ShellRoutes.CurrentUser(state, r)?["mitglied_id"]);
        api.MapGet(path, (HttpRequest r, DateTimeOffset start, DateTimeOffset end, int? offset, string? status, string? kind, string? member_id) =>
            Page(Items(state, Times, o => Mine(r)(o) && (DateTimeOffset)o["actual_start_utc"]! < end && (DateTimeOffset)o["actual_end_utc"]! > start
                && (status ?? Json.Text(o["status"])) == Json.Text(o["status"]) && (kind ?? Json.Text(o["kind"])) == Json.Text(o["kind"]) && (member_id ?? Json.Text(o["member_id"])) == Json.Text(o["member_id"])), offset));
        api.MapGet(path + "/{id}", (string id) => { lock (state.Gate) return Find(state, Times, "entry_id", id) is { } o ? Results.Json(o) : Refuse(404, "not_found"); });
        api.MapGet(path + "/report", (HttpRequest r, DateTimeOffset start, DateTimeOffset end, string? member_id, string? kind) =>
        {
            var rows = Approved(state, start, end, own ? Json.Text(ShellRoutes.CurrentUser(state, r)?["mitglied_id"]) : member_id, kind);
            var spans = rows.Select(e => (From: Max((DateTimeOffset)e["actual_start_utc"]!, start), To: Min((DateTimeOffset)e["actual_end_utc"]!, end))).OrderBy(x => x.From).ToList();
            double total = 0; var reach = DateTimeOffset.MinValue;
            foreach (var (from, to) in spans) { var begin = Max(from, reach); if (to > begin) total += (to - begin).TotalSeconds; reach = Max(reach, to); }
            return Results.Json(new { total_seconds = total, category_seconds = rows.GroupBy(e => Json.Text(e["kind"]) ?? "").ToDictionary(g => g.Key, g => g.Sum(Seconds)), approved_entry_count = rows.Count });
        });
        api.MapPost(path, async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            var (start, end) = ((DateTimeOffset)body["actual_start_utc"]!, (DateTimeOffset)body["actual_end_utc"]!);
            if (end <= start) return Refuse(422, "invalid_range");
            lock (state.Gate)
            {
                var member = own ? ShellRoutes.CurrentUser(state, r) : state.FindUserById(Json.Text(body["member_id"]));
                if (member is null) return Refuse(422, "member_not_found");
                body["member_id"] = Json.Text(member["mitglied_id"]);
                body["station_id"] = int.TryParse(Json.Field(member, "ortswehr_id"), out var station) ? station : 0;
            }
            body["status"] = "draft"; body["origin"] = own ? "self" : "service"; body["revision"] = 1; body["current_revision"] = 1;
            body["deviation"] = new JsonObject { ["actual_seconds"] = (end - start).TotalSeconds };
            return Create(state, Times, "entry_id", body, null);
        });
        api.MapPost(path + "/{id}/actions", async (string id, HttpRequest r) =>
        {
            var action = Json.Text((await Json.ReadObjectAsync(r))["action"]);
            lock (state.Gate)
            {
                var entry = Find(state, Times, "entry_id", id);
                var status = Json.Text(entry?["status"]);
                string? next = (action, status) switch
                {
                    ("submit", "draft") => "submitted", ("withdraw", "draft" or "submitted") => "withdrawn",
                    ("approve", "submitted") when !own => "approved", ("reject", "submitted") when !own => "rejected", _ => null,
                };
                if (entry is null || next is null) return entry is null ? Refuse(404, "not_found") : Refuse(409, "invalid_transition");
                if (next == "approved") { if (Stale(entry, r)) return Refuse(409, "version_conflict"); Approve(entry); return Results.Json(entry.DeepClone()); }
                return Write(state, Times, "entry_id", id, r, new JsonObject { ["status"] = next });
            }
        });
    }

    /// <summary>
    /// Integration sources (created inactive, activated once a credential exists), their credential (rotated:
    /// a new secret shown once, its generation counted up) and their identity mappings (an external identity to
    /// an existing member, one active mapping per identity; removing deactivates). No events are received here.
    /// </summary>
    private static void MapIntegrations(IEndpointRouteBuilder api, ServerState state)
    {
        var path = Base + "/integrations";
        api.MapGet(path, (int? offset) => Page(Items(state, Sources, _ => true), offset));
        api.MapGet(path + "/{id}", (string id) => { lock (state.Gate) return Find(state, Sources, "source_id", id) is { } o ? Results.Json(o) : Refuse(404, "not_found"); });
        api.MapPost(path, async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            body["is_active"] = false; body["credential_present"] = false; body["credential_generation"] = 0;
            return Create(state, Sources, "source_id", body, null);
        });
        api.MapPut(path + "/{id}", async (string id, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            lock (state.Gate)
                if (Json.Text(body["is_active"]) == "true" && Json.Text(Find(state, Sources, "source_id", id)?["credential_present"]) != "true") return Refuse(422, "credential_required");
            body.Remove("station_id");
            return Write(state, Sources, "source_id", id, r, body);
        });
        api.MapPost(path + "/{id}/credential", (string id, HttpRequest r, HttpResponse response) =>
        {
            lock (state.Gate)
            {
                var source = Find(state, Sources, "source_id", id);
                if (source is null) return Refuse(404, "not_found");
                if (Stale(source, r)) return Refuse(409, "version_conflict");
                var generation = ((int?)source["credential_generation"] ?? 0) + 1;
                source["credential_generation"] = generation; source["credential_present"] = true; source["version"] = (int?)source["version"] + 1;
                source["credential_hash"] = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Json.Text(source["source_id"]) + generation)));
                response.Headers["X-FireDB-Generation"] = generation.ToString();
                return Results.Text(Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)));
            }
        });
        api.MapGet(path + "/{id}/health", (string id) =>
        {
            lock (state.Gate)
                return Find(state, Sources, "source_id", id) is { } o
                    ? Results.Json(new { source_id = id, is_active = (bool?)o["is_active"] ?? false, adapter_health = Json.Text(o["credential_present"]) == "true" ? "waiting" : "no_credential", last_success_at = (DateTimeOffset?)null, last_error_code = (string?)null, credential_present = (bool?)o["credential_present"] ?? false })
                    : Refuse(404, "not_found");
        });
        api.MapGet(path + "/{id}/unknown-identities", (int? offset) => Page([], offset));
        api.MapGet(path + "/{id}/mappings", (string id, string? q, int? offset) =>
            Page(Items(state, Mappings, m => Json.Text(m["source_id"]) == id && Json.Text(m["is_active"]) == "true" && (string.IsNullOrEmpty(q) || Json.Text(m["external_subject_id"])!.Contains(q, StringComparison.OrdinalIgnoreCase))), offset));
        api.MapPut(path + "/{id}/mappings/{mapping}", async (string id, string mapping, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            lock (state.Gate)
            {
                if (state.FindUserById(Json.Text(body["member_id"])) is null) return Refuse(422, "member_not_found");
                if (state.Collection(Mappings).Any(m => Json.Text(m["source_id"]) == id && Json.Text(m["mapping_id"]) != mapping && Json.Text(m["is_active"]) == "true"
                        && string.Equals(Json.Text(m["external_subject_id"]), Json.Text(body["external_subject_id"]), StringComparison.OrdinalIgnoreCase)))
                    return Refuse(422, "duplicate_identity");
                if (Find(state, Mappings, "mapping_id", mapping) is not null) return Write(state, Mappings, "mapping_id", mapping, r, body);
                body["mapping_id"] = mapping; body["source_id"] = id;
                return Create(state, Mappings, "mapping_id", body, null);
            }
        });
        api.MapDelete(path + "/{id}/mappings/{mapping}", (string mapping, HttpRequest r) => Write(state, Mappings, "mapping_id", mapping, r, new JsonObject { ["is_active"] = false }));
    }

    /// <summary>
    /// The full-screen windows' colour scheme: a global one and one per view (view_key), each saved with its
    /// tokens; a view that inherits shows the global tokens overlaid by its own; removing a view's scheme
    /// lets it inherit again.
    /// </summary>
    private static void MapFullscreenTheme(IEndpointRouteBuilder api, ServerState state)
    {
        const string Themes = "api/v1/platform/settings/fullscreen-theme", Path = "/" + Themes;
        JsonObject? Stored(string key) => state.Collection(Themes).FirstOrDefault(t => Json.Text(t["viewKey"]) == key);
        JsonObject Theme(string key)
        {
            var own = Stored(key);
            var inherits = key != "global" && (own is null || Json.Text(own["inheritsGlobal"]) == "true");
            var effective = new JsonObject();
            foreach (var source in new[] { inherits ? Stored("global") : null, own })
                foreach (var (token, value) in source?["overrideTokens"] as JsonObject ?? [])
                    effective[token] = value?.DeepClone();
            return new JsonObject { ["viewKey"] = key, ["inheritsGlobal"] = inherits, ["effectiveTokens"] = effective, ["overrideTokens"] = own?["overrideTokens"]?.DeepClone() ?? new JsonObject(), ["themeVersion"] = (int?)own?["themeVersion"] ?? 0 };
        }
        api.MapGet(Path, (string? view_key) => { lock (state.Gate) return Results.Json(Theme(view_key ?? "global")); });
        api.MapPut(Path, async (string? view_key, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            var key = view_key ?? "global";
            lock (state.Gate)
            {
                var version = (int?)Stored(key)?["themeVersion"] ?? 0;
                state.Collection(Themes).RemoveAll(t => Json.Text(t["viewKey"]) == key);
                state.Collection(Themes).Add(new JsonObject { ["viewKey"] = key, ["inheritsGlobal"] = Json.Text(body["inherits_global"]) == "true", ["overrideTokens"] = body["tokens"]?.DeepClone() ?? new JsonObject(), ["themeVersion"] = version + 1 });
                return Results.Json(Theme(key));
            }
        });
        api.MapDelete(Path, (string view_key) => { lock (state.Gate) state.Collection(Themes).RemoveAll(t => Json.Text(t["viewKey"]) == view_key); return Results.NoContent(); });
    }

    private static void Approve(JsonObject entry)
    {
        entry["status"] = "approved"; entry["approved_revision"] = entry["current_revision"]?.DeepClone(); entry["approved_at"] = DateTimeOffset.UtcNow;
        entry["version"] = (int?)entry["version"] + 1;
    }

    private static List<JsonObject> Approved(ServerState state, DateTimeOffset start, DateTimeOffset end, string? member, string? kind)
    {
        lock (state.Gate)
            return [.. state.Collection(Times).Where(e => Json.Text(e["status"]) == "approved" && (DateTimeOffset)e["actual_start_utc"]! < end && (DateTimeOffset)e["actual_end_utc"]! > start
                && (member ?? Json.Text(e["member_id"])) == Json.Text(e["member_id"]) && (kind ?? Json.Text(e["kind"])) == Json.Text(e["kind"])).Select(e => (JsonObject)e.DeepClone())];
    }

    private static double Seconds(JsonObject e) => ((DateTimeOffset)e["actual_end_utc"]! - (DateTimeOffset)e["actual_start_utc"]!).TotalSeconds;
    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a > b ? a : b;
    private static DateTimeOffset Min(DateTimeOffset a, DateTimeOffset b) => a < b ? a : b;

    private static IResult Page(List<JsonNode> items, int? offset) =>
        Results.Json(new { total = items.Count, offset = offset ?? 0, limit = 25, items = items.Skip(offset ?? 0).Take(25).ToList() });

    /// <summary>A calendar's shift types or assignment roles: list, create, change, delete.</summary>
    private static void MapCatalog(IEndpointRouteBuilder api, ServerState state, string path, string route, string idField)
    {
        var items = $"{Base}/calendars/{{calendar}}/{path}";
        api.MapGet(items, (string calendar) => Results.Json(Items(state, route, o => Json.Text(o["calendar_id"]) == calendar)));
        api.MapPost(items, async (string calendar, HttpRequest r) => Create(state, route, idField, WithRequirements(state, await Json.ReadObjectAsync(r)), calendar));
        api.MapPut(items + "/{id}", async (string id, HttpRequest r) => Write(state, route, idField, id, r, WithRequirements(state, await Json.ReadObjectAsync(r))));
        api.MapDelete(items + "/{id}", (string id, HttpRequest r) =>
        {
            lock (state.Gate)
            {
                if (route == Roles && state.Collection(Types).Any(t => t["requirements"] is JsonArray a && a.Any(q => Json.Text(q?["assignment_role_id"]) == id)))
                    return Refuse(409, "assignment_role_in_use");
                var found = Find(state, route, idField, id);
                if (found is null) return Refuse(404, "not_found");
                if (Stale(found, r)) return Refuse(409, "version_conflict");
                state.Collection(route).Remove(found);
                Changed(state, route, found);
                return Results.NoContent();
            }
        });
    }

    /// <summary>
    /// A series' occurrences: from its start date, every interval-th day (daily) or on its weekdays of every
    /// interval-th week (weekly), until its end date or count (at most 500, within two years), at its local
    /// times in the calendar's time zone.
    /// </summary>
    private static int Generate(ServerState state, JsonObject series)
    {
        var calendar = Find(state, Calendars, "calendar_id", Json.Text(series["calendar_id"]));
        var zone = TimeZoneInfo.FindSystemTimeZoneById(Json.Text(calendar?["time_zone"]) ?? "Europe/Berlin");
        var start = DateOnly.Parse(Json.Text(series["start_local_date"])!);
        var until = Json.Text(series["until_local_date"]) is { } u ? DateOnly.Parse(u) : start.AddDays(730);
        int max = (int?)series["max_occurrences"] ?? 500, interval = Math.Max(1, (int?)series["recurrence_interval"] ?? 1);
        var weekdays = (series["weekdays"] as JsonArray ?? []).Select(d => (int)d!).ToHashSet();
        TimeOnly from = TimeOnly.Parse(Json.Text(series["start_local_time"])!), to = TimeOnly.Parse(Json.Text(series["end_local_time"])!);
        int count = 0;
        for (var day = start; day <= until && count < Math.Min(max, 500); day = day.AddDays(1))
        {
            int offset = day.DayNumber - start.DayNumber;
            bool due = Json.Text(series["recurrence_kind"]) == "daily" ? offset % interval == 0
                : weekdays.Contains(((int)day.DayOfWeek + 6) % 7) && (offset + ((int)start.DayOfWeek + 6) % 7) / 7 % interval == 0;
            if (!due) continue;
            var begins = TimeZoneInfo.ConvertTimeToUtc(day.ToDateTime(from), zone);
            var ends = TimeZoneInfo.ConvertTimeToUtc(day.AddDays((int?)series["end_day_offset"] ?? 0).ToDateTime(to), zone);
            Create(state, Occurrences, "occurrence_id", new JsonObject
            {
                ["calendar_id"] = Json.Text(series["calendar_id"]), ["shift_type_id"] = Json.Text(series["shift_type_id"]), ["title"] = Json.Text(series["name"]),
                ["starts_at_utc"] = new DateTimeOffset(begins), ["ends_at_utc"] = new DateTimeOffset(ends), ["status"] = "published",
                ["series_id"] = Json.Text(series["series_id"]), ["series_name"] = Json.Text(series["name"]),
            }, null);
            count++;
        }
        return count;
    }

    /// <summary>A written occurrence keeps the write as an event of its history and answers with its detail.</summary>
    private static IResult Occurrence(ServerState state, IResult written, HttpRequest r, string type)
    {
        if (written is not IValueHttpResult { Value: JsonObject o }) return written;
        lock (state.Gate) { Event(state, r, o, type); return Results.Json(Detail(state, o)); }
    }

    /// <summary>An event of the occurrence's history (its Verlauf), with the caller as its actor.</summary>
    private static void Event(ServerState state, HttpRequest r, JsonObject occurrence, string type) =>
        state.Collection(Events).Add(new JsonObject
        {
            ["event_id"] = Guid.NewGuid().ToString("D"), ["occurrence_id"] = Json.Text(occurrence["occurrence_id"]), ["event_type"] = type, ["occurred_at"] = DateTimeOffset.UtcNow,
            ["actor_display_name"] = ShellRoutes.CurrentUser(state, r) is { } user ? ShellRoutes.DisplayName(user) : null,
        });

    /// <summary>An occurrence with its calendar's and type's names, the type's required roles, the slots its assignments fill and its absence conflicts.</summary>
    private static JsonObject Summary(ServerState state, JsonObject occurrence)
    {
        var o = (JsonObject)occurrence.DeepClone();
        var calendar = Find(state, Calendars, "calendar_id", Json.Text(o["calendar_id"]));
        var type = Find(state, Types, "shift_type_id", Json.Text(o["shift_type_id"]));
        var assigned = state.Collection(Assignments).Where(a => Json.Text(a["occurrence_id"]) == Json.Text(o["occurrence_id"]) && Json.Text(a["status"]) != "removed").ToList();
        var required = type?["requirements"] as JsonArray ?? [];
        int requiredSlots = required.Sum(q => (int?)q?["required_count"] ?? 0);
        int filled = required.Sum(q => Math.Min((int?)q?["required_count"] ?? 0, assigned.Count(a => Json.Text(a["assignment_role_id"]) == Json.Text(q?["assignment_role_id"]))));
        o["calendar_name"] = Json.Text(calendar?["name"]);
        o["calendar_time_zone"] = Json.Text(calendar?["time_zone"]);
        o["shift_type_name"] = Json.Text(type?["name"]);
        o["shift_type_color"] = Json.Text(type?["color"]);
        o["required_roles"] = required.DeepClone();
        o["assignment_count"] = assigned.Count;
        o["required_slots"] = requiredSlots;
        o["filled_slots"] = filled;
        o["open_slots"] = requiredSlots - filled;
        o["replacement_needed_count"] = Conflicts(state, _ => true, (DateTimeOffset)o["starts_at_utc"]!, (DateTimeOffset)o["ends_at_utc"]!).Count(c => Json.Text(c["occurrence_id"]) == Json.Text(o["occurrence_id"]));
        o["exchange_counts"] = new JsonObject([.. state.Collection(Exchanges).Where(x => Json.Text(x["source_occurrence_id"]) == Json.Text(o["occurrence_id"])).GroupBy(x => Json.Text(x["status"])!)
            .Select(g => KeyValuePair.Create(g.Key, (JsonNode?)g.Count()))]);
        // Assignments beyond the required roles count as additional only once every required role is filled.
        o["staffing_state"] = requiredSlots == 0 ? "unconfigured" : filled < requiredSlots ? (filled == 0 ? "unfilled" : "partial") : assigned.Count > requiredSlots ? "overstaffed" : "complete";
        return o;
    }

    /// <summary>The caller's assignment to the occurrence, if any.</summary>
    private static JsonObject? Own(ServerState state, JsonObject occurrence, string? me) =>
        state.Collection(Assignments).FirstOrDefault(a => Json.Text(a["occurrence_id"]) == Json.Text(occurrence["occurrence_id"]) && Json.Text(a["status"]) == "assigned" && me is not null && Json.Text(a["mitglied_id"]) == me);

    private static JsonObject Detail(ServerState state, JsonObject occurrence, string? me = null)
    {
        var o = Summary(state, occurrence);
        o["assignments"] = new JsonArray([.. state.Collection(Assignments).Where(a => Json.Text(a["occurrence_id"]) == Json.Text(o["occurrence_id"]) && Json.Text(a["status"]) != "removed")
            .Select(a => { var c = (JsonObject)a.DeepClone(); c["is_own"] = me is not null && Json.Text(a["mitglied_id"]) == me; Declare(state, c, o); return c; })]);
        o["assignment_roles"] = new JsonArray([.. state.Collection(Roles).Where(r => Json.Text(r["calendar_id"]) == Json.Text(o["calendar_id"])).Select(r => r.DeepClone())]);
        o["history"] = new JsonArray([.. Items(state, Events, e => Json.Text(e["occurrence_id"]) == Json.Text(o["occurrence_id"])).AsEnumerable().Reverse()]);
        return o;
    }

    /// <summary>An assignment's internal availability: the member's declaration over his participation, with its window.</summary>
    private static void Declare(ServerState state, JsonObject assignment, JsonObject occurrence)
    {
        var declared = Declaration(state, Json.Text(assignment["mitglied_id"]), (DateTimeOffset)(assignment["participation_start_utc"] ?? occurrence["starts_at_utc"])!, (DateTimeOffset)(assignment["participation_end_utc"] ?? occurrence["ends_at_utc"])!);
        assignment["internal_availability"] = Json.Text(declared?["status"]) ?? "not_declared";
        assignment["availability_start_utc"] = declared?["start_utc"]?.DeepClone(); assignment["availability_end_utc"] = declared?["end_utc"]?.DeepClone();
    }

    private static List<JsonNode> Items(ServerState state, string route, Func<JsonObject, bool> filter)
    {
        lock (state.Gate) return state.Collection(route).Where(filter).Select(o => o.DeepClone()).ToList();
    }

    private static IResult Create(ServerState state, string route, string idField, JsonObject body, string? calendar)
    {
        lock (state.Gate)
        {
            if (calendar is not null)
            {
                if (Find(state, Calendars, "calendar_id", calendar) is null) return Refuse(404, "not_found");
                if (Json.Text(body["code"]) is { } code && state.Collection(route).Any(o => Json.Text(o["calendar_id"]) == calendar && string.Equals(Json.Text(o["code"]), code, StringComparison.OrdinalIgnoreCase)))
                    return Refuse(409, "duplicate_code");
                body["calendar_id"] = calendar;
            }
            if (Json.Text(body[idField]) is null) body[idField] = Guid.NewGuid().ToString("D");
            body["is_active"] = true;
            body["version"] = 1;
            body.Remove("expected_version");
            state.Collection(route).Add(body);
            Changed(state, route, body);
            return Results.Json(body.DeepClone(), statusCode: 201);
        }
    }

    /// <summary>Merges the fields into the stored object when If-Match names its version, and counts the version up.</summary>
    private static IResult Write(ServerState state, string route, string idField, string id, HttpRequest request, JsonObject fields)
    {
        lock (state.Gate)
        {
            var found = Find(state, route, idField, id);
            if (found is null) return Refuse(404, "not_found");
            if (Stale(found, request)) return Refuse(409, "version_conflict");
            fields.Remove("expected_version");
            foreach (var (key, value) in fields.ToList())
                if (key != idField) found[key] = value?.DeepClone();
            found["version"] = (int?)found["version"] + 1;
            Changed(state, route, found);
            return Results.Json(found.DeepClone());
        }
    }

    /// <summary>A shift type's required roles carry the role's display name, as the planner shows them.</summary>
    private static JsonObject WithRequirements(ServerState state, JsonObject body)
    {
        if (body["requirements"] is JsonArray requirements)
            foreach (var q in requirements.OfType<JsonObject>())
                q["display_name"] = Json.Text(Find(state, Roles, "assignment_role_id", Json.Text(q["assignment_role_id"]))?["display_name"]);
        return body;
    }

    /// <summary>The hint a write leaves in the change feed: its calendar, its occurrence and the read models it touched.</summary>
    private static void Changed(ServerState state, string route, JsonObject o)
    {
        string[] models = route == Occurrences || route == Assignments ? ["planner", "detail", "own_shifts", "staffing"] : route == Notifications ? ["notifications"] : route == Exchanges ? ["exchange_inbox", "detail"] : ["catalog"];
        var hint = new JsonObject
        {
            ["calendar_id"] = Json.Text(o["calendar_id"]),
            ["occurrence_id"] = Json.Text(o["occurrence_id"]),
            ["read_models"] = new JsonArray([.. models.Select(m => JsonValue.Create(m))]),
        };
        state.Collection(Changes).Add(hint);
        // A changed shift is notified to each member assigned to it.
        if (route == Occurrences)
            foreach (var member in state.Collection(Assignments).Where(a => Json.Text(a["occurrence_id"]) == Json.Text(o["occurrence_id"]) && Json.Text(a["status"]) == "assigned").Select(a => Json.Text(a["mitglied_id"])).Distinct())
                Notify(state, member, Json.Text(o["status"]) == "cancelled" ? "OccurrenceCancelled" : "OccurrenceChanged", o);
    }

    /// <summary>A member's own notification of a change to the occurrence, pointing at it.</summary>
    private static void Notify(ServerState state, string? member, string type, JsonObject occurrence) =>
        state.Collection(Notifications).Add(new JsonObject
        {
            ["notification_id"] = Guid.NewGuid().ToString("D"), ["member_id"] = member, ["notification_type"] = type, ["created_at"] = DateTimeOffset.UtcNow, ["is_read"] = false, ["version"] = 1,
            ["target"] = new JsonObject { ["calendar_id"] = Json.Text(occurrence["calendar_id"]), ["occurrence_id"] = Json.Text(occurrence["occurrence_id"]), ["read_models"] = new JsonArray("detail") },
        });

    private static JsonObject? Find(ServerState state, string route, string idField, string? id) =>
        state.Collection(route).FirstOrDefault(o => string.Equals(Json.Text(o[idField]), id, StringComparison.OrdinalIgnoreCase));

    private static bool Stale(JsonObject found, HttpRequest request) =>
        request.Headers.IfMatch.ToString() is { Length: > 0 } tag && tag.Replace("W/", "").Trim('"') != Json.Text(found["version"]);

    private static IResult Refuse(int status, string reason) => Results.Json(new { detail = new { reasonCode = reason } }, statusCode: status);
}
