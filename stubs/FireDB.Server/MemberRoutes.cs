// Stand-in for the FireDB server: the members' routes that check or compute: a member (mitglied-quavivel)
// is stored only with a name (NACHNAME and VORNAME of its Personenstammdaten); a station's update keeps its name;
// a member's briefings read from the vehicles' Maschinisten (VehicleRoutes); role assignments
// (kept in api/v1/access/role-assignments) with their scopes, readiness and end, a role's members and a member's
// effective rights; custom roles and the targets' policies (one revision for all), the roles' permissions and function areas, each change written to the access audit.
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
        // A station's update carries only street, postcode and town (OrtswehrUpdateDto): the name and the rest stay.
        api.MapPut("/ortswehr/{id}", async (string id, HttpRequest r) => Collections.Update(state, Collections.Info("ortswehr"), id, await Json.ReadObjectAsync(r), replace: false)).WithOrder(-1);

        // A member's briefings: one per vehicle, from the vehicle's Maschinisten (VehicleRoutes).
        api.MapGet("/mitglied-quavivel/{id}/fahrzeug_einweisungen", (string id) =>
        {
            lock (state.Gate)
                return Results.Json(state.Collection("fahrzeug").Select(f => new JsonObject
                {
                    ["fahrzeug_id"] = Json.Text(f["fahrzeug_id"]),
                    ["fahrzeug_typ"] = Json.Text(f["fahrzeug_typ"]) ?? "",
                    ["fahrzeug_kennung"] = Json.Text(f["fahrzeug_kennung"]) ?? "",
                    ["fahrzeug_klarname"] = Json.Text(f["fahrzeug_klarname"]),
                    ["eingewiesen"] = VehicleRoutes.Drivers(state, Json.Text(f["fahrzeug_id"])!).Contains(id, StringComparer.OrdinalIgnoreCase),
                }).ToList());
        });
        api.MapGet("/mitglied-quavivel/{id}/maschinisten_fahrzeuge", (string id) =>
        {
            lock (state.Gate)
                return Results.Json(new { fahrzeug_ids = state.Collection("fahrzeug").Where(f => VehicleRoutes.Drivers(state, Json.Text(f["fahrzeug_id"])!).Contains(id, StringComparer.OrdinalIgnoreCase)).Select(f => Json.Text(f["fahrzeug_id"])).ToList() });
        });

        // Role assignments: a role given to a member within a scope, from/to; an active equal one is refused (409).
        var assignments = Collections.Info("api/v1/access/role-assignments");
        api.MapGet("/api/v1/access/role-assignment-scopes", (string scopeType) =>
        {
            lock (state.Gate)
                return Results.Json(scopeType == "Global" ? [new { scopeType, scopeReference = "global", displayName = "Global" }]
                    : scopeType == "Station" ? state.Collection("ortswehr").Select(o => new { scopeType, scopeReference = Json.Text(o["ortswehr_id"]) ?? "", displayName = Json.Text(o["ortswehr_name"]) ?? "" }).ToList()
                    : []);
        });
        api.MapGet("/api/v1/access/members/{id}/role-assignments", (string id) => Results.Json(Assignments(state, "memberId", id)));
        api.MapGet("/api/v1/access/roles/{roleId}/assignments", (string roleId) => Results.Json(Assignments(state, "roleId", roleId)));
        api.MapPost("/api/v1/access/roles/{roleId}/assignments", async (string roleId, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            var (memberId, scopeType, scopeReference) = (Json.Text(body["memberId"]), Json.Text(body["scopeType"]), Json.Text(body["scopeReference"]));
            var role = Collections.Find(state, Collections.Info("api/v1/access/roles"), roleId);
            var member = state.FindUserById(memberId);
            if (role is null || member is null) return Results.NotFound();
            if (Assignments(state, "memberId", memberId!).Any(a => Json.Text(a["roleId"]) == roleId && Json.Text(a["scopeType"]) == scopeType && Json.Text(a["scopeReference"]) == scopeReference && Json.Text(a["active"]) == "true"))
                return Results.Conflict();
            string? scopeName;
            lock (state.Gate)
                scopeName = scopeType == "Station" ? Json.Text(state.Collection("ortswehr").FirstOrDefault(o => Json.Text(o["ortswehr_id"]) == scopeReference)?["ortswehr_name"]) : scopeType;
            Collections.Create(state, assignments, new JsonObject
            {
                ["memberId"] = memberId, ["memberDisplayName"] = ShellRoutes.DisplayName(member),
                ["roleId"] = roleId, ["roleDisplayName"] = Json.Text(role["displayName"]) ?? roleId, ["roleType"] = Json.Text(role["roleType"]) ?? "Standard",
                ["scopeType"] = scopeType, ["scopeReference"] = scopeReference, ["scopeDisplayName"] = scopeName ?? scopeReference,
                ["effectiveFrom"] = body["effectiveFrom"]?.DeepClone() ?? DateTimeOffset.UtcNow.ToString("O"), ["effectiveTo"] = body["effectiveTo"]?.DeepClone(),
                ["active"] = true, ["missingCapabilities"] = new JsonArray(), ["revision"] = 1,
            });
            return Results.StatusCode(201);
        });
        // A role's members: by an assignment in force (with its scope) or by their login role (APP_ROLLE).
        api.MapGet("/api/v1/access/roles/{roleId}/members", (string roleId) => Results.Json(state.Users()
            .Select(u => (User: u, Assignment: Assignments(state, "memberId", Json.Field(u, "mitglied_id") ?? "").FirstOrDefault(a => Json.Text(a["roleId"]) == roleId && Json.Text(a["readiness"]) == "Ready")))
            .Where(m => m.Assignment is not null || string.Equals(ShellRoutes.RoleOf(state, m.User), roleId, StringComparison.OrdinalIgnoreCase))
            .Select(m => new
            {
                memberId = Json.Field(m.User, "mitglied_id"), displayName = ShellRoutes.DisplayName(m.User), status = "Ready",
                assignmentId = Json.Text(m.Assignment?["assignmentId"]), assignmentType = m.Assignment is null ? "LoginRole" : "Assignment",
                scopeType = Json.Text(m.Assignment?["scopeType"]) ?? "Global", scopeReference = Json.Text(m.Assignment?["scopeReference"]) ?? "global",
            }).ToList()));
        // A member's effective rights, as the login grants them (access/me): the login role and the assignments in force;
        // every target a role's permission or the target's policy lets in, else every target that is not the admin's.
        api.MapGet("/api/v1/access/members/{id}/effective-authorizations", (string id) =>
        {
            if (state.FindUserById(id) is not { } user) return Results.NotFound();
            var (login, roles, assigned, admin) = (ShellRoutes.RoleOf(state, user), RolesOf(state, user), Assignments(state, "memberId", id), ShellRoutes.IsAdmin(state, user));
            string RoleName(string roleId) => Json.Text(Collections.Find(state, Collections.Info("api/v1/access/roles"), roleId)?["displayName"]) ?? roleId;
            List<string> Scopes(string roleId) => roleId == login ? ["Global"] : [.. assigned.Where(a => Json.Text(a["roleId"]) == roleId && Json.Text(a["readiness"]) == "Ready").Select(a => Json.Text(a["scopeDisplayName"]) ?? "")];
            List<JsonObject> grants, policies;
            lock (state.Gate) (grants, policies) = (state.Collection("api/v1/access/role-permissions").ToList(), state.Collection("api/v1/access/policies").ToList());
            return Results.Json(new
            {
                memberId = id, displayName = ShellRoutes.DisplayName(user), active = user == state.Admin || Json.Field(user, "APP_USERNAME") is not null,
                roles = assigned.Select(a => new { roleId = Json.Text(a["roleId"]), displayName = Json.Text(a["roleDisplayName"]), roleType = Json.Text(a["roleType"]), scopeDisplayName = Json.Text(a["scopeDisplayName"]), active = Json.Text(a["readiness"]) == "Ready" })
                    .Prepend(new { roleId = (string?)login, displayName = (string?)login, roleType = (string?)"Login", scopeDisplayName = (string?)"Global", active = true }).ToList(),
                permissions = ShellRoutes.Catalog.Where(t => admin || (Allows(state, t.TargetId, roles) ?? !t.SystemCritical)).Select(t =>
                {
                    var by = roles.Where(r => grants.Any(g => Json.Text(g["targetId"]) == t.TargetId && string.Equals(Json.Text(g["roleId"]), r, StringComparison.OrdinalIgnoreCase))
                        || policies.Any(p => Json.Text(p["targetId"]) == t.TargetId && Ids(p["roleIds"]).Contains(r, StringComparer.OrdinalIgnoreCase))).DefaultIfEmpty(login).ToList();
                    return new { targetId = t.TargetId, displayName = t.DisplayName, description = "", domain = t.Domain, scopeDisplayNames = by.SelectMany(Scopes).Distinct().ToList(), contributingRoleNames = by.Select(RoleName).ToList() };
                }).ToList(),
                authRevision = 1, policyRevision = PolicyRevision(state),
            });
        });
        // Ends an assignment at the given time, when the caller's revision is still the current one.
        api.MapPut("/api/v1/access/role-assignments/{id}/end", async (string id, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            if (Collections.Find(state, assignments, id) is not { } a) return Results.NotFound();
            if (Json.Text(a["revision"]) != Json.Text(body["expectedRevision"])) return Results.Conflict();
            return Collections.Update(state, assignments, id, new JsonObject
            {
                ["active"] = false, ["effectiveTo"] = body["effectiveTo"]?.DeepClone() ?? DateTimeOffset.UtcNow.ToString("O"), ["revision"] = long.Parse(Json.Text(a["revision"])!) + 1,
            }, replace: false);
        });
    }

    public static void MapAccessAdministration(this IEndpointRouteBuilder api, ServerState state)
    {
        var roles = Collections.Info("api/v1/access/roles");
        api.MapPost("/api/v1/access/roles", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            var id = Json.Text(body["roleId"]);
            if (string.IsNullOrWhiteSpace(id)) return Results.BadRequest();
            if (Collections.Find(state, roles, id) is not null) return Results.Conflict();
            body["roleType"] = "Custom"; body["level"] = "Custom"; body["isSystem"] = false; body["active"] = true;
            Audit(state, r, "role.created", id);
            return Results.Json(Collections.Create(state, roles, body), statusCode: 201);
        }).WithOrder(-1);
        // A target's allowed roles; the caller's revision must be the current one, the new one counts for every policy.
        api.MapPut("/api/v1/access/policies/{targetId}", async (string targetId, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            lock (state.Gate)
            {
                var policies = state.Collection("api/v1/access/policies");
                var revision = PolicyRevision(state);
                if (Json.Text(body["expectedRevision"]) != revision.ToString()) return Results.Conflict();
                policies.RemoveAll(p => Json.Text(p["targetId"]) == targetId);
                policies.Add(new JsonObject { ["targetId"] = targetId, ["roleIds"] = body["roleIds"]?.DeepClone() ?? new JsonArray() });
                foreach (var p in policies) p["revision"] = revision + 1;
            }
            Audit(state, r, "policy.updated", targetId);
            return Results.Json(new { targetId, roleIds = Ids(body["roleIds"]), revision = PolicyRevision(state) });
        }).WithOrder(-1);

        // A role's permissions: one grant per target within a scope (api/v1/access/role-permissions); a stale policy revision is refused.
        api.MapGet("/api/v1/access/roles/{roleId}/permissions", (string roleId) => Results.Json(Collections.List(state, Collections.Info("api/v1/access/role-permissions"), new QueryCollection(new Dictionary<string, Microsoft.Extensions.Primitives.StringValues> { ["roleId"] = roleId }))));
        api.MapPut("/api/v1/access/roles/{roleId}/permissions/{targetId}", async (string roleId, string targetId, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            if (Collections.Find(state, roles, roleId) is null || ShellRoutes.Catalog.FirstOrDefault(t => t.TargetId == targetId) is not { } target) return Results.NotFound();
            if (Json.Text(body["expectedPolicyRevision"]) != PolicyRevision(state).ToString()) return Results.Conflict();
            lock (state.Gate) state.Collection("api/v1/access/role-permissions").RemoveAll(g => Json.Text(g["roleId"]) == roleId && Json.Text(g["targetId"]) == targetId);
            var enabled = Json.Text(body["enabled"]) == "true";
            if (enabled)
                Collections.Create(state, Collections.Info("api/v1/access/role-permissions"), new JsonObject
                {
                    ["roleId"] = roleId, ["targetId"] = targetId, ["targetDisplayName"] = target.DisplayName, ["domain"] = target.Domain, ["action"] = target.TargetType,
                    ["scopeType"] = Json.Text(body["scopeType"]), ["scopeReference"] = Json.Text(body["scopeReference"]), ["sensitivity"] = "Normal",
                    ["revision"] = PolicyRevision(state), ["createdAtUtc"] = DateTimeOffset.UtcNow.ToString("O"),
                });
            Audit(state, r, enabled ? "permission.granted" : "permission.revoked", targetId);
            return Results.NoContent();
        });

        // Function areas: the catalog is the function areas the client opens (FunctionAreas); a role's area is its ordered items.
        var areas = Collections.Info("api/v1/access/function-area/roles");
        api.MapGet("/api/v1/access/function-area/catalog", () => Results.Json(AreaCatalog())).WithOrder(-1);
        api.MapGet("/api/v1/access/function-area/roles", () => Results.Json(Collections.List(state, roles, new QueryCollection()).Select(role => new
        {
            roleId = Json.Text(role["roleId"]), displayName = Json.Text(role["displayName"]), isSystem = false,
            assignmentCount = (Collections.Find(state, areas, Json.Text(role["roleId"])!)?["items"] as JsonArray)?.Count ?? 0,
        }))).WithOrder(-1);
        api.MapGet("/api/v1/access/function-area/roles/{roleId}", (string roleId) => Collections.Find(state, roles, roleId) is { } role
            ? Results.Json(AreaOf(state, role)) : Results.NotFound()).WithOrder(-1);
        api.MapPut("/api/v1/access/function-area/roles/{roleId}", async (string roleId, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            if (Collections.Find(state, roles, roleId) is not { } role) return Results.NotFound();
            var area = AreaOf(state, role);
            if (Json.Text(body["expectedRevision"]) != Json.Text(area["functionAreaRevision"])) return Results.Conflict();
            var catalog = AreaCatalog();
            area["items"] = new JsonArray([.. Ids(body["navigationIds"]).Select((id, i) => catalog.FirstOrDefault(c => Json.Text(c["navigationId"]) == id) is { } c
                ? new JsonObject { ["navigationId"] = id, ["targetId"] = c["targetId"]!.DeepClone(), ["displayName"] = c["displayName"]!.DeepClone(), ["category"] = "Admin", ["iconKey"] = "", ["sortOrder"] = i + 1, ["hasPermission"] = true, ["isLicensed"] = true, ["effective"] = true }
                : null).OfType<JsonObject>()]);
            area["functionAreaRevision"] = long.Parse(Json.Text(area["functionAreaRevision"])!) + 1;
            lock (state.Gate)
            {
                state.Collection(areas.Route).RemoveAll(o => Json.Text(o["roleId"]) == roleId);
                state.Collection(areas.Route).Add((JsonObject)area.DeepClone());
            }
            Audit(state, r, "function_area.updated", roleId);
            return Results.Json(area);
        }).WithOrder(-1);
    }

    /// <summary>The function areas the client opens (View_Admin.OpenFunctionAreaTarget), named as their admin tiles; also access targets (ShellRoutes.Catalog).</summary>
    public static readonly (string Name, string Id)[] FunctionAreas =
    [
        ("Mitglieder", "firedb.view.admin.members"), ("Email-Dienst", "firedb.view.admin.email_service"), ("Fahrzeuge", "firedb.view.admin.vehicles"), ("Einsatzbericht", "firedb.view.admin.incident_reports"),
        ("Einsätze", "firedb.view.admin.incidents"), ("KoAtEx per Einsatz", "firedb.view.admin.koatex"), ("Dienste", "firedb.view.admin.services"), ("Ortswehren", "firedb.view.admin.stations"),
        ("PA Doku", "firedb.view.admin.pa_documentation"), ("PA-Flaschen", "firedb.view.admin.pa_bottles"), ("PA-Grundgeräte", "firedb.view.admin.pa_base_devices"), ("Lungenautomaten", "firedb.view.admin.pa_lung_demand_valves"),
        ("PA Bauen", "firedb.view.admin.pa_assembly"), ("PA Masken", "firedb.view.admin.pa_masks"), ("Fahrzeug-Zuweisung", "firedb.view.admin.pa_vehicle_assignment"), ("Schutzkleidung", "firedb.view.admin.protective_clothing"),
        ("Dienstkleidung", "firedb.view.admin.service_clothing"), ("Kleidung Zuweisen", "firedb.view.admin.clothing_assignment"), ("Wäscherei", "firedb.view.admin.laundry"), ("DME Orga", "firedb.view.admin.radio_pagers"),
        ("Wehr Info", "firedb.view.admin.station_info"), ("Dokumente Orga", "firedb.view.admin.documents"), ("Mitgliedergruppen", "firedb.view.admin.member_groups"), ("Abteilung-Info", "firedb.view.admin.department_info"),
        ("Beladung", "firedb.view.admin.loading"), ("Verbrauch", "firedb.view.admin.consumption"), ("Mitglieder Karte", "firedb.view.admin.member_map"), ("Getraenkewart", "firedb.view.admin.beverages"),
        ("KI-Avatar", "firedb.view.admin.ai_avatar"), ("Einsatzmedien", "firedb.view.admin.incident_media"), ("Presseberichte", "firedb.view.admin.press_reports"), ("Gebäudepläne", "firedb.view.admin.building_plans"),
        ("Taktik-Zeichen Editor", "firedb.view.admin.tactical_symbols"), ("Telefon-Schnittstelle", "firedb.view.admin.telephony"), ("Rote Seiten", "firedb.view.admin.red_pages"), ("Materialverleih", "firedb.view.admin.material_rental"),
        ("Fahrzeug-Tableau", "firedb.view.admin.vehicle_tableau"), ("Einsatzdokumentation", "firedb.view.admin.incident_documentation"), ("Alarm- und Ausrückeordnung", "firedb.view.admin.aao"), ("Schichtplan", "firedb.view.admin.shiftplanning"),
        ("Zugriffsberechtigungen", "firedb.admin.access"), ("Datenbankbereinigung", "firedb.system.database_reset"),
    ];

    // The access and database-reset areas are the system's (not assignable to a role's area).
    private static List<JsonObject> AreaCatalog() => FunctionAreas.Select(a => new JsonObject
    {
        ["navigationId"] = a.Id, ["targetId"] = a.Id, ["displayName"] = a.Name, ["category"] = "Admin", ["iconKey"] = "", ["assignable"] = true, ["systemCritical"] = !a.Id.StartsWith("firedb.view.admin.", StringComparison.Ordinal),
    }).ToList();

    private static JsonObject AreaOf(ServerState state, JsonObject role)
    {
        var stored = Collections.Find(state, Collections.Info("api/v1/access/function-area/roles"), Json.Text(role["roleId"])!);
        return new JsonObject
        {
            ["roleId"] = Json.Text(role["roleId"]), ["displayName"] = Json.Text(role["displayName"]), ["isSystem"] = false,
            ["items"] = stored?["items"]?.DeepClone() ?? new JsonArray(), ["functionAreaRevision"] = stored?["functionAreaRevision"]?.DeepClone() ?? 1,
        };
    }

    /// <summary>The user's roles: the login role (APP_ROLLE) and the roles of the active assignments.</summary>
    public static HashSet<string> RolesOf(ServerState state, JsonObject user)
    {
        var id = Json.Field(user, "mitglied_id") ?? "";
        return new([ShellRoutes.RoleOf(state, user), .. Assignments(state, "memberId", id).Where(a => Json.Text(a["readiness"]) == "Ready").Select(a => Json.Text(a["roleId"])!)], StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Whether a role's permission or the target's policy lets one of the roles in; null when neither names the target.</summary>
    public static bool? Allows(ServerState state, string targetId, HashSet<string> roles)
    {
        lock (state.Gate)
            return state.Collection("api/v1/access/role-permissions").Any(g => Json.Text(g["targetId"]) == targetId && roles.Contains(Json.Text(g["roleId"]) ?? "")) ? true
                : state.Collection("api/v1/access/policies").FirstOrDefault(p => Json.Text(p["targetId"]) == targetId) is { } policy
                ? Ids(policy["roleIds"]).Any(roles.Contains) : null;
    }

    private static long PolicyRevision(ServerState state)
    {
        lock (state.Gate) return state.Collection("api/v1/access/policies").Select(p => long.TryParse(Json.Text(p["revision"]), out var n) ? n : 1).DefaultIfEmpty(1).Max();
    }

    private static void Audit(ServerState state, HttpRequest r, string eventType, string targetId) =>
        Collections.Create(state, Collections.Info("api/v1/access/audit"), new JsonObject
        {
            ["eventType"] = eventType, ["targetId"] = targetId, ["reasonCode"] = "admin.change", ["correlationId"] = Guid.NewGuid().ToString("N"),
            ["actorRole"] = ShellRoutes.CurrentUser(state, r) is { } user ? ShellRoutes.RoleOf(state, user) : "", ["createdAtUtc"] = DateTimeOffset.UtcNow.ToString("O"),
        });

    private static List<string> Ids(JsonNode? node) => node is JsonArray a ? a.Select(Json.Text).OfType<string>().ToList() : [];

    /// <summary>The assignments whose <paramref name="field"/> is <paramref name="value"/>, each with its readiness as of now.</summary>
    private static List<JsonObject> Assignments(ServerState state, string field, string value)
    {
        var now = DateTimeOffset.UtcNow;
        lock (state.Gate)
            return state.Collection("api/v1/access/role-assignments").Where(a => string.Equals(Json.Text(a[field]), value, StringComparison.OrdinalIgnoreCase)).Select(a =>
            {
                var copy = (JsonObject)a.DeepClone();
                copy["readiness"] = Json.Text(a["active"]) != "true" ? "Inactive"
                    : DateTimeOffset.TryParse(Json.Text(a["effectiveFrom"]), out var from) && from > now ? "NotYetValid"
                    : DateTimeOffset.TryParse(Json.Text(a["effectiveTo"]), out var to) && to < now ? "Expired" : "Ready";
                return copy;
            }).ToList();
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
