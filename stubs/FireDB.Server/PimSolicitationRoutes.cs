// Stand-in for the FireDB server: the PIM window's solicitations (002). A procedure starts a formal
// tender round of itself and its case, kept among its rounds. A solicitation (or tender) gets its
// workspace built from what it names: its case's requirements, their lines and the case's
// specifications, its procedure, the minimum number of bidders the regulatory rules that apply to its case ask for,
// its participants with their dispatch and bids, the request's mail text. The draft is edited (title, description, deadline,
// contact, the formal tender's values) by row version, participants are added, it is issued once it
// is ready, dispatch and publication are recorded, a new version reopens it, and bids arrive as
// sealed bids of a distributed participant up to the deadline; its first bid makes its draft award. An award of a solicitation is
// submitted, approved and issued only after the deadline and with a bid received.
using System.Text.Json.Nodes;

namespace FireDB.Server;

/// <summary>
/// Every solicitation change goes through Command, which, under state.Gate, finds the record among
/// both the solicitations and the tenders collections. It checks the expected row version first and
/// the status second, then runs the route's change, which returns a reason code to refuse with a
/// 409 or null to apply. On success Command raises rowVersion, rewrites the matching entry in the
/// procedure's tender_rounds from the record, logs an event and answers with a freshly built
/// Workspace. The issue route reads that same Workspace's readyToIssue flag before setting Issued.
/// The bid route captures the new bid in a closure, so it answers with the bid's id and number
/// instead of the workspace. Award steps come from AwardSteps via PimRoutes.Change, and reject and
/// return skip the deadline and bid checks.
/// </summary>
public static class PimSolicitationRoutes
{
    private const string Procurement = "api/v1/procurement";

    public static void MapPimSolicitations(this IEndpointRouteBuilder api, ServerState state)
    {
        // A procedure's next tender round: its open draft round where it has one, else a new formal
        // tender of the procedure and its case, which the procedure lists among its rounds.
        api.MapPost($"/{Procurement}/procedures/{{id:guid}}/solicitation-draft", (Guid id) =>
        {
            lock (state.Gate)
            {
                if (Related(state, "procedures", JsonValue.Create(id.ToString("D"))) is not { } procedure) return Results.NotFound();
                if (Json.Text(procedure["status"]) == "Cancelled") return Results.Json(new { reasonCode = "procedure_cancelled" }, statusCode: 409);
                var pf = (procedure["fields"] ??= new JsonObject()).AsObject();
                var rounds = (pf["tender_rounds"] ??= new JsonArray()).AsArray();
                if (rounds.FirstOrDefault(r => Json.Text(r?["status"]) == "Draft") is { } open)
                    return Results.Json(new { mode = "Existing", resourceKind = "tenders", resourceId = Json.Text(open["solicitationId"]) });
                var tenders = state.Collection($"{Procurement}/tenders");
                var now = DateTimeOffset.UtcNow;
                var tender = new JsonObject
                {
                    ["resourceId"] = Guid.NewGuid().ToString("D"), ["resourceKind"] = "tenders", ["number"] = $"AS-{now.Year}-{tenders.Count + 1:000}", ["title"] = procedure["title"]?.DeepClone(),
                    ["status"] = "Draft", ["legalEntityId"] = procedure["legalEntityId"]?.DeepClone(), ["rowVersion"] = 1, ["createdAt"] = now, ["updatedAt"] = now, ["sealed"] = false, ["links"] = new JsonObject(),
                    ["fields"] = new JsonObject
                    {
                        ["caseId"] = (pf["caseId"] ?? pf["case_id"])?.DeepClone(), ["procedureId"] = procedure["resourceId"]?.DeepClone(), ["participationModel"] = "OpenPublic",
                        ["deadline"] = pf["submission_deadline"]?.DeepClone(), ["versionNumber"] = 1,
                    },
                };
                tenders.Add(tender);
                rounds.Add(Round(tender));
                return Results.Json(new { mode = "Created", resourceKind = "tenders", resourceId = Json.Text(tender["resourceId"]) }, statusCode: 201);
            }
        });
        // An award's workflow by row version; it goes forward only once the deadline of its
        // solicitation (solicitation_id) has passed and a bid has been received there.
        api.MapPost($"/{Procurement}/awards/{{id:guid}}/{{action}}", async (Guid id, string action, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            if (!AwardSteps.TryGetValue(action, out var step)) return Results.NotFound();
            return PimRoutes.Change(state, "awards", id, body, step.From, award => award["status"] = step.To, refuse: award =>
            {
                if (action is "reject" or "return") return null;
                var solicitation = Guid.TryParse(Json.Text(award["fields"]?["solicitation_id"]), out var sid) ? Find(state, sid) : null;
                return !DateTimeOffset.TryParse(Json.Text(solicitation?["fields"]?["deadline"]), out var deadline) || deadline > DateTimeOffset.UtcNow ? "award_before_deadline"
                    : !state.Collection($"{Procurement}/bids").Any(b => Json.Text(b["fields"]?["solicitation_id"]) == sid.ToString("D")) ? "award_without_bids"
                    : null;
            });
        });
        api.MapGet($"/{Procurement}/solicitations/{{id:guid}}/workspace", (Guid id) =>
        {
            lock (state.Gate) return Find(state, id) is { } s ? Results.Json(Workspace(state, s)) : Results.NotFound();
        });
        api.MapPut($"/{Procurement}/solicitations/{{id:guid}}/draft", async (Guid id, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            return Command(state, id, body, "Draft", true, (s, f) =>
            {
                s["title"] = body["title"]?.DeepClone();
                foreach (var (key, value) in body.Where(p => p.Key is not ("expectedRowVersion" or "title")).ToList()) f[key] = value?.DeepClone();
                return null;
            });
        });
        api.MapPost($"/{Procurement}/solicitations/{{id:guid}}/participants", async (Guid id, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            return Command(state, id, body, "Draft", false, (s, f) =>
            {
                if (string.IsNullOrWhiteSpace(Json.Text(body["displayName"]))) return "participant_name_required";
                (f["participants"] ??= new JsonArray()).AsArray().Add(new JsonObject
                {
                    ["participantId"] = Guid.NewGuid().ToString("D"), ["displayName"] = body["displayName"]?.DeepClone(), ["organizationName"] = body["organizationName"]?.DeepClone(),
                    ["email"] = body["email"]?.DeepClone(), ["address"] = body["address"]?.DeepClone(), ["supplierId"] = body["supplierId"]?.DeepClone(), ["distributed"] = false,
                });
                return null;
            });
        });
        api.MapPost($"/{Procurement}/solicitations/{{id:guid}}/issue", async (Guid id, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            return Command(state, id, body, "Draft", true, (s, f) =>
            {
                if (Workspace(state, s)["readyToIssue"]!.GetValue<bool>() is false) return "solicitation_not_ready";
                s["status"] = "Issued";
                f["issuedAt"] = DateTimeOffset.UtcNow.ToString("O");
                return null;
            });
        });
        api.MapPost($"/{Procurement}/solicitations/{{id:guid}}/distribution", async (Guid id, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            return Command(state, id, body, "Issued", false, (s, f) =>
            {
                if (Participant(f, body) is not { } p) return "participant_not_found";
                if (p["distributed"]?.GetValue<bool>() == true) return "participant_already_distributed";
                p["distributed"] = true;
                p["distribution"] = new JsonObject { ["channel"] = body["channel"]?.DeepClone(), ["reference"] = body["reference"]?.DeepClone(), ["comment"] = body["comment"]?.DeepClone(), ["recordedAt"] = DateTimeOffset.UtcNow.ToString("O") };
                return null;
            });
        });
        api.MapPost($"/{Procurement}/solicitations/{{id:guid}}/publication-evidence", async (Guid id, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            return Command(state, id, body, "Issued", false, (s, f) =>
            {
                (f["publicationEvidence"] ??= new JsonArray()).AsArray().Add(new JsonObject
                {
                    ["channel"] = body["channel"]?.DeepClone(), ["reference"] = body["reference"]?.DeepClone(), ["comment"] = body["comment"]?.DeepClone(), ["recordedAt"] = DateTimeOffset.UtcNow.ToString("O"),
                });
                return null;
            });
        });
        // An issued solicitation's next version: a draft again, to be amended and issued anew.
        api.MapPost($"/{Procurement}/solicitations/{{id:guid}}/new-version", async (Guid id, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            return Command(state, id, body, "Issued", false, (s, f) =>
            {
                if (string.IsNullOrWhiteSpace(Json.Text(body["reason"]))) return "amendment_reason_required";
                s["status"] = "Draft";
                f["versionNumber"] = (int.TryParse(Json.Text(f["versionNumber"]), out var v) ? v : 1) + 1;
                f["amendmentReason"] = body["reason"]?.DeepClone();
                return null;
            });
        });
        api.MapPost($"/{Procurement}/solicitations/{{id:guid}}/bids", async (Guid id, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            JsonObject? bid = null;
            var result = Command(state, id, body, "Issued", false, (s, f) =>
            {
                var p = Participant(f, body);
                if (p?["distributed"]?.GetValue<bool>() != true) return "participant_not_distributed";
                if (Bid(state, s, p) is not null) return "bid_already_received";
                if (!DateTimeOffset.TryParse(Json.Text(f["deadline"]), out var deadline) || DateTimeOffset.UtcNow > deadline) return "bid_after_deadline";
                if (!state.Collection($"{Procurement}/document-families").Any(d => d["versions"]!.AsArray().Any(v => Json.Text(v?["documentId"]) == Json.Text(body["documentId"]))))
                    return "bid_document_not_found";
                var c = Related(state, "cases", f["caseId"]);
                var bids = state.Collection($"{Procurement}/bids");
                var now = DateTimeOffset.UtcNow;
                bids.Add(bid = new JsonObject
                {
                    ["resourceId"] = Guid.NewGuid().ToString("D"), ["resourceKind"] = "bids", ["number"] = $"AN-{now.Year}-{bids.Count + 1:000}", ["title"] = "Angebot " + Json.Text(p["displayName"]),
                    ["status"] = "Received", ["legalEntityId"] = s["legalEntityId"]?.DeepClone(), ["rowVersion"] = 1, ["createdAt"] = now, ["updatedAt"] = now, ["sealed"] = true, ["links"] = new JsonObject(),
                    ["fields"] = new JsonObject
                    {
                        ["solicitation_id"] = s["resourceId"]?.DeepClone(), ["caseId"] = f["caseId"]?.DeepClone(), ["procedure_id"] = f["procedureId"]?.DeepClone(), ["participant_id"] = p["participantId"]?.DeepClone(),
                        ["received_at"] = now.ToString("O"), ["participant_display_name"] = p["displayName"]?.DeepClone(), ["solicitation_number"] = s["number"]?.DeepClone(),
                        ["solicitation_title"] = s["title"]?.DeepClone(), ["case_number"] = c?["number"]?.DeepClone(), ["case_title"] = c?["title"]?.DeepClone(),
                        ["external_reference"] = body["externalReference"]?.DeepClone(), ["document_id"] = body["documentId"]?.DeepClone(), ["currency_code"] = body["currencyCode"]?.DeepClone(), ["gross_total"] = body["grossTotal"]?.DeepClone(),
                    },
                });
                if (!state.Collection($"{Procurement}/awards").Any(a => Json.Text(a["fields"]?["solicitation_id"]) == Json.Text(s["resourceId"])))
                    PimRoutes.New(state, "awards", "ZS", JsonValue.Create("Zuschlag " + Json.Text(s["title"])), Guid.TryParse(Json.Text(s["legalEntityId"]), out var legal) ? legal : null, new JsonObject
                    {
                        ["solicitation_id"] = s["resourceId"]?.DeepClone(), ["caseId"] = f["caseId"]?.DeepClone(), ["solicitation_number"] = s["number"]?.DeepClone(), ["case_number"] = c?["number"]?.DeepClone(),
                    });
                return null;
            });
            return bid is null ? result : Results.Json(new JsonObject { ["bidId"] = bid["resourceId"]?.DeepClone(), ["number"] = bid["number"]?.DeepClone() });
        });
    }

    /// <summary>The award's steps: from which states to which (the detail view offers approval while it is pending).</summary>
    private static readonly Dictionary<string, (string[] From, string To)> AwardSteps = new()
    {
        ["submit"] = (["Draft", "ReturnedForRevision"], "PendingApproval"), ["approve"] = (["PendingApproval"], "Approved"), ["reject"] = (["PendingApproval"], "Rejected"),
        ["return"] = (["PendingApproval"], "ReturnedForRevision"), ["issue"] = (["Approved"], "Issued"),
    };

    /// <summary>The stored solicitation or tender of that id.</summary>
    private static JsonObject? Find(ServerState state, Guid id) => state.Collection($"{Procurement}/solicitations").Concat(state.Collection($"{Procurement}/tenders"))
        .FirstOrDefault(o => Json.Text(o["resourceId"]) == id.ToString("D"));

    private static JsonObject? Related(ServerState state, string kind, JsonNode? id) => id is null ? null : state.Collection($"{Procurement}/{kind}").FirstOrDefault(o => Json.Text(o["resourceId"]) == Json.Text(id));

    /// <summary>A tender round as its procedure lists it.</summary>
    private static JsonObject Round(JsonObject s) => new()
    {
        ["solicitationId"] = s["resourceId"]?.DeepClone(), ["number"] = s["number"]?.DeepClone(), ["title"] = s["title"]?.DeepClone(), ["status"] = s["status"]?.DeepClone(), ["deadline"] = s["fields"]?["deadline"]?.DeepClone(),
    };

    private static JsonObject? Participant(JsonObject fields, JsonObject body) =>
        fields["participants"]?.AsArray().OfType<JsonObject>().FirstOrDefault(p => Json.Text(p["participantId"]) == Json.Text(body["participantId"]));

    private static JsonObject? Bid(ServerState state, JsonObject solicitation, JsonObject participant) => state.Collection($"{Procurement}/bids")
        .FirstOrDefault(b => Json.Text(b["fields"]?["solicitation_id"]) == Json.Text(solicitation["resourceId"]) && Json.Text(b["fields"]?["participant_id"]) == Json.Text(participant["participantId"]));

    /// <summary>
    /// A change of a solicitation in <paramref name="status"/> (else 409 invalid_state), with the body's
    /// expectedRowVersion where <paramref name="versioned"/> (else 409 row_version_conflict); a refusal
    /// the change names is a 409 with that reason code. The row version goes up and the change is kept
    /// in the timeline; the answer is the new workspace.
    /// </summary>
    private static IResult Command(ServerState state, Guid id, JsonObject body, string status, bool versioned, Func<JsonObject, JsonObject, string?> change)
    {
        lock (state.Gate)
        {
            if (Find(state, id) is not { } s) return Results.NotFound();
            var refusal = versioned && Json.Text(body["expectedRowVersion"]) != Json.Text(s["rowVersion"]) ? "row_version_conflict"
                : Json.Text(s["status"]) != status ? "invalid_state"
                : change(s, (s["fields"] ??= new JsonObject()).AsObject());
            if (refusal is not null) return Results.Json(new { reasonCode = refusal }, statusCode: 409);
            s["rowVersion"] = (s["rowVersion"]?.GetValue<int>() ?? 0) + 1;
            s["updatedAt"] = DateTimeOffset.UtcNow;
            if (Related(state, "procedures", s["fields"]!["procedureId"])?["fields"]?["tender_rounds"]?.AsArray() is { } rounds)
                foreach (var round in rounds.OfType<JsonObject>().Where(r => Json.Text(r["solicitationId"]) == Json.Text(s["resourceId"])).ToList())
                    rounds[rounds.IndexOf(round)] = Round(s);
            PimRoutes.Event(state, s, Json.Text(s["status"]) == "Issued" && status == "Draft" ? "Issued" : "Updated");
            return Results.Json(Workspace(state, s));
        }
    }

    /// <summary>
    /// The workspace of a solicitation: its own values, its case's requirements, lines and latest
    /// specification versions, the participants with their bids and the counts, and for a formal
    /// tender its draft state (the stored draft values, contact and checks); it is ready to issue
    /// when it has a title, a deadline in the future, a specification and, unless it is an open
    /// (formal) tender, at least the minimum of bidders (that of the MinimumBids rules that apply to
    /// its case, as its path evaluation computes it, else 1).
    /// </summary>
    private static JsonObject Workspace(ServerState state, JsonObject s)
    {
        var f = s["fields"]?.AsObject() ?? new JsonObject();
        var caseId = Json.Text(f["caseId"]);
        var c = Related(state, "cases", f["caseId"]);
        var procedure = Related(state, "procedures", f["procedureId"]);
        var requirements = state.Collection($"{Procurement}/requirements").Where(q => caseId is not null && Json.Text(q["fields"]?["caseId"]) == caseId).ToList();
        var specifications = state.Collection($"{Procurement}/specifications").Where(p => caseId is not null && Json.Text(p["fields"]?["caseId"]) == caseId)
            .Select(p => p["fields"]?["versions"]?.AsArray().LastOrDefault()?.DeepClone() ?? new JsonObject { ["title"] = p["title"]?.DeepClone() }).ToArray();
        var minimum = (c is null ? null : PimPathRoutes.MinimumBids(state, c)) ?? 1;
        var participants = (f["participants"]?.AsArray() ?? []).OfType<JsonObject>().Select(p =>
        {
            var view = (JsonObject)p.DeepClone();
            var bid = Bid(state, s, p);
            view["bidId"] = bid?["resourceId"]?.DeepClone();
            view["bidNumber"] = bid?["number"]?.DeepClone();
            return view;
        }).ToList();
        var hasDeadline = DateTimeOffset.TryParse(Json.Text(f["deadline"]), out var deadline);
        var formal = Json.Text(f["participationModel"]) == "OpenPublic";
        var checks = new List<(string Label, string Blocker, bool Complete)>
        {
            ("Bezeichnung", "Die Bezeichnung fehlt.", !string.IsNullOrWhiteSpace(Json.Text(s["title"]))),
            ("Angebotsfrist", hasDeadline ? "Die Angebotsfrist liegt in der Vergangenheit." : "Die Angebotsfrist ist noch nicht festgelegt.", hasDeadline && deadline > DateTimeOffset.UtcNow),
            ("Spezifikation", "Es liegt keine Spezifikation oder begründete Ausnahme vor.", specifications.Length > 0 || !string.IsNullOrWhiteSpace(Json.Text(f["specificationNotRequiredReason"]))),
        };
        if (!formal) checks.Add(("Anbieter", $"Es sind mindestens {minimum} Anbieter erforderlich.", participants.Count >= minimum));
        var blockers = checks.Where(c => !c.Complete).Select(c => c.Blocker).ToList();
        var package = new JsonObject();
        foreach (var key in new[] { "submissionMethod", "publicationChannel", "eligibilityRequirements", "awardCriteria", "contractTerms", "standardTexts", "additionalInformation", "submissionMethods", "submissionOther", "publicationDetails", "eligibilityItems", "exclusionItems", "awardCriteriaItems", "contractTermItems" })
            package[key] = f[key]?.DeepClone();
        return new JsonObject
        {
            ["resourceId"] = s["resourceId"]?.DeepClone(), ["number"] = s["number"]?.DeepClone(), ["title"] = s["title"]?.DeepClone(), ["status"] = s["status"]?.DeepClone(),
            ["rowVersion"] = s["rowVersion"]?.DeepClone(), ["legalEntityId"] = s["legalEntityId"]?.DeepClone(), ["versionNumber"] = f["versionNumber"]?.DeepClone() ?? 1,
            ["description"] = f["description"]?.DeepClone(), ["deadline"] = f["deadline"]?.DeepClone(), ["contact"] = f["contact"]?.DeepClone(),
            ["participationModel"] = f["participationModel"]?.DeepClone() ?? "SelectedBidders", ["procedureNumber"] = procedure?["number"]?.DeepClone(), ["procedureTitle"] = procedure?["title"]?.DeepClone(),
            ["caseNumber"] = c?["number"]?.DeepClone(), ["minimumBidCount"] = minimum, ["selectedParticipantCount"] = participants.Count,
            ["distributedParticipantCount"] = participants.Count(p => p["distributed"]?.GetValue<bool>() == true), ["receivedBidCount"] = participants.Count(p => p["bidId"] is not null),
            ["readyToIssue"] = blockers.Count == 0, ["issueBlockers"] = new JsonArray(blockers.Select(b => (JsonNode)b).ToArray()),
            ["communication"] = new JsonObject
            {
                ["subject"] = $"Angebotsanfrage {Json.Text(s["number"])}: {Json.Text(s["title"])}",
                ["body"] = $"Guten Tag {{{{participant_name}}}},\n\nwir bitten um Ihr Angebot zur Angebotsanfrage {{{{solicitation_number}}}} ({Json.Text(s["title"])}). "
                    + $"Angebotsfrist: {(hasDeadline ? deadline.ToString("dd.MM.yyyy HH:mm zzz") : "folgt")}.{(Json.Text(f["contact"]) is { } contact ? $"\n\nRückfragen an: {contact}" : "")}",
            },
            ["participants"] = new JsonArray(participants.ToArray()), ["publicationEvidence"] = f["publicationEvidence"]?.DeepClone() ?? new JsonArray(),
            ["requirements"] = new JsonArray(requirements.Select(q => (JsonNode)new JsonObject
            {
                ["number"] = q["number"]?.DeepClone(), ["title"] = q["title"]?.DeepClone(), ["reason"] = q["fields"]?["reason"]?.DeepClone(),
                ["priority"] = q["fields"]?["priority"]?.DeepClone(), ["desiredDate"] = q["fields"]?["desiredDate"]?.DeepClone(),
            }).ToArray()),
            ["requirementLines"] = new JsonArray(requirements.SelectMany(q => q["fields"]?["lines"]?.AsArray().OfType<JsonObject>() ?? []).Select((l, i) =>
            {
                var line = (JsonObject)l.DeepClone();
                line["lineNumber"] = i + 1;
                return (JsonNode)line;
            }).ToArray()),
            ["specifications"] = new JsonArray(specifications), ["specificationNotRequiredReason"] = f["specificationNotRequiredReason"]?.DeepClone(),
            ["regulatoryOutputs"] = formal ? new JsonArray(new JsonObject
            {
                ["type"] = "FormalTenderDraftState", ["package"] = package,
                ["contact"] = new JsonObject { ["memberId"] = f["contactMemberId"]?.DeepClone(), ["name"] = f["contact"]?.DeepClone(), ["phone"] = f["contactPhone"]?.DeepClone(), ["email"] = f["contactEmail"]?.DeepClone() },
                ["checks"] = new JsonArray(checks.Select(c => (JsonNode)new JsonObject { ["label"] = c.Label, ["complete"] = c.Complete, ["detail"] = c.Complete ? null : c.Blocker }).ToArray()),
            }) : new JsonArray(),
        };
    }
}
