/*
 * Logs in as the admin through the running server and host, opens each admin tile in turn and
 * checks that its view shows a marker for loaded data without an alert or an unhandled exception.
 * It then closes the view and checks that the admin grid shows again.
 */
using Xunit;

namespace FireDB.Tests;

public class ShellAdminTests
{
    // Each tile of the admin grid opens its view with what it loads from the server (no failed-load
    // alert, no unhandled exception); btn_back (the host's back for a second window) returns to the admin grid.
    [Theory]
    [InlineData("Schutzkleidung", "LblBestandCount: (0 Items)")]
    [InlineData("Dienstkleidung", "SbBestandSearch")]
    [InlineData("Kleidung Zuweisen", "Pool – Ausrüstung / Dienstkleidung / Uniform")]
    [InlineData("Verbrauch", "CvArtikel: 0 items")]
    [InlineData("Mitgliedergruppen", "Verteilergruppen verwalten")]
    [InlineData("PA-Flaschen", "EntryScan")]
    [InlineData("Fahrzeuge", "FireBuddy_PendingDevices_Picker")]
    [InlineData("KoAtEx per Einsatz", "LblStatus: 0 Einsätze")]
    [InlineData("Getraenkewart", "CvOpenOrders: 0 items")]
    [InlineData("Einsatzmedien", "StatusLabel: 0 Medien geladen.")]
    [InlineData("Presseberichte", "StatusLabel: 0 Presseberichte gefunden.")]
    [InlineData("Gebäudepläne", "0 Gebaeudeplaene geladen.")]
    [InlineData("Taktik-Zeichen Editor", "CvSaved: 0 items")]
    [InlineData("Zugriffsberechtigungen", "QUAVIVEL Scope-Modus: Disabled")]
    [InlineData("Schichtplan", "ShiftPlanning_Status: Noch kein Kalender vorhanden.", "back")]
    [InlineData("Alarm- und Ausrückeordnung", "Picker AAO_Selector: (none)", "back")]
    public async Task EachAdminTileOpensItsViewAndBackReturnsToTheGrid(string tile, string mark, string close = "click btn_back")
    {
        // StartAsync stores the server address first, so the program opens at the start page
        // rather than in a first-run setup.
        await using var shell = await Shell.StartAsync();
        // These are the same lines that Shell.Login returns, followed by opening the admin grid.
        shell.Run("click Btn_Login", $"type Username_entry {Shell.AdminUser}", $"type rfid_entry {Shell.AdminPassword}", "click Login_Main", "click BtnAdmin");

        var page = shell.Run("click " + tile);
        Assert.Contains(mark, page);
        Assert.DoesNotContain("unhandled exception", page);
        // "ALERT" in the printed page marks a shown alert, such as a failed load.
        Assert.DoesNotContain("ALERT", page);

        // Schichtplan and Alarm- und Ausrückeordnung close with "back" instead of btn_back.
        page = shell.Run(close);
        Assert.DoesNotContain(mark, page);
        // Admin_AAO_Open is printed only on the admin grid, so finding it proves the return.
        Assert.Contains("Admin_AAO_Open", page);
    }
}
