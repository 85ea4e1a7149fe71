// Stand-in for the FireDB server: the AAO (alarm rules) routes. Plans with their versions (a new plan
// starts with draft V1; a new version copies its source's rules and positions), the draft matrix
// (rules with their positions, reorder), validation and publishing, the diff of two versions by
// lineage, and the catalogs the matrix picks from (kept per resource, deactivated, never deleted).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace FireDB.Server;

public static class AlarmRulesRoutes
{
    private const string Plans = "api/v1/aao", Versions = "aao/versions", Rules = "aao/rules", Positions = "aao/positions";

    /// <summary>The catalog resources and the id field of each.</summary>
    private static readonly Dictionary<string, string> Catalogs = new()
    {
        ["schadenarten"] = "schadenart_id", ["zeitraeume"] = "aao_zeitraum_id", ["staerken"] = "aao_staerke_id",
        ["qualifikationsprofile"] = "aao_quali_id", ["einsatzorte"] = "aao_einsatzort_id", ["geltungsbereiche"] = "aao_geltungsbereich_id",
    };

    public static void MapAlarmRules(this IEndpointRouteBuilder api, ServerState state)
    {
        api.MapGet("/api/v1/aao", () => Locked(state, () => Results.Json(state.Collection(Plans).Select(p => p.DeepClone()).ToList())));
        // A new plan with its first draft; the name is required and unique.
        api.MapPost("/api/v1/aao", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            var name = Json.Text(body["name"])?.Trim();
            return Locked(state, () =>
            {
                if (string.IsNullOrWhiteSpace(name)) return Problem(422, "AaoNameRequired", "Der Name der AAO fehlt.");
                if (state.Collection(Plans).Any(p => string.Equals(Json.Text(p["name"]), name, StringComparison.OrdinalIgnoreCase)))
                    return Problem(409, "AaoNameNotUnique", $"Eine AAO mit dem Namen {name} besteht bereits.");
                var id = Guid.NewGuid().ToString("D");
                state.Collection(Plans).Add(new JsonObject { ["aao_id"] = id, ["name"] = name, ["description"] = Json.Text(body["description"]), ["current_active_version_id"] = null, ["is_active"] = true });
                var version = NewVersion(state, id, body);
                return Results.Json(new JsonObject { ["aao_id"] = id, ["name"] = name, ["current_active_version_id"] = null, ["initial_version"] = version.DeepClone() }, statusCode: 201);
            });
        });
        api.MapPost("/api/v1/aao/{aaoId}/deactivate", (string aaoId) => Locked(state, () =>
        {
            if (Plan(state, aaoId) is not { } plan) return Results.NotFound();
            plan["is_active"] = false;
            return Results.Json(plan.DeepClone());
        }));

        api.MapGet("/api/v1/aao/{aaoId}/versions", (string aaoId) => Locked(state, () =>
            Results.Json(VersionsOf(state, aaoId).OrderByDescending(v => (int)v["version_number"]!).Select(v => v.DeepClone()).ToList())));
        // A new draft from a version: its rules and positions are copied with their lineage; one draft at a time.
        api.MapPost("/api/v1/aao/{aaoId}/versions", async (string aaoId, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            return Locked(state, () =>
            {
                if (Plan(state, aaoId) is null) return Results.NotFound();
                if (VersionsOf(state, aaoId).FirstOrDefault(v => Json.Text(v["status"]) == "Draft") is { } draft)
                    return Problem(409, "AaoDraftExists", $"V{draft["version_number"]} ist bereits ein Entwurf; erst veröffentlichen oder verwerfen.");
                var version = NewVersion(state, aaoId, body);
                var newId = Json.Text(version["aao_version_id"]);
                foreach (var rule in RulesOf(state, Json.Text(body["based_on_version_id"])))
                {
                    var copy = Copy(rule, "aao_rule_id");
                    copy["aao_version_id"] = newId;
                    state.Collection(Rules).Add(copy);
                    foreach (var position in PositionsOf(state, Json.Text(rule["aao_rule_id"])))
                    {
                        var positionCopy = Copy(position, "aao_position_id");
                        positionCopy["aao_rule_id"] = copy["aao_rule_id"]!.DeepClone();
                        state.Collection(Positions).Add(positionCopy);
                    }
                }
                return Results.Json(version.DeepClone(), statusCode: 201);
            });
        });
        // Discarding archives the draft; published versions stay as they are.
        api.MapDelete("/api/v1/aao/{aaoId}/versions/{versionId}", (string aaoId, string versionId) => Locked(state, () =>
        {
            if (Draft(state, versionId) is not { } version) return Immutable(state, versionId);
            version["status"] = "Discarded";
            return Results.NoContent();
        }));
        api.MapPut("/api/v1/aao/{aaoId}/versions/{versionId}/metadata", async (string aaoId, string versionId, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            return Locked(state, () =>
            {
                if (Draft(state, versionId) is not { } version) return Immutable(state, versionId);
                foreach (var (from, to) in new[] { ("validFrom", "valid_from"), ("validUntil", "valid_until"), ("changeReason", "change_reason"), ("changeSummary", "change_summary") })
                    version[to] = body[from]?.DeepClone();
                return Results.Json(version.DeepClone());
            });
        });
        api.MapGet("/api/v1/aao/{aaoId}/versions/{versionId}/matrix", (string aaoId, string versionId) => Locked(state, () =>
            Results.Json(RulesOf(state, versionId).Select(rule => Row(state, rule)).ToList())));
        api.MapPost("/api/v1/aao/{aaoId}/versions/{versionId}/validate", (string aaoId, string versionId) => Locked(state, () =>
            Version(state, versionId) is null ? Results.NotFound() : Results.Json(Validate(state, versionId))));
        // Publishing refuses a version with errors; the active version before it is superseded.
        api.MapPost("/api/v1/aao/{aaoId}/versions/{versionId}/publish", (string aaoId, string versionId) => Locked(state, () =>
        {
            if (Draft(state, versionId) is not { } version) return Immutable(state, versionId);
            var validation = Validate(state, versionId);
            if (validation["errors"]!.AsArray().FirstOrDefault() is JsonObject error)
                return Problem(422, Json.Text(error["code"])!, Json.Text(error["message"])!);
            var now = DateTimeOffset.Now;
            foreach (var active in VersionsOf(state, aaoId).Where(v => Json.Text(v["status"]) == "Active"))
                (active["status"], active["valid_until"]) = ("Superseded", now);
            (version["status"], version["published_at"]) = ("Active", now);
            Plan(state, aaoId)!["current_active_version_id"] = versionId;
            var matrix = new JsonArray(RulesOf(state, versionId).Select(rule => (JsonNode)Row(state, rule)).ToArray()).ToJsonString();
            return Results.Json(new JsonObject
            {
                ["version_id"] = versionId, ["status"] = "Active", ["content_hash"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(matrix))),
                ["published_at"] = now, ["validation"] = validation, ["correlation_id"] = Guid.NewGuid().ToString("D"),
            });
        }));
        api.MapGet("/api/v1/aao/{aaoId}/versions/{from}/diff/{to}", (string aaoId, string from, string to) => Locked(state, () => Results.Json(Diff(state, from, to))));

        api.MapPost("/api/v1/aao/{aaoId}/versions/{versionId}/rules", async (string aaoId, string versionId, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            return Locked(state, () =>
            {
                if (Draft(state, versionId) is null) return Immutable(state, versionId);
                string?[] key = [Json.Text(body["schadenart_id"]), Json.Text(body["aao_zeitraum_id"]), Json.Text(body["aao_geltungsbereich_id"])];
                if (RulesOf(state, versionId).Any(x => key.SequenceEqual([Json.Text(x["schadenart_id"]), Json.Text(x["aao_zeitraum_id"]), Json.Text(x["aao_geltungsbereich_id"])])))
                    return Problem(409, "AaoRuleExists", "Für Schadenart, Zeitraum und Geltungsbereich besteht in diesem Entwurf bereits eine Regel.");
                var id = Guid.NewGuid().ToString("D");
                var rule = new JsonObject
                {
                    ["aao_rule_id"] = id, ["rule_lineage_id"] = id, ["aao_version_id"] = versionId, ["schadenart_id"] = key[0], ["aao_zeitraum_id"] = key[1],
                    ["aao_geltungsbereich_id"] = key[2], ["merge_strategy"] = Json.Text(body["merge_strategy"]) ?? "Base", ["priority"] = body["priority"]?.DeepClone(), ["description"] = Json.Text(body["note"]),
                };
                state.Collection(Rules).Add(rule);
                return Results.Json(rule.DeepClone(), statusCode: 201);
            });
        });
        api.MapPut("/api/v1/aao/{aaoId}/versions/{versionId}/rules/{ruleId}", async (string aaoId, string versionId, string ruleId, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            return Locked(state, () =>
            {
                if (Draft(state, versionId) is null) return Immutable(state, versionId);
                if (RulesOf(state, versionId).FirstOrDefault(x => Json.Text(x["aao_rule_id"]) == ruleId) is not { } rule) return Results.NotFound();
                foreach (var key in new[] { "merge_strategy", "priority", "description" })
                    rule[key] = body[key]?.DeepClone();
                return Results.Json(rule.DeepClone());
            });
        });
        api.MapDelete("/api/v1/aao/{aaoId}/versions/{versionId}/rules/{ruleId}", (string aaoId, string versionId, string ruleId) => Locked(state, () =>
        {
            if (Draft(state, versionId) is null) return Immutable(state, versionId);
            state.Collection(Positions).RemoveAll(p => Json.Text(p["aao_rule_id"]) == ruleId);
            return state.Collection(Rules).RemoveAll(x => Json.Text(x["aao_rule_id"]) == ruleId) > 0 ? Results.NoContent() : Results.NotFound();
        }));
        // Positions: the client sends its fields in camelCase (sortOrder, vehicleId, strengthId, ...).
        api.MapPost("/api/v1/aao/{aaoId}/versions/{versionId}/rules/{ruleId}/positions", async (string aaoId, string versionId, string ruleId, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            return Locked(state, () =>
            {
                if (Draft(state, versionId) is null) return Immutable(state, versionId);
                var id = Guid.NewGuid().ToString("D");
                var position = new JsonObject { ["aao_position_id"] = id, ["position_lineage_id"] = id, ["aao_rule_id"] = ruleId, ["sort_order"] = PositionsOf(state, ruleId).Count() + 1 };
                SetPosition(state, position, body, body["targetPositionId"]);
                state.Collection(Positions).Add(position);
                return Results.Json(position.DeepClone(), statusCode: 201);
            });
        });
        api.MapPut("/api/v1/aao/{aaoId}/versions/{versionId}/rules/{ruleId}/positions/{positionId}", async (string aaoId, string versionId, string ruleId, string positionId, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            return Locked(state, () =>
            {
                if (Draft(state, versionId) is null) return Immutable(state, versionId);
                if (PositionsOf(state, ruleId).FirstOrDefault(p => Json.Text(p["aao_position_id"]) == positionId) is not { } position) return Results.NotFound();
                SetPosition(state, position, body, body["targetId"]);
                position["note"] = Json.Text(body["description"]);
                return Results.Json(position.DeepClone());
            });
        });
        api.MapDelete("/api/v1/aao/{aaoId}/versions/{versionId}/rules/{ruleId}/positions/{positionId}", (string aaoId, string versionId, string ruleId, string positionId) => Locked(state, () =>
        {
            if (Draft(state, versionId) is null) return Immutable(state, versionId);
            if (state.Collection(Positions).RemoveAll(p => Json.Text(p["aao_position_id"]) == positionId) == 0) return Results.NotFound();
            var order = 1;
            foreach (var p in PositionsOf(state, ruleId)) p["sort_order"] = order++;
            return Results.NoContent();
        }));
        api.MapPost("/api/v1/aao/{aaoId}/versions/{versionId}/rules/{ruleId}/positions/reorder", async (string aaoId, string versionId, string ruleId, HttpRequest r) =>
        {
            var ids = ((await Json.ReadObjectAsync(r))["ordered_ids"] as JsonArray ?? []).Select(Json.Text).ToList();
            return Locked(state, () =>
            {
                if (Draft(state, versionId) is null) return Immutable(state, versionId);
                foreach (var p in PositionsOf(state, ruleId).ToList())
                    p["sort_order"] = ids.IndexOf(Json.Text(p["aao_position_id"])) + 1;
                return Results.Json(PositionsOf(state, ruleId).Select(p => p.DeepClone()).ToList());
            });
        });

        // The catalogs as the matrix's pickers take them: the active entries of each resource.
        api.MapGet("/api/v1/aao/catalogs", () => Locked(state, () => Results.Json(new JsonObject
        {
            ["damage_types"] = CatalogItems(state, "schadenarten", "display_name", "category"), ["time_profiles"] = CatalogItems(state, "zeitraeume", "name", null),
            ["strengths"] = CatalogItems(state, "staerken", "name", "unit_type"), ["qualification_profiles"] = CatalogItems(state, "qualifikationsprofile", "name", null),
            ["locations"] = CatalogItems(state, "einsatzorte", "name", "location_type"), ["scopes"] = CatalogItems(state, "geltungsbereiche", "name", null),
        })));
        api.MapGet("/api/v1/aao/{resource}", (string resource) => Locked(state, () =>
            Catalogs.ContainsKey(resource) ? Results.Json(state.Collection("aao/" + resource).Select(o => o.DeepClone()).ToList()) : Results.NotFound()));
        api.MapGet("/api/v1/aao/{resource}/{id}", (string resource, string id) => Locked(state, () =>
            Entry(state, resource, id) is { } entry ? Results.Json(entry.DeepClone()) : Results.NotFound()));
        api.MapPost("/api/v1/aao/{resource}", async (string resource, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            if (!Catalogs.TryGetValue(resource, out var idField)) return Results.NotFound();
            var entry = new JsonObject { [idField] = Guid.NewGuid().ToString("D"), ["is_active"] = true };
            foreach (var (key, value) in body) entry[key] = value?.DeepClone();
            return Locked(state, () => { state.Collection("aao/" + resource).Add(entry); return Results.Json(entry.DeepClone(), statusCode: 201); });
        });
        api.MapPut("/api/v1/aao/{resource}/{id}", async (string resource, string id, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            return Locked(state, () =>
            {
                if (Entry(state, resource, id) is not { } entry) return Results.NotFound();
                foreach (var (key, value) in body.Where(p => p.Key != Catalogs[resource] && p.Key != "expected_updated_at")) entry[key] = value?.DeepClone();
                return Results.Json(entry.DeepClone());
            });
        });
        api.MapPost("/api/v1/aao/{resource}/{id}/deactivate", (string resource, string id) => Locked(state, () =>
        {
            if (Entry(state, resource, id) is not { } entry) return Results.NotFound();
            entry["is_active"] = false;
            return Results.Json(entry.DeepClone());
        }));
    }

    private static IResult Locked(ServerState state, Func<IResult> action) { lock (state.Gate) return action(); }

    private static IResult Problem(int status, string code, string message) => Results.Json(new { detail = new { code, message } }, statusCode: status);

    /// <summary>The refusal of a change to a version that is not (or no longer) a draft.</summary>
    private static IResult Immutable(ServerState state, string versionId) =>
        Version(state, versionId) is null ? Results.NotFound() : Problem(409, "AaoImmutable", "Nur Entwürfe können geändert werden.");

    private static JsonObject? Plan(ServerState state, string id) => state.Collection(Plans).FirstOrDefault(p => Json.Text(p["aao_id"]) == id);
    private static IEnumerable<JsonObject> VersionsOf(ServerState state, string aaoId) => state.Collection(Versions).Where(v => Json.Text(v["aao_id"]) == aaoId);
    private static JsonObject? Version(ServerState state, string id) => state.Collection(Versions).FirstOrDefault(v => Json.Text(v["aao_version_id"]) == id);
    private static JsonObject? Draft(ServerState state, string id) => Version(state, id) is { } v && Json.Text(v["status"]) == "Draft" ? v : null;
    private static IEnumerable<JsonObject> RulesOf(ServerState state, string? versionId) => state.Collection(Rules).Where(x => Json.Text(x["aao_version_id"]) == versionId);
    private static IEnumerable<JsonObject> PositionsOf(ServerState state, string? ruleId) =>
        state.Collection(Positions).Where(p => Json.Text(p["aao_rule_id"]) == ruleId).OrderBy(p => (int)p["sort_order"]!);
    private static JsonObject? Entry(ServerState state, string resource, string? id) =>
        Catalogs.TryGetValue(resource, out var idField) ? state.Collection("aao/" + resource).FirstOrDefault(o => Json.Text(o[idField]) == id) : null;

    private static JsonObject NewVersion(ServerState state, string aaoId, JsonObject body)
    {
        var version = new JsonObject
        {
            ["aao_version_id"] = Guid.NewGuid().ToString("D"), ["aao_id"] = aaoId, ["version_number"] = VersionsOf(state, aaoId).Count() + 1, ["status"] = "Draft",
            ["valid_from"] = body["valid_from"]?.DeepClone() ?? DateTimeOffset.Now, ["valid_until"] = body["valid_until"]?.DeepClone(),
            ["change_reason"] = Json.Text(body["change_reason"]), ["change_summary"] = Json.Text(body["change_summary"]), ["published_at"] = null,
        };
        state.Collection(Versions).Add(version);
        return version;
    }

    /// <summary>A copy of a rule or position under a new id; its lineage id stays.</summary>
    private static JsonObject Copy(JsonObject source, string idField)
    {
        var copy = (JsonObject)source.DeepClone();
        copy[idField] = Guid.NewGuid().ToString("D");
        return copy;
    }

    private static void SetPosition(ServerState state, JsonObject position, JsonObject body, JsonNode? target)
    {
        position["fahrzeug_id"] = Json.Text(body["vehicleId"]);
        position["aao_staerke_id"] = Json.Text(body["strengthId"]);
        position["aao_quali_id"] = Json.Text(body["qualificationProfileId"]);
        position["merge_action"] = Json.Text(body["action"]) ?? "Add";
        position["target_position_id"] = Json.Text(target);
        position["target_lineage_id"] = state.Collection(Positions).FirstOrDefault(p => Json.Text(p["aao_position_id"]) == Json.Text(target))?["position_lineage_id"]?.DeepClone();
    }

    /// <summary>A matrix row: the rule with its damage type, time profile and scope, and its positions in order.</summary>
    private static JsonObject Row(ServerState state, JsonObject rule)
    {
        var damage = Entry(state, "schadenarten", Json.Text(rule["schadenart_id"]));
        var time = Entry(state, "zeitraeume", Json.Text(rule["aao_zeitraum_id"]));
        var scope = Entry(state, "geltungsbereiche", Json.Text(rule["aao_geltungsbereich_id"]));
        return new JsonObject
        {
            ["aao_rule_id"] = rule["aao_rule_id"]!.DeepClone(), ["rule_lineage_id"] = rule["rule_lineage_id"]!.DeepClone(),
            ["schadenart_id"] = rule["schadenart_id"]?.DeepClone(), ["damage"] = new JsonObject { ["code"] = damage?["code"]?.DeepClone(), ["name"] = damage?["display_name"]?.DeepClone(), ["category"] = damage?["category"]?.DeepClone() },
            ["aao_zeitraum_id"] = rule["aao_zeitraum_id"]?.DeepClone(), ["time"] = new JsonObject { ["name"] = time?["name"]?.DeepClone() },
            ["aao_geltungsbereich_id"] = rule["aao_geltungsbereich_id"]?.DeepClone(), ["scope"] = new JsonObject { ["name"] = scope?["name"]?.DeepClone(), ["type"] = scope?["scope_type"]?.DeepClone() },
            ["merge_strategy"] = rule["merge_strategy"]?.DeepClone(),
            ["positions"] = new JsonArray(PositionsOf(state, Json.Text(rule["aao_rule_id"])).Select(p => (JsonNode)PositionRow(state, p)).ToArray()),
        };
    }

    private static JsonObject PositionRow(ServerState state, JsonObject p)
    {
        var strength = Entry(state, "staerken", Json.Text(p["aao_staerke_id"]));
        var profile = Entry(state, "qualifikationsprofile", Json.Text(p["aao_quali_id"]));
        var vehicle = state.Collection("fahrzeug").FirstOrDefault(f => Json.Text(f["fahrzeug_id"]) == Json.Text(p["fahrzeug_id"]));
        return new JsonObject
        {
            ["aao_position_id"] = p["aao_position_id"]!.DeepClone(), ["position_lineage_id"] = p["position_lineage_id"]!.DeepClone(), ["sort_order"] = p["sort_order"]!.DeepClone(),
            ["fahrzeug_id"] = p["fahrzeug_id"]?.DeepClone(), ["merge_action"] = p["merge_action"]?.DeepClone(),
            ["target_position_id"] = p["target_position_id"]?.DeepClone(), ["target_lineage_id"] = p["target_lineage_id"]?.DeepClone(),
            ["strength"] = strength is null ? null : new JsonObject
            {
                ["leader"] = strength["leader_count"]?.DeepClone(), ["subleader"] = strength["subleader_count"]?.DeepClone(), ["crew"] = strength["crew_count"]?.DeepClone(),
                ["display_mode"] = strength["display_mode"]?.DeepClone(), ["display_override"] = strength["display_override"]?.DeepClone(),
            },
            ["qualification_requirements"] = profile is null ? null : new JsonArray(new JsonObject { ["display_name"] = profile["name"]?.DeepClone(), ["quantity"] = 1 }),
            ["vehicle_name"] = vehicle?["fahrzeug_kennung"]?.DeepClone(),
        };
    }

    /// <summary>
    /// Errors: a version without rules, a rule without positions, a position that adds or replaces
    /// without a vehicle, a position that replaces or removes without a target. Warning: a position without strength.
    /// </summary>
    private static JsonObject Validate(ServerState state, string versionId)
    {
        var errors = new JsonArray();
        var warnings = new JsonArray();
        void Add(JsonArray list, string code, string message, string type, JsonNode? id) =>
            list.Add(new JsonObject { ["code"] = code, ["message"] = message, ["entity_type"] = type, ["entity_id"] = id?.DeepClone() });
        if (!RulesOf(state, versionId).Any()) Add(errors, "AaoVersionEmpty", "Die Version enthält keine Regel.", "Version", versionId);
        foreach (var rule in RulesOf(state, versionId))
        {
            var row = Row(state, rule);
            var label = $"{row["damage"]!["code"]} · {row["time"]!["name"]} · {row["scope"]!["name"]}";
            if (!PositionsOf(state, Json.Text(rule["aao_rule_id"])).Any()) Add(errors, "AaoRuleWithoutPositions", $"Regel {label} hat keine Position.", "Rule", rule["aao_rule_id"]);
            foreach (var p in PositionsOf(state, Json.Text(rule["aao_rule_id"])))
            {
                var action = Json.Text(p["merge_action"]);
                if (action != "Remove" && p["fahrzeug_id"] is null) Add(errors, "AaoPositionWithoutVehicle", $"Position {p["sort_order"]} der Regel {label} hat kein Fahrzeug.", "Position", p["aao_position_id"]);
                if (action != "Add" && p["target_position_id"] is null) Add(errors, "AaoPositionWithoutTarget", $"Position {p["sort_order"]} der Regel {label} hat kein Ziel.", "Position", p["aao_position_id"]);
                if (action != "Remove" && p["aao_staerke_id"] is null) Add(warnings, "AaoPositionWithoutStrength", $"Position {p["sort_order"]} der Regel {label}: keine Stärke hinterlegt.", "Position", p["aao_position_id"]);
            }
        }
        return new JsonObject { ["version_id"] = versionId, ["errors"] = errors, ["warnings"] = warnings };
    }

    /// <summary>Rules and positions of two versions matched by lineage: added, removed or modified (vehicle, strength, profile, order, strategy).</summary>
    private static JsonObject Diff(ServerState state, string from, string to)
    {
        var changes = new JsonArray();
        void Compare(string type, Dictionary<string, JsonObject> before, Dictionary<string, JsonObject> after, string[] fields)
        {
            foreach (var lineage in before.Keys.Union(after.Keys))
            {
                before.TryGetValue(lineage, out var b);
                after.TryGetValue(lineage, out var a);
                var change = b is null ? "Added" : a is null ? "Removed" : fields.Any(f => Json.Text(a[f]) != Json.Text(b[f])) ? "Modified" : null;
                if (change is not null)
                    changes.Add(new JsonObject { ["entity_type"] = type, ["lineage_id"] = lineage, ["change_type"] = change, ["before"] = b?.DeepClone(), ["after"] = a?.DeepClone() });
            }
        }
        Dictionary<string, JsonObject> RulesBy(string v) => RulesOf(state, v).ToDictionary(x => Json.Text(x["rule_lineage_id"])!);
        Dictionary<string, JsonObject> PositionsBy(string v) => RulesOf(state, v).SelectMany(x => PositionsOf(state, Json.Text(x["aao_rule_id"]))).ToDictionary(x => Json.Text(x["position_lineage_id"])!);
        Compare("Rule", RulesBy(from), RulesBy(to), ["merge_strategy", "priority", "description"]);
        Compare("Position", PositionsBy(from), PositionsBy(to), ["fahrzeug_id", "aao_staerke_id", "aao_quali_id", "merge_action", "sort_order"]);
        var summary = new JsonObject();
        foreach (var group in changes.GroupBy(c => Json.Text(c!["change_type"])!)) summary[group.Key] = group.Count();
        return new JsonObject { ["from_version"] = from, ["to_version"] = to, ["summary"] = summary, ["changes"] = changes };
    }

    private static JsonArray CatalogItems(ServerState state, string resource, string nameField, string? categoryField) =>
        new(state.Collection("aao/" + resource).Where(o => Json.Text(o["is_active"]) != "false").Select(o => (JsonNode)new JsonObject
        {
            ["id"] = o[Catalogs[resource]]!.DeepClone(), ["name"] = o[nameField]?.DeepClone(), ["code"] = o["code"]?.DeepClone(),
            ["category"] = categoryField is null ? null : o[categoryField]?.DeepClone(), ["type"] = o["scope_type"]?.DeepClone(),
        }).ToArray());
}
