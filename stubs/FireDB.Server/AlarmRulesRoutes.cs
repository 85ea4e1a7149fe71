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
        ["overrides"] = "aao_override_id",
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
                foreach (var rule in RulesOf(state, Json.Text(body["based_on_version_id"])).ToList())
                {
                    var copy = Copy(rule, "aao_rule_id");
                    copy["aao_version_id"] = newId;
                    state.Collection(Rules).Add(copy);
                    foreach (var position in PositionsOf(state, Json.Text(rule["aao_rule_id"])).ToList())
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
            var now = DateTimeOffset.Now.ToString("O");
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

        // What a special place's position may replace or remove: the positions of the damage type's standard rules in this version.
        api.MapGet("/api/v1/aao/{aaoId}/versions/{versionId}/rules/{ruleId}/valid-targets", (string aaoId, string versionId, string ruleId) => Locked(state, () =>
        {
            if (RulesOf(state, versionId).FirstOrDefault(x => Json.Text(x["aao_rule_id"]) == ruleId) is not { } rule) return Results.NotFound();
            return Results.Json(RulesOf(state, versionId).Where(x => Json.Text(x["schadenart_id"]) == Json.Text(rule["schadenart_id"]) && Json.Text(Row(state, x)["scope"]!["type"]) is null or "Default")
                .SelectMany(x => PositionsOf(state, Json.Text(x["aao_rule_id"]))).Select(p => new JsonObject
                { ["aao_position_id"] = p["aao_position_id"]!.DeepClone(), ["display_name"] = $"{p["sort_order"]}. {PositionRow(state, p)["vehicle_name"]}" }).ToList());
        }));
        // What the AAO sends out at a time: the version in force then, its rules for the damage type and the station or place the request names, with the outages recorded for then.
        api.MapPost("/api/v1/aao/resolve", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            return Locked(state, () => Results.Json(Resolve(state, Json.Text(body["aao_id"])!, Json.Text(body["schadenart_id"]), Time(body["timestamp"]), body)));
        });
        // One row per damage type and scope of the version in force, each resolved for its scope (a place's row: the standard rules with the place's merged in);
        // a request naming a station or place keeps the rows that apply to it.
        api.MapPost("/api/v1/aao/matrix/resolve", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            var (aaoId, at, named) = (Json.Text(body["aao_id"])!, Time(body["timestamp"]), body["ortswehr_id"] is not null || body["aao_einsatzort_id"] is not null);
            return Locked(state, () => Results.Json(RulesOf(state, Json.Text(InForce(state, aaoId, at)?["aao_version_id"])).DistinctBy(x => (Json.Text(x["schadenart_id"]), Json.Text(x["aao_geltungsbereich_id"])))
                .Where(x => !named || Applies(ScopeOf(state, x), body)).Select(x =>
            {
                var (damageId, scope) = (Json.Text(x["schadenart_id"]), ScopeOf(state, x));
                var damage = Entry(state, "schadenarten", damageId);
                return new JsonObject
                {
                    ["rule_context_id"] = damageId, ["schadenart_id"] = damageId, ["schadenart_code"] = damage?["code"]?.DeepClone(), ["schadenart_name"] = damage?["display_name"]?.DeepClone(),
                    ["schadenart_category"] = damage?["category"]?.DeepClone(), ["scope_id"] = scope?["aao_geltungsbereich_id"]?.DeepClone(), ["scope_name"] = scope?["name"]?.DeepClone(),
                    ["scope_type"] = scope?["scope_type"]?.DeepClone() ?? "Default", ["resolution"] = Resolve(state, aaoId, damageId, at, Context(scope)),
                };
            }).ToList()));
        });
        // A vehicle or station outage: its preview lists what it touches in the version in force; the commit records it as an override.
        api.MapPost("/api/v1/aao/operational-plans/preview", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            return Locked(state, () => Results.Json(Preview(state, body)));
        });
        api.MapPost("/api/v1/aao/operational-plans/commit", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            return Locked(state, () =>
            {
                var preview = Preview(state, body);
                if (preview["conflicts"]!.AsArray().FirstOrDefault() is JsonObject conflict) return Problem(409, Json.Text(conflict["code"])!, Json.Text(conflict["message"])!);
                var replacements = body["replacements"] as JsonObject ?? [];
                var suppressed = (body["suppressed_vehicle_ids"] as JsonArray ?? []).Select(Json.Text).ToHashSet();
                var actions = new JsonArray(preview["affected_vehicle_snapshot"]!.AsArray().Select(v => (JsonNode)new JsonObject
                {
                    ["action_type"] = suppressed.Contains(Json.Text(v)) ? "Suppress" : replacements[Json.Text(v)!] is { } by ? "Substitute" : "NoReplacement",
                    ["target_vehicle_id"] = v?.DeepClone(), ["replacement_vehicle_id"] = replacements[Json.Text(v)!]?.DeepClone(),
                }).ToArray());
                var id = Guid.NewGuid().ToString("D");
                var vehicle = state.Collection("fahrzeug").FirstOrDefault(f => Json.Text(f["fahrzeug_id"]) == Json.Text(body["vehicle_id"]));
                var station = state.Collection("ortswehr").FirstOrDefault(o => Json.Text(o["ortswehr_id"]) == Json.Text(body["organization_id"]));
                state.Collection("aao/overrides").Add(new JsonObject
                {
                    ["aao_override_id"] = id, ["aao_id"] = body["aao_id"]?.DeepClone(), ["display_name"] = vehicle is null ? $"Ausfall {station?["ortswehr_name"]}" : $"Ausfall {vehicle["fahrzeug_kennung"]}",
                    ["status"] = "Active", ["revision_number"] = "1", ["valid_from"] = body["valid_from"]?.DeepClone(), ["valid_until"] = body["valid_until"]?.DeepClone(),
                    ["availability_state"] = body["availability_state"]?.DeepClone(), ["reason"] = body["reason"]?.DeepClone(), ["actions"] = actions,
                });
                return Results.Json(new JsonObject { ["override_id"] = id, ["availability_vehicle_ids"] = preview["affected_vehicle_snapshot"]!.DeepClone(), ["status"] = "Committed" });
            });
        });

        // A qualification profile's requirements (a QUAVIVEL qualification or function, how many, mandatory), kept in the profile.
        api.MapPost("/api/v1/aao/qualifikationsprofile/{profileId}/requirements", async (string profileId, HttpRequest r) =>
            SetRequirement(state, profileId, null, await Json.ReadObjectAsync(r)));
        api.MapPut("/api/v1/aao/qualifikationsprofile/{profileId}/requirements/{id}", async (string profileId, string id, HttpRequest r) =>
            SetRequirement(state, profileId, id, await Json.ReadObjectAsync(r)));
        api.MapDelete("/api/v1/aao/qualifikationsprofile/{profileId}/requirements/{id}", (string profileId, string id) => Locked(state, () =>
            Entry(state, "qualifikationsprofile", profileId)?["requirements"] is JsonArray list && list.Remove(list.FirstOrDefault(q => Json.Text(q!["aao_requirement_id"]) == id)) ? Results.NoContent() : Results.NotFound()));
        api.MapPost("/api/v1/aao/render", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            return Locked(state, () => Render(state, body) is { } model ? Results.Json(model) : Results.NotFound());
        });
        api.MapPost("/api/v1/aao/render/pdf", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            return Locked(state, () => Render(state, body) is { } model ? Results.File(RenderPdf(model, Json.Text(body["paper_size"])), "application/pdf") : Results.NotFound());
        });
        // What a recorded outage changes; a revision takes over from its valid_from, the outage before it ends there.
        api.MapPost("/api/v1/aao/overrides/{id}/preview", (string id) => Locked(state, () =>
            Entry(state, "overrides", id) is { } outage ? Results.Json(Preview(state, PlanOf(outage))) : Results.NotFound()));
        api.MapPost("/api/v1/aao/overrides/{id}/revisions", async (string id, HttpRequest r) =>
        {
            var from = Time((await Json.ReadObjectAsync(r))["valid_from"]);
            return Locked(state, () =>
            {
                if (Entry(state, "overrides", id) is not { } outage) return Results.NotFound();
                if (from >= Time(outage["valid_until"])) return Problem(422, "AaoRevisionAfterEnd", "Die Revision muss vor dem Ende des Ausfalls beginnen.");
                var revision = Copy(outage, "aao_override_id");
                (revision["revision_number"], revision["valid_from"], revision["status"]) = ((int.Parse(Json.Text(outage["revision_number"])!) + 1).ToString(), from.ToString("O"), from <= DateTimeOffset.Now ? "Active" : "Scheduled");
                (outage["valid_until"], outage["status"]) = (from.ToString("O"), "Expired");
                state.Collection("aao/overrides").Add(revision);
                return Results.Json(revision.DeepClone(), statusCode: 201);
            });
        });
        // Cancelling an outage ends its effect; it stays in the history.
        api.MapPost("/api/v1/aao/overrides/{id}/cancel", async (string id, HttpRequest r) =>
        {
            var reason = Json.Text((await Json.ReadObjectAsync(r))["reason"]);
            return Locked(state, () =>
            {
                if (Entry(state, "overrides", id) is not { } outage) return Results.NotFound();
                (outage["status"], outage["cancel_reason"]) = ("Cancelled", reason);
                return Results.Json(outage.DeepClone());
            });
        });

        // The catalogs as the matrix's pickers take them: the active entries of each resource.
        api.MapGet("/api/v1/aao/catalogs", () => Locked(state, () => Results.Json(new JsonObject
        {
            ["damage_types"] = CatalogItems(state, "schadenarten", "display_name", "category"), ["time_profiles"] = CatalogItems(state, "zeitraeume", "name", null),
            ["strengths"] = CatalogItems(state, "staerken", "name", "unit_type"), ["qualification_profiles"] = CatalogItems(state, "qualifikationsprofile", "name", null),
            ["locations"] = CatalogItems(state, "einsatzorte", "name", "location_type"), ["scopes"] = CatalogItems(state, "geltungsbereiche", "name", null),
        })));
        api.MapGet("/api/v1/aao/{resource}", (string resource, string? aao_id) => Locked(state, () => Catalogs.ContainsKey(resource)
            ? Results.Json(state.Collection("aao/" + resource).Where(o => aao_id is null || Json.Text(o["aao_id"]) == aao_id).Select(o => o.DeepClone()).ToList()) : Results.NotFound()));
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

    /// <summary>Adds or replaces a requirement; it names its catalog entry, and at least one is required.</summary>
    private static IResult SetRequirement(ServerState state, string profileId, string? id, JsonObject body) => Locked(state, () =>
    {
        if (Entry(state, "qualifikationsprofile", profileId) is not { } profile) return Results.NotFound();
        if (!int.TryParse(Json.Text(body["quantity"]), out var quantity) || quantity < 1) return Problem(422, "AaoRequirementQuantity", "Die Anzahl einer Anforderung muss mindestens 1 sein.");
        var function = Json.Text(body["type"]) == "Function";
        var item = state.Collection(function ? "mitglied-quavivel/catalog/functions" : "mitglied-quavivel/catalog/qualifications")
            .FirstOrDefault(c => Json.Text(c["id"]) == Json.Text(body[function ? "function_id" : "qualification_id"]));
        if (item is null) return Problem(422, "AaoRequirementUnknown", "Die gewählte QUAVIVEL-Anforderung ist nicht im Katalog.");
        var list = profile["requirements"] as JsonArray ?? (JsonArray)(profile["requirements"] = new JsonArray());
        var requirement = new JsonObject { ["aao_requirement_id"] = id ?? Guid.NewGuid().ToString("D"), ["display_name"] = item["display_name"]?.DeepClone() };
        foreach (var (key, value) in body) requirement[key] = value?.DeepClone();
        var index = list.Select(q => Json.Text(q!["aao_requirement_id"])).ToList().IndexOf(id);
        if (id is not null && index < 0) return Results.NotFound();
        if (index >= 0) list[index] = requirement; else list.Add(requirement);
        return Results.Json(requirement.DeepClone(), statusCode: id is null ? 201 : 200);
    });

    private static JsonObject NewVersion(ServerState state, string aaoId, JsonObject body)
    {
        var version = new JsonObject
        {
            ["aao_version_id"] = Guid.NewGuid().ToString("D"), ["aao_id"] = aaoId, ["version_number"] = VersionsOf(state, aaoId).Count() + 1, ["status"] = "Draft",
            ["valid_from"] = body["valid_from"]?.DeepClone() ?? DateTimeOffset.Now.ToString("O"), ["valid_until"] = body["valid_until"]?.DeepClone(),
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
            ["qualification_requirements"] = profile is null ? null : profile["requirements"] is JsonArray { Count: > 0 } requirements
                ? new JsonArray(requirements.Select(q => (JsonNode)new JsonObject { ["display_name"] = q!["display_name"]?.DeepClone(), ["quantity"] = q["quantity"]?.DeepClone() }).ToArray())
                : new JsonArray(new JsonObject { ["display_name"] = profile["name"]?.DeepClone(), ["quantity"] = 1 }),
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

    /// <summary>A strength as its display mode shows it (leader/subleader/crew), or its own display text.</summary>
    private static string StrengthText(JsonObject? strength)
    {
        int Count(string key) => int.TryParse(Json.Text(strength?[key]), out var n) ? n : 0;
        return Json.Text(strength?["display_override"]) ?? Json.Text(strength?["display_mode"]) switch
        {
            "LeaderSubleader" => $"{Count("leader")}/{Count("subleader")}", "LeaderCrew" => $"{Count("leader")}/{Count("crew")}",
            "LeaderCrewTotal" => $"{Count("leader")}/{Count("crew")}/{Count("leader") + Count("crew")}", _ => $"{Count("leader")}/{Count("subleader")}/{Count("crew")}",
        };
    }

    /// <summary>A position's requirements as the matrix cell shows them ("2 × Atemschutzgeräteträger · Maschinist"); none gives null.</summary>
    private static string? Summary(JsonNode? requirements) => requirements is JsonArray { Count: > 0 } list
        ? string.Join(" · ", list.Select(q => int.TryParse(Json.Text(q!["quantity"]), out var n) && n > 1 ? $"{n} × {Json.Text(q["display_name"])}" : Json.Text(q["display_name"]))) : null;

    /// <summary>
    /// The print model: in plan mode each rule of the chosen version (else the newest) with its planned positions; otherwise each
    /// damage type and scope as the version in force resolves it then (with the outages unless include_active_overrides is off).
    /// Rules of a scope that is not Default go to that place's section, left out when include_special_locations is off; a
    /// scope_filter keeps the rules of the scope with that id, name or type.
    /// </summary>
    private static JsonObject? Render(ServerState state, JsonObject body)
    {
        var (aaoId, at, mode) = (Json.Text(body["aao_id"])!, Time(body["effective_timestamp"]), Json.Text(body["mode"]) ?? "Plan");
        if (Plan(state, aaoId) is not { } plan) return null;
        var version = mode != "Plan" ? InForce(state, aaoId, at) : Version(state, Json.Text(body["version_id"]) ?? "") ?? VersionsOf(state, aaoId).MaxBy(v => (int)v["version_number"]!);
        JsonObject? Vehicle(string? id) => state.Collection("fahrzeug").FirstOrDefault(f => Json.Text(f["fahrzeug_id"]) == id) is not { } f ? null : new JsonObject
            { ["vehicle_id"] = id, ["display_name"] = Json.Text(f["fahrzeug_typ"]) ?? Json.Text(f["fahrzeug_kennung"]), ["call_sign"] = f["fahrzeug_kennung"]?.DeepClone(), ["vehicle_type"] = f["fahrzeug_typ"]?.DeepClone() };
        JsonObject Card(int sequence, string? planned, string? effective, string strength, string? quality, IEnumerable<string?> markers) => new()
        {
            ["sequence"] = sequence, ["planned_vehicle"] = Vehicle(planned), ["effective_vehicle"] = Vehicle(effective), ["strength"] = new JsonObject { ["profile_name"] = strength, ["display_value"] = strength },
            ["minimum_qualification"] = new JsonObject { ["profile_name"] = quality ?? "", ["summary"] = quality ?? "Keine Mindestqualifikation" }, ["markers"] = new JsonArray(markers.Where(m => m is not null).Select(m => (JsonNode?)m).ToArray()),
        };
        var rows = new List<(string? Scope, JsonObject Row)>();
        var filter = Json.Text(body["scope_filter"]);
        var rules = RulesOf(state, Json.Text(version?["aao_version_id"])).Where(x => ScopeOf(state, x) is var scope && (Json.Text(body["include_special_locations"]) != "false" || IsDefault(scope))
            && (filter is null || new[] { Json.Text(scope?["aao_geltungsbereich_id"]), Json.Text(scope?["name"]), Json.Text(scope?["scope_type"]) ?? "Default" }.Contains(filter))).ToList();
        foreach (var rule in mode == "Plan" ? rules : rules.DistinctBy(x => (Json.Text(x["schadenart_id"]), Json.Text(x["aao_geltungsbereich_id"]))))
        {
            var row = Row(state, rule);
            var cards = mode == "Plan"
                ? row["positions"]!.AsArray().Select(p => Card((int)p!["sort_order"]!, Json.Text(p["fahrzeug_id"]), Json.Text(p["fahrzeug_id"]), p["strength"] is JsonObject st ? StrengthText(st) : "–",
                    Summary(p["qualification_requirements"]), [Json.Text(p["merge_action"]) is "Add" ? null : Json.Text(p["merge_action"])]))
                : Resolve(state, aaoId, Json.Text(rule["schadenart_id"]), at, Context(ScopeOf(state, rule)), Json.Text(body["include_active_overrides"]) != "false")["positions"]!.AsArray().Select(p => Card((int)p!["effective_order"]!, Json.Text(p["planned_vehicle_id"]), Json.Text(p["effective_vehicle_id"]),
                    Json.Text(p["staerke"]?["display_value"]) ?? "–", Summary(p["qualification_requirements"]), p["operational_trace"]!.AsArray().Select(t => Json.Text(t!["code"]))));
            var time = Entry(state, "zeitraeume", Json.Text(rule["aao_zeitraum_id"]));
            rows.Add((Json.Text(row["scope"]!["type"]) is null or "Default" ? null : Json.Text(row["scope"]!["name"]), new JsonObject
            {
                ["damage_type_code"] = row["damage"]!["code"]?.DeepClone(), ["damage_type_name"] = row["damage"]!["name"]?.DeepClone(), ["category"] = row["damage"]!["category"]?.DeepClone(),
                ["time_profile_name"] = time?["name"]?.DeepClone(), ["time_profile_summary"] = time is null ? "" : $"{Json.Text(time["start_time"])?[..5]}–{Json.Text(time["end_time"])?[..5]}",
                ["scope_name"] = row["scope"]!["name"]?.DeepClone(), ["positions"] = new JsonArray(cards.Select(c => (JsonNode)c).ToArray()),
            }));
        }
        JsonArray Sections(IEnumerable<IGrouping<string?, (string? Scope, JsonObject Row)>> groups, string title) => new(groups.Select(g => (JsonNode)new JsonObject
            { ["title"] = title, ["location_name"] = g.Key, ["rows"] = new JsonArray(g.Select(x => (JsonNode)x.Row).ToArray()) }).ToArray());
        return new JsonObject
        {
            ["contract_version"] = "1", ["effective_timestamp"] = at.ToString("O"), ["mode"] = mode,
            ["organization"] = state.Collection("ortswehr").FirstOrDefault(o => Json.Text(o["ortswehr_id"]) == Json.Text(plan["ortswehr_id"]))?["ortswehr_name"]?.DeepClone() ?? "global",
            ["aao_name"] = plan["name"]?.DeepClone(), ["version_number"] = version?["version_number"]?.DeepClone() ?? 0, ["version_status"] = version?["status"]?.DeepClone() ?? "None",
            ["standard_sections"] = Sections(rows.Where(x => x.Scope is null).GroupBy(x => x.Scope), "AAO – Standard (Alle Orte)"),
            ["special_location_sections"] = Sections(rows.Where(x => x.Scope is not null).GroupBy(x => x.Scope), "AAO – Besondere Orte / Gebäude"),
        };
    }

    /// <summary>The print model as PDF text lines: the header, each section, each row with its vehicles in order.</summary>
    private static byte[] RenderPdf(JsonObject model, string? paper)
    {
        var lines = new List<string> { $"FireDB · {model["organization"]}", "Alarm- und Ausrückeordnung", $"{model["aao_name"]} · Version {model["version_number"]} · {model["mode"]} · {paper} Querformat", $"Stand: {model["effective_timestamp"]}" };
        foreach (var section in model["standard_sections"]!.AsArray().Concat(model["special_location_sections"]!.AsArray()))
        {
            lines.Add(Json.Text(section!["location_name"]) is { } place ? $"{section["title"]} – {place}" : Json.Text(section["title"])!);
            foreach (var row in section["rows"]!.AsArray())
            {
                lines.Add($"{row!["damage_type_code"]} – {row["damage_type_name"]} · {row["time_profile_name"]} {row["time_profile_summary"]}");
                foreach (var p in row["positions"]!.AsArray())
                    lines.Add($"   {p!["sequence"]}. {p["effective_vehicle"]?["call_sign"] ?? "Nicht belegt"} · {p["strength"]!["display_value"]} · {p["minimum_qualification"]!["summary"]}" +
                        (Json.Text(p["planned_vehicle"]?["call_sign"]) != Json.Text(p["effective_vehicle"]?["call_sign"]) ? $" · Ersatz für {p["planned_vehicle"]?["call_sign"]}" : ""));
            }
        }
        return IncidentRoutes.Pdf(lines.Select(l => l.Replace('–', '-')).ToList());
    }

    private static DateTimeOffset Time(JsonNode? node) => DateTimeOffset.TryParse(Json.Text(node), out var at) ? at : DateTimeOffset.Now;

    /// <summary>The published version in force at a time: published by then and not superseded before it.</summary>
    private static JsonObject? InForce(ServerState state, string aaoId, DateTimeOffset at) =>
        VersionsOf(state, aaoId).Where(v => v["published_at"] is not null && Time(v["published_at"]) <= at && (v["valid_until"] is null || Time(v["valid_until"]) > at))
            .OrderByDescending(v => (int)v["version_number"]!).FirstOrDefault();

    /// <summary>A time profile holds a time when its weekday bit (Monday first) is set and the time lies between its start and the end of its last minute.</summary>
    private static bool Holds(JsonObject? profile, DateTimeOffset at)
    {
        if (profile is null || Json.Text(profile["is_all_day"]) == "true") return true;
        var (start, end) = (TimeSpan.Parse(Json.Text(profile["start_time"]) ?? "00:00"), TimeSpan.Parse(Json.Text(profile["end_time"]) ?? "23:59").Add(TimeSpan.FromMinutes(1)));
        var inDay = (int.Parse(Json.Text(profile["weekday_mask"]) ?? "127") & (1 << (((int)at.DayOfWeek + 6) % 7))) != 0;
        return inDay && (start <= end ? at.TimeOfDay >= start && at.TimeOfDay < end : at.TimeOfDay >= start || at.TimeOfDay < end);
    }

    private static JsonObject? ScopeOf(ServerState state, JsonObject rule) => Entry(state, "geltungsbereiche", Json.Text(rule["aao_geltungsbereich_id"]));
    private static bool IsDefault(JsonObject? scope) => Json.Text(scope?["scope_type"]) is null or "Default";

    /// <summary>A rule applies where its scope is the default one, or the station, special place or area the request names.</summary>
    private static bool Applies(JsonObject? scope, JsonObject? context)
    {
        static bool Same(JsonNode? a, JsonNode? b) => Json.Text(a) is { } x && x == Json.Text(b);
        return IsDefault(scope) || Json.Text(scope!["scope_type"]) switch
        {
            "Organization" => Same(scope["ortswehr_id"], context?["ortswehr_id"]),
            "SpecificLocation" => Same(scope["aao_einsatzort_id"], context?["aao_einsatzort_id"]),
            _ => Same(scope["external_area_reference"], context?["external_reference"]),
        };
    }

    /// <summary>A scope as a request for it names it: its station, place or area.</summary>
    private static JsonObject Context(JsonObject? scope) => new()
        { ["ortswehr_id"] = scope?["ortswehr_id"]?.DeepClone(), ["aao_einsatzort_id"] = scope?["aao_einsatzort_id"]?.DeepClone(), ["external_reference"] = scope?["external_area_reference"]?.DeepClone() };

    /// <summary>
    /// The damage type's rules of the version in force whose time profile holds and that apply to the request's station or place:
    /// the default scope's first, then the place's merged in; a Base or Replace rule starts the list anew, a Supplement adds to it;
    /// within a rule Add appends, Replace and Remove act on their target. Then (unless left out) each vehicle that an active
    /// outage takes out gets its replacement, none (KEIN ERSATZ), or is left out where suppressed.
    /// </summary>
    private static JsonObject Resolve(ServerState state, string aaoId, string? damageId, DateTimeOffset at, JsonObject? context = null, bool withOutages = true)
    {
        var version = InForce(state, aaoId, at);
        var rules = RulesOf(state, Json.Text(version?["aao_version_id"])).Where(x => Json.Text(x["schadenart_id"]) == damageId && Holds(Entry(state, "zeitraeume", Json.Text(x["aao_zeitraum_id"])), at) && Applies(ScopeOf(state, x), context))
            .OrderBy(x => !IsDefault(ScopeOf(state, x))).ThenBy(x => Json.Text(x["merge_strategy"]) == "Supplement").ToList();
        var list = new List<(JsonObject Position, JsonObject Rule)>();
        foreach (var rule in rules)
        {
            if (Json.Text(rule["merge_strategy"]) != "Supplement") list.Clear();
            foreach (var p in PositionsOf(state, Json.Text(rule["aao_rule_id"])))
            {
                var target = list.FindIndex(x => Json.Text(x.Position["position_lineage_id"]) == Json.Text(p["target_lineage_id"]));
                if (Json.Text(p["merge_action"]) == "Add") list.Add((p, rule));
                else if (target >= 0 && Json.Text(p["merge_action"]) == "Replace") list[target] = (p, rule);
                else if (target >= 0) list.RemoveAt(target);
            }
        }
        var outages = state.Collection("aao/overrides").Where(o => withOutages && Json.Text(o["aao_id"]) == aaoId && Json.Text(o["status"]) != "Cancelled" && Time(o["valid_from"]) <= at && Time(o["valid_until"]) > at).ToList();
        var positions = new JsonArray();
        foreach (var (p, rule) in list)
        {
            var planned = Json.Text(p["fahrzeug_id"]);
            var outage = outages.FirstOrDefault(o => o["actions"]!.AsArray().Any(a => Json.Text(a!["target_vehicle_id"]) == planned));
            var action = outage?["actions"]!.AsArray().First(a => Json.Text(a!["target_vehicle_id"]) == planned)!;
            if (Json.Text(action?["action_type"]) == "Suppress") continue;
            var effective = action is null ? planned : Json.Text(action["replacement_vehicle_id"]);
            var row = PositionRow(state, p);
            var strength = row["strength"] as JsonObject;
            int Count(string key) => int.TryParse(Json.Text(strength?[key]), out var n) ? n : 0;
            positions.Add(new JsonObject
            {
                ["effective_order"] = positions.Count + 1, ["position_lineage_id"] = p["position_lineage_id"]!.DeepClone(), ["vehicle_id"] = effective,
                ["staerke"] = strength is null ? null : new JsonObject
                {
                    ["leader_count"] = Count("leader"), ["subleader_count"] = Count("subleader"), ["crew_count"] = Count("crew"), ["total_count"] = Count("leader") + Count("subleader") + Count("crew"),
                    ["display_mode"] = strength["display_mode"]?.DeepClone(), ["display_value"] = StrengthText(strength),
                },
                ["qualification_requirements"] = new JsonArray((row["qualification_requirements"] as JsonArray ?? []).Select(q => (JsonNode)new JsonObject
                    { ["requirement_type"] = "Profile", ["quantity"] = q!["quantity"]?.DeepClone() ?? 1, ["is_mandatory"] = true, ["display_name"] = q["display_name"]?.DeepClone() }).ToArray()),
                ["source_rule_id"] = rule["aao_rule_id"]!.DeepClone(), ["source_rule_lineage_id"] = rule["rule_lineage_id"]!.DeepClone(), ["source_scope_id"] = rule["aao_geltungsbereich_id"]?.DeepClone(),
                ["replaced_position_lineage_id"] = p["target_lineage_id"]?.DeepClone(), ["planned_vehicle_id"] = planned, ["effective_vehicle_id"] = effective,
                ["availability_state"] = outage?["availability_state"]?.DeepClone() ?? "Available", ["availability_source"] = outage is null ? "None" : "AaoOverride", ["availability_reason"] = outage?["reason"]?.DeepClone() ?? "",
                ["operational_availability"] = planned is null ? null : new JsonObject
                {
                    ["vehicle_id"] = planned, ["effective_state"] = outage?["availability_state"]?.DeepClone() ?? "Available", ["confidence"] = "Declared", ["hard_blockers"] = new JsonArray(), ["soft_blockers"] = new JsonArray(),
                    ["warnings"] = new JsonArray(), ["capability_issues"] = new JsonArray(), ["source_evidence"] = new JsonArray(), ["valid_from"] = outage?["valid_from"]?.DeepClone(), ["valid_until"] = outage?["valid_until"]?.DeepClone(), ["resolved_at"] = DateTimeOffset.Now,
                },
                ["operational_trace"] = new JsonArray(action is null ? [] : [new JsonObject { ["code"] = Json.Text(action["action_type"]), ["details"] = new JsonObject { ["override_id"] = outage!["aao_override_id"]!.DeepClone() } }]),
            });
        }
        var time = rules.Select(x => Entry(state, "zeitraeume", Json.Text(x["aao_zeitraum_id"]))).FirstOrDefault(t => t is not null);
        return new JsonObject
        {
            ["resolved_at"] = DateTimeOffset.Now, ["effective_timestamp"] = at, ["aao_id"] = aaoId, ["aao_version_id"] = version?["aao_version_id"]?.DeepClone(), ["version_number"] = version?["version_number"]?.DeepClone(),
            ["content_hash"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(positions.ToJsonString()))),
            ["schadenart"] = Entry(state, "schadenarten", damageId)?.DeepClone() ?? new JsonObject(), ["matched_time_profile"] = time is null ? null : new JsonObject { ["id"] = time["aao_zeitraum_id"]?.DeepClone(), ["name"] = time["name"]?.DeepClone() },
            ["matched_scopes"] = new JsonArray(rules.Select(x => ScopeOf(state, x)).OfType<JsonObject>().DistinctBy(x => Json.Text(x["aao_geltungsbereich_id"]))
                .Select(x => (JsonNode)new JsonObject { ["id"] = x["aao_geltungsbereich_id"]?.DeepClone(), ["name"] = x["name"]?.DeepClone(), ["scope_type"] = x["scope_type"]?.DeepClone() }).ToArray()),
            ["applied_rules"] = new JsonArray(rules.Select(x => (JsonNode)new JsonObject { ["aao_rule_id"] = x["aao_rule_id"]!.DeepClone(), ["merge_strategy"] = x["merge_strategy"]?.DeepClone() }).ToArray()),
            ["positions"] = positions, ["warnings"] = new JsonArray(), ["resolution_status"] = version is null ? "NoPublishedVersion" : rules.Count == 0 ? "NoRule" : "Resolved",
        };
    }

    /// <summary>A recorded outage as the plan it was committed from: its vehicles, replacements and suppressions.</summary>
    private static JsonObject PlanOf(JsonObject outage)
    {
        var actions = outage["actions"]!.AsArray();
        return new JsonObject
        {
            ["aao_override_id"] = outage["aao_override_id"]!.DeepClone(), ["aao_id"] = outage["aao_id"]?.DeepClone(), ["valid_from"] = outage["valid_from"]?.DeepClone(), ["valid_until"] = outage["valid_until"]?.DeepClone(),
            ["vehicle_ids"] = new JsonArray(actions.Select(a => a!["target_vehicle_id"]?.DeepClone()).ToArray()),
            ["replacements"] = new JsonObject(actions.Where(a => Json.Text(a!["action_type"]) != "Suppress").Select(a => KeyValuePair.Create(Json.Text(a!["target_vehicle_id"])!, a["replacement_vehicle_id"]?.DeepClone()))),
            ["suppressed_vehicle_ids"] = new JsonArray(actions.Where(a => Json.Text(a!["action_type"]) == "Suppress").Select(a => a!["target_vehicle_id"]?.DeepClone()).ToArray()),
        };
    }

    /// <summary>What an outage touches in the version in force: its vehicle (or the station's vehicles), the rules and positions holding them; an overlapping active outage of a vehicle is a conflict.</summary>
    private static JsonObject Preview(ServerState state, JsonObject plan)
    {
        var aaoId = Json.Text(plan["aao_id"])!;
        var (from, until) = (Time(plan["valid_from"]), Time(plan["valid_until"]));
        var vehicles = plan["vehicle_ids"] is JsonArray ids ? ids.Select(Json.Text).ToList() : plan["vehicle_id"] is { } vehicle ? [Json.Text(vehicle)] : state.Collection("fahrzeug").Where(f => Json.Text(f["ortswehr_id"]) == Json.Text(plan["organization_id"])).Select(f => Json.Text(f["fahrzeug_id"])).ToList();
        var rules = RulesOf(state, Json.Text(InForce(state, aaoId, from)?["aao_version_id"])).ToList();
        var positions = rules.SelectMany(x => PositionsOf(state, Json.Text(x["aao_rule_id"]))).Where(p => vehicles.Contains(Json.Text(p["fahrzeug_id"]))).ToList();
        var replacements = plan["replacements"] as JsonObject ?? [];
        var suppressed = (plan["suppressed_vehicle_ids"] as JsonArray ?? []).Select(Json.Text).ToHashSet();
        var conflicts = state.Collection("aao/overrides").Where(o => Json.Text(o["aao_id"]) == aaoId && Json.Text(o["status"]) != "Cancelled" && Json.Text(o["aao_override_id"]) != Json.Text(plan["aao_override_id"]) && Time(o["valid_from"]) < until && Time(o["valid_until"]) > from)
            .SelectMany(o => o["actions"]!.AsArray().Where(a => vehicles.Contains(Json.Text(a!["target_vehicle_id"])))
            .Select(a => (JsonNode)new JsonObject { ["code"] = "AaoOverrideOverlap", ["message"] = $"Für {o["display_name"]} ist im Zeitraum bereits ein Ausfall erfasst.", ["entity_type"] = "Override", ["entity_id"] = o["aao_override_id"]!.DeepClone() })).ToArray();
        JsonArray Ids(IEnumerable<string?> ids) => new(ids.Distinct().Select(i => (JsonNode?)i).ToArray());
        return new JsonObject
        {
            ["affected_rule_ids"] = Ids(positions.Select(p => Json.Text(p["aao_rule_id"]))), ["affected_position_lineages"] = Ids(positions.Select(p => Json.Text(p["position_lineage_id"]))),
            ["affected_vehicle_snapshot"] = Ids(vehicles),
            ["planned_substitutions"] = new JsonArray(vehicles.Where(v => replacements[v!] is not null).Select(v => (JsonNode)new JsonObject { ["vehicle_id"] = v, ["replacement_vehicle_id"] = replacements[v!]!.DeepClone() }).ToArray()),
            ["suppressed_position_lineages"] = Ids(positions.Where(p => suppressed.Contains(Json.Text(p["fahrzeug_id"]))).Select(p => Json.Text(p["position_lineage_id"]))),
            ["unresolved_resources"] = Ids(vehicles.Where(v => replacements.ContainsKey(v!) && replacements[v!] is null)),
            ["warnings"] = new JsonArray(), ["conflicts"] = new JsonArray(conflicts),
        };
    }
}
