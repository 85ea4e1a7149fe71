using Xunit;

namespace FireDB.Tests;

public class ShellBreathingProtectionTests
{
    private static async Task<Shell> AdminAsync(string tile)
    {
        var shell = await Shell.StartAsync();
        shell.Run([.. Shell.Login(), "click BtnAdmin", "click " + tile]);
        return shell;
    }

    // Cylinders, base units, demand valves and masks: a scanned barcode takes the next id and is saved,
    // a second component likewise; the same barcode again and an unknown one are refused; one is changed,
    // moved to the pool and deleted.
    [Theory]
    [InlineData("PA-Flaschen", "flasche", "flaschebarcode", "flasche_zustand", "BtnSetActive")]
    [InlineData("PA-Grundgeräte", "grundgeraet", "grundgeraetbarcode", "grundgeraet_zustand", "BtnSetActive")]
    [InlineData("Lungenautomaten", "lungenautomat", "lungenautomatbarcode", "lungenautomat_zustand", "BtnSetActive")]
    [InlineData("PA Masken", "pamaske", "pa_maskebarcode", "pa_maske_zustand", "BtnPool")]
    public async Task ComponentIsScannedSavedChangedPooledAndDeleted(string tile, string route, string barcodeField, string stateField, string pool)
    {
        await using var shell = await AdminAsync(tile);
        string[] New(string code, string zustand) => ["type EntryScan " + code, "click BtnNew", "type EntryZustand " + zustand, "click BtnEditSave"];
        var page = shell.Run([.. New("B-100", "gut"), "OK", .. New("B-200", "neu"), "OK"]);
        Assert.Contains("EntryId: \"2\"", page);
        var items = shell.Server.State.Collection(route);
        Assert.Equal(["B-100", "B-200"], items.Select(o => (string?)o[barcodeField]));

        page = shell.Run(New("B-100", "doppelt"));
        Assert.Contains("ALERT", page);
        Assert.Contains("409", page);
        shell.Run("OK");
        page = shell.Run("type EntryScan X-999", "click EntryScan");
        Assert.Contains("Nicht gefunden", page);

        shell.Run("OK", "type EntryScan B-100", "click EntryScan", "click BtnEditSave", "type EntryZustand Riss", "click BtnEditSave", "OK");
        Assert.Equal("Riss", (string?)items.Single(o => (string?)o[barcodeField] == "B-100")[stateField]);
        items[0]["zugewiesen_zu"] = "HLF 20";
        page = shell.Run("type EntryScan B-100", "click EntryScan", "click " + pool);
        Assert.Contains("in den Pool verschoben", page);
        Assert.Equal("pool", (string?)items[0]["zugewiesen_zu"]);

        page = shell.Run("OK", "click BtnDelete", "Ja, löschen");
        Assert.Contains("gelöscht", page);
        Assert.Equal(["B-200"], shell.Server.State.Collection(route).Select(o => (string?)o[barcodeField]));
    }
}
