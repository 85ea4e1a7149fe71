// Stand-in for the FireDB server: orders of the PIM window (002) and their documents: an order's
// workflow (submitted for approval, approved, placed; row version checked; its history's events), the "prepare order" step
// a case offers once its direct procurement path is decided (an Rfq or formal path's step beside it), the order document fields a template's
// {{placeholders}} are mapped to (a new template version), the readiness of the order's legal entity's
// template and the order document filled from it (a DOCX kept as the order's document).
using System.Globalization;
using System.IO.Compression;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace FireDB.Server;

public static partial class PimOrderRoutes
{
    private const string Procurement = "api/v1/procurement";
    private const string Templates = "api/v1/procurement/document-templates/order";

    /// <summary>An order's workflow action: the states it starts from, the state it leads to and its history's event.</summary>
    private static readonly Dictionary<string, (string[] From, string To, string Event)> Transitions = new()
    {
        ["submit"] = (["Draft", "ReturnedForRevision"], "PendingApproval", "PurchaseOrderSubmitted"), ["approve"] = (["PendingApproval"], "Approved", "PurchaseOrderApproved"),
        ["reject"] = (["PendingApproval"], "Rejected", "PurchaseOrderRejected"), ["return"] = (["PendingApproval"], "ReturnedForRevision", "PurchaseOrderReturnedForRevision"),
        ["place"] = (["Approved"], "Placed", "PurchaseOrderPlaced"),
    };

    /// <summary>The order fields a placeholder may be mapped to: key, group and name.</summary>
    private static readonly (string Key, string Group, string Name)[] Fields =
    [
        ("order.number", "Bestellung", "Bestellnummer"), ("order.date", "Bestellung", "Bestelldatum"), ("order.lines", "Bestellung", "Positionen"),
        ("order.grossTotal", "Bestellung", "Bruttosumme"), ("supplier.name", "Lieferant", "Name"), ("legalEntity.name", "Rechtsträger", "Name"),
        ("case.number", "Beschaffungsvorgang", "Nummer"), ("case.title", "Beschaffungsvorgang", "Titel"),
    ];

    public static void MapPimOrders(this IEndpointRouteBuilder api, ServerState state)
    {
        api.MapPost($"/{Procurement}/orders/{{id:guid}}/{{action}}", async (Guid id, string action, HttpRequest r) =>
            Transitions.TryGetValue(action, out var t) ? PimRoutes.Change(state, "orders", id, await Json.ReadObjectAsync(r), t.From, o => o["status"] = t.To, t.Event) : Results.NotFound());
        api.MapGet($"/{Procurement}/document-templates/field-catalog", () =>
            Results.Json(new JsonObject { ["items"] = new JsonArray(Fields.Select(f => (JsonNode)new JsonObject { ["key"] = f.Key, ["group"] = f.Group, ["name"] = f.Name }).ToArray()) }));
        api.MapPost($"/{Templates}/{{versionId:guid}}/mapping", async (Guid versionId, HttpRequest r) =>
        {
            var mappings = (await Json.ReadObjectAsync(r))["mappings"]?.AsObject() ?? [];
            lock (state.Gate)
            {
                var template = state.Collection(Templates).FirstOrDefault(t => Json.Text(t["templateVersionId"]) == versionId.ToString("D"));
                if (template is null) return Results.NotFound();
                var placeholders = template["validation"]?["placeholders"]?.AsArray().Select(Json.Text).ToHashSet() ?? [];
                if (mappings.Any(m => !placeholders.Contains(m.Key) || !Fields.Any(f => f.Key == Json.Text(m.Value))) || !placeholders.All(mappings.ContainsKey))
                    return Results.Json(new { reasonCode = "order_template_mapping_invalid" }, statusCode: 400);
                var versions = state.Collection(Templates).Where(t => Json.Text(t["legalEntityId"]) == Json.Text(template["legalEntityId"])).ToList();
                foreach (var old in versions) old["active"] = false;
                var mapped = (JsonObject)template.DeepClone();
                mapped["templateVersionId"] = Guid.NewGuid().ToString("D");
                mapped["version"] = versions.Count + 1;
                mapped["active"] = true;
                mapped["mapping"] = mappings.DeepClone();
                mapped["createdAt"] = DateTimeOffset.UtcNow.ToString("O");
                state.Collection(Templates).Add(mapped);
                var answer = (JsonObject)mapped.DeepClone();
                answer.Remove("content");
                return Results.Json(answer);
            }
        });
        api.MapGet($"/{Procurement}/orders/{{id:guid}}/document-template-readiness", (Guid id) =>
        {
            lock (state.Gate)
            {
                var template = PimRoutes.Resource(state, "orders", id) is { } order ? Template(state, order) : null;
                var (ready, message) = template is null ? (false, "Für den Rechtsträger der Bestellung ist keine Bestellvorlage hinterlegt.")
                    : template["mapping"] is null ? (false, "Die Platzhalter der Bestellvorlage sind noch nicht zugeordnet.") : (true, "Bestellvorlage zugeordnet.");
                return Results.Json(new { ready, message, templateVersion = template?["version"]?.GetValue<int>(), scope = Json.Text(template?["organizationScopeType"]) });
            }
        });
        // The DOCX-to-PDF converter of a preview is a renderer, not rebuilt here: the preview is refused with its reason.
        api.MapGet($"/{Procurement}/orders/{{id:guid}}/document-preview", () => Results.Json(new { reasonCode = "order_template_pdf_converter_unavailable" }, statusCode: 503));
        api.MapPost($"/{Procurement}/orders/{{id:guid}}/documents", (Guid id, HttpRequest r) => Generate(state, id, r.Headers["Idempotency-Key"].ToString()));
    }

    /// <summary>The {{placeholders}} of a DOCX's text, each once; none where it is no DOCX.</summary>
    public static JsonArray Placeholders(byte[] docx)
    {
        try
        {
            using var zip = new ZipArchive(new MemoryStream(docx));
            if (zip.GetEntry("word/document.xml") is not { } entry) return [];
            using var reader = new StreamReader(entry.Open());
            var text = Regex.Replace(reader.ReadToEnd(), "<[^>]+>", "");
            return new JsonArray(Placeholder().Matches(text).Select(m => m.Groups[1].Value).Distinct().Select(p => (JsonNode)p).ToArray());
        }
        catch (InvalidDataException) { return []; }
    }

    /// <summary>The case's stored procurement path decision, if one was made.</summary>
    public static JsonNode? PathDecision(ServerState state, JsonObject c)
    {
        lock (state.Gate) return state.Collection(PimPathRoutes.Decisions).LastOrDefault(d => Json.Text(d["caseId"]) == Json.Text(c["resourceId"]))?.DeepClone();
    }

    /// <summary>
    /// The step the decided path leads to, open while the case has no record of the kind it prepares:
    /// a direct path's order, an Rfq path's solicitation, a formal path's procedure and then its tender.
    /// </summary>
    public static JsonArray NextActions(ServerState state, JsonObject c, List<JsonObject> related)
    {
        bool Has(string kind) => related.Any(o => Json.Text(o["resourceKind"]) == kind);
        (string Key, string Label, string Kind, string What)? step = Json.Text(PathDecision(state, c)?["pathFamily"]) switch
        {
            null => null,
            "Direct" => ("prepare-order", "Bestellung vorbereiten", "orders", "eine Bestellung"),
            "Rfq" => ("prepare-rfq", "Angebotsanfrage vorbereiten", "solicitations", "eine Angebotsanfrage"),
            _ when Has("procedures") => ("prepare-formal-solicitation", "Ausschreibung vorbereiten", "tenders", "eine Ausschreibung"),
            _ => ("prepare-procedure", "Vergabeverfahren vorbereiten", "procedures", "ein Vergabeverfahren"),
        };
        if (step is not { } s) return [];
        var done = Has(s.Kind);
        return [new JsonObject
        {
            ["actionKey"] = s.Key, ["label"] = s.Label, ["available"] = !done, ["blocked"] = false,
            ["reason"] = done ? $"Zu diesem Vorgang besteht bereits {s.What}." : null, ["kind"] = "handoff",
        }];
    }

    /// <summary>The active template of the order's legal entity, else the active installation default.</summary>
    private static JsonObject? Template(ServerState state, JsonObject order)
    {
        var active = state.Collection(Templates).Where(t => t["active"]?.GetValue<bool>() == true).ToList();
        return active.FirstOrDefault(t => Json.Text(t["legalEntityId"]) == Json.Text(order["legalEntityId"])) ?? active.FirstOrDefault(t => t["installationDefault"]?.GetValue<bool>() == true);
    }

    /// <summary>
    /// The document of an approved or placed order with lines: its template's placeholders replaced by
    /// the order's mapped values, kept as the order's PurchaseOrder document; the same idempotency key
    /// gives the same document again.
    /// </summary>
    private static IResult Generate(ServerState state, Guid id, string key)
    {
        lock (state.Gate)
        {
            var order = state.Collection($"{Procurement}/orders").FirstOrDefault(o => Json.Text(o["resourceId"]) == id.ToString("D"));
            if (order is null) return Results.NotFound();
            var families = state.Collection($"{Procurement}/document-families");
            if (families.SelectMany(f => f["versions"]!.AsArray()).FirstOrDefault(v => Json.Text(v?["generationRequestId"]) == key) is { } done) return Results.Json(Answer(done!));
            if (Json.Text(order["status"]) is not ("Approved" or "Placed")) return Results.Json(new { reasonCode = "order_document_not_approved" }, statusCode: 409);
            if (order["fields"]?["order_lines"]?.AsArray().Count is not > 0) return Results.Json(new { reasonCode = "order_document_lines_missing" }, statusCode: 409);
            if (Template(state, order) is not { } template || template["mapping"] is not JsonObject mapping)
                return Results.Json(new { reasonCode = "order_template_not_ready" }, statusCode: 409);
            var values = Values(state, order);
            var content = Fill(Convert.FromBase64String(Json.Text(template["content"])!), p => values.GetValueOrDefault(Json.Text(mapping[p]) ?? "") ?? "");
            var now = DateTimeOffset.UtcNow.ToString("O");
            var version = new JsonObject
            {
                ["documentId"] = Guid.NewGuid().ToString("D"), ["versionNumber"] = 1, ["originalFilename"] = $"Bestellung-{Json.Text(order["number"])}.docx",
                ["mimeType"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document", ["sizeBytes"] = content.Length,
                ["sha256"] = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(content)), ["workflowState"] = "Approved", ["securityScanStatus"] = "Clean",
                ["changeReason"] = $"Aus Vorlage Version {Json.Text(template["version"])}", ["source"] = "Generated", ["createdAt"] = now, ["current"] = true, ["currentApproved"] = true,
                ["generationRequestId"] = key, ["content"] = Convert.ToBase64String(content),
            };
            families.Add(new JsonObject
            {
                ["documentFamilyId"] = Guid.NewGuid().ToString("D"), ["title"] = $"Bestellung {Json.Text(order["number"])}", ["description"] = "", ["documentType"] = "PurchaseOrder",
                ["targetType"] = "PurchaseOrder", ["targetId"] = id.ToString("D"), ["legalEntityId"] = order["legalEntityId"]?.DeepClone(), ["confidentiality"] = "Internal",
                ["retentionProfileReference"] = "", ["legalHold"] = false, ["rowVersion"] = 1, ["createdAt"] = now, ["updatedAt"] = now, ["versions"] = new JsonArray(version),
                ["latestVersion"] = 1, ["latestVersionId"] = version["documentId"]!.DeepClone(), ["latestState"] = "Approved",
            });
            return Results.Json(Answer(version), statusCode: 201);
        }
    }

    private static JsonObject Answer(JsonNode version) => new()
    {
        ["generationRequestId"] = version["generationRequestId"]?.DeepClone(), ["documentId"] = version["documentId"]?.DeepClone(), ["state"] = "Completed",
        ["outputHash"] = version["sha256"]?.DeepClone(), ["mimeType"] = version["mimeType"]?.DeepClone(),
    };

    /// <summary>The order's value of each document field: its lines one a line with their sums, the gross total, the names it refers to.</summary>
    private static Dictionary<string, string> Values(ServerState state, JsonObject order)
    {
        var fields = order["fields"]!;
        decimal Number(JsonNode? n) => decimal.Parse(Json.Text(n) ?? "0", CultureInfo.InvariantCulture);
        var lines = fields["order_lines"]!.AsArray().Select(l => $"{Number(l?["quantity"]):0.##} {Json.Text(l?["unit"])} {Json.Text(l?["description"])} à {Number(l?["grossUnitPrice"]):0.00} = {Number(l?["quantity"]) * Number(l?["grossUnitPrice"]):0.00} EUR");
        var @case = state.Collection($"{Procurement}/cases").FirstOrDefault(c => Json.Text(c["resourceId"]) == Json.Text(fields["caseId"]));
        return new()
        {
            ["order.number"] = Json.Text(order["number"]) ?? "", ["order.date"] = DateTimeOffset.Parse(Json.Text(order["createdAt"])!, CultureInfo.InvariantCulture).ToString("dd.MM.yyyy"),
            ["order.lines"] = string.Join("\n", lines), ["order.grossTotal"] = lines.Any() ? $"{fields["order_lines"]!.AsArray().Sum(l => Number(l?["quantity"]) * Number(l?["grossUnitPrice"])):0.00} EUR" : "",
            ["supplier.name"] = Json.Text(fields["supplier_display_name"]) ?? "", ["case.number"] = Json.Text(@case?["number"]) ?? "", ["case.title"] = Json.Text(@case?["title"]) ?? "",
            ["legalEntity.name"] = Json.Text(state.Collection($"{Procurement}/legal-entities").FirstOrDefault(e => Json.Text(e["id"]) == Json.Text(order["legalEntityId"]))?["name"]) ?? "",
        };
    }

    /// <summary>The DOCX with each {{placeholder}} in its text replaced by its value (lines kept as line breaks).</summary>
    private static byte[] Fill(byte[] docx, Func<string, string> value)
    {
        using var memory = new MemoryStream();
        memory.Write(docx);
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Update, leaveOpen: true))
        {
            var entry = zip.GetEntry("word/document.xml")!;
            string xml;
            using (var reader = new StreamReader(entry.Open())) xml = reader.ReadToEnd();
            xml = Placeholder().Replace(xml, m => System.Security.SecurityElement.Escape(value(m.Groups[1].Value)).Replace("\n", "</w:t><w:br/><w:t xml:space=\"preserve\">"));
            entry.Delete();
            using var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open());
            writer.Write(xml);
        }
        return memory.ToArray();
    }

    [GeneratedRegex(@"\{\{\s*([\w.-]+)\s*\}\}")]
    private static partial Regex Placeholder();
}
