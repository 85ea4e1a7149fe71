// Stand-in for the FireDB server: a procurement case's path. The regulatory evaluation is computed
// from the stored regulatory rules (job 8's rule builder) and the case's facts (the estimated gross
// value of the requirements that name the case, whether they are approved): a ProcedureSelection rule
// whose value conditions hold offers its path, MinimumBids rules give the bids a non-direct path
// needs, ValueBasedApproval rules ask for a procurement authorization by a role. The evaluation is
// kept as a snapshot with the hash of its inputs; a confirmed path is checked against the case's row
// version and a snapshot whose inputs are still the same, and the authorization decision follows it;
// a decided Rfq or formal path then hands off to the solicitation or procedure it starts with. The
// case's control inputs (subject type, estimated value, funding) are kept by row version.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace FireDB.Server;

public static class PimPathRoutes
{
    private const string Procurement = "api/v1/procurement";
    public const string Decisions = "procurement-path-decisions";
    private const string Snapshots = "procurement-regulatory-snapshots", Authorizations = "procurement-authorization-decisions", Conflicts = "procurement-conflicts";

    public static void MapPimPath(this IEndpointRouteBuilder api, ServerState state)
    {
        api.MapGet($"/{Procurement}/cases/{{id:guid}}/procurement-path", (Guid id, HttpRequest r) =>
            PimRoutes.Resource(state, "cases", id) is { } c ? Results.Json(Readiness(state, c, ShellRoutes.CurrentUser(state, r))) : Results.NotFound());
        api.MapPost($"/{Procurement}/cases/{{id:guid}}/regulatory/evaluate", (Guid id, HttpRequest r) =>
        {
            if (PimRoutes.Resource(state, "cases", id) is not { } c) return Results.NotFound();
            var (facts, candidates, sources, hash) = Evaluate(state, c);
            lock (state.Gate)
            {
                state.Collection(Snapshots).RemoveAll(s => Json.Text(s["caseId"]) == id.ToString("D"));
                state.Collection(Snapshots).Add(new JsonObject
                {
                    ["snapshotId"] = Guid.NewGuid().ToString("D"), ["caseId"] = id.ToString("D"), ["inputHash"] = hash, ["evaluatedAt"] = DateTimeOffset.UtcNow,
                    ["facts"] = facts, ["candidates"] = candidates, ["sources"] = sources,
                });
            }
            return Results.Json(Readiness(state, c, ShellRoutes.CurrentUser(state, r)));
        });
        api.MapPost($"/{Procurement}/cases/{{id:guid}}/procurement-path/confirm", async (Guid id, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            if (PimRoutes.Resource(state, "cases", id) is not { } c) return Results.NotFound();
            var hash = Evaluate(state, c).Hash;
            var user = ShellRoutes.CurrentUser(state, r);
            lock (state.Gate)
            {
                var stored = state.Collection($"{Procurement}/cases").First(o => Json.Text(o["resourceId"]) == id.ToString("D"));
                if (Json.Text(body["expectedCaseRowVersion"]) != Json.Text(stored["rowVersion"])) return Results.Json(new { reasonCode = "row_version_conflict" }, statusCode: 409);
                var snapshot = Snapshot(state, id);
                if (snapshot is null || Json.Text(snapshot["snapshotId"]) != Json.Text(body["regulatorySnapshotId"]) || Json.Text(body["regulatoryInputHash"]) != hash || Json.Text(snapshot["inputHash"]) != hash)
                    return Results.Json(new { reasonCode = "regulatory_snapshot_stale" }, statusCode: 409);
                var candidate = snapshot["candidates"]!.AsArray().FirstOrDefault(x => Json.Text(x?["candidateKey"]) == Json.Text(body["candidateKey"]));
                if (candidate is null) return Results.Json(new { reasonCode = "path_candidate_not_allowed" }, statusCode: 400);
                var decision = new JsonObject
                {
                    ["caseId"] = id.ToString("D"), ["pathDecisionId"] = Guid.NewGuid().ToString("D"),
                    ["decisionVersion"] = state.Collection(Decisions).Count(d => Json.Text(d["caseId"]) == id.ToString("D")) + 1, ["status"] = "Recorded",
                    ["pathFamily"] = candidate["pathFamily"]?.DeepClone(), ["procedureTypeReference"] = candidate["procedureTypeReference"]?.DeepClone(), ["candidateKey"] = candidate["candidateKey"]?.DeepClone(),
                    ["regulatorySnapshotId"] = snapshot["snapshotId"]?.DeepClone(), ["reason"] = body["reason"]?.DeepClone() ?? "", ["decidedByIdentityId"] = Json.Field(user, "mitglied_id") ?? Guid.Empty.ToString("D"),
                    ["decidedBy"] = user is null ? null : ShellRoutes.DisplayName(user), ["decidedAt"] = DateTimeOffset.UtcNow,
                };
                state.Collection(Decisions).Add(decision);
                stored["fields"]!["procurement_path_family"] = candidate["pathFamily"]?.DeepClone();
                stored["rowVersion"] = stored["rowVersion"]!.GetValue<int>() + 1;
                stored["updatedAt"] = DateTimeOffset.UtcNow;
                return Results.Json(decision.DeepClone());
            }
        });
        // The case's control inputs (subject type, estimated value, value basis, funding), by row version.
        api.MapPut($"/{Procurement}/cases/{{id:guid}}/control-inputs", async (Guid id, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            lock (state.Gate)
            {
                if (state.Collection($"{Procurement}/cases").FirstOrDefault(o => Json.Text(o["resourceId"]) == id.ToString("D")) is not JsonObject stored) return Results.NotFound();
                if (Json.Text(body["expectedRowVersion"]) != Json.Text(stored["rowVersion"])) return Results.Json(new { reasonCode = "row_version_conflict" }, statusCode: 409);
                foreach (var (key, field) in new[] { ("subjectType", "subject_type"), ("estimatedContractValue", "estimated_gross_value"), ("valueBasis", "value_basis"), ("fundingSources", "funding_sources") })
                    stored["fields"]![field] = body[key]?.DeepClone();
                stored["rowVersion"] = stored["rowVersion"]!.GetValue<int>() + 1;
                stored["updatedAt"] = DateTimeOffset.UtcNow;
            }
            return Results.Json(Readiness(state, PimRoutes.Resource(state, "cases", id)!, ShellRoutes.CurrentUser(state, r)));
        });
        api.MapPost($"/{Procurement}/cases/{{id:guid}}/authorization/decide", async (Guid id, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            if (PimRoutes.Resource(state, "cases", id) is not { } c) return Results.NotFound();
            var readiness = Readiness(state, c, ShellRoutes.CurrentUser(state, r));
            if (readiness["currentDecision"] is null) return Results.Json(new { reasonCode = "procurement_path_missing" }, statusCode: 409);
            if (readiness["procurementAuthorization"]!["currentActorEligible"]!.GetValue<bool>() is false) return Results.Json(new { reasonCode = "authorization_not_eligible" }, statusCode: 403);
            var decisionId = Guid.NewGuid();
            lock (state.Gate)
                state.Collection(Authorizations).Add(new JsonObject
                {
                    ["decisionId"] = decisionId.ToString("D"), ["caseId"] = id.ToString("D"), ["decision"] = body["decision"]?.DeepClone(), ["reason"] = body["reason"]?.DeepClone(),
                    ["pathDecisionId"] = readiness["currentDecision"]!["pathDecisionId"]?.DeepClone(), ["decidedAt"] = DateTimeOffset.UtcNow,
                });
            return Results.Json(new { controlType = "ProcurementAuthorization", decision = Json.Text(body["decision"]), decisionIds = new[] { decisionId }, caseStatus = Json.Text(c["status"]) });
        });
        // The record a decided path starts with (an Rfq path's draft solicitation, a formal path's procedure), of the case's
        // current decision only and once authorized where that is required; the one the case already has is handed back.
        api.MapPost($"/{Procurement}/cases/{{id:guid}}/procurement-path/handoff", async (Guid id, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            if (PimRoutes.Resource(state, "cases", id) is not { } c) return Results.NotFound();
            var readiness = Readiness(state, c, null);
            if (readiness["currentDecision"] is not { } decision || Json.Text(decision["pathDecisionId"]) != Json.Text(body["pathDecisionId"]))
                return Results.Json(new { reasonCode = "path_decision_not_current" }, statusCode: 409);
            if (readiness["procurementAuthorization"]!["satisfied"]!.GetValue<bool>() is false) return Results.Json(new { reasonCode = "procurement_authorization_required" }, statusCode: 409);
            if (Json.Text(decision["pathFamily"]) == "Direct") return Results.Json(new { reasonCode = "path_handoff_not_available" }, statusCode: 409);
            var (kind, prefix) = Json.Text(decision["pathFamily"]) == "Rfq" ? ("solicitations", "AA") : ("procedures", "VV");
            lock (state.Gate)
            {
                if (state.Collection($"{Procurement}/{kind}").FirstOrDefault(o => Json.Text(o["fields"]?["caseId"]) == id.ToString("D")) is { } existing)
                    return Results.Json(new { mode = "Existing", resourceKind = kind, resourceId = Json.Text(existing["resourceId"]) });
                var fields = kind == "solicitations" ? new JsonObject { ["caseId"] = id.ToString("D") }
                    : new JsonObject { ["caseId"] = id.ToString("D"), ["procedure_type_key"] = decision["procedureTypeReference"]?.DeepClone(), ["can_start_tender_round"] = true };
                var created = PimRoutes.New(state, kind, prefix, c["title"], Guid.TryParse(Json.Text(c["legalEntityId"]), out var legal) ? legal : null, fields);
                return Results.Json(new { mode = "Created", resourceKind = kind, resourceId = Json.Text(created["resourceId"]) }, statusCode: 201);
            }
        });
        // Whoever declares a conflict of interest for the case is no longer eligible to decide its authorization.
        api.MapPost($"/{Procurement}/cases/{{id:guid}}/conflicts/self-declare", async (Guid id, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            if (PimRoutes.Resource(state, "cases", id) is null || Identity(ShellRoutes.CurrentUser(state, r)) is not { } who) return Results.NotFound();
            var conflict = new JsonObject { ["caseId"] = id.ToString("D"), ["identity"] = who, ["controlType"] = body["controlType"]?.DeepClone(), ["reason"] = body["reason"]?.DeepClone(), ["declaredAt"] = DateTimeOffset.UtcNow };
            lock (state.Gate) state.Collection(Conflicts).Add(conflict);
            return Results.Json(conflict.DeepClone());
        });
    }

    private static string? Identity(JsonObject? user) => user is null ? null : Json.Field(user, "username") ?? ShellRoutes.DisplayName(user);

    /// <summary>The case's process with what its path adds: the next path step, the evaluation in short and the recorded path.</summary>
    public static JsonObject WithPath(ServerState state, JsonObject c, JsonObject process)
    {
        var readiness = Readiness(state, c, null);
        var blockers = readiness["blockers"]!.AsArray().Select(b => Json.Text(b?["code"])).ToList();
        var authorization = readiness["procurementAuthorization"]!;
        (string Key, string Label, string? Reason)? next =
            blockers.Any(b => b is "regulatory_snapshot_missing" or "regulatory_snapshot_stale") ? ("evaluate-regulatory", "Regelwerk auswerten", Json.Text(readiness["explanation"]))
            : readiness["currentDecision"] is null ? ("select-procurement-path", "Beschaffungsweg festlegen", Json.Text(readiness["explanation"]))
            : authorization["configured"]!.GetValue<bool>() && Json.Text(authorization["status"]) == "Pending" ? ("decide-procurement-authorization", "Beschaffung freigeben", null)
            : null;
        if (next is { } a)
            process["nextActions"] = new JsonArray(new JsonObject
            {
                ["actionKey"] = a.Key, ["label"] = a.Label, ["available"] = a.Key != "select-procurement-path" || Json.Text(readiness["ready"]) == "true", ["blocked"] = false, ["reason"] = a.Reason,
            });
        else if (authorization["satisfied"]!.GetValue<bool>() is false) process["nextActions"] = new JsonArray();
        process["regulatorySummary"] = new JsonObject
        {
            ["snapshotId"] = readiness["regulatorySnapshotId"]?.DeepClone(), ["profileName"] = "Regeln der Installation", ["evaluatedAt"] = readiness["evaluatedAt"]?.DeepClone(),
            ["status"] = blockers.Contains("regulatory_snapshot_missing") ? "NotEvaluated" : blockers.Contains("regulatory_snapshot_stale") ? "Stale" : "Current",
            ["appliedRules"] = new JsonArray(readiness["sources"]!.AsArray().Select(x => (JsonNode)new JsonObject { ["title"] = x?["title"]?.DeepClone(), ["code"] = x?["code"]?.DeepClone() }).ToArray()),
            ["outputs"] = new JsonArray(), ["conflicts"] = new JsonArray(), ["procurementAuthorization"] = authorization["status"]?.DeepClone(),
        };
        process["pathDecision"] = readiness["currentDecision"]?.DeepClone();
        return process;
    }

    private static JsonObject? Snapshot(ServerState state, Guid caseId)
    {
        lock (state.Gate) return state.Collection(Snapshots).LastOrDefault(s => Json.Text(s["caseId"]) == caseId.ToString("D"));
    }

    /// <summary>
    /// What the path decision rests on: the stored snapshot, blocked while there is none, while the
    /// case's facts or the rules have changed since (its input hash is no longer theirs), while no rule
    /// offers a path or the requirements are not all approved; the recorded decision and the controls.
    /// </summary>
    private static JsonObject Readiness(ServerState state, JsonObject c, JsonObject? user)
    {
        var id = Guid.Parse(Json.Text(c["resourceId"])!);
        var current = Evaluate(state, c);
        JsonObject? snapshot, decision, authorized;
        lock (state.Gate)
        {
            snapshot = (JsonObject?)Snapshot(state, id)?.DeepClone();
            decision = (JsonObject?)state.Collection(Decisions).LastOrDefault(d => Json.Text(d["caseId"]) == id.ToString("D"))?.DeepClone();
            authorized = (JsonObject?)state.Collection(Authorizations).LastOrDefault(d => Json.Text(d["caseId"]) == id.ToString("D")
                && Json.Text(d["pathDecisionId"]) == Json.Text(decision?["pathDecisionId"]))?.DeepClone();
        }
        var candidates = snapshot?["candidates"]?.AsArray() ?? [];
        var blockers = new List<(string Code, string Title, string Explanation)>();
        if (snapshot is null) blockers.Add(("regulatory_snapshot_missing", "Regelwerk nicht ausgewertet", "Für diesen Vorgang liegt noch keine Auswertung der Vorgaben vor."));
        else if (Json.Text(snapshot["inputHash"]) != current.Hash) blockers.Add(("regulatory_snapshot_stale", "Auswertung veraltet", "Die Angaben des Vorgangs oder die Regeln haben sich seit der Auswertung geändert."));
        else if (candidates.Count == 0) blockers.Add(("procurement_path_missing", "Kein zulässiger Beschaffungsweg", "Keine geltende Regel der Verfahrenswahl passt zum geschätzten Wert."));
        if (current.Facts["requirementsApproved"]!.GetValue<bool>() is false) blockers.Add(("requirements_not_approved", "Bedarfe nicht freigegeben", "Nicht alle Bedarfe des Vorgangs sind genehmigt."));
        var rules = current.Sources.Select(s => Json.Text(s?["ruleVersionId"])).ToHashSet();
        var approval = Rules(state, c, Amount(current.Facts["estimated_gross_value"]) ?? 0).Where(x => Json.Text(x["fields"]?["rule_type_key"]) == "ValueBasedApproval").ToList();
        var role = approval.Select(x => Json.Text(x["fields"]?["values"]?["roleId"]) ?? Json.Text(x["fields"]?["values"]?["approvalRoleId"]) ?? Json.Text(x["fields"]?["values"]?["requiredRoleId"])).FirstOrDefault();
        bool conflict;
        lock (state.Gate) conflict = state.Collection(Conflicts).Any(x => Json.Text(x["caseId"]) == id.ToString("D") && Json.Text(x["identity"]) == Identity(user));
        bool eligible = user is not null && !conflict && (ShellRoutes.IsAdmin(state, user) || string.Equals(ShellRoutes.RoleOf(state, user), role, StringComparison.OrdinalIgnoreCase));
        var status = approval.Count == 0 ? "NotRequired" : Json.Text(authorized?["decision"]) ?? "Pending";
        return new JsonObject
        {
            ["caseId"] = id.ToString("D"), ["caseNumber"] = c["number"]?.DeepClone(), ["title"] = c["title"]?.DeepClone(), ["caseRowVersion"] = c["rowVersion"]?.DeepClone(),
            ["ready"] = blockers.Count == 0 && decision is null, ["blockers"] = new JsonArray(blockers.Select(b => (JsonNode)new JsonObject { ["code"] = b.Code, ["title"] = b.Title, ["explanation"] = b.Explanation }).ToArray()),
            ["evaluatedAt"] = snapshot?["evaluatedAt"]?.DeepClone() ?? DateTimeOffset.UtcNow, ["regulatorySnapshotId"] = snapshot?["snapshotId"]?.DeepClone(), ["regulatoryInputHash"] = snapshot?["inputHash"]?.DeepClone(),
            ["decisionScope"] = new JsonObject { ["legalEntityId"] = c["legalEntityId"]?.DeepClone() }, ["facts"] = snapshot?["facts"]?.DeepClone() ?? current.Facts,
            ["candidatePaths"] = candidates.DeepClone(), ["requiredPath"] = candidates.Count == 1 ? candidates[0]!.DeepClone() : null,
            ["sources"] = snapshot?["sources"]?.DeepClone() ?? new JsonArray(), ["currentDecision"] = decision,
            ["explanation"] = blockers.Count > 0 ? blockers[0].Explanation : $"{candidates.Count} zulässige Beschaffungswege nach den geltenden Vorgaben.",
            ["procurementAuthorization"] = Control("ProcurementAuthorization", approval.Count > 0, status, eligible && decision is not null, role is null ? [] : [new JsonObject
            {
                ["requirementKey"] = "procurement-authorization", ["controlType"] = "ProcurementAuthorization", ["mode"] = "Internal", ["requiredRoleId"] = role, ["requiredRoleDisplayName"] = role,
                ["minimumApprovals"] = 1, ["currentActorEligible"] = eligible, ["currentActorConflict"] = conflict, ["approvalCount"] = authorized is null ? 0 : 1, ["satisfied"] = status == "Approved", ["status"] = status,
            }]),
            ["finance"] = Control("Finance", false, "NotRequired", false, []), ["exceptionApproval"] = Control("ExceptionApproval", false, "NotRequired", false, []),
        };
    }

    private static JsonObject Control(string type, bool configured, string status, bool eligible, JsonNode[] requirements) => new()
    {
        ["controlType"] = type, ["configured"] = configured, ["satisfied"] = status is "Approved" or "NotRequired", ["currentActorEligible"] = eligible,
        ["requirements"] = new JsonArray(requirements), ["status"] = status,
    };

    /// <summary>
    /// The evaluation of the case as it is now: its facts, the candidate paths of the ProcedureSelection
    /// rules that apply (each non-direct one with the highest minimum of the MinimumBids rules that
    /// apply), the rules applied as sources, and the hash of the facts and the stored rules.
    /// </summary>
    private static (JsonObject Facts, JsonArray Candidates, JsonArray Sources, string Hash) Evaluate(ServerState state, JsonObject c)
    {
        List<JsonObject> requirements;
        lock (state.Gate)
            requirements = state.Collection($"{Procurement}/requirements").Where(q => Json.Text(q["fields"]?["caseId"]) == Json.Text(c["resourceId"])).Select(q => (JsonObject)q.DeepClone()).ToList();
        var value = requirements.Sum(q => Amount(q["fields"]?["estimated_gross_value"]) ?? 0);
        var facts = new JsonObject
        {
            ["estimated_gross_value"] = value, ["requirement_count"] = requirements.Count,
            ["requirementsApproved"] = requirements.Count > 0 && requirements.All(q => Json.Text(q["status"]) == "Approved"),
        };
        var rules = Rules(state, c, value);
        var bids = Bids(rules);
        JsonObject Source(JsonObject x) => new()
        {
            ["ruleVersionId"] = x["resourceId"]?.DeepClone(), ["title"] = x["title"]?.DeepClone(), ["authorityClass"] = x["fields"]?["authority_class"]?.DeepClone(),
            ["effectiveFrom"] = x["createdAt"]?.DeepClone(), ["effectiveTo"] = null, ["sources"] = new JsonArray(), ["code"] = x["fields"]?["stable_key"]?.DeepClone(),
        };
        var candidates = rules.Where(x => Json.Text(x["fields"]?["rule_type_key"]) == "ProcedureSelection").Select(x =>
        {
            var family = Json.Text(x["fields"]?["values"]?["pathFamily"]) ?? "Formal";
            return (JsonNode)new JsonObject
            {
                ["candidateKey"] = x["fields"]?["stable_key"]?.DeepClone(), ["pathFamily"] = family,
                ["label"] = family switch { "Direct" => "Direktbeschaffung", "Rfq" => "Angebotsanfrage / Angebotsvergleich", _ => "Formales Vergabeverfahren" },
                ["procedureTypeReference"] = Json.Text(x["fields"]?["values"]?["procedureType"]) ?? family, ["explanation"] = x["fields"]?["summary"]?.DeepClone(), ["status"] = "Allowed",
                ["preconditions"] = new JsonArray(), ["nextStep"] = family switch { "Direct" => "Bestellung vorbereiten", "Rfq" => "Angebotsanfrage vorbereiten", _ => "Vergabeverfahren vorbereiten" },
                ["minimumBidCount"] = family == "Direct" ? null : bids, ["sources"] = new JsonArray(Source(x)),
            };
        }).ToArray();
        List<JsonObject> all;
        lock (state.Gate) all = state.Collection($"{Procurement}/regulatory-rules").Select(x => (JsonObject)x.DeepClone()).ToList();
        var inputs = facts.ToJsonString() + string.Join("|", all.Select(x => $"{Json.Text(x["resourceId"])}:{Json.Text(x["rowVersion"])}:{x["fields"]?.ToJsonString()}"));
        return (facts, new JsonArray(candidates), new JsonArray(rules.Select(x => (JsonNode)Source(x)).ToArray()), Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(inputs))));
    }

    /// <summary>The highest minimum of the MinimumBids rules among <paramref name="rules"/> (null: none).</summary>
    private static int? Bids(List<JsonObject> rules) => rules.Where(x => Json.Text(x["fields"]?["rule_type_key"]) == "MinimumBids").Select(x => (int?)Amount(x["fields"]?["values"]?["minimumBids"])).Max();

    /// <summary>The minimum of bids the rules that apply to the case as it is now ask for, as its evaluation computes it (null: none).</summary>
    public static int? MinimumBids(ServerState state, JsonObject c) => Bids(Rules(state, c, Amount(Evaluate(state, c).Facts["estimated_gross_value"]) ?? 0));

    /// <summary>The stored rules for the whole installation or the case's legal entity whose value conditions hold for <paramref name="value"/>.</summary>
    private static List<JsonObject> Rules(ServerState state, JsonObject c, decimal value)
    {
        lock (state.Gate)
            return state.Collection($"{Procurement}/regulatory-rules").Select(x => (JsonObject)x.DeepClone())
                .Where(x => Json.Text(x["fields"]?["scope_display_name"]) is "Gesamte Installation" || Json.Text(x["fields"]?["scope_display_name"]) == Json.Text(c["legalEntityId"]))
                .Where(x => Applies(x["fields"]?["values"] as JsonObject, value)).ToList();
    }

    /// <summary>
    /// Whether a rule's value conditions hold: the comparison (gt, gte, lt, lte, equals) with its amount,
    /// a minimumAmount (inclusive) and a maximumAmount (inclusive); a rule without them always holds.
    /// </summary>
    public static bool Applies(JsonObject? values, decimal value)
    {
        if (Amount(values?["amount"]) is { } amount && Json.Text(values?["comparison"]) is { } comparison
            && !(comparison switch { "gt" => value > amount, "gte" => value >= amount, "lt" => value < amount, "lte" => value <= amount, "equals" => value == amount, _ => true }))
            return false;
        return !(Amount(values?["minimumAmount"]) is { } min && value < min) && !(Amount(values?["maximumAmount"]) is { } max && value > max);
    }

    private static decimal? Amount(JsonNode? node) => decimal.TryParse(Json.Text(node), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : null;
}
