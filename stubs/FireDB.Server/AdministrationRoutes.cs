// Stand-in for the FireDB server: the administration area's computed routes: building plans' PDF
// versions (upload, list, activate, download) and the plans' activation and archiving, the active
// telephony device, the phone directory's areas with their contact counts; the plans, devices, areas
// and contacts themselves are plain collections (Collections.cs); the database cleanup on those collections.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using FireDB.Shared.DTOs.Platform;

namespace FireDB.Server;

public static class AdministrationRoutes
{
    private const string Plans = "api/v1/platform/building-plans";

    public static void MapAdministration(this IEndpointRouteBuilder api, ServerState state)
    {
        var plans = Collections.Info(Plans);
        api.MapPost($"/{Plans}/{{id}}/versions", async (string id, HttpRequest r) =>
        {
            var file = r.HasFormContentType ? (await r.ReadFormAsync()).Files.GetFile("file") : null;
            if (file is null) return Results.Json(new { detail = "Keine PDF-Datei übermittelt." }, statusCode: 400);
            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            lock (state.Gate)
            {
                if (state.Collection(Plans).FirstOrDefault(p => Json.Text(p["buildingPlanId"]) == id) is not { } plan) return Results.NotFound();
                var versions = state.Collection(Plans + "/versions");
                var version = new JsonObject
                {
                    ["versionId"] = Guid.NewGuid().ToString("D"), ["buildingPlanId"] = id,
                    ["versionNumber"] = versions.Count(v => Json.Text(v["buildingPlanId"]) == id) + 1,
                    ["originalFilename"] = file.FileName, ["contentType"] = file.ContentType, ["sizeBytes"] = buffer.Length,
                    ["sha256"] = Convert.ToHexString(SHA256.HashData(buffer.ToArray())).ToLowerInvariant(),
                    ["content"] = Convert.ToBase64String(buffer.ToArray()), ["createdAtUtc"] = DateTimeOffset.UtcNow,
                };
                versions.Add(version);
                return Results.Json(MakeCurrent(state, plan, version));
            }
        });
        api.MapGet($"/{Plans}/{{id}}/versions", (string id) =>
        {
            lock (state.Gate)
                return Results.Json(state.Collection(Plans + "/versions").Where(v => Json.Text(v["buildingPlanId"]) == id).Select(WithoutContent).ToList());
        });
        api.MapPost($"/{Plans}/{{id}}/versions/{{versionId}}/activate", (string id, string versionId) =>
        {
            lock (state.Gate)
                return state.Collection(Plans).FirstOrDefault(p => Json.Text(p["buildingPlanId"]) == id) is { } plan
                       && state.Collection(Plans + "/versions").FirstOrDefault(v => Json.Text(v["versionId"]) == versionId && Json.Text(v["buildingPlanId"]) == id) is { } version
                    ? Results.Json(MakeCurrent(state, plan, version)) : Results.NotFound();
        });
        api.MapGet($"/{Plans}/{{id}}/pdf", (string id) =>
        {
            lock (state.Gate)
                return state.Collection(Plans + "/versions").FirstOrDefault(v => Json.Text(v["buildingPlanId"]) == id && Json.Text(v["isCurrent"]) == "true") is { } current
                    ? Results.Bytes(Convert.FromBase64String(Json.Text(current["content"])!), "application/pdf")
                    : Results.Json(new { detail = "Für diesen Plan ist keine PDF-Version hinterlegt." }, statusCode: 404);
        });
        foreach (var (action, status) in new[] { ("activate", "active"), ("archive", "archived") })
            api.MapPost($"/{Plans}/{{id}}/{action}", (string id) =>
                Collections.Update(state, plans, id, new JsonObject { ["status"] = status, ["isArchived"] = status == "archived", ["updatedAtUtc"] = DateTimeOffset.UtcNow }, replace: false));

        // One telephony device is the active one: activating it deactivates the others.
        api.MapPost("/telefonie/devices/{id}/activate", (string id) =>
        {
            lock (state.Gate)
            {
                var devices = state.Collection("telefonie/devices");
                if (devices.FirstOrDefault(d => Json.Text(d["device_id"]) == id) is not { } active) return Results.NotFound();
                foreach (var d in devices) d["ist_aktiv"] = ReferenceEquals(d, active);
                return Results.Json(active.DeepClone());
            }
        });

        // The phone directory's areas, each with the number of its contacts.
        api.MapGet("/rote-seiten/bereiche", (HttpRequest r) =>
        {
            var areas = Collections.List(state, Collections.Info("rote-seiten/bereiche"), r.Query);
            lock (state.Gate)
                foreach (var area in areas)
                    area["kontakt_count"] = state.Collection("rote-seiten/kontakte").Count(k => Json.Text(k["bereich_id"]) == Json.Text(area["bereich_id"]));
            return Results.Json(areas);
        }).WithOrder(-1);
        // An area's change names only what changes (a new name); the fields it leaves empty stay.
        api.MapPut("/rote-seiten/bereiche/{id}", async (string id, HttpRequest r) =>
        {
            var change = await Json.ReadObjectAsync(r);
            foreach (var empty in change.Where(f => f.Value is null).Select(f => f.Key).ToList()) change.Remove(empty);
            return Collections.Update(state, Collections.Info("rote-seiten/bereiche"), id, change, replace: false);
        }).WithOrder(-1);

        MapDatabaseReset(api, state);
        MapExport(api, state);
    }

    // Export and import of a table (a plain collection) as an XLSX workbook: one sheet, the field names in
    // the first row, one object a row; the import inserts new rows and updates those whose id exists (upsert).
    private static void MapExport(IEndpointRouteBuilder api, ServerState state)
    {
        api.MapGet("/export/tables", () => Results.Json(Collections.Table.Select(t => t.Route).Order().ToList()));
        api.MapGet("/export/xlsx/{*table}", (string table) =>
        {
            if (Collections.Table.FirstOrDefault(t => t.Route == Uri.UnescapeDataString(table)) is not { } info) return Results.NotFound();
            var rows = Collections.List(state, info, new QueryCollection());
            var fields = rows.SelectMany(o => o.Select(f => f.Key)).Prepend(info.IdField).Distinct().ToList();
            return Results.File(Xlsx.Write([fields.Select(f => (JsonNode?)f).ToList(), .. rows.Select(o => fields.Select(f => o[f]).ToList())]),
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", info.Route.Replace('/', '_') + ".xlsx");
        });
        api.MapPost("/export/import/xlsx/{*table}", async (string table, bool? dry_run, HttpRequest r) =>
        {
            if (Collections.Table.FirstOrDefault(t => t.Route == Uri.UnescapeDataString(table)) is not { } info) return Results.NotFound();
            var file = r.HasFormContentType ? (await r.ReadFormAsync()).Files.GetFile("file") : null;
            List<List<JsonNode?>> sheet;
            try { using var stream = file!.OpenReadStream(); sheet = Xlsx.Read(stream); }
            catch (Exception) { return Results.Json(new { detail = "Die Datei ist keine lesbare XLSX-Arbeitsmappe." }, statusCode: 400); }
            var header = sheet.FirstOrDefault()?.Select(h => Json.Text(h) ?? "").ToList() ?? [];
            if (!header.Contains(info.IdField)) return Results.Json(new { detail = $"Die erste Zeile nennt die Spalte {info.IdField} nicht." }, statusCode: 400);
            int inserted = 0, updated = 0;
            foreach (var row in sheet.Skip(1))
            {
                var item = new JsonObject();
                for (int i = 0; i < header.Count && i < row.Count; i++)
                    if (header[i].Length > 0 && row[i] is not null) item[header[i]] = row[i]!.DeepClone();
                var id = Json.Text(item[info.IdField]);
                var exists = id is not null && Collections.Find(state, info, id) is not null;
                if (dry_run != true)
                    if (exists) Collections.Update(state, info, id!, item, replace: false); else Collections.Create(state, info, item);
                if (exists) updated++; else inserted++;
            }
            return Results.Json(new { table = info.Route, inserted, updated, errors = Array.Empty<object>() });
        });
    }

    // Database cleanup: the catalogue is the server's own tables (the plain collections); the installation's
    // baseline (local units), the access audit, the journal and the cleanup's own audit are never reset. Every change
    // needs its exact confirmation and a reason, and is written to the cleanup's audit.
    private const string Reset = "api/v1/admin/database-reset";
    private static readonly string[] NeverReset = ["ortswehr", "api/v1/access/audit", "journal/entries"];

    private static void MapDatabaseReset(IEndpointRouteBuilder api, ServerState state)
    {
        api.MapGet($"/{Reset}/tables", () => Results.Json(new DatabaseResetCatalogDto(
            Collections.Table.Select(t => Table(state, t)).OrderBy(t => t.TableName).ToList(), Collections.Table.Length, Collections.Table.Length, [], "FIREDB RESET")));
        api.MapGet($"/{Reset}/tables/{{*table}}", (string table, string? q, int? offset, int? limit) =>
        {
            table = Uri.UnescapeDataString(table);
            if (!table.EndsWith("/records") || Collections.Table.FirstOrDefault(t => t.Route == table[..^"/records".Length]) is not { } info) return Results.NotFound();
            var items = Collections.List(state, info, new QueryCollection(new Dictionary<string, Microsoft.Extensions.Primitives.StringValues> { ["q"] = q ?? "" }))
                .Select(o => new DatabaseResetRecordDto(Json.Text(o[info.IdField]) ?? "", string.Join(" · ", o.Where(f => f.Key != info.IdField && f.Key != "created_at" && f.Value is JsonValue).Take(3).Select(f => f.Value!.ToString())),
                    o.ToDictionary(f => f.Key, f => System.Text.Json.JsonSerializer.SerializeToElement(f.Value)))).ToList();
            return Results.Json(new DatabaseResetRecordPageDto(info.Route, items.Skip(offset ?? 0).Take(limit ?? 100).ToList(), items.Count, offset ?? 0, limit ?? 100));
        });
        api.MapDelete($"/{Reset}/tables/{{*table}}", async (string table, HttpRequest r) =>
        {
            table = Uri.UnescapeDataString(table);
            var records = table.EndsWith("/records");
            var route = records ? table[..^"/records".Length] : table;
            if (Collections.Table.FirstOrDefault(t => t.Route == route) is not { } info || NeverReset.Contains(route)) return Results.NotFound();
            var body = await Json.ReadObjectAsync(r);
            var keys = (body["recordKeys"] as JsonArray)?.Select(k => Json.Text(k)).ToHashSet();
            return Change(state, r, body, route, records ? "delete-records" : "clear-table", false,
                () => new() { [route] = state.Collection(route).RemoveAll(o => !records || keys?.Contains(Json.Text(o[info.IdField])) == true) });
        });
        api.MapPost($"/{Reset}/full-reset", async (bool dryRun, HttpRequest r) =>
        {
            var resettable = Collections.Table.Select(t => t.Route).Where(t => !NeverReset.Contains(t)).ToList();
            return Change(state, r, await Json.ReadObjectAsync(r), "FIREDB RESET", "full-reset", dryRun, () => resettable
                .Select(t => (t, Count: dryRun ? state.Collection(t).Count : state.Collection(t).RemoveAll(_ => true))).Where(c => c.Count > 0).ToDictionary(c => c.t, c => (long)c.Count));
        });
    }

    /// <summary>Refuses without the exact confirmation or a reason (422), else runs the change, audits it and returns what it touched.</summary>
    private static IResult Change(ServerState state, HttpRequest r, JsonObject body, string confirmation, string operation, bool dryRun, Func<Dictionary<string, long>> run)
    {
        if (!ShellRoutes.IsAdmin(state, ShellRoutes.CurrentUser(state, r) ?? new JsonObject())) return Results.StatusCode(403);
        if (Json.Text(body["confirmation"]) != confirmation || string.IsNullOrWhiteSpace(Json.Text(body["reason"])))
            return Results.Json(new { detail = "Bestätigung oder Begründung fehlt." }, statusCode: 422);
        lock (state.Gate)
        {
            var result = new DatabaseResetResultDto(operation, run(), Guid.NewGuid().ToString("D"), dryRun, []);
            if (!dryRun)
                state.Collection(Reset + "/audit").Add(new JsonObject { ["operation"] = operation, ["reason"] = Json.Text(body["reason"]), ["correlationId"] = result.CorrelationId, ["affectedRows"] = System.Text.Json.JsonSerializer.SerializeToNode(result.AffectedRows) });
            return Results.Json(result);
        }
    }

    private static DatabaseResetTableDto Table(ServerState state, CollectionInfo t)
    {
        var never = NeverReset.Contains(t.Route);
        int count;
        lock (state.Gate) count = state.Collection(t.Route).Count;
        return new(t.Route, t.Route, t.Route.Split('/')[0], "", never ? "NeverReset" : "Operational", [t.IdField], [], [], count, !never, !never,
            never ? "Gehört zur Grundinstallation und wird nie zurückgesetzt." : null!);
    }

    /// <summary>The version becomes the plan's current one (the others no longer are); returns it without its bytes.</summary>
    private static JsonObject MakeCurrent(ServerState state, JsonObject plan, JsonObject version)
    {
        foreach (var v in state.Collection(Plans + "/versions").Where(v => Json.Text(v["buildingPlanId"]) == Json.Text(plan["buildingPlanId"])))
            v["isCurrent"] = ReferenceEquals(v, version);
        plan["currentVersionId"] = version["versionId"]!.DeepClone();
        plan["currentVersionNumber"] = version["versionNumber"]!.DeepClone();
        plan["updatedAtUtc"] = DateTimeOffset.UtcNow;
        return WithoutContent(version);
    }

    private static JsonObject WithoutContent(JsonObject version)
    {
        var copy = (JsonObject)version.DeepClone();
        copy.Remove("content");
        return copy;
    }
}
