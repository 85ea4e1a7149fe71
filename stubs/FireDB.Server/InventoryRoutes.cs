// Stand-in for the FireDB server: the inventory's computed routes (part 002's PIM window): a stock
// position read by id, the stock bookings (receipt, issue, adjustment) that change its quantity
// and are kept as its append-only movement timeline, and who may book them.
using System.Globalization;
using System.Text.Json.Nodes;

namespace FireDB.Server;

public static class InventoryRoutes
{
    private const string Inventory = "api/v1/inventory";

    public static void MapInventory(this IEndpointRouteBuilder api, ServerState state)
    {
        api.MapGet($"/{Inventory}/stock-context", (HttpRequest r) =>
            Results.Json(new { canManageStock = ShellRoutes.CurrentUser(state, r) is { } user && ShellRoutes.IsAdmin(state, user) }));
        api.MapGet($"/{Inventory}/stocks/{{id:guid}}", (Guid id) =>
        {
            lock (state.Gate) return Stock(state, id) is { } stock ? Results.Json(stock.DeepClone()) : Results.NotFound();
        });
        api.MapGet($"/{Inventory}/stocks/{{id:guid}}/timeline", (Guid id, HttpRequest r) =>
        {
            List<JsonObject> entries;
            lock (state.Gate)
                entries = state.Collection($"{Inventory}/stock-movements").Where(m => Json.Text(m["stockId"]) == id.ToString("D"))
                    .OrderByDescending(m => Json.Text(m["occurredAt"]), StringComparer.Ordinal).Select(m => (JsonObject)m.DeepClone()).ToList();
            int offset = int.TryParse(r.Query["offset"], out var o) ? o : 0, limit = int.TryParse(r.Query["limit"], out var l) ? l : 25;
            return Results.Json(new JsonObject
            {
                ["items"] = new JsonArray(entries.Skip(offset).Take(limit).Select(x => (JsonNode)x).ToArray()), ["total"] = entries.Count, ["offset"] = offset, ["limit"] = limit,
            });
        });
        foreach (var (route, sign, title) in new[] { ("receipts", 1, "Zugang"), ("issues", -1, "Entnahme"), ("adjustments", 0, "Bestandskorrektur") })
            api.MapPost($"/{Inventory}/stocks/{{id:guid}}/{route}", async (Guid id, HttpRequest r) =>
                Book(state, id, await Json.ReadObjectAsync(r), sign, title, ShellRoutes.CurrentUser(state, r) is { } user ? ShellRoutes.DisplayName(user) : ""));
    }

    private static JsonObject? Stock(ServerState state, Guid id) =>
        state.Collection($"{Inventory}/stocks").FirstOrDefault(s => Json.Text(s["stockId"]) == id.ToString("D"));

    private static decimal Number(JsonNode? node) => decimal.TryParse(Json.Text(node), NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? n : 0;

    /// <summary>
    /// Receipts add a positive quantity, issues take one off (never more than is there), an
    /// adjustment adds its signed delta (not zero, with a reason, never below zero); the movement is
    /// kept with the quantity it leaves.
    /// </summary>
    private static IResult Book(ServerState state, Guid id, JsonObject body, int sign, string title, string actor)
    {
        lock (state.Gate)
        {
            var stock = Stock(state, id);
            if (stock is null) return Results.NotFound();
            var delta = sign == 0 ? Number(body["quantityDelta"]) : sign * Number(body["quantity"]);
            if (sign != 0 && delta * sign <= 0 || sign == 0 && (delta == 0 || string.IsNullOrWhiteSpace(Json.Text(body["reason"]))))
                return Results.Json(new { reasonCode = "invalid_quantity" }, statusCode: 400);
            var quantity = Number(stock["quantity"]) + delta;
            if (quantity < 0) return Results.Json(new { reasonCode = "insufficient_stock" }, statusCode: 409);
            var now = DateTimeOffset.UtcNow.ToString("O");
            stock["quantity"] = quantity;
            stock["updatedAt"] = now;
            if (sign > 0) stock["lastReceiptAt"] = now;
            if (sign < 0) stock["lastIssueAt"] = now;
            state.Collection($"{Inventory}/stock-movements").Add(new JsonObject
            {
                ["eventId"] = Guid.NewGuid().ToString("D"), ["stockId"] = id.ToString("D"), ["eventType"] = title, ["sourceType"] = "Stock", ["occurredAt"] = now,
                ["actorDisplay"] = actor, ["title"] = title, ["summary"] = Json.Text(stock["articleName"]) ?? "", ["reason"] = body["reason"]?.DeepClone(),
                ["correlationId"] = body["correlationId"]?.DeepClone(), ["delta"] = delta, ["unit"] = stock["unit"]?.DeepClone(), ["resultingQuantity"] = quantity,
            });
            return Results.NoContent();
        }
    }
}
