// Stand-in for the FireDB server: the API routes (port 8000) that compute something: discovery,
// device authorization, bootstrap (refuses every product key), health, login and tokens, access,
// current incident and duty, department info, app info, barcode look-ups, next ids, map points,
// catalogue makers, the item pool's counts.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using FireDB.Shared.Constants;

namespace FireDB.Server;

public static class ShellRoutes
{
    public static void MapShell(this IEndpointRouteBuilder api, ServerState state)
    {
        api.MapGet("/.well-known/firedb", () => Results.Json(new JsonObject
        {
            ["product"] = "FireDB",
            ["discovery_schema"] = 1,
            ["server_id"] = state.ServerId,
            ["display_name"] = "FireDB-Server",
            ["server_version"] = "1.0.0",
            ["api_contract_version"] = "1",
            ["api_base"] = "/",
            ["bootstrap_state"] = state.Settings.Initialized ? "INITIALIZED" : "UNINITIALIZED",
            ["bootstrap_api_version"] = "1",
            ["min_supported_client_version"] = "1.0",
            ["max_supported_client_version"] = "1.x",
        }));

        // Only the device code (from the settings, or as an administrator changed it) is accepted; without one no device is authorized.
        api.MapPost("/device-authorization/validate", async (HttpRequest r) =>
        {
            var code = Json.Text((await Json.ReadObjectAsync(r))["deviceCode"]);
            return !string.IsNullOrEmpty(state.DeviceCode) && code == state.DeviceCode
                ? Results.NoContent()
                : Results.Json(new { detail = new { code = "INVALID_DEVICE_CODE" } }, statusCode: 403);
        });

        // The licensing service that would confirm a product key cannot be had, so every key is refused.
        api.MapPost("/bootstrap/initialize", () => state.Settings.Initialized
            ? Results.Json(new { detail = new { code = "SERVER_ALREADY_INITIALIZED" } }, statusCode: 409)
            : Results.Json(new { detail = new { code = "LICENSING_SERVICE_UNAVAILABLE" } }, statusCode: 503));

        api.MapGet("/health", () => Results.Json(new { status = "ok" }));

        api.MapPost("/auth/login", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            var username = Json.Text(body["username"]);
            var password = Json.Text(body["pass"]) ?? Json.Text(body["password"]);
            var user = string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password) ? null : state.Users().FirstOrDefault(u =>
                u == state.Admin
                    ? string.Equals(username, state.Settings.AdminUser, StringComparison.OrdinalIgnoreCase) && password == state.Settings.AdminPassword
                    : string.Equals(username, Json.Field(u, "APP_USERNAME"), StringComparison.OrdinalIgnoreCase) && password == Json.Field(u, "APP_PASSWORT"));
            return user is null ? Results.Json(new { detail = "Benutzername oder Passwort falsch." }, statusCode: 401) : Login(state, user);
        });

        api.MapPost("/auth/login/rfid", async (HttpRequest r) =>
        {
            var uid = Json.Text((await Json.ReadObjectAsync(r))["uid"]);
            var user = string.IsNullOrWhiteSpace(uid) ? null
                : state.Users().FirstOrDefault(u => string.Equals(Json.Field(u, "RFID_UID"), uid, StringComparison.OrdinalIgnoreCase));
            return user is null ? Results.Json(new { detail = "RFID unbekannt." }, statusCode: 401) : Login(state, user);
        });

        api.MapGet("/api/v1/access/me", (HttpRequest r) =>
        {
            if (CurrentUser(state, r) is not { } user) return Results.Unauthorized();
            var admin = IsAdmin(state, user);
            var userRoles = MemberRoutes.RolesOf(state, user);
            return Results.Json(new
            {
                memberId = Json.Field(user, "mitglied_id"),
                displayName = DisplayName(user),
                roles = admin ? new[] { "system.admin" } : new[] { "member" },
                allowedTargets = Catalog.Select(t => t.TargetId).Where(t => admin || (MemberRoutes.Allows(state, t, userRoles) ?? !IsAdminTarget(t))).ToArray(),
                authRevision = 1,
                accessPolicyRevision = 1,
                enforcementMode = "Enforced",
                scopeReadiness = "Ready",
            });
        });
        api.MapGet("/api/v1/access/catalog", () => Results.Json(Catalog));
        // The function areas assigned to the user's roles, the login role and the assigned ones, each area once (kept as api/v1/access/function-area/roles objects: roleId, items, functionAreaRevision).
        api.MapGet("/api/v1/access/function-area/me", (HttpRequest r) =>
        {
            if (CurrentUser(state, r) is not { } user) return Results.Unauthorized();
            var role = RoleOf(state, user);
            var roles = MemberRoutes.RolesOf(state, user);
            List<JsonObject> assigned;
            lock (state.Gate)
                assigned = state.Collection("api/v1/access/function-area/roles").Where(o => roles.Contains(Json.Text(o["roleId"]) ?? "")).Select(o => (JsonObject)o.DeepClone()).ToList();
            return Results.Json(new JsonObject
            {
                ["role"] = role,
                ["items"] = new JsonArray([.. assigned.SelectMany(a => a["items"] as JsonArray ?? []).DistinctBy(i => Json.Text(i?["navigationId"])).Select(i => i!.DeepClone())]),
                ["policyRevision"] = 1,
                ["functionAreaRevision"] = assigned.FirstOrDefault()?["functionAreaRevision"]?.DeepClone() ?? 1,
            });
        });

        api.MapGet("/einsatz/aktuell", () => Json.Body(Latest(state, "einsatz", "einsatzstartdatum")));
        api.MapGet("/dienst/aktuell", () => Json.Body(Latest(state, "dienst", "dienststartdatum")));

        // Department info: the active rules of the role whose trigger matches a row of their table.
        api.MapGet("/abteilunginfo/evaluate", (string? role) =>
        {
            List<JsonObject> rules;
            lock (state.Gate) rules = state.Collection("abteilunginfo/rules").ToList();
            var messages = rules
                .Where(rule => Json.Text(rule["active"]) != "false" && string.Equals(Json.Text(rule["mitgliedrolle"]), role, StringComparison.OrdinalIgnoreCase))
                .Select(rule => RuleMessage(state, rule))
                .OfType<string>()
                .ToList();
            return Results.Json(new { messages });
        });
        api.MapGet("/abteilunginfo/tables", () => Results.Json(Collections.Table.Select(t => new { name = t.Route })));
        api.MapGet("/abteilunginfo/tables/{table}/columns", (string table) =>
        {
            lock (state.Gate)
                return Results.Json(state.Collection(table).SelectMany(o => o.Select(p => p.Key)).Distinct()
                    .Select(name => new { name, type = "text" }).ToList());
        });

        // App info: key/value pairs, read by key prefix.
        api.MapGet("/app-info", (string? prefix) =>
        {
            lock (state.Gate)
                return Results.Json(state.Collection("app-info")
                    .Where(o => (Json.Text(o["key"]) ?? "").StartsWith(prefix ?? "", StringComparison.Ordinal))
                    .ToDictionary(o => Json.Text(o["key"])!, o => Json.Text(o["value"]) ?? ""));
        });
        api.MapPut("/app-info/{key}", async (string key, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            var entry = new JsonObject { ["key"] = key, ["value"] = Json.Text(body["value"]) ?? "", ["updated_at"] = DateTime.UtcNow, ["updated_by"] = Json.Text(body["updated_by"]), ["source"] = Json.Text(body["source"]) };
            lock (state.Gate)
            {
                var list = state.Collection("app-info");
                list.RemoveAll(o => Json.Text(o["key"]) == key);
                list.Add(entry);
            }
            return Results.Json(entry);
        });
        api.MapDelete("/app-info/{key}", (string key) =>
        {
            lock (state.Gate) return state.Collection("app-info").RemoveAll(o => Json.Text(o["key"]) == key) > 0 ? Results.NoContent() : Results.NotFound();
        });

        // Breathing apparatus: look-up by barcode and the next free number.
        foreach (var route in new[] { "flasche", "pa_geraet", "pamaske", "lungenautomat", "grundgeraet" })
        {
            var c = Collections.Info(route);
            api.MapGet($"/{route}/barcode/{{code}}", (string code) =>
            {
                lock (state.Gate)
                    return state.Collection(route).FirstOrDefault(o => string.Equals(Json.Text(o[BreathingProtectionRoutes.Barcodes[route]]), code, StringComparison.OrdinalIgnoreCase)) is { } o
                        ? Results.Json(o) : Results.NotFound();
            });
            api.MapGet($"/{route}/next_id", () => { lock (state.Gate) return Results.Json(Collections.NextNumber(c, state.Collection(route))); });
        }

        api.MapDelete("/waschmaschine/by_barcode/{barcode}", (string barcode) =>
        {
            lock (state.Gate)
                return state.Collection("waschmaschine").RemoveAll(o => string.Equals(Json.Text(o["barcode"]), barcode, StringComparison.OrdinalIgnoreCase)) > 0
                    ? Results.NoContent() : Results.NotFound();
        });

        api.MapGet("/mitglied-quavivel/summary", () =>
        {
            lock (state.Gate)
                return Results.Json(state.Collection("mitglied-quavivel").Select(m => new
                {
                    mitglied_id = Json.Field(m, "mitglied_id"),
                    display_name = DisplayName(m),
                    vorname = Json.Field(m, "VORNAME") ?? Json.Field(m, "vorname"),
                    nachname = Json.Field(m, "NACHNAME") ?? Json.Field(m, "nachname"),
                    personalnummer = Json.Field(m, "PERS_NR"),
                    abteilung = Json.Field(m, "ABTEILUNG"),
                    dienstgrad = Json.Field(m, "DNST_GR"),
                    ortswehr_id = int.TryParse(Json.Field(m, "ortswehr_id"), out var station) ? station : (int?)null,
                    aktiv = true,
                }).ToList());
        });
        api.MapGet("/mitglied-quavivel/map-points", () => MapPoints(state, "mitglied-quavivel"));
        api.MapGet("/ortswehr/map_points", () => MapPoints(state, "ortswehr"));
        // The makers named in a catalogue, each once, sorted.
        foreach (var katalog in new[] { "schutz/katalog", "ausruestung/katalog" })
            api.MapGet($"/{katalog}/hersteller", () =>
            {
                lock (state.Gate)
                    return Results.Json(state.Collection(katalog).Select(o => Json.Field(o, "hersteller")).OfType<string>()
                        .Distinct(StringComparer.OrdinalIgnoreCase).Order().ToList());
            });
        // The items in the pool counted per kind (gruppe, typ, hersteller, modell, groesse, barcode), optionally of one gruppe.
        api.MapGet("/items/pool_agg", (string? gruppe) =>
        {
            string[] keys = ["gruppe", "typ", "hersteller", "modell", "groesse", "barcode"];
            lock (state.Gate)
                return Results.Json(state.Collection("items")
                    .Where(o => Json.Field(o, "location_type") == "pool" && (gruppe == null || Json.Field(o, "gruppe") == gruppe))
                    .GroupBy(o => string.Join("\u001f", keys.Select(k => Json.Field(o, k))))
                    .Select(g =>
                    {
                        var row = new JsonObject();
                        foreach (var k in keys) row[k] = Json.Field(g.First(), k);
                        row["anzahl"] = g.Count();
                        return row;
                    }).ToList());
        });
    }

    public static JsonObject? CurrentUser(ServerState state, HttpRequest r)
    {
        var header = r.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
               && state.Sessions.TryGetValue(header["Bearer ".Length..].Trim(), out var user) ? user : null;
    }

    public static bool IsAdmin(ServerState state, JsonObject user)
        => user == state.Admin || string.Equals(Json.Field(user, "APP_ROLLE"), "Admin", StringComparison.OrdinalIgnoreCase);

    public static string RoleOf(ServerState state, JsonObject user) => user == state.Admin ? "Admin" : Json.Field(user, "APP_ROLLE") ?? "Mitglied";

    public static string DisplayName(JsonObject user)
    {
        var name = Json.Field(user, "display_name")
                   ?? $"{Json.Field(user, "VORNAME") ?? Json.Field(user, "vorname")} {Json.Field(user, "NACHNAME") ?? Json.Field(user, "nachname")}".Trim();
        return name.Length > 0 ? name : Json.Field(user, "mitglied_id") ?? "";
    }

    /// <summary>The access targets the client knows (001's AccessTargets), each configurable.</summary>
    public static readonly List<Target> Catalog = BuildCatalog();

    public sealed record Target(string TargetId, string DisplayName, string Application, string Domain, string TargetType,
        string? ParentId, bool Configurable, IReadOnlyList<string> AllowedScopes, bool SystemCritical);

    private static List<Target> BuildCatalog()
    {
        // The platform settings' target, which the full-screen colour scheme checks by name, and the function areas' (MemberRoutes), beside AccessTargets' own.
        var fields = typeof(AccessTargets).GetFields().Where(f => f.IsLiteral).Select(f => (Name: f.Name, Id: (string)f.GetRawConstantValue()!))
            .Append((Name: "PlatformSettingsManage", Id: "firedb.platform.settings.manage")).Concat(MemberRoutes.FunctionAreas).DistinctBy(f => f.Id).ToList();
        var ids = fields.Select(f => f.Id).ToHashSet();
        return fields.Select(f =>
        {
            var id = f.Id;
            var parent = ids.Where(p => id.StartsWith(p + ".", StringComparison.Ordinal)).MaxBy(p => p.Length);
            return new Target(id, f.Name, "FireDB", id.Split('.').ElementAtOrDefault(1) ?? "firedb", parent is null ? "Module" : "Action",
                parent, true, ["Global"], IsAdminTarget(id));
        }).ToList();
    }

    private static bool IsAdminTarget(string id)
        => id.StartsWith(AccessTargets.Admin, StringComparison.Ordinal) || id.StartsWith("firedb.system.", StringComparison.Ordinal)
           || id.StartsWith("firedb.view.admin.", StringComparison.Ordinal) || id.StartsWith("firedb.platform.", StringComparison.Ordinal);

    private static IResult Login(ServerState state, JsonObject user)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        state.Sessions[token] = user;
        var id = Json.Field(user, "mitglied_id");
        var role = RoleOf(state, user);
        var name = DisplayName(user);
        return Results.Json(new
        {
            access_token = token,
            token_type = "bearer",
            mitglied_id = id,
            display_name = name,
            role,
            username = Json.Field(user, "username") ?? Json.Field(user, "APP_USERNAME"),
            user = new
            {
                userId = id,
                mitglied_id = id,
                displayName = name,
                display_name = name,
                role,
                vorname = Json.Field(user, "VORNAME"),
                nachname = Json.Field(user, "NACHNAME"),
                ortskommando_funktion = Json.Field(user, "ORTSKOMMANDO_FUNKTION"),
                sonderfunktion = Json.Field(user, "SONDERFUNKTION"),
                dienstgrad = Json.Field(user, "DNST_GR") ?? Json.Field(user, "dienstgrad"),
                abteilung = Json.Field(user, "ABTEILUNG") ?? Json.Field(user, "abteilung"),
            },
        });
    }

    /// <summary>The object with the latest start date (then the last created) of the collection.</summary>
    private static JsonObject? Latest(ServerState state, string route, string dateField)
    {
        lock (state.Gate)
            return (JsonObject?)state.Collection(route)
                .Select((o, i) => (o, i))
                .OrderBy(x => DateTime.TryParse(Json.Text(x.o[dateField]), out var d) ? d : DateTime.MinValue)
                .ThenBy(x => x.i)
                .LastOrDefault().o?.DeepClone();
    }

    /// <summary>
    /// A rule fires on the rows of its trigger table whose trigger attribute meets its trigger mode: "any" on every
    /// row, "not_empty" (or no mode) on a value, "equals" on the trigger value, "bool_equals" on it as a truth value,
    /// "contains" on it as a part, "date_before_today"/"date_after_today" on a date before/after today; "count_gt"
    /// when more rows than the trigger value have a value. Its message then names those rows' output attribute.
    /// </summary>
    private static string? RuleMessage(ServerState state, JsonObject rule)
    {
        var table = Json.Text(rule["trigger_tabelle"]);
        var attribute = Json.Text(rule["trigger_attribut"]);
        var message = Json.Text(rule["nachricht"]) ?? "";
        if (string.IsNullOrWhiteSpace(table) || string.IsNullOrWhiteSpace(attribute)) return message;
        var expected = Json.Text(rule["trigger_value"]) ?? "";
        var mode = Json.Text(rule["trigger_mode"])?.ToLowerInvariant();
        var rows = state.Collection(table).Where(row => Json.Text(row[attribute]) is var value && mode switch
        {
            "any" => true,
            "equals" => string.Equals(value, expected, StringComparison.OrdinalIgnoreCase),
            "bool_equals" => bool.TryParse(value, out var b) && bool.TryParse(expected, out var e) && b == e,
            "contains" => value?.Contains(expected, StringComparison.OrdinalIgnoreCase) == true,
            "date_before_today" or "date_after_today" => DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, out var d)
                && (mode == "date_before_today" ? d.Date < DateTime.Today : d.Date > DateTime.Today),
            _ => !string.IsNullOrWhiteSpace(value),
        }).ToList();
        if (mode == "count_gt" ? rows.Count <= (int.TryParse(expected, out var n) ? n : 0) : rows.Count == 0) return null;
        var output = rows.Select(row => Json.Text(row[Json.Text(rule["output_attribut"]) ?? ""])).Where(v => !string.IsNullOrWhiteSpace(v)).ToList();
        return output.Count == 0 ? message : $"{message}: {string.Join(", ", output)}";
    }

    /// <summary>Map points: the objects of the collection that carry coordinates (lat/lon as numbers).</summary>
    private static IResult MapPoints(ServerState state, string route)
    {
        var points = new List<JsonObject>();
        lock (state.Gate)
            foreach (var o in state.Collection(route))
                if (double.TryParse(Json.Field(o, "lat") ?? Json.Field(o, "latitude"), System.Globalization.CultureInfo.InvariantCulture, out var lat)
                    && double.TryParse(Json.Field(o, "lon") ?? Json.Field(o, "longitude"), System.Globalization.CultureInfo.InvariantCulture, out var lon))
                {
                    var point = (JsonObject)o.DeepClone();
                    point["lat"] = lat;
                    point["lon"] = lon;
                    point["vorname"] ??= Json.Field(o, "VORNAME");
                    point["nachname"] ??= Json.Field(o, "NACHNAME");
                    points.Add(point);
                }
        return Results.Json(points);
    }
}
