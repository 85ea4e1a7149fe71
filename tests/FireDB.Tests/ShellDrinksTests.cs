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

    private static string[] Article(string barcode, string marke, string name, string vk) =>
        [$"type EntBarcode {barcode}", $"type EntMarke {marke}", $"type EntName {name}", "type EntGroesse 0.5", $"type EntVk {vk}", "click Speichern"];

    // Articles and suppliers: two of each are created, a missing required field is refused, one is changed, one deleted.
    [Fact]
    public async Task ArticlesAndSuppliersAreCreatedChangedAndDeleted()
    {
        await using var shell = await OpenGetraenkewartAsync();
        shell.Run(["click BtnArtikel", .. Article("4001", "Brau", "Pils", "1.50"), "type EntBarcode 4002", "type EntMarke Quelle", "type EntName Wasser", "type EntVk 0.80"]);
        var page = shell.Run("click Speichern");
        Assert.Contains("Bitte Barcode/Marke/Name/Größe ausfüllen.", page);
        page = shell.Run("ok", "type EntGroesse 0.7", "click Speichern", "select Cv 0", "type EntVk 1.70", "click Speichern", "select Cv 1", "click Löschen", "Löschen");
        Assert.Contains("List Cv: 1 items", page);
        var artikel = Assert.Single(shell.Server.State.Collection("getraenke/artikel"));
        Assert.Equal(("Pils", "1.70"), (artikel["getraenke_name"]!.ToString(), artikel["getraenke_vkpreis"]!.ToJsonString()));

        page = shell.Run("click Schließen", "click BtnLieferanten", "type EntLieferName Getränke Nord", "click Speichern");
        Assert.Contains("Ort ist Pflicht.", page);
        page = shell.Run("ok", "type EntOrt Kiel", "click Speichern", "type EntLieferName Brauhaus", "type EntOrt Lübeck", "click Speichern",
            "select CvLieferanten 0", "type EntOrt Hamburg", "click Speichern", "select CvLieferanten 1", "click Löschen", "Löschen");
        Assert.Contains("List CvLieferanten: 1 items", page);
        var lieferant = Assert.Single(shell.Server.State.Collection("getraenke/lieferanten"));
        Assert.Equal("Hamburg", lieferant["getraenke_lieferort"]!.ToString());
    }
}
