using Xunit;

namespace FireDB.Tests;

public class ShellDrinksTests
{
    private static async Task<Shell> OpenGetraenkewartAsync()
    {
        var shell = await Shell.StartAsync();
        shell.Run([.. Shell.Login(), "click BtnAdmin", "click Getraenkewart"]);
        return shell;
    }

    private static string[] Article(string barcode, string marke, string name, string vk, string ek = "") =>
        [$"type EntBarcode {barcode}", $"type EntMarke {marke}", $"type EntName {name}", "type EntGroesse 0.5", $"type EntVk {vk}", $"type EntEk {ek}", "click Speichern"];

    // Articles and suppliers: two of each are created, a missing required field is refused, one is changed, one deleted.
    [Fact]
    public async Task ArticlesAndSuppliersAreCreatedChangedAndDeleted()
    {
        await using var shell = await OpenGetraenkewartAsync();
        // A price typed the German way ("1,50") is 1.50.
        Assert.Contains("Label: 1,50\n", shell.Run(["click BtnArtikel", .. Article("4001", "Brau", "Pils", "1,50")]));
        shell.Run(["type EntBarcode 4002", "type EntMarke Quelle", "type EntName Wasser", "type EntVk 0,80"]);
        var page = shell.Run("click Speichern");
        Assert.Contains("Bitte Barcode/Marke/Name/Größe ausfüllen.", page);
        page = shell.Run("ok", "type EntGroesse 0.7", "click Speichern", "select Cv 0", "type EntVk 1,70", "type EntMinimum 10", "click Speichern", "select Cv 1", "click Löschen", "Löschen");
        Assert.Contains("List Cv: 1 items", page);
        var artikel = Assert.Single(shell.Server.State.Collection("getraenke/artikel"));
        Assert.Equal(("Pils", "1.70"), (artikel["getraenke_name"]!.ToString(), artikel["getraenke_vkpreis"]!.ToJsonString()));

        // Below its minimum stock, the article is among the stock warnings.
        page = shell.Run("click Schließen");
        Assert.Contains("CvStockWarning: 1 items", page);
        Assert.Contains("Minimum: 10", page);
        page = shell.Run("click BtnLieferanten", "type EntLieferName Getränke Nord", "click Speichern");
        Assert.Contains("Ort ist Pflicht.", page);
        page = shell.Run("ok", "type EntOrt Kiel", "click Speichern", "type EntLieferName Brauhaus", "type EntOrt Lübeck", "click Speichern",
            "select CvLieferanten 0", "type EntOrt Hamburg", "click Speichern", "select CvLieferanten 1", "click Löschen", "Löschen");
        Assert.Contains("List CvLieferanten: 1 items", page);
        var lieferant = Assert.Single(shell.Server.State.Collection("getraenke/lieferanten"));
        Assert.Equal("Hamburg", lieferant["getraenke_lieferort"]!.ToString());
    }

    // A sale at the cash desk: the empty cart is refused; two Pils and a water are charged to the member's account with their computed sum.
    [Fact]
    public async Task ASaleChargesTheMembersAccountWithTheComputedSum()
    {
        await using var shell = await OpenGetraenkewartAsync();
        shell.Run(["click BtnArtikel", .. Article("4001", "Brau", "Pils", "1,50"), .. Article("4002", "Quelle", "Wasser", "0,80"), "click Schließen",
            "click btn_home", "click BtnMitgliederverwaltung", "click Mv_Getraenke"]);
        Assert.Contains("Warenkorb ist leer.", shell.Run("click Zahlen"));
        // Three Pils, one taken back out of the cart, and a water.
        var page = shell.Run("ok", "click + #1", "click + #1", "click + #1", "click −", "type Suchen… Wasser", "click + #1", "click Zahlen");
        Assert.Contains("Summe: 3,80 €", page);
        page = shell.Run("Ja");
        Assert.Contains("Summe: 3,80 €", page);
        page = shell.Run("ok");
        Assert.Contains("Saldo: -3,80 €", page);
        Assert.Contains("Bestand: -1", page);
        var charged = shell.Server.State.Collection("getraenke/buchhaltung/buchungen").Where(b => b["typ"]!.ToString() == "verbrauch").Select(b => b["amount_eur"]!.ToJsonString());
        Assert.Equal(["-3.80", "3.80"], charged);
        // The cash box lists the sale with its buyer.
        page = shell.Run("click btn_home", "click BtnAdmin", "click Getraenkewart", "click BtnGetraenkekasse");
        Assert.Contains("Label: Verkauf\n", page);
        Assert.Contains("3,80 €", page);
    }

    /// <summary>The admin is a member too, with a second member beside (the member pickers list both); an order template is held.</summary>
    private static async Task<Shell> OpenWithMembersAsync(params string[] lines)
    {
        var shell = await Shell.StartAsync();
        var admin = shell.Server.State.Admin!["mitglied_id"]!.ToString();
        shell.Server.State.Collection("mitglied-quavivel").Add(new() { ["mitglied_id"] = admin, ["VORNAME"] = "Ada", ["NACHNAME"] = "Admin" });
        shell.Server.State.Collection("mitglied-quavivel").Add(new() { ["mitglied_id"] = Guid.NewGuid().ToString(), ["VORNAME"] = "Bea", ["NACHNAME"] = "Berg" });
        shell.Server.State.Collection("dokumente/vorlagen").Add(new() { ["id"] = "v1", ["typ"] = "getraenke_bestellung", ["version"] = 1, ["active"] = true, ["filename"] = "bestellung.docx" });
        shell.Run([.. Shell.Login(), "click BtnAdmin", "click Getraenkewart", .. lines]);
        return shell;
    }

    private static Task<Shell> OpenKasseAsync() => OpenWithMembersAsync("click BtnGetraenkekasse");

    /// <summary>Two articles, then an order of 24 Pils and 12 water from its template.</summary>
    private static readonly string[] Order =
    [
        "click BtnArtikel", .. Article("4001", "Brau", "Pils", "1,50", "0,90"), .. Article("4002", "Quelle", "Wasser", "0,80", "0,40"), "click Schließen",
        "click BtnBestellungAnlegen", "select CvLeft 0", "select CvLeft 0",
        "type Bestellung durchsuchen… Pils", "type Menge 24", "type Bestellung durchsuchen… Wasser", "type Menge 12",
    ];

    // An order to a supplier: its next number, the order with two articles from the template; a missing orderer is refused.
    [Fact]
    public async Task AnOrderGetsTheNextNumberAndItsDocumentFromTheTemplate()
    {
        await using var shell = await OpenWithMembersAsync(Order);
        var nummer = $"{DateTime.Today:yyyyMMdd}-01";
        Assert.Contains(nummer, shell.Run("show"));
        Assert.Contains("Bitte einen Besteller auswählen.", shell.Run("click Bestellung erstellen"));
        var page = shell.Run("ok", "pick PkBesteller Ada Admin", "click Bestellung erstellen", "pick PkTemplateTyp getraenke_bestellung v1 (aktiv)", "click Erstellen");
        Assert.Contains("PDF wurde erstellt.", page);
        Assert.Contains("Bestellnummer: " + nummer, page);
        page = shell.Run("ok");
        Assert.Contains(nummer, page);
        var bestellung = Assert.Single(shell.Server.State.Collection("getraenke/bestellungen"));
        Assert.Contains("24 x Brau Pils", bestellung["dokument"]!.ToString());
        Assert.Contains("12 x Quelle Wasser", bestellung["dokument"]!.ToString());
        // The open order's preview, then managing the orders: the order is deleted.
        Assert.Contains("x24", shell.Run("select CvOpenOrders 0"));
        shell.Run("back");
        Assert.Contains("Bestellung gelöscht.", shell.Run("click BtnBestellungenVerwalten", "select CvBestellungen 0", "Löschen", "Ja"));
        Assert.Empty(shell.Server.State.Collection("getraenke/bestellungen"));
    }


    // The cash box: a deposit and a withdrawal, a zero amount refused; its balance follows.
    [Fact]
    public async Task TheCashBoxTakesDepositsAndWithdrawalsAndShowsItsBalance()
    {
        await using var shell = await OpenKasseAsync();
        shell.Run("click Einzahlung", "type EnAmount 50", "type EnBem Wechselgeld", "click Speichern", "ok", "click Entnahme");
        Assert.Contains("Bitte einen gültigen Betrag > 0 eingeben", shell.Run("type EnAmount 0", "click Speichern"));
        var page = shell.Run("OK", "type EnAmount 12,50", "click Speichern", "ok");
        Assert.Contains("37,50 €", page);
        Assert.Contains("Wechselgeld", page);
        Assert.Contains("Entnahme", page);
        // An amount written with a dot as decimal separator is read as such.
        page = shell.Run("click Einzahlung#1", "type EnAmount 2.50", "click Speichern", "ok");
        Assert.Contains("40,00 €", page);
        page = shell.Run("click Entnahme#1", "type EnAmount 0.50", "click Speichern", "ok");
        Assert.Contains("39,50 €", page);
    }

    // The member's account: a credit paid in at the cash box shows as its balance and booking; a missing amount is refused.
    [Fact]
    public async Task ACreditPaidInShowsOnTheMembersAccount()
    {
        await using var shell = await OpenKasseAsync();
        shell.Run("click Einzahlung auf Konto", "pick Picker Ada Admin", "type Betreff Vorkasse");
        Assert.Contains("Bitte gültigen Einzahlungsbetrag eingeben.", shell.Run("click Einzahlen"));
        var page = shell.Run("ok", "type Betrag 20", "click Einzahlen");
        Assert.Contains("Einzahlung auf Konto", page);
        // Part of the credit is paid out again.
        page = shell.Run("click Guthaben an Mitglied", "pick Picker Ada Admin", "type Betrag 5", "click Auszahlen", "Ja");
        Assert.Contains("Guthaben an Mitglied", page);
        Assert.Contains("15,00 €", page);
        page = shell.Run("click btn_home", "click BtnMitgliederverwaltung", "click Mv_Getraenke");
        Assert.Contains("Saldo: 15,00 €", page);
        page = shell.Run("click Journal");
        Assert.Contains("Einträge: 2", page);
        Assert.Contains("Vorkasse", page);
        // An amount typed with a dot is read as euros and cents.
        page = shell.Run("click btn_home", "click BtnAdmin", "click Getraenkewart", "click BtnGetraenkekasse",
            "click Guthaben an Mitglied#1", "pick Picker Ada Admin", "type Betrag 2.50", "click Auszahlen", "Ja");
        Assert.Contains("12,50 €", page);
    }

    /// <summary>The order placed, then its invoice: prefilled from the order, recorded and booked.</summary>
    private static string[] Invoice() =>
    [
        .. Order, "pick PkBesteller Ada Admin", "click Bestellung erstellen", "pick PkTemplateTyp getraenke_bestellung v1 (aktiv)", "click Erstellen", "ok",
        "click BtnRechnungErstellen", "check SwBestellung",
    ];

    private static string PickOrder => $"pick PkBestellung {DateTime.Today:yyyyMMdd}-01 • {DateTime.Today:dd.MM.yyyy}";

    // An invoice prefilled from its order (positions at the purchase prices, sum with cents), recorded and booked: the cash box pays it.
    [Fact]
    public async Task AnInvoicePrefilledFromItsOrderIsBookedFromTheCashBox()
    {
        await using var shell = await OpenWithMembersAsync();
        shell.Run([.. Invoice()]);
        Assert.Contains("Bitte eine Bestellung auswählen.", shell.Run("click Rechnung erfassen"));
        var page = shell.Run("ok", PickOrder);
        Assert.Contains("\"26,40\"", page);
        page = shell.Run("click Rechnung erfassen");
        Assert.Contains($"Rechnung 'R{DateTime.Today:yyyyMMdd}-01' wurde angelegt.", page);
        page = shell.Run("ok", "click Rechnung buchen", "Ja, buchen");
        Assert.Contains("wurde gebucht.", page);
        page = shell.Run("ok", "click BtnGetraenkekasse");
        Assert.Contains($"Rechnung R{DateTime.Today:yyyyMMdd}-01", page);
        Assert.Contains("-26,40 €", page);
        Assert.Contains("CvOpenOrders: 0 items", shell.Run("click btn_back"));
        // Managing the invoices: the booked invoice is cancelled, which takes its receipt back out of stock.
        page = shell.Run("click BtnRechnungenVerwalten", "select CvRechnungen 0", "Storno", "Doppelrechnung", "Ja");
        Assert.Contains("Rechnung wurde storniert.", page);
        Assert.Equal(0m, shell.Server.State.Collection("getraenke/lager/bewegungen").Sum(b => (decimal)b["menge"]!));
    }

    // A cash invoice: each row's article is picked by its name, the total follows quantities and prices; its preview shows the supplier.
    [Fact]
    public async Task ACashInvoicesArticlesArePickedByNameAndItsPreviewShowsTheSupplier()
    {
        await using var shell = await OpenGetraenkewartAsync();
        shell.Run(["click BtnArtikel", .. Article("4001", "Brau", "Pils", "1,50"), .. Article("4002", "Quelle", "Wasser", "0,80"), "click Schließen", "click BtnLieferanten",
            "type EntLieferName Brauhaus Süd", "type EntStrasse Hafenweg 3", "type EntPlz 23552", "type EntOrt Lübeck", "click Speichern", "click Schließen", "click BtnRechnungErstellen"]);
        // The second row first: the host types into the first empty field of a placeholder.
        var page = shell.Run("pick Picker#1 Brau • Pils • 0.5", "pick Picker#2 Quelle • Wasser • 0.5", "type Menge#2 12", "type EK (€)#2 0,45", "type Menge#1 24", "type EK (€)#1 0,90",
            "pick PkLieferant Brauhaus Süd • Hafenweg 3 • 23552 Lübeck", "type EnRechnungsnummer BAR-1");
        Assert.Contains("Entry EnRechnungsbetrag: \"27,00\"", page);
        Assert.Contains("Rechnung 'BAR-1' wurde angelegt.", shell.Run("click Rechnung erfassen"));
        var rechnung = Assert.Single(shell.Server.State.Collection("getraenke/rechnungen"));
        Assert.Equal(["1 × 24", "2 × 12"], rechnung["positionen"]!.AsArray().Select(p => $"{p!["getraenke_artikel_id"]} × {p["menge"]}"));
        page = shell.Run("ok", "click Abbrechen", "click BtnRechnungenVerwalten", "select CvRechnungen 0", "Ansehen");
        Assert.Matches(@"Label: Lieferant:\s+Label: Brauhaus Süd • Hafenweg 3 • 23552 Lübeck", page);
        Assert.Contains("Label: Quelle Wasser • 0.5", page);
    }

    // The stock follows the booked receipt, a consumption (a zero quantity refused) and a sale.
    [Fact]
    public async Task TheStockFollowsReceiptsConsumptionAndSales()
    {
        await using var shell = await OpenWithMembersAsync();
        shell.Run([.. Invoice(), PickOrder, "click Rechnung erfassen", "ok", "click Rechnung buchen", "Ja, buchen", "ok", "click btn_back", "click Verbrauch"]);
        var page = shell.Run("click Pils 0.5", "Dienstverbrauch", "type EnMenge 0", "click Speichern");
        Assert.Contains("Bitte eine gültige Menge > 0 eingeben.", page);
        page = shell.Run("ok", "type EnMenge 4", "type EnQuelleLabel Dienst 01/2026", "click Speichern");
        Assert.Contains("Label: 20", page);
        page = shell.Run("click btn_home", "click BtnMitgliederverwaltung", "click Mv_Getraenke", "click + #1", "click Zahlen", "Ja", "ok");
        Assert.Contains("Bestand: 19", page);
        Assert.Contains("Bestand: 12", page);
        Assert.Single(shell.Server.State.Collection("getraenke/verbrauch"));
        // The balance sheet's outflows: the consumption and the sale of Pils.
        page = shell.Run("click btn_home", "click BtnAdmin", "click Getraenkewart", "click BtnGetraenkeBilanz", "pick PkReport Lager – Top Abgänge (lager_top_abgaenge)", "click Laden");
        Assert.Contains("Einträge: 1", page);
        Assert.Contains("Label: 5\n", page);
    }

    // The balance sheet: an empty period is reported, the cash box's journal lists the deposit and withdrawal, its PDF is saved with them.
    [Fact]
    public async Task TheBalanceSheetListsTheCashJournalAndSavesItsPdf()
    {
        await using var shell = await OpenKasseAsync();
        shell.Run("click Einzahlung", "type EnAmount 50", "type EnBem Wechselgeld", "click Speichern", "ok", "click Entnahme", "type EnAmount 12,50", "type EnBem Pfand", "click Speichern", "ok",
            "click btn_back", "click BtnGetraenkeBilanz");
        Assert.Contains("Keine Einträge gefunden.", shell.Run("click Laden"));
        var page = shell.Run("ok", "pick PkReport Kasse – Journal Zeitraum (kasse_journal)", "click Laden");
        Assert.Contains("Einträge: 2", page);
        Assert.Contains("-12,50 €", page);
        Assert.Contains("PDF gespeichert.", shell.Run("click PDF Export"));
        var pdf = File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), $"Getraenke_Bericht_kasse_journal_{DateTime.Now:ddMMyyyy}.pdf"));
        Assert.StartsWith("%PDF", pdf);
        Assert.Contains("Wechselgeld", pdf);
        Assert.Contains("Pfand  -12.50", pdf);
    }

    // The maintenance reset (Getraenkewart Verwaltung): a wrong confirmation word is refused, RESET empties orders and invoices.
    [Fact]
    public async Task TheMaintenanceResetEmptiesOrdersAndInvoices()
    {
        await using var shell = await OpenWithMembersAsync(Order);
        shell.Run("pick PkBesteller Ada Admin", "click Bestellung erstellen", "pick PkTemplateTyp getraenke_bestellung v1 (aktiv)", "click Erstellen", "ok", "click btn_back", "click Getraenkewart Verwaltung");
        string[] reset = ["click Hard-Reset: Bestellungen und Rechnungen leeren", "Weiter", "Ja, ich will das"];
        Assert.Contains("Falsche Eingabe. Reset wurde nicht ausgeführt.", shell.Run([.. reset, "RESTE"]));
        Assert.Single(shell.Server.State.Collection("getraenke/bestellungen"));
        Assert.Contains("Reset durchgeführt.", shell.Run(["ok", .. reset, "RESET"]));
        Assert.Empty(shell.Server.State.Collection("getraenke/bestellungen"));
    }

    // An article's icon: none before an article is picked, a .jpg refused, a PNG stored with the article.
    [Fact]
    public async Task AnArticlesIconIsUploadedAsPng()
    {
        await using var shell = await OpenGetraenkewartAsync();
        var folder = Directory.CreateTempSubdirectory().FullName;
        foreach (var name in new[] { "pils.png", "pils.jpg" }) File.WriteAllText(Path.Combine(folder, name), name);
        shell.Run(["click BtnArtikel", .. Article("4001", "Brau", "Pils", "1,50"), .. Article("4002", "Quelle", "Wasser", "0,80")]);
        Assert.Contains("Bitte zuerst einen Artikel auswählen.", shell.Run("click Icon"));
        Assert.Contains("Bitte eine .png Datei auswählen.", shell.Run("OK", "select Cv 0", "click Icon", Path.Combine(folder, "pils.jpg")));
        Assert.Contains("Icon wurde hochgeladen.", shell.Run("OK", "click Icon", Path.Combine(folder, "pils.png")));
        var artikel = shell.Server.State.Collection("getraenke/artikel").Single(a => a["icon_dateiname"]?.ToString() == "pils.png");
        Assert.Equal(("Pils", Convert.ToBase64String("pils.png"u8.ToArray())), (artikel["getraenke_name"]!.ToString(), artikel["icon_png"]!.ToString()));
    }
}
