// Stand-in for the FireDB server: what the procurement & inventory window (002) reads and runs: the
// inventory lists as pages (articles, assets, stocks: search, an asset's identifiers too, filters, sort, offset/limit), the
// category tree built from the flat categories, the user's open tasks (an approval task while a resource
// waits for its approval) and the personal procurement
// dashboard (the cases those tasks name, themselves or by a record of theirs); the procurement resources (listed, searched, read), their
// workflow actions checked against the row version, the requirement editor's operational routes,
// cases, specifications (a draft version's items, criteria and publication), orders and suppliers, the case's process computed from what names it, the
// document workspace (upload, content, review and approval) and the guided regulatory rule builder.
using System.Text.Json.Nodes;

namespace FireDB.Server;

public static class PimRoutes
{
    private const string Inventory = "api/v1/inventory";
    private const string Procurement = "api/v1/procurement";

    /// <summary>Query fields that shape the page instead of filtering by a field of the same name.</summary>
    private static readonly HashSet<string> PageFields = new(StringComparer.OrdinalIgnoreCase) { "q", "sortBy", "direction", "offset", "limit" };

    public static void MapPim(this IEndpointRouteBuilder api, ServerState state)
    {
        foreach (var kind in new[] { "articles", "assets", "stocks" })
            api.MapGet($"/{Inventory}/{kind}", (HttpRequest r) => Results.Json(Page(state, $"{Inventory}/{kind}", r.Query)));

        // What the user may do with assets (the admin everything), the owners (legal entities) and stations to choose.
        api.MapGet($"/{Inventory}/asset-creation-context", (HttpRequest r) =>
        {
            var may = ShellRoutes.CurrentUser(state, r) is { } user && ShellRoutes.IsAdmin(state, user);
            lock (state.Gate)
                return Results.Json(new JsonObject
                {
                    ["canCreate"] = may, ["canEdit"] = may, ["canManageOwnership"] = may, ["canManageOrganization"] = may, ["canManageLocation"] = may, ["canRetire"] = may,
                    ["owners"] = new JsonArray(state.Collection($"{Inventory}/owners").Select(o => o.DeepClone()).ToArray()),
                    ["stations"] = new JsonArray(state.Collection("ortswehr").Select(o => (JsonNode)new JsonObject { ["ortswehrId"] = o["ortswehr_id"]?.DeepClone(), ["displayName"] = o["ortswehr_name"]?.DeepClone() }).ToArray()),
                });
        });

        api.MapGet($"/{Inventory}/category-tree", () =>
        {
            List<JsonObject> all;
            lock (state.Gate) all = state.Collection($"{Inventory}/categories").Select(c => (JsonObject)c.DeepClone()).ToList();
            return Results.Json(Children(all, null));
        });

        api.MapGet($"/{Procurement}/cases/{{id:guid}}/process", (Guid id) => Resource(state, "cases", id) is { } c ? Results.Json(PimPathRoutes.WithPath(state, c, Process(state, c))) : Results.NotFound());
        api.MapGet($"/{Procurement}/operational/catalog", () => Results.Json(Catalog(state)));
        // The requirement editor's article search: the stored inventory articles whose number, name or manufacturer holds the query, at most limit of them.
        api.MapGet($"/{Procurement}/operational/articles", (string? query, int? limit) =>
        {
            lock (state.Gate)
                return Results.Json(state.Collection($"{Inventory}/articles").Where(o => new[] { "articleNumber", "name", "manufacturer" }.Any(f => Json.Text(o[f])?.Contains(query ?? "", StringComparison.OrdinalIgnoreCase) == true))
                    .Take(limit ?? 30).Select(o => new { id = Json.Text(o["articleId"]), number = Json.Text(o["articleNumber"]), name = Json.Text(o["name"]), unit = Json.Text(o["unit"]), manufacturer = Json.Text(o["manufacturer"]), model = Json.Text(o["model"]) }).ToList());
        });
        api.MapPost($"/{Procurement}/operational/requirements", async (HttpRequest r) =>
            Results.Json(CreateRequirement(state, await Json.ReadObjectAsync(r), ShellRoutes.CurrentUser(state, r) is { } user ? ShellRoutes.DisplayName(user) : null), statusCode: 201));
        api.MapPut($"/{Procurement}/operational/requirements/{{id:guid}}", async (Guid id, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            return Change(state, "requirements", id, body, ["Draft", "ReturnedForRevision"], o =>
            {
                o["fields"] = RequirementFields(state, body, o["fields"]?.AsObject());
                o["title"] = body["beneficiary"]?.DeepClone();
                o["legalEntityId"] = body["legalEntityId"]?.DeepClone();
            });
        });
        api.MapPut($"/{Procurement}/operational/requirements/{{id:guid}}/lines/{{lineId:guid}}", async (Guid id, Guid lineId, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            return Change(state, "requirements", id, body, null, o =>
            {
                var line = o["fields"]!["lines"]!.AsArray().OfType<JsonObject>().FirstOrDefault(l => Json.Text(l["requirementLineId"]) == lineId.ToString("D"));
                if (line is not null) foreach (var (key, value) in Line(body, lineId).ToList()) line[key] = value?.DeepClone();
            });
        });
        api.MapPost($"/{Procurement}/operational/requirements/{{id:guid}}/lines", async (Guid id, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            return Change(state, "requirements", id, body, null, o => o["fields"]!["lines"]!.AsArray().Add(Line(body, Guid.NewGuid())));
        });
        api.MapDelete($"/{Procurement}/operational/requirements/{{id:guid}}/lines/{{lineId:guid}}", async (Guid id, Guid lineId, HttpRequest r) =>
            Change(state, "requirements", id, await Json.ReadObjectAsync(r), null, o =>
            {
                var lines = o["fields"]!["lines"]!.AsArray();
                foreach (var line in lines.OfType<JsonObject>().Where(l => Json.Text(l["requirementLineId"]) == lineId.ToString("D")).ToList()) lines.Remove(line);
            }));
        api.MapGet($"/{Procurement}/regulatory-admin/rule-builder/catalog", () =>
        {
            lock (state.Gate)
                return Results.Json(new JsonObject
                {
                    ["contractVersion"] = 1, ["roles"] = new JsonArray(),
                    ["ruleTypes"] = new JsonArray(state.Collection($"{Procurement}/regulatory-rule-types").Select(t => t.DeepClone()).ToArray()),
                });
        });
        api.MapPost($"/{Procurement}/regulatory-admin/rule-builder/preview", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            return RuleType(state, body) is { } type
                ? Results.Json(new JsonObject { ["summary"] = RuleSummary(type, body), ["ruleTypeKey"] = body["ruleTypeKey"]?.DeepClone(), ["contractVersion"] = 1, ["technicalDetails"] = body })
                : Results.Json(new { reasonCode = "rule_type_unknown" }, statusCode: 400);
        });
        // A rule of a stored type whose required values are all given, whose values fit their field types and whose stable key is new (else 400/409).
        api.MapPost($"/{Procurement}/regulatory-admin/rule-builder/rules", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            var type = RuleType(state, body);
            if (type is null || (type["fields"]?.AsArray() ?? []).Any(f => (Json.Text(f?["required"]) == "true" && string.IsNullOrWhiteSpace(RuleValue(body, f))) || !Fits(f, RuleValue(body, f))))
                return Results.Json(new { reasonCode = "rule_values_invalid" }, statusCode: 400);
            lock (state.Gate)
                if (state.Collection($"{Procurement}/regulatory-rules").Any(x => Json.Text(x["fields"]?["stable_key"]) == Json.Text(body["stableKey"])))
                    return Results.Json(new { reasonCode = "rule_stable_key_exists" }, statusCode: 409);
            var global = Json.Text(body["scope"]?["scopeMode"]) is null or "Global";
            return Results.Json(New(state, "regulatory-rules", "RR", body["name"], null, new JsonObject
            {
                ["stable_key"] = body["stableKey"]?.DeepClone(), ["rule_type_key"] = body["ruleTypeKey"]?.DeepClone(), ["authority_class"] = body["authorityClass"]?.DeepClone(),
                ["scope_display_name"] = global ? "Gesamte Installation" : Json.Text(body["scope"]?["scopeReference"]), ["description"] = body["description"]?.DeepClone(),
                ["values"] = body["values"]?.DeepClone(), ["summary"] = RuleSummary(type, body),
            }), statusCode: 201);
        });
        api.MapPost($"/{Procurement}/operational/suppliers", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            if (string.IsNullOrWhiteSpace(Json.Text(body["displayName"]))) return Results.Json(new { reasonCode = "supplier_name_required" }, statusCode: 400);
            var supplier = new JsonObject { ["id"] = Guid.NewGuid().ToString("D"), ["name"] = body["displayName"]?.DeepClone(), ["legalEntityId"] = body["legalEntityId"]?.DeepClone() };
            lock (state.Gate) state.Collection($"{Procurement}/suppliers").Add(supplier);
            return Results.Json(supplier.DeepClone(), statusCode: 201);
        });
        api.MapPost($"/{Procurement}/operational/orders", async (HttpRequest r) => Results.Json(CreateOrder(state, await Json.ReadObjectAsync(r)), statusCode: 201));
        api.MapPost($"/{Procurement}/operational/cases", async (HttpRequest r) => Results.Json(CreateCase(state, await Json.ReadObjectAsync(r)), statusCode: 201));
        api.MapPost($"/{Procurement}/operational/specifications", async (HttpRequest r) =>
            CreateSpecification(state, await Json.ReadObjectAsync(r), ShellRoutes.CurrentUser(state, r) is { } user ? ShellRoutes.DisplayName(user) : null));
        api.MapPut($"/{Procurement}/operational/specifications/{{versionId:guid}}", async (Guid versionId, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            return ChangeSpecification(state, versionId, body, (spec, version) => (version["title"], spec["title"], version["purpose"]) = (body["title"]?.DeepClone(), body["title"]?.DeepClone(), body["purpose"]?.DeepClone()));
        });
        // A draft version's items and acceptance criteria: added (a new id), replaced or removed; publishing makes the version and its specification Published.
        api.MapPost($"/{Procurement}/operational/specifications/{{versionId:guid}}/{{part}}", async (Guid versionId, string part, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            return part == "publish" ? ChangeSpecification(state, versionId, body, (spec, version) => (version["status"], spec["status"]) = ("Published", "Published"), "Published")
                : SpecificationParts.TryGetValue(part, out var p) ? ChangeSpecification(state, versionId, body, (_, version) => version[p.List]!.AsArray().Add(SpecificationPart(body, p.Id, Guid.NewGuid()))) : Results.NotFound();
        });
        api.MapMethods($"/{Procurement}/operational/specifications/{{versionId:guid}}/{{part}}/{{entryId:guid}}", ["PUT", "DELETE"], async (Guid versionId, string part, Guid entryId, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            if (!SpecificationParts.TryGetValue(part, out var p)) return Results.NotFound();
            return ChangeSpecification(state, versionId, body, (_, version) =>
            {
                var list = version[p.List]!.AsArray();
                var index = list.ToList().FindIndex(e => Json.Text(e?[p.Id]) == entryId.ToString("D"));
                if (index < 0) return;
                list.RemoveAt(index);
                if (HttpMethods.IsPut(r.Method)) list.Insert(index, SpecificationPart(body, p.Id, entryId));
            });
        });
        api.MapGet($"/{Procurement}/resources/{{type}}/{{id:guid}}/document-families", (string type, Guid id) =>
        {
            lock (state.Gate)
            {
                var found = state.Collection($"{Procurement}/document-families").Where(f => Json.Text(f["targetType"]) == type && Json.Text(f["targetId"]) == id.ToString("D")).Select(f => f.DeepClone()).ToArray();
                return Results.Json(new JsonObject { ["items"] = new JsonArray(found), ["total"] = found.Length });
            }
        });
        api.MapPost($"/{Procurement}/document-workspace/upload", async (HttpRequest r) => Upload(state, await r.ReadFormAsync(), ShellRoutes.CurrentUser(state, r) is not null));
        api.MapGet($"/{Procurement}/documents/{{id:guid}}/content", (Guid id) =>
        {
            lock (state.Gate)
                return Document(state, id) is { } v
                    ? Results.File(Convert.FromBase64String(Json.Text(v["content"])!), Json.Text(v["mimeType"]), Json.Text(v["originalFilename"]))
                    : Results.NotFound();
        });
        api.MapPost($"/{Procurement}/documents/{{id:guid}}/{{action}}", async (Guid id, string action, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            lock (state.Gate)
            {
                var version = Document(state, id);
                if (version is null) return Results.NotFound();
                var decision = Json.Text(body["decision"]);
                var (from, to) = action switch
                {
                    "submit-review" => (new[] { "Draft", "ReturnedForRevision" }, "InReview"),
                    "review" => (["InReview"], decision == "Accepted" ? "Reviewed" : "ReturnedForRevision"),
                    "approve" => (["Reviewed"], decision == "Approved" ? "Approved" : "Rejected"),
                    _ => (Array.Empty<string>(), ""),
                };
                if (!from.Contains(Json.Text(version["workflowState"]))) return Results.Json(new { reasonCode = "document_invalid_state" }, statusCode: 409);
                version["workflowState"] = to;
                version["reason"] = body["reason"]?.DeepClone();
                var family = state.Collection($"{Procurement}/document-families").First(f => f["versions"]!.AsArray().Contains(version));
                family["latestState"] = to;
                family["rowVersion"] = family["rowVersion"]!.GetValue<int>() + 1;
                return Results.Json(family.DeepClone());
            }
        });
        api.MapPost($"/{Procurement}/{{kind}}/{{id:guid}}/{{action}}", async (string kind, Guid id, string action, HttpRequest r) =>
            Transitions.TryGetValue(action, out var t) ? Change(state, kind, id, await Json.ReadObjectAsync(r), t.From, o => o["status"] = t.To) : Results.NotFound());
        api.MapGet($"/{Procurement}/{{kind}}/{{id:guid}}/timeline", (string kind, Guid id, HttpRequest r) =>
            Results.Json(Page(state, $"{Procurement}/timeline", new QueryCollection(new Dictionary<string, Microsoft.Extensions.Primitives.StringValues>(r.Query.ToDictionary(q => q.Key, q => q.Value)) { ["aggregateId"] = id.ToString("D") }))));
        api.MapGet($"/{Procurement}/search", (HttpRequest r) => Results.Json(Search(state, r.Query)));
        api.MapGet($"/{Procurement}/{{kind}}", (string kind, HttpRequest r) => Results.Json(Page(state, $"{Procurement}/{kind}", r.Query)));
        api.MapGet($"/{Procurement}/{{kind}}/{{id:guid}}", (string kind, Guid id) => Resource(state, kind, id) is { } o ? Results.Json(o) : Results.NotFound());

        api.MapGet("/api/v1/tasks/mine", (HttpRequest r) => Results.Json(MyTasks(state, r)));
        api.MapGet("/api/v1/procurement/dashboard/mine", (HttpRequest r) =>
        {
            var tasks = MyTasks(state, r);
            var caseIds = tasks["items"]!.AsArray().Select(t => Json.Text(t!["resourceKind"]) == "cases" ? Json.Text(t["resourceId"])
                : Guid.TryParse(Json.Text(t["resourceId"]), out var g) ? Json.Text(Resource(state, Json.Text(t["resourceKind"]) ?? "", g)?["fields"]?["caseId"]) : null).Distinct();
            var involved = caseIds.Select(id => Guid.TryParse(id, out var g) ? Resource(state, "cases", g) : null).OfType<JsonObject>().Select(c => (JsonNode)new JsonObject
            {
                ["caseId"] = c["resourceId"]?.DeepClone(), ["caseNumber"] = c["number"]?.DeepClone(), ["title"] = c["title"]?.DeepClone(), ["status"] = c["status"]?.DeepClone(),
                ["currentStep"] = Process(state, c)["currentStage"]?.DeepClone(), ["involvementReasons"] = new JsonArray("Offene Aufgabe"), ["hasOpenTask"] = true,
                ["updatedAt"] = c["updatedAt"]?.DeepClone() ?? DateTimeOffset.UtcNow, ["navigation"] = new JsonObject(),
            });
            return Results.Json(new JsonObject { ["tasks"] = tasks, ["involvedCases"] = new JsonArray(involved.ToArray()) });
        });
    }

    /// <summary>One page of the collection: fields filtered, q searched in every text (and an asset's active identifiers), sorted by sortBy (direction asc/desc).</summary>
    private static JsonObject Page(ServerState state, string route, IQueryCollection query)
    {
        IEnumerable<JsonObject> items;
        lock (state.Gate) items = state.Collection(route).Select(o => (JsonObject)o.DeepClone()).ToList();
        foreach (var (field, value) in query.Where(q => !PageFields.Contains(q.Key)))
            items = items.Where(o => string.Equals(Json.Field(o, field), value.ToString(), StringComparison.OrdinalIgnoreCase));
        if (query["q"].ToString() is { Length: > 0 } search)
            items = items.Where(o => o.Any(p => Json.Text(p.Value)?.Contains(search, StringComparison.OrdinalIgnoreCase) == true)
                || (o["identifiers"] as JsonArray ?? []).Any(i => Json.Text(i?["active"]) != "false" && Json.Text(i?["value"])?.Contains(search, StringComparison.OrdinalIgnoreCase) == true));
        if (query["sortBy"].ToString() is { Length: > 0 } sortBy)
            items = string.Equals(query["direction"], "desc", StringComparison.OrdinalIgnoreCase)
                ? items.OrderByDescending(o => Json.Field(o, sortBy), StringComparer.OrdinalIgnoreCase)
                : items.OrderBy(o => Json.Field(o, sortBy), StringComparer.OrdinalIgnoreCase);
        var all = items.ToList();
        int offset = int.TryParse(query["offset"], out var o) ? Math.Max(o, 0) : 0;
        int limit = int.TryParse(query["limit"], out var l) ? Math.Max(l, 0) : all.Count;
        return new JsonObject
        {
            ["items"] = new JsonArray(all.Skip(offset).Take(limit).Select(x => (JsonNode)x).ToArray()),
            ["total"] = all.Count,
            ["offset"] = offset,
            ["limit"] = limit,
        };
    }

    private static JsonObject? Document(ServerState state, Guid id) => state.Collection($"{Procurement}/document-families")
        .SelectMany(f => f["versions"]!.AsArray().OfType<JsonObject>()).FirstOrDefault(v => Json.Text(v["documentId"]) == id.ToString("D"));

    /// <summary>
    /// A file uploaded to a record: a new document family in Draft, or (documentFamilyId) its next
    /// version, which becomes the current one; the bytes are kept with the version.
    /// </summary>
    private static IResult Upload(ServerState state, IFormCollection form, bool signedIn)
    {
        var file = form.Files["file"];
        if (!signedIn) return Results.Unauthorized();
        if (file is null || file.Length == 0) return Results.Json(new { reasonCode = "document_file_missing" }, statusCode: 400);
        using var memory = new MemoryStream();
        file.CopyTo(memory);
        lock (state.Gate)
        {
            var families = state.Collection($"{Procurement}/document-families");
            var now = DateTimeOffset.UtcNow.ToString("O");
            var family = families.FirstOrDefault(f => Json.Text(f["documentFamilyId"]) == form["documentFamilyId"].ToString());
            if (family is null)
                families.Add(family = new JsonObject
                {
                    ["documentFamilyId"] = Guid.NewGuid().ToString("D"), ["title"] = form["title"].ToString(), ["description"] = form["description"].ToString(),
                    ["documentType"] = form["documentType"].ToString(), ["targetType"] = form["targetType"].ToString(), ["targetId"] = form["targetId"].ToString(),
                    ["legalEntityId"] = form["legalEntityId"].ToString(), ["confidentiality"] = form["confidentiality"].ToString() is { Length: > 0 } c ? c : "Internal",
                    ["retentionProfileReference"] = form["retentionProfileReference"].ToString(), ["legalHold"] = false, ["rowVersion"] = 1, ["createdAt"] = now, ["versions"] = new JsonArray(),
                });
            var versions = family["versions"]!.AsArray();
            foreach (var old in versions.OfType<JsonObject>()) old["current"] = false;
            var version = new JsonObject
            {
                ["documentId"] = Guid.NewGuid().ToString("D"), ["versionNumber"] = versions.Count + 1, ["originalFilename"] = file.FileName, ["mimeType"] = file.ContentType,
                ["sizeBytes"] = memory.Length, ["sha256"] = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(memory.ToArray())), ["workflowState"] = "Draft",
                ["securityScanStatus"] = "Clean", ["changeReason"] = form["changeReason"].ToString(), ["source"] = "Upload", ["createdAt"] = now, ["current"] = true,
                ["currentApproved"] = false, ["content"] = Convert.ToBase64String(memory.ToArray()),
            };
            versions.Add(version);
            family["latestVersion"] = version["versionNumber"]!.DeepClone();
            family["latestVersionId"] = version["documentId"]!.DeepClone();
            family["latestState"] = "Draft";
            family["updatedAt"] = now;
            return Results.Json(family.DeepClone());
        }
    }

    /// <summary>A workflow action: the states it starts from and the state it leads to.</summary>
    private static readonly Dictionary<string, (string[] From, string To)> Transitions = new()
    {
        ["submit"] = (["Draft", "ReturnedForRevision"], "Submitted"), ["approve"] = (["Submitted"], "Approved"), ["reject"] = (["Submitted"], "Rejected"),
        ["return"] = (["Submitted"], "ReturnedForRevision"), ["start"] = (["Draft"], "Active"), ["cancel"] = (["Draft", "Active"], "Cancelled"),
    };

    /// <summary>What a requirement may be made of: the stored legal entities, stations, articles, suppliers and members.</summary>
    private static JsonObject Catalog(ServerState state)
    {
        lock (state.Gate)
            return new JsonObject
            {
                ["legalEntities"] = new JsonArray(state.Collection($"{Procurement}/legal-entities").Select(o => o.DeepClone()).ToArray()),
                ["stations"] = new JsonArray(state.Collection("ortswehr").Select(o => (JsonNode)new JsonObject { ["id"] = o["ortswehr_id"]?.DeepClone(), ["name"] = o["ortswehr_name"]?.DeepClone() }).ToArray()),
                ["articles"] = new JsonArray(state.Collection($"{Inventory}/articles").Select(o => (JsonNode)new JsonObject { ["id"] = o["articleId"]?.DeepClone(), ["number"] = o["articleNumber"]?.DeepClone(), ["name"] = o["name"]?.DeepClone(), ["unit"] = o["unit"]?.DeepClone() }).ToArray()),
                ["suppliers"] = new JsonArray(state.Collection($"{Procurement}/suppliers").Select(o => o.DeepClone()).ToArray()),
                ["members"] = new JsonArray(state.Collection("mitglied-quavivel").Select(o => (JsonNode)new JsonObject { ["id"] = o["mitglied_id"]?.DeepClone(), ["name"] = ShellRoutes.DisplayName(o) }).ToArray()),
                ["roles"] = new JsonArray(),
            };
    }

    private static JsonObject Line(JsonObject body, Guid id) => new()
    {
        ["requirementLineId"] = id.ToString("D"), ["articleId"] = body["articleId"]?.DeepClone(), ["title"] = body["title"]?.DeepClone(), ["description"] = body["description"]?.DeepClone(),
        ["quantity"] = body["quantity"]?.DeepClone(), ["unit"] = body["unit"]?.DeepClone(), ["estimatedGrossValue"] = body["estimatedGrossValue"]?.DeepClone(),
    };

    /// <summary>
    /// The requirement's fields from a create or update body, with the names of its legal entity and
    /// station and the sum of its lines' estimated values; new lines get ids of their own, an update
    /// keeps the stored lines (they change through the line routes) and who recorded it.
    /// </summary>
    private static JsonObject RequirementFields(ServerState state, JsonObject body, JsonObject? stored = null)
    {
        var fields = new JsonObject { ["requester_display_name"] = stored?["requester_display_name"]?.DeepClone() };
        foreach (var key in new[] { "ortswehrId", "reason", "desiredDate", "contactMemberId", "approvalMode", "approvalRoleId", "approvalMemberId" }) fields[key] = body[key]?.DeepClone();
        fields["desired_date"] = body["desiredDate"]?.DeepClone();
        fields["lines"] = stored?["lines"]?.DeepClone() ?? new JsonArray((body["lines"]?.AsArray() ?? []).OfType<JsonObject>().Select(l => (JsonNode)Line(l, Guid.NewGuid())).ToArray());
        var values = (body["lines"]?.AsArray() ?? []).Select(l => decimal.TryParse(Json.Text(l?["estimatedGrossValue"]), System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : (decimal?)null).OfType<decimal>().ToList();
        if (values.Count > 0) fields["estimated_gross_value"] = values.Sum();
        lock (state.Gate)
        {
            fields["legal_entity_display_name"] = state.Collection($"{Procurement}/legal-entities").FirstOrDefault(e => Json.Text(e["id"]) == Json.Text(body["legalEntityId"]))?["name"]?.DeepClone();
            fields["station_display_name"] = state.Collection("ortswehr").FirstOrDefault(e => Json.Text(e["ortswehr_id"]) == Json.Text(body["ortswehrId"]))?["ortswehr_name"]?.DeepClone();
        }
        return fields;
    }

    /// <summary>A new resource of that kind in Draft, numbered prefix-year-n, row version 1, kept with its timeline entry.</summary>
    public static JsonObject New(ServerState state, string kind, string prefix, JsonNode? title, Guid? legalEntityId, JsonObject fields)
    {
        lock (state.Gate)
        {
            var list = state.Collection($"{Procurement}/{kind}");
            var now = DateTimeOffset.UtcNow;
            var o = new JsonObject
            {
                ["resourceId"] = Guid.NewGuid().ToString("D"), ["resourceKind"] = kind, ["number"] = $"{prefix}-{now.Year}-{list.Count + 1:000}", ["title"] = title?.DeepClone(),
                ["status"] = "Draft", ["legalEntityId"] = legalEntityId?.ToString("D"), ["rowVersion"] = 1, ["createdAt"] = now, ["updatedAt"] = now, ["sealed"] = false,
                ["fields"] = fields, ["links"] = new JsonObject(),
            };
            list.Add(o);
            Event(state, o, "Created");
            return (JsonObject)o.DeepClone();
        }
    }

    private static JsonObject? RuleType(ServerState state, JsonObject body)
    {
        lock (state.Gate)
            return (JsonObject?)state.Collection($"{Procurement}/regulatory-rule-types").FirstOrDefault(t => Json.Text(t["key"]) == Json.Text(body["ruleTypeKey"]))?.DeepClone();
    }

    /// <summary>The rule in words: its type's name and each of its field labels with the value given (a value left blank is left out).</summary>
    private static string RuleSummary(JsonObject type, JsonObject body) => Json.Text(type["name"]) + ": " + string.Join(", ",
        (type["fields"]?.AsArray() ?? []).Where(f => !string.IsNullOrWhiteSpace(RuleValue(body, f))).Select(f => $"{Json.Text(f?["label"])} = {RuleValue(body, f)}"));

    /// <summary>The value the rule gives for the field (by its key).</summary>
    private static string? RuleValue(JsonObject body, JsonNode? field) => Json.Text(body["values"]?[Json.Text(field?["key"])!]);

    /// <summary>Whether a rule value fits its field's type: an integer a whole number, money a number, a choice one of its options (a blank value fits: only a required one is refused).</summary>
    private static bool Fits(JsonNode? field, string? value) => string.IsNullOrWhiteSpace(value) || Json.Text(field?["fieldType"]) switch
    {
        "integer" => int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out _),
        "money" => decimal.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _),
        "choice" => (field?["options"]?.AsArray() ?? []).Any(o => Json.Text(o) == value),
        _ => true,
    };

    /// <summary>
    /// A draft order of a supplier with its lines (order_lines, numbered, each with its gross total) and their gross total; each line taken from a requirement line
    /// is allocated to it (requirement_allocations: the requirement, its line, the quantity and the case), and
    /// that case is the order's too (caseId).
    /// </summary>
    private static JsonObject CreateOrder(ServerState state, JsonObject body)
    {
        JsonObject? supplier;
        var lines = (body["lines"]?.AsArray() ?? []).OfType<JsonObject>().ToList();
        var allocations = new JsonArray();
        lock (state.Gate)
        {
            supplier = state.Collection($"{Procurement}/suppliers").FirstOrDefault(x => Json.Text(x["id"]) == Json.Text(body["supplierId"]));
            foreach (var line in lines)
                foreach (var q in state.Collection($"{Procurement}/requirements"))
                {
                    var own = q["fields"]?["lines"]?.AsArray().ToList() ?? [];
                    var index = own.FindIndex(l => Json.Text(l?["requirementLineId"]) is { } id && id == Json.Text(line["requirementLineId"]));
                    if (index < 0) continue;
                    var c = state.Collection($"{Procurement}/cases").FirstOrDefault(c => Json.Text(c["resourceId"]) == Json.Text(q["fields"]?["caseId"]));
                    allocations.Add(new JsonObject
                    {
                        ["requirementId"] = q["resourceId"]?.DeepClone(), ["requirementNumber"] = q["number"]?.DeepClone(), ["requirementTitle"] = q["title"]?.DeepClone(), ["requirementLineNumber"] = index + 1,
                        ["requirementLineTitle"] = (own[index]?["title"] ?? own[index]?["description"])?.DeepClone(), ["allocatedQuantity"] = line["quantity"]?.DeepClone(), ["unit"] = line["unit"]?.DeepClone(),
                        ["caseId"] = q["fields"]?["caseId"]?.DeepClone(), ["caseNumber"] = c?["number"]?.DeepClone(), ["caseTitle"] = c?["title"]?.DeepClone(),
                    });
                }
        }
        var caseId = allocations.Select(a => Json.Text(a?["caseId"])).FirstOrDefault(c => c is not null);
        decimal Sum(JsonObject l) => decimal.Parse(Json.Text(l["quantity"]) ?? "0", System.Globalization.CultureInfo.InvariantCulture) * decimal.Parse(Json.Text(l["grossUnitPrice"]) ?? "0", System.Globalization.CultureInfo.InvariantCulture);
        var total = lines.Sum(Sum);
        return New(state, "orders", "BE", supplier?["name"], Guid.TryParse(Json.Text(body["legalEntityId"]), out var legal) ? legal : null, new JsonObject
        {
            ["supplier_id"] = body["supplierId"]?.DeepClone(), ["supplier_display_name"] = supplier?["name"]?.DeepClone(), ["currency_code"] = body["currencyCode"]?.DeepClone(),
            ["order_lines"] = new JsonArray(lines.Select((l, i) => { var line = (JsonObject)l.DeepClone(); (line["lineNumber"], line["grossLineTotal"]) = (i + 1, Sum(l)); return (JsonNode)line; }).ToArray()),
            ["gross_total"] = total, ["caseId"] = caseId,
            ["requirement_allocations"] = allocations,
        });
    }

    /// <summary>A case with the requirements it is started from; each of them then names the case (caseId).</summary>
    private static JsonObject CreateCase(ServerState state, JsonObject body)
    {
        var ids = (body["requirementIds"]?.AsArray() ?? []).Select(Json.Text).ToList();
        var created = New(state, "cases", "BA", body["title"], Guid.TryParse(Json.Text(body["legalEntityId"]), out var legal) ? legal : null, new JsonObject
        {
            ["description"] = body["description"]?.DeepClone(), ["requirements"] = new JsonArray(ids.Select(id => (JsonNode)new JsonObject { ["requirementId"] = id }).ToArray()),
            ["specification_ids"] = new JsonArray(),
        });
        lock (state.Gate)
            foreach (var requirement in state.Collection($"{Procurement}/requirements").Where(o => ids.Contains(Json.Text(o["resourceId"]))))
                requirement["fields"]!["caseId"] = created["resourceId"]?.DeepClone();
        return created;
    }

    /// <summary>A specification of a stored case with its first draft version; the case lists it (specification_ids).</summary>
    private static IResult CreateSpecification(ServerState state, JsonObject body, string? creator)
    {
        lock (state.Gate)
        {
            var owner = state.Collection($"{Procurement}/cases").FirstOrDefault(o => Json.Text(o["resourceId"]) == Json.Text(body["caseId"]));
            if (owner is null) return Results.Json(new { reasonCode = "case_not_found" }, statusCode: 404);
            var version = new JsonObject
            {
                ["specificationVersionId"] = Guid.NewGuid().ToString("D"), ["versionNumber"] = 1, ["status"] = "Draft", ["rowVersion"] = 1,
                ["title"] = body["title"]?.DeepClone(), ["purpose"] = body["purpose"]?.DeepClone(), ["items"] = new JsonArray(), ["acceptanceCriteria"] = new JsonArray(),
            };
            var created = New(state, "specifications", "SP", body["title"], Guid.TryParse(Json.Text(owner["legalEntityId"]), out var legal) ? legal : null, new JsonObject
            {
                ["case_id"] = owner["resourceId"]?.DeepClone(), ["caseId"] = owner["resourceId"]?.DeepClone(), ["case_number"] = owner["number"]?.DeepClone(),
                ["case_title"] = owner["title"]?.DeepClone(), ["creator_display_name"] = creator, ["versions"] = new JsonArray(version),
            });
            owner["fields"]!["specification_ids"]!.AsArray().Add(created["resourceId"]?.DeepClone());
            return Results.Json(created, statusCode: 201);
        }
    }

    /// <summary>The lists of a specification version's parts by route (items, criteria) with their id field.</summary>
    private static readonly Dictionary<string, (string List, string Id)> SpecificationParts = new() { ["items"] = ("items", "specificationItemId"), ["criteria"] = ("acceptanceCriteria", "acceptanceCriterionId") };

    /// <summary>An item or criterion as the body sends it, under its id.</summary>
    private static JsonObject SpecificationPart(JsonObject body, string idField, Guid id)
    {
        var part = (JsonObject)body.DeepClone();
        part.Remove("expectedRowVersion");
        part[idField] = id.ToString("D");
        return part;
    }

    /// <summary>Changes a draft version (its specification too), when the body's expectedRowVersion is the version's (else 409).</summary>
    private static IResult ChangeSpecification(ServerState state, Guid versionId, JsonObject body, Action<JsonObject, JsonObject> change, string what = "Updated")
    {
        lock (state.Gate)
        {
            var spec = state.Collection($"{Procurement}/specifications").FirstOrDefault(o => o["fields"]?["versions"]?.AsArray().Any(v => Json.Text(v?["specificationVersionId"]) == versionId.ToString("D")) == true);
            var version = spec?["fields"]!["versions"]!.AsArray().OfType<JsonObject>().First(v => Json.Text(v["specificationVersionId"]) == versionId.ToString("D"));
            if (spec is null || version is null) return Results.NotFound();
            if (Json.Text(body["expectedRowVersion"]) != Json.Text(version["rowVersion"])) return Results.Json(new { reasonCode = "row_version_conflict" }, statusCode: 409);
            if (Json.Text(version["status"]) != "Draft") return Results.Json(new { reasonCode = "invalid_state" }, statusCode: 409);
            change(spec, version);
            version["rowVersion"] = version["rowVersion"]!.GetValue<int>() + 1;
            spec["rowVersion"] = spec["rowVersion"]!.GetValue<int>() + 1;
            Event(state, spec, what);
            return Results.Json(spec.DeepClone());
        }
    }

    /// <summary>A new requirement in Draft, numbered BD-year-n, row version 1.</summary>
    private static JsonObject CreateRequirement(ServerState state, JsonObject body, string? requester)
    {
        lock (state.Gate)
        {
            var list = state.Collection($"{Procurement}/requirements");
            var now = DateTimeOffset.UtcNow;
            var requirement = new JsonObject
            {
                ["resourceId"] = Guid.NewGuid().ToString("D"), ["resourceKind"] = "requirements", ["number"] = $"BD-{now.Year}-{list.Count + 1:000}",
                ["title"] = body["beneficiary"]?.DeepClone(), ["status"] = "Draft", ["legalEntityId"] = body["legalEntityId"]?.DeepClone(), ["rowVersion"] = 1,
                ["createdAt"] = now, ["updatedAt"] = now, ["sealed"] = false, ["fields"] = RequirementFields(state, body, new JsonObject { ["requester_display_name"] = requester }), ["links"] = new JsonObject(),
            };
            list.Add(requirement);
            Event(state, requirement, "Created");
            return (JsonObject)requirement.DeepClone();
        }
    }

    /// <summary>
    /// Changes the stored resource when the body's expectedRowVersion is its row version (else 409
    /// row_version_conflict) and its status one of <paramref name="from"/> (else 409 invalid_state) and
    /// <paramref name="refuse"/> names no rule it breaks (else 422 with that reason code, a refusal the
    /// client reads as such, not as another user's change); the row version goes up by one and the change is kept in the timeline.
    /// </summary>
    internal static IResult Change(ServerState state, string kind, Guid id, JsonObject body, string[]? from, Action<JsonObject> change, string? eventType = null, Func<JsonObject, string?>? refuse = null)
    {
        lock (state.Gate)
        {
            var o = state.Collection($"{Procurement}/{kind}").FirstOrDefault(x => Json.Text(x["resourceId"]) == id.ToString("D"));
            if (o is null) return Results.NotFound();
            if (Json.Text(body["expectedRowVersion"]) != Json.Text(o["rowVersion"]))
                return Results.Json(new { reasonCode = "row_version_conflict" }, statusCode: 409);
            if (from is not null && !from.Contains(Json.Text(o["status"])))
                return Results.Json(new { reasonCode = "invalid_state" }, statusCode: 409);
            if (refuse?.Invoke(o) is { } refusal)
                return Results.Json(new { reasonCode = refusal }, statusCode: 422);
            var status = Json.Text(o["status"]);
            change(o);
            if (Json.Text(o["status"]) != status) Tasks(state, o);
            o["rowVersion"] = (o["rowVersion"]?.GetValue<int>() ?? 0) + 1;
            o["updatedAt"] = DateTimeOffset.UtcNow;
            Event(state, o, eventType ?? (from is null ? "Updated" : Json.Text(o["status"])!), Json.Text(body["reason"]));
            return Results.Json(o.DeepClone());
        }
    }

    /// <summary>
    /// The tasks of a resource whose status moved: its open task is done; where it now waits for an approval
    /// (Submitted, PendingApproval) an open approval task names it, for its chosen approval role (else for everyone).
    /// </summary>
    private static void Tasks(ServerState state, JsonObject o)
    {
        var tasks = state.Collection("api/v1/tasks");
        foreach (var done in tasks.Where(t => Json.Text(t["resourceId"]) == Json.Text(o["resourceId"]) && Json.Text(t["state"]) == "Open")) done["state"] = "Completed";
        if (Json.Text(o["status"]) is not ("Submitted" or "PendingApproval")) return;
        tasks.Add(new JsonObject
        {
            ["taskId"] = Guid.NewGuid().ToString("D"), ["taskType"] = "approval", ["title"] = $"Freigabe: {Json.Text(o["number"])} · {Json.Text(o["title"])}", ["summary"] = o["number"]?.DeepClone(),
            ["module"] = "procurement", ["resourceKind"] = o["resourceKind"]?.DeepClone(), ["resourceId"] = o["resourceId"]?.DeepClone(), ["actionKey"] = "approve",
            ["requiredRoleId"] = Json.Text(o["fields"]?["approvalRoleId"]) ?? "", ["requiredRoleDisplayName"] = "Freigabe", ["priority"] = 1, ["becameActionableAt"] = DateTimeOffset.UtcNow, ["state"] = "Open",
            ["navigation"] = new JsonObject { ["resourceKind"] = o["resourceKind"]?.DeepClone(), ["resourceId"] = o["resourceId"]?.DeepClone(), ["actionContext"] = "approve" },
            ["organizationalScope"] = new JsonObject { ["reference"] = o["number"]?.DeepClone() },
        });
    }

    /// <summary>The event type the history view names for a kind's creation, change or new status (others as they are).</summary>
    private static string EventType(string? kind, string what) => (kind, what) switch
    {
        ("requirements", _) => "Requirement" + what,
        ("cases", "Active") => "ProcurementCaseTransitioned",
        ("procedures", "Active") => "ProcurementProcedureStarted",
        ("cases", _) => "ProcurementCase" + what,
        ("specifications", _) => "ProcurementSpecification" + what,
        ("procedures", _) => "ProcurementProcedure" + what,
        ("solicitations" or "tenders", _) => "ProcurementSolicitation" + what,
        ("orders", _) when !what.StartsWith("PurchaseOrder") => "PurchaseOrder" + what,
        _ => what,
    };

    internal static void Event(ServerState state, JsonObject o, string what, string? reason = null) => state.Collection($"{Procurement}/timeline").Add(new JsonObject
    {
        ["eventId"] = Guid.NewGuid().ToString("D"), ["aggregateType"] = o["resourceKind"]?.DeepClone(), ["aggregateId"] = o["resourceId"]?.DeepClone(), ["eventType"] = EventType(Json.Text(o["resourceKind"]), what),
        ["occurredAt"] = DateTimeOffset.UtcNow.ToString("O"), ["details"] = new JsonObject { ["rowVersion"] = o["rowVersion"]?.DeepClone(), ["reason"] = reason },
    });

    /// <summary>The procurement resources of every kind holding q in a text, as search results, one page of them.</summary>
    private static JsonObject Search(ServerState state, IQueryCollection query)
    {
        var q = query["q"].ToString();
        List<JsonObject> found;
        lock (state.Gate)
            found = state.Collections.Where(c => c.Key.StartsWith(Procurement + "/")).SelectMany(c => c.Value)
                .Where(o => o.Any(p => Json.Text(p.Value)?.Contains(q, StringComparison.OrdinalIgnoreCase) == true))
                .Select(o => new JsonObject
                {
                    ["resourceId"] = o["resourceId"]?.DeepClone(), ["resourceKind"] = o["resourceKind"]?.DeepClone(), ["title"] = $"{Json.Text(o["number"])} · {Json.Text(o["title"])}",
                    ["subtitle"] = o["subtitle"]?.DeepClone(), ["status"] = o["status"]?.DeepClone(), ["deepLink"] = $"{Json.Text(o["resourceKind"])}/{Json.Text(o["resourceId"])}",
                }).ToList();
        int offset = int.TryParse(query["offset"], out var o) ? o : 0, limit = int.TryParse(query["limit"], out var l) ? l : 50;
        return new JsonObject { ["items"] = new JsonArray(found.Skip(offset).Take(limit).Select(x => (JsonNode)x).ToArray()), ["total"] = found.Count, ["offset"] = offset, ["limit"] = limit };
    }

    /// <summary>The stored procurement resource of that kind and id (resourceId), or null.</summary>
    public static JsonObject? Resource(ServerState state, string kind, Guid id)
    {
        lock (state.Gate)
            return (JsonObject?)state.Collection($"{Procurement}/{kind}").FirstOrDefault(o => Json.Text(o["resourceId"]) == id.ToString("D"))?.DeepClone();
    }

    /// <summary>The kinds of a case's steps with their stage keys, in their order.</summary>
    private static readonly (string Kind, string Key)[] Stages =
        [("requirements", "requirement"), ("specifications", "specification"), ("procedures", "procedure"), ("solicitations", "solicitation"), ("bids", "bids"), ("awards", "award"), ("orders", "order"), ("receipts", "receipt")];

    /// <summary>
    /// The case's process: the resources whose fields name it (caseId, its procedures' tenders too), one stage per kind of step on the
    /// case's decided path (a direct one has no procedure, solicitation, bids or award, an Rfq one no procedure; a formal one's
    /// solicitation is its tender), done where one of its kind is there; the current stage is the first one not done.
    /// </summary>
    private static JsonObject Process(ServerState state, JsonObject c)
    {
        var id = Json.Text(c["resourceId"]);
        List<JsonObject> related;
        lock (state.Gate)
            related = Stages.Select(s => s.Kind).Append("tenders").SelectMany(kind => state.Collection($"{Procurement}/{kind}"))
                .Where(o => Json.Text(o["fields"]?["caseId"]) == id).Select(o => (JsonObject)o.DeepClone()).ToList();
        JsonObject Link(JsonObject o) => new()
        {
            ["resourceKind"] = o["resourceKind"]?.DeepClone(), ["resourceId"] = o["resourceId"]?.DeepClone(),
            ["label"] = $"{Json.Text(o["number"])} {Json.Text(o["title"])}".Trim(), ["deepLink"] = $"{Json.Text(o["resourceKind"])}/{Json.Text(o["resourceId"])}",
        };
        var path = Json.Text(c["fields"]?["procurement_path_family"]);
        var stages = Stages.Where(s => path switch { "Direct" => s.Key is not ("procedure" or "solicitation" or "bids" or "award"), "Rfq" => s.Key != "procedure", _ => true })
            .Select(s => (s.Key, first: related.FirstOrDefault(o => Json.Text(o["resourceKind"]) is var k && (k == s.Kind || k == "tenders" && s.Kind == "solicitations")))).ToList();
        int done = stages.Count(s => s.first is not null);
        return new JsonObject
        {
            ["caseId"] = id, ["caseNumber"] = c["number"]?.DeepClone(), ["title"] = c["title"]?.DeepClone(), ["overallStatus"] = c["status"]?.DeepClone(),
            ["currentStage"] = stages.FirstOrDefault(s => s.first is null).Key ?? "completed", ["completionPercentage"] = done * 100 / stages.Count,
            ["stages"] = new JsonArray(stages.Select(s => (JsonNode)new JsonObject
            {
                ["stageKey"] = s.Key, ["labelKey"] = s.Key, ["status"] = s.first is null ? "NotStarted" : "Completed", ["blockingCount"] = 0, ["warningCount"] = 0,
                ["primaryResource"] = s.first is null ? null : Link(s.first),
            }).ToArray()),
            ["blockers"] = new JsonArray(), ["nextActions"] = PimOrderRoutes.NextActions(state, c, related), ["pathDecision"] = PimOrderRoutes.PathDecision(state, c), ["relatedResources"] = new JsonArray(related.Select(o => (JsonNode)Link(o)).ToArray()),
            ["outcomeSummary"] = new JsonObject(), ["regulatorySummary"] = new JsonObject(), ["phase3Controls"] = new JsonObject(),
            ["documentGateSummary"] = new JsonObject(), ["completionReadiness"] = new JsonObject(), ["lastUpdated"] = DateTimeOffset.UtcNow,
        };
    }

    /// <summary>The categories whose parentCategoryId is <paramref name="parent"/>, each with its own children.</summary>
    private static JsonArray Children(List<JsonObject> all, string? parent) => new(all
        .Where(c => string.Equals(Json.Text(c["parentCategoryId"]), parent, StringComparison.OrdinalIgnoreCase))
        .Select(c =>
        {
            var node = (JsonObject)c.DeepClone();
            node["children"] = Children(all, Json.Text(c["categoryId"]));
            return (JsonNode)node;
        }).ToArray());

    /// <summary>The open tasks of the signed-in user's role (requiredRoleId), or of everyone where no role is named.</summary>
    private static JsonObject MyTasks(ServerState state, HttpRequest r)
    {
        var user = ShellRoutes.CurrentUser(state, r);
        var role = user is null ? null : ShellRoutes.RoleOf(state, user);
        List<JsonObject> open;
        lock (state.Gate)
            open = state.Collection("api/v1/tasks")
                .Where(t => string.Equals(Json.Text(t["state"]) ?? "Open", "Open", StringComparison.OrdinalIgnoreCase))
                .Where(t => Json.Text(t["requiredRoleId"]) is not { Length: > 0 } required || string.Equals(required, role, StringComparison.OrdinalIgnoreCase))
                .Select(t => (JsonObject)t.DeepClone()).ToList();
        return new JsonObject { ["openCount"] = open.Count, ["items"] = new JsonArray(open.Select(t => (JsonNode)t).ToArray()) };
    }
}
