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

    private static readonly string Lager = Guid.NewGuid().ToString("D"), Regal = Guid.NewGuid().ToString("D"), Halle = Guid.NewGuid().ToString("D");

    /// <summary>Two individually kept articles of a category with a metadata section, an owner, two stations and three locations (Regal inside Lager).</summary>
    private static void Seed(Shell shell)
    {
        var category = Guid.NewGuid().ToString("D");
        Stored(shell, "categories").Add(new()
        {
            ["categoryId"] = category, ["name"] = "Geräte", ["metadataSections"] = JsonNode.Parse("""
                [{"sectionKey": "technik", "label": "Technik", "schemaVersion": 1, "repeatable": false, "fields": [
                  {"key": "hersteller", "label": "Hersteller", "type": "Text", "required": true},
                  {"key": "gewicht", "label": "Gewicht", "type": "Decimal", "required": false, "unit": "kg"}]}]
                """),
        });
        foreach (var (name, number) in new[] { ("Wärmebildkamera", "A-100"), ("Akku-Lampe", "A-200") })
            Stored(shell, "articles").Add(new() { ["articleId"] = Guid.NewGuid().ToString("D"), ["articleNumber"] = number, ["name"] = name, ["categoryId"] = category, ["categoryName"] = "Geräte", ["assetMode"] = "IndividualAsset", ["archived"] = false });
        Stored(shell, "owners").Add(new() { ["legalEntityId"] = Guid.NewGuid().ToString("D"), ["displayName"] = "Gemeinde Nord" });
        shell.Server.State.Collection("ortswehr").AddRange([new() { ["ortswehr_id"] = "1", ["ortswehr_name"] = "Mitte" }, new() { ["ortswehr_id"] = "2", ["ortswehr_name"] = "Süd" }]);
        foreach (var (id, parent, name) in new[] { (Lager, null, "Lager"), (Regal, Lager, "Regal 1"), (Halle, null, "Halle") })
            Stored(shell, "locations").Add(new() { ["locationId"] = id, ["parentLocationId"] = parent, ["code"] = name, ["name"] = name, ["locationType"] = "Raum" });
    }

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

    private static string[] CreateAsset(string article, string owner, string location, string serial = "") =>
        ["click Neues Asset", $"pick Picker#2 {article}", "pick Picker#3 Gut", $"pick Picker#4 {owner}", "pick Picker#5 Süd", $"pick Picker#6 {location}",
         "pick Picker#7 SerialNumber", $"type Identifier (optional) {serial}", "click Asset anlegen"];

    // Assets: two are created (article and owner required), one's condition changed (a stale row version refused), moved to another
    // location, given a second identifier (one already in use refused) and retired; the list shows both with their numbers.
    [Fact]
    public async Task AssetsAreCreatedChangedMovedAndRetired()
    {
        await using var shell = await OpenInventoryAsync();
        Seed(shell);
        Assert.Contains("Artikel und Owner sind Pflichtfelder.", shell.Run("click Assets öffnen", "click Neues Asset", "click Asset anlegen"));
        shell.Run([.. CreateAsset("Akku-Lampe", "Gemeinde Nord", "Halle"), "click Assets"]);
        var page = shell.Run([.. CreateAsset("Wärmebildkamera", "Gemeinde Nord", "Lager / Regal 1", "SN-1"), "click Stammdaten bearbeiten", "type Zustand Beschädigt", "click Speichern"]);
        Assert.Contains("Label: INV-000002\n", page);
        Assert.Contains("Label: Beschädigt\n", page);
        Stored(shell, "assets")[1]["rowVersion"] = 99;   // changed meanwhile by someone else
        Assert.Contains("(row_version_conflict)", shell.Run("click Stammdaten bearbeiten", "type Zustand Defekt", "click Speichern"));
        page = shell.Run("click Assets", "click INV-000002", "click InventoryTab_Zuordnung", "click Standort ändern", "click Halle (Raum)", "Umzug", "Ändern");
        Assert.Contains("Label: Halle\n", page);
        page = shell.Run("click InventoryTab_Identifier", "click Identifier hinzufügen", "Seriennummer", "serialnumber", "", "SN-1", "Nicht primär", "Speichern");
        Assert.Contains("(identifier_conflict)", page);
        page = shell.Run("click Identifier hinzufügen", "RFID", "rfid", "", "E200-77", "Primär", "Speichern", "click InventoryTab_Übersicht", "click Aussondern", "Ausgemustert", "Aussondern");
        Assert.Contains("Dieses Asset wurde ausgesondert.", page);
        page = shell.Run("click Assets");
        Assert.Contains("Label: INV-000001\nLabel: Akku-Lampe\nLabel: Geräte\nLabel: Inventoried\n", page);
        Assert.Contains("Label: INV-000002\nLabel: Wärmebildkamera\nLabel: Geräte\nLabel: Retired\n", page);
        var asset = Stored(shell, "assets")[1];
        Assert.Equal(("Retired", "Beschädigt", "Halle"), (Json.Text(asset["status"]), Json.Text(asset["condition"]), Json.Text(asset["locationName"])));
        Assert.Equal(["SN-1", "E200-77"], asset["identifiers"]!.AsArray().Select(i => Json.Text(i!["value"])));
    }

    // Articles and locations: the article list (searched) opens an article with its counted assets and stock; the location tree
    // shows Regal 1 nested in Lager once Lager is opened. The views offer no creating or editing of either.
    [Fact]
    public async Task ArticlesAndNestedLocationsAreShown()
    {
        await using var shell = await OpenInventoryAsync();
        Seed(shell);
        var page = shell.Run(["click Assets öffnen", .. CreateAsset("Wärmebildkamera", "Gemeinde Nord", "Halle"), "click Artikelliste", "type Artikel oder Kategorie suchen Wärme", "click Artikel auswählen"]);
        Assert.DoesNotContain("Akku-Lampe", page);
        page = shell.Run("click A-100");
        Assert.Contains("Label: Assets: 1 | Stockpositionen: 0 | Bestand: 0 \n", page);
        page = shell.Run("click Standorte");
        Assert.DoesNotContain("Regal 1", page);
        Assert.Contains("Button: Regal 1 (Raum)", shell.Run("click ▸ Lager (Raum)"));
    }

    // Assignment and identifiers: with one owner only, a transfer is refused by the view; then the owner and the station change,
    // the serial number is replaced (the old one kept inactive) and removed, and the history, filtered, shows those changes.
    [Fact]
    public async Task AssetOwnerStationAndIdentifiersChangeAndShowInItsHistory()
    {
        await using var shell = await OpenInventoryAsync();
        Seed(shell);
        var page = shell.Run(["click Assets öffnen", .. CreateAsset("Wärmebildkamera", "Gemeinde Nord", "Lager / Regal 1", "SN-1"), "click InventoryTab_Zuordnung", "click Eigentümer ändern"]);
        Assert.Contains("Kein weiterer berechtigter Eigentümer verfügbar.", page);
        Stored(shell, "owners").Add(new() { ["legalEntityId"] = Guid.NewGuid().ToString("D"), ["displayName"] = "Förderverein" });
        page = shell.Run("OK", "click Assets", "click INV-000001", "click InventoryTab_Zuordnung", "click Eigentümer ändern", "Förderverein", "", "Übertragen", "click Ortswehr ändern", "Mitte", "", "Ändern");
        Assert.Contains("Label: Förderverein\n", page);
        Assert.Contains("Label: Mitte\n", page);
        Assert.Contains("Label: SN-9\n", shell.Run("click InventoryTab_Identifier", "click Ersetzen", "serialnumber", "", "SN-9", "Ersetzen"));
        Assert.Contains("Keine aktiven Identifier", shell.Run("click Entfernen", "Entfernen"));
        page = shell.Run("click Assets", "click INV-000001", "click InventoryTab_Historie", "pick Picker#1 Identifier");
        Assert.Contains("Label: Identifier entfernt\n", page);
        Assert.Contains("Label: 1–2 von 2\n", page);
        var asset = Stored(shell, "assets").Single();
        Assert.Equal(["SN-1", "SN-9"], asset["identifiers"]!.AsArray().Select(i => Json.Text(i!["value"])));
        Assert.Equal(("Förderverein", "Mitte"), (Json.Text(asset["ownerName"]), Json.Text(asset["ortswehrName"])));
    }

    // Metadata: the section its category names is edited; an empty required field is refused, then both values are saved.
    [Fact]
    public async Task AssetMetadataIsEditedInItsCategorysSection()
    {
        await using var shell = await OpenInventoryAsync();
        Seed(shell);
        var page = shell.Run(["click Assets öffnen", .. CreateAsset("Wärmebildkamera", "Gemeinde Nord", "Halle"), "click InventoryTab_Metadaten", "click Bearbeiten", "type Gewicht (kg) 1.5", "click Speichern"]);
        Assert.Contains("(metadata_required)", page);
        page = shell.Run("type Hersteller * Dräger", "type Gewicht (kg) 1.5", "click Speichern");
        Assert.Contains("Label: Dräger\n", page);
        Assert.Contains("Label: 1.5\n", page);
        Assert.Equal("1.5", Json.Text(Stored(shell, "assets").Single()["metadataRecords"]!["technik/0"]!["data"]!["gewicht"]));
    }
}
