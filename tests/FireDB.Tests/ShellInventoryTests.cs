using System.Text.Json.Nodes;
using FireDB.Server;
using Xunit;

namespace FireDB.Tests;

public class ShellInventoryTests
{
    private static async Task<Shell> OpenInventoryAsync()
    {
        var shell = await Shell.StartAsync();
        shell.Run([.. Shell.Login(), "click BtnInventory"]);
        return shell;
    }

    private static JsonObject Stock(string article, decimal quantity) => new()
    {
        ["stockId"] = Guid.NewGuid().ToString("D"), ["articleId"] = Guid.NewGuid().ToString("D"), ["articleName"] = article,
        ["categoryId"] = Guid.NewGuid().ToString("D"), ["categoryName"] = "Verbrauch", ["ownerEntityId"] = Guid.NewGuid().ToString("D"),
        ["ownerName"] = "Gemeinde", ["locationId"] = Guid.NewGuid().ToString("D"), ["locationName"] = "Lager", ["quantity"] = quantity, ["unit"] = "Stk",
        ["createdAt"] = DateTimeOffset.UtcNow, ["updatedAt"] = DateTimeOffset.UtcNow,
    };

    private static List<JsonObject> Stored(Shell shell, string kind) => shell.Server.State.Collection($"api/v1/inventory/{kind}");

    // Stock: a receipt, an issue and a correction are booked on one of two positions and its quantity follows;
    // a zero amount and a correction without reason are refused by the view, an issue below zero by the server.
    [Fact]
    public async Task StockBookingsMoveTheQuantity()
    {
        await using var shell = await OpenInventoryAsync();
        Stored(shell, "stocks").AddRange([Stock("Ölbindemittel", 10), Stock("Handschuhe", 4)]);
        Assert.Contains("Label: 10.0000\n", shell.Run("click Bestand öffnen"));
        Assert.Contains("Bitte geben Sie eine gültige, von 0 verschiedene Menge ein.", shell.Run("click Handschuhe", "click Zugang buchen", "0"));
        shell.Run("OK", "click Zugang buchen", "3", "Lieferung", "Buchen", "click Entnahme buchen", "1", "", "Buchen");
        Assert.Contains("Für eine Bestandskorrektur ist ein Grund erforderlich.", shell.Run("click Bestandskorrektur", "-1", ""));
        var page = shell.Run("OK", "click Bestandskorrektur", "-1", "Bruch", "Korrektur buchen", "click Entnahme buchen", "9", "", "Buchen");
        Assert.Contains("Die Entnahme oder Korrektur würde einen negativen Bestand erzeugen.", page);
        Assert.Contains("Label: 5.0000 Stk\n", page);
        Assert.Contains("Label: Grund: Bruch\n", page);
        Assert.Contains("Label: 1–3 von 3\n", page);
        Assert.Equal(["10", "5"], Stored(shell, "stocks").Select(s => Json.Text(s["quantity"])));
        Assert.Equal(["3", "-1", "-1"], Stored(shell, "stock-movements").Select(m => Json.Text(m["delta"])));
    }
}
