// Stand-in for the FireDB server: the administration area's computed routes: building plans' PDF
// versions (upload, list, activate, download) and the plans' activation and archiving, the active
// telephony device, the phone directory's areas with their contact counts; the plans, devices, areas
// and contacts themselves are plain collections (Collections.cs).
using System.Security.Cryptography;
using System.Text.Json.Nodes;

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
