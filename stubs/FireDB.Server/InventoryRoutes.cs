// Stand-in for the FireDB server: the inventory's computed routes (002's inventory views through 006's
// InventoryApiClient): a stock position and its bookings (receipts, issues, signed adjustments; the
// quantity follows, never below zero, one booking per correlation id) with their timeline, and the
// permission context of the signed-in user.
using System.Text.Json.Nodes;

namespace FireDB.Server;

public static class InventoryRoutes
{
    private const string Inventory = "api/v1/inventory";

    public static void MapInventory(this IEndpointRouteBuilder api, ServerState state)
    {
        api.MapGet($"/{Inventory}/stock-context", (HttpRequest r) => Results.Json(new JsonObject { ["canManageStock"] = CanManage(state, r) }));
        api.MapGet($"/{Inventory}/stocks/{{id}}", (string id) => Find(state, "stocks", "stockId", id) is { } s ? Results.Json(s) : NotFound());
        api.MapGet($"/{Inventory}/stocks/{{id}}/timeline", (string id, HttpRequest r) => Results.Json(Timeline(state, "stock-movements", "stockId", id, r.Query)));
        foreach (var (kind, sign) in new[] { ("receipts", 1), ("issues", -1), ("adjustments", 0) })
            api.MapPost($"/{Inventory}/stocks/{{id}}/{kind}", async (string id, HttpRequest r) => Book(state, r, id, kind, sign, await Json.ReadObjectAsync(r)));
    }

    private static bool CanManage(ServerState state, HttpRequest r) => ShellRoutes.CurrentUser(state, r) is { } user && ShellRoutes.IsAdmin(state, user);

    private static IResult NotFound() => Results.Json(new JsonObject { ["reasonCode"] = "not_found" }, statusCode: 404);

    private static IResult Refused(string reasonCode, int status = 422) => Results.Json(new JsonObject { ["reasonCode"] = reasonCode }, statusCode: status);

    private static JsonObject? Find(ServerState state, string kind, string idField, string id)
    {
        lock (state.Gate)
            return (JsonObject?)state.Collection($"{Inventory}/{kind}").FirstOrDefault(o => string.Equals(Json.Text(o[idField]), id, StringComparison.OrdinalIgnoreCase))?.DeepClone();
    }

    /// <summary>The events of one position, newest first, as a page (offset, limit).</summary>
    private static JsonObject Timeline(ServerState state, string kind, string idField, string id, IQueryCollection query)
    {
        List<JsonObject> events;
        lock (state.Gate)
            events = state.Collection($"{Inventory}/{kind}").Where(e => string.Equals(Json.Text(e[idField]), id, StringComparison.OrdinalIgnoreCase))
                .Select(e => (JsonObject)e.DeepClone()).Reverse().ToList();
        int offset = int.TryParse(query["offset"], out var o) ? Math.Max(o, 0) : 0;
        int limit = int.TryParse(query["limit"], out var l) ? Math.Max(l, 0) : 25;
        return new JsonObject
        {
            ["items"] = new JsonArray(events.Skip(offset).Take(limit).Select(e => (JsonNode)e).ToArray()),
            ["total"] = events.Count, ["offset"] = offset, ["limit"] = limit,
        };
    }

    /// <summary>
    /// Books one movement: a receipt or issue takes a positive quantity, an adjustment a non-zero
    /// quantityDelta; the result may not fall below zero. A correlation id already booked is not
    /// booked again (the same request repeated), unless it came with other values.
    /// </summary>
    private static IResult Book(ServerState state, HttpRequest r, string id, string kind, int sign, JsonObject body)
    {
        if (!CanManage(state, r)) return Refused("forbidden", 403);
        decimal amount = decimal.TryParse(Json.Text(body[sign == 0 ? "quantityDelta" : "quantity"]), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var a) ? a : 0;
        if (sign != 0 && amount <= 0) return Refused("quantity_not_positive");
        if (sign == 0 && amount == 0) return Refused("zero_adjustment");
        decimal delta = sign == 0 ? amount : sign * amount;
        lock (state.Gate)
        {
            var stock = state.Collection($"{Inventory}/stocks").FirstOrDefault(o => string.Equals(Json.Text(o["stockId"]), id, StringComparison.OrdinalIgnoreCase));
            if (stock is null) return NotFound();
            var movements = state.Collection($"{Inventory}/stock-movements");
            var correlation = Json.Text(body["correlationId"]);
            if (movements.FirstOrDefault(m => Json.Text(m["correlationId"]) == correlation) is { } earlier)
                return Json.Text(earlier["stockId"]) == id && Json.Text(earlier["delta"]) == delta.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    ? Results.Ok() : Refused("idempotency_conflict", 409);
            decimal quantity = (decimal.TryParse(Json.Text(stock["quantity"]), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var q) ? q : 0) + delta;
            if (quantity < 0) return Refused("negative_stock");
            var now = DateTimeOffset.UtcNow;
            stock["quantity"] = quantity;
            stock["updatedAt"] = now;
            if (sign > 0) stock["lastReceiptAt"] = now;
            if (sign < 0) stock["lastIssueAt"] = now;
            var title = kind switch { "receipts" => "Zugang", "issues" => "Entnahme", _ => "Bestandskorrektur" };
            movements.Add(new JsonObject
            {
                ["eventId"] = Guid.NewGuid().ToString("D"), ["stockId"] = id, ["eventType"] = title, ["sourceType"] = "stock",
                ["occurredAt"] = now, ["actorDisplay"] = ShellRoutes.CurrentUser(state, r) is { } user ? ShellRoutes.DisplayName(user) : "",
                ["title"] = title, ["summary"] = $"{title} {Json.Text(stock["articleName"])}", ["reason"] = Json.Text(body["reason"]),
                ["correlationId"] = correlation, ["delta"] = delta, ["unit"] = Json.Text(stock["unit"]), ["resultingQuantity"] = quantity,
                ["reference"] = Json.Text(body["referenceId"]),
            });
            return Results.Ok();
        }
    }
}
