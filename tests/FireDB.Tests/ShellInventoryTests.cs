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

    private static readonly string Lager = Guid.NewGuid().ToString("D"), Regal = Guid.NewGuid().ToString("D"), Halle = Guid.NewGuid().ToString("D");

    /// <summary>Two stations and three locations (Regal inside Lager) beside the master data (the articles Wärmebildkamera and Akku-Lampe of Geräte with its metadata section, the one owner Stadt Nord).</summary>
    private static void Seed(Shell shell)
    {
        shell.Server.State.Collection("ortswehr").AddRange([new() { ["ortswehr_id"] = "1", ["ortswehr_name"] = "Mitte" }, new() { ["ortswehr_id"] = "2", ["ortswehr_name"] = "Süd" }]);
        foreach (var (id, parent, name) in new[] { (Lager, null, "Lager"), (Regal, Lager, "Regal 1"), (Halle, null, "Halle") })
            Stored(shell, "locations").Add(new() { ["locationId"] = id, ["parentLocationId"] = parent, ["code"] = name, ["name"] = name, ["locationType"] = "Raum" });
    }

    private static List<JsonObject> Stored(Shell shell, string kind) => shell.Server.State.Collection($"api/v1/inventory/{kind}");

    private static string[] CreateAsset(string article, string owner, string location, string serial = "") =>
        ["click Neues Asset", $"pick Picker#2 {article}", "pick Picker#3 Gut", $"pick Picker#4 {owner}", "pick Picker#5 Süd", $"pick Picker#6 {location}",
         "pick Picker#7 SerialNumber", $"type Identifier (optional) {serial}", "click Asset anlegen"];

    // Articles and locations: the article list (searched) opens an article with its counted assets and stock; the location tree
    // shows Regal 1 nested in Lager once Lager is opened. The views offer no creating or editing of either.
    [Fact]
    public async Task ArticlesAndNestedLocationsAreShown()
    {
        await using var shell = await OpenInventoryAsync();
        Seed(shell);
        var page = shell.Run(["click Assets öffnen", .. CreateAsset("Wärmebildkamera", "Stadt Nord", "Halle"), "click Artikelliste", "type Artikel oder Kategorie suchen Wärme", "click Artikel auswählen"]);
        Assert.DoesNotContain("Akku-Lampe", page);
        page = shell.Run("click A-100");
        Assert.Contains("Label: Assets: 1 | Stockpositionen: 0 | Bestand: 0 Stück\n", page);
        page = shell.Run("click Standorte");
        Assert.DoesNotContain("Regal 1", page);
        Assert.Contains("Button: Regal 1 (Raum)", shell.Run("click ▸ Lager (Raum)"));
    }

    // Assignment and identifiers: with one owner only, a transfer is refused by the view; then the owner and the station change,
    // the serial number is replaced (the old one kept inactive) and removed, and the history, filtered, shows those changes (by the user who made them).
    [Fact]
    public async Task AssetOwnerStationAndIdentifiersChangeAndShowInItsHistory()
    {
        await using var shell = await OpenInventoryAsync();
        Seed(shell);
        var page = shell.Run(["click Assets öffnen", .. CreateAsset("Wärmebildkamera", "Stadt Nord", "Lager / Regal 1", "SN-1"), "click InventoryTab_Zuordnung", "click Eigentümer ändern"]);
        Assert.Contains("Kein weiterer berechtigter Eigentümer verfügbar.", page);
        Stored(shell, "owners").Add(new() { ["legalEntityId"] = Guid.NewGuid().ToString("D"), ["displayName"] = "Förderverein" });
        page = shell.Run("OK", "click Assets", "click INV-00001", "click InventoryTab_Zuordnung", "click Eigentümer ändern", "Förderverein", "", "Übertragen", "click Ortswehr ändern", "Mitte", "", "Ändern");
        Assert.Contains("Label: Förderverein\n", page);
        Assert.Contains("Label: Mitte\n", page);
        Assert.Contains("Label: SN-9\n", shell.Run("click InventoryTab_Identifier", "click Ersetzen", "serialnumber", "", "SN-9", "Ersetzen"));
        Assert.Contains("Keine aktiven Identifier", shell.Run("click Entfernen", "Entfernen"));
        page = shell.Run("click Assets", "click INV-00001", "click InventoryTab_Historie", "pick Picker#1 Identifier");
        Assert.Matches(@"Label: Identifier entfernt\nLabel: [\d.: ]+ · admin\n", page);
        Assert.Contains("Label: 1–2 von 2\n", page);
        var asset = Stored(shell, "assets").Single();
        Assert.Equal(["SN-1", "SN-9"], asset["identifiers"]!.AsArray().Select(i => Json.Text(i!["value"])));
        Assert.Equal(("Förderverein", "Mitte"), (Json.Text(asset["ownerName"]), Json.Text(asset["ortswehrName"])));
    }

    // Metadata: the section its category names is edited; an empty required field is refused, then both values are saved;
    // after a refused save the typed values stay, and a decimal typed with a comma, as a German user writes it, is saved with that value.
    [Fact]
    public async Task AssetMetadataIsEditedInItsCategorysSection()
    {
        await using var shell = await OpenInventoryAsync();
        Seed(shell);
        var page = shell.Run(["click Assets öffnen", .. CreateAsset("Wärmebildkamera", "Stadt Nord", "Halle"), "click InventoryTab_Metadaten", "click Bearbeiten", "type Gewicht (kg) 1.5", "click Speichern"]);
        Assert.Contains("(metadata_required)", page);
        page = shell.Run("type Hersteller * Dräger", "type Gewicht (kg) 1.5", "click Speichern");
        Assert.Contains("Label: Dräger\n", page);
        Assert.Contains("Label: 1.5\n", page);
        Assert.Equal("1.5", Json.Text(Stored(shell, "assets").Single()["metadataRecords"]!["technik/0"]!["data"]!["gewicht"]));
        page = shell.Run("click Bearbeiten", "type Gewicht (kg) 2,5", "type Hersteller *", "click Speichern");
        Assert.Contains("(metadata_required)", page);
        page = shell.Run("type Hersteller * Dräger", "click Speichern");
        Assert.Contains("Label: 2.5\n", page);
        Assert.Equal("2.5", Json.Text(Stored(shell, "assets").Single()["metadataRecords"]!["technik/0"]!["data"]!["gewicht"]));
    }
}
