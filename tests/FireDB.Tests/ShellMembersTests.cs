using System.Net.Http.Json;
using System.Text.Json.Nodes;
using FireDB.Server;
using Xunit;

namespace FireDB.Tests;

/// <summary>The members and organisation jobs, run from the start through the host as the admin.</summary>
public class ShellMembersTests
{
    private const string Search = "type Mitglied suchen nach Name, Personalnummer oder Ort ";

    private static async Task<Shell> OpenAsync(string tile)
    {
        var shell = await Shell.StartAsync();
        shell.Run([.. Shell.Login(), "click BtnAdmin", "click " + tile]);
        return shell;
    }

    private static List<JsonObject> Stored(Shell shell, string route)
    {
        lock (shell.Server.State.Gate) return shell.Server.State.Collection(route).Select(o => (JsonObject)o.DeepClone()).ToList();
    }

    [Fact]
    public async Task RecordsFindsChangesAndRemovesMembers()
    {
        await using var shell = await OpenAsync("Mitglieder");
        var page = shell.Run("click Neues Mitglied", "type Nachname Meier", "type Vorname Anna", "type Personalnummer 4711", "click Speichern");
        Assert.Contains("Mitglied wurde gespeichert.", page);
        // The required Vorname left empty: the server refuses, the form shows why.
        page = shell.Run("OK", "click Neues Mitglied", "type Nachname Schulz", "click Speichern");
        Assert.Contains("422 Unprocessable Entity | Body: {\"detail\":\"Pflichtfeld fehlt: VORNAME\"}", page);
        shell.Run("OK", "type Vorname Bernd", "click Speichern", "OK");
        Assert.Equal(2, Stored(shell, "mitglied-quavivel").Count);

        page = shell.Run(Search + "4711", "click Mitglied auswählen");
        Assert.Contains("List: 1 items", page);
        page = shell.Run("select List 0", "Bearbeiten", "type Vorname Annika", "click Speichern", "OK");
        Assert.Contains("Label: Annika Meier", page);

        page = shell.Run(Search + "Schulz", "click Mitglied auswählen", "select List 0", "Löschen", "Ja");
        Assert.Contains("List: 0 items", page);
        var left = Assert.Single(Stored(shell, "mitglied-quavivel"));
        Assert.Equal("Annika", Json.Field(left, "VORNAME"));
        Assert.Equal("4711", Json.Field(left, "PERS_NR"));
    }

    [Fact]
    public async Task EnrolsACardAtTheReaderAndTheMemberLogsInWithIt()
    {
        await using var shell = await OpenAsync("Mitglieder");
        shell.Run("click Neues Mitglied", "type Nachname Meier", "type Vorname Anna", "click FireDB", "click RFID einlesen");
        var page = await ScanUntilAsync(shell, "04aa55ee", "RFID empfangen: 04AA55EE");
        Assert.Contains("Entry: \"04AA55EE\" (RFID-Tag UID)", page);
        shell.Run("click Speichern", "OK");
        Assert.Equal("04AA55EE", Json.Field(Assert.Single(Stored(shell, "mitglied-quavivel")), "RFID_UID"));

        Assert.Contains("Warte auf RFID", shell.Run("click Btn_Login", "Ja"));
        await ScanUntilAsync(shell, "04AA55EE", "LoginStatusLabel: Willkommen, Anna Meier (Mitglied)!");
    }

    /// <summary>Presents the card at the reader stand-in until the page shows <paramref name="mark"/> (the app's socket may still connect).</summary>
    private static async Task<string> ScanUntilAsync(Shell shell, string uid, string mark)
    {
        using var reader = new HttpClient { BaseAddress = new Uri(Shell.ServerAddress) };
        var page = "";
        for (int i = 0; i < 50 && !page.Contains(mark); i++, await Task.Delay(200))
        {
            await reader.PostAsJsonAsync("rfid/reader/scan", new { uid });
            page = shell.Run("show");
        }
        Assert.Contains(mark, page);
        return page;
    }
}
