// Stand-in for the FireDB server: the PIM order templates of Admin "Dokumente Orga": a legal entity's
// uploaded DOCX versions (a zip without macros whose text holds a {{placeholder}}; another file refused with its reason code), numbered per legal entity, the
// newest the active one, and their list filtered by legal entity.
using System.IO.Compression;
using System.Text.Json.Nodes;

namespace FireDB.Server;

public static class OrderTemplateRoutes
{
    private const string Templates = "api/v1/procurement/document-templates/order";

    public static void MapOrderTemplates(this IEndpointRouteBuilder api, ServerState state)
    {
        api.MapGet($"/{Templates}", (string? legalEntityId) =>
        {
            lock (state.Gate)
            {
                var items = state.Collection(Templates).Where(t => legalEntityId is null || Json.Text(t["legalEntityId"]) == legalEntityId)
                    .OrderByDescending(t => t["version"]!.GetValue<int>()).Select(t => Without(t, "content")).ToArray();
                return Results.Json(new JsonObject { ["items"] = new JsonArray(items), ["total"] = items.Length });
            }
        });
        api.MapPost($"/{Templates}/upload", async (HttpRequest r) =>
        {
            var form = await r.ReadFormAsync();
            var entity = form["legalEntityId"].ToString();
            if (form.Files["file"] is not { } file) return Results.BadRequest(new { message = "Keine Datei übermittelt." });
            using var memory = new MemoryStream();
            await file.CopyToAsync(memory);
            if (DocxRefusal(memory) is { } refusal) return Results.BadRequest(new { reasonCode = refusal });
            var placeholders = PimOrderRoutes.Placeholders(memory.ToArray());
            if (placeholders.Count == 0) return Results.BadRequest(new { reasonCode = "order_template_placeholders_missing" });
            lock (state.Gate)
            {
                if (!state.Collection("api/v1/procurement/legal-entities").Any(e => Json.Text(e["id"]) == entity)) return Results.NotFound(new { message = "Rechtsträger unbekannt." });
                var versions = state.Collection(Templates).Where(t => Json.Text(t["legalEntityId"]) == entity).ToList();
                foreach (var old in versions) old["active"] = false;
                var version = new JsonObject
                {
                    ["templateId"] = versions.Select(v => Json.Text(v["templateId"])).FirstOrDefault() ?? Guid.NewGuid().ToString("D"),
                    ["templateVersionId"] = Guid.NewGuid().ToString("D"), ["purpose"] = "Order", ["legalEntityId"] = entity,
                    ["installationDefault"] = form["installationDefault"].ToString() == "true", ["organizationScopeType"] = "LegalEntity", ["organizationScopeReference"] = entity,
                    ["version"] = versions.Count + 1, ["active"] = true, ["contentHash"] = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(memory.ToArray())),
                    ["scanStatus"] = "Clean", ["validation"] = new JsonObject { ["filename"] = file.FileName, ["placeholders"] = placeholders }, ["createdAt"] = DateTimeOffset.UtcNow.ToString("O"),
                    ["content"] = Convert.ToBase64String(memory.ToArray()),
                };
                state.Collection(Templates).Add(version);
                return Results.Json(Without(version, "content"), statusCode: 201);
            }
        });
    }

    /// <summary>Why the file is no DOCX without macros (no zip with [Content_Types].xml: order_template_invalid_docx; a vbaProject part: order_template_macros_forbidden), else null.</summary>
    private static string? DocxRefusal(MemoryStream memory)
    {
        try
        {
            memory.Position = 0;
            using var zip = new ZipArchive(memory, ZipArchiveMode.Read, leaveOpen: true);
            return !zip.Entries.Any(e => e.FullName == "[Content_Types].xml") ? "order_template_invalid_docx"
                : zip.Entries.Any(e => e.Name.StartsWith("vbaProject", StringComparison.OrdinalIgnoreCase)) ? "order_template_macros_forbidden" : null;
        }
        catch (InvalidDataException) { return "order_template_invalid_docx"; }
    }

    private static JsonNode Without(JsonNode node, string field)
    {
        var copy = node.DeepClone().AsObject();
        copy.Remove(field);
        return copy;
    }
}
