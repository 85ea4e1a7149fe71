using Xunit;

namespace FireDB.Tests;

public class ShellIncidentsTests
{
    private static string[] Open(params string[] tiles) => [.. Shell.Login(), "click BtnAdmin", .. tiles.Select(t => "click " + t)];

    private static string Stored(Shell shell, string route, string field)
    {
        lock (shell.Server.State.Gate)
            return string.Join(",", shell.Server.State.Collection(route).Select(o => o[field]?.ToString()));
    }

    // Admin "Einsätze": the form refuses a missing commander, then creates two incidents, finds the
    // first through the search, changes and saves it, and deletes it there.
    [Fact]
    public async Task IncidentIsCreatedFoundChangedAndDeleted()
    {
        await using var shell = await Shell.StartAsync();
        shell.Run(Open("Einsätze"));
        var page = shell.Run("type Einsatznummer_field E-1", "type EinsatzStartDatum_field 2026-12-01", "type EinsatzStartUhrzeit_field 10:15",
            "type Schadenart_field Brand", "type EinsatzortStrasse_field Hauptstr. 1", "type EinsatzortPLZ_field 12345",
            "type EinsatzortOrt_field Musterstadt", "pick Alarmierungsart_field Vollalarm", "click Tab3", "click BtnEinsatz_Anlegen_inDB");
        Assert.Contains("Einsatznummer und Einsatzleiter sind Pflichtfelder.", page);
        page = shell.Run("OK", "click Tab1", "type Einsatzleiter_field Meier", "click Tab3", "click BtnEinsatz_Anlegen_inDB");
        Assert.Contains("Angelegt: Einsatznummer E-1 Brand", page);
        shell.Run("OK", "click BtnEinsatz_FelderLeeren", "click Tab1", "type Einsatznummer_field E-2", "type Schadenart_field THL",
            "type Einsatzleiter_field Schulz", "click Tab3", "click BtnEinsatz_Anlegen_inDB", "OK");
        Assert.Equal("E-1,E-2", Stored(shell, "einsatz", "einsatznummer"));
        Assert.Equal("12345", Stored(shell, "einsatz", "einsatzpostleitzahl").Split(',')[0]);

        page = shell.Run("click BtnEinsatzSuchePopup");
        Assert.Contains("CollectionView_EinsatzSuche: 2 items", page);
        page = shell.Run("select CollectionView_EinsatzSuche 0", "Bearbeiten", "click Tab1");
        Assert.Contains("Einsatzleiter_field: \"Meier\"", page);
        page = shell.Run("type Schadenart_field Grossbrand", "click Tab3", "click BtnEinsatz_Anlegen_inDB");
        Assert.Contains("Geändert: Einsatznummer E-1 Grossbrand", page);
        Assert.Equal("Grossbrand,THL", Stored(shell, "einsatz", "einsatzschadenart"));

        page = shell.Run("OK", "click BtnEinsatzSuchePopup", "select CollectionView_EinsatzSuche 0", "Löschen", "Ja");
        Assert.Contains("Einsatz gelöscht.", page);
        Assert.Contains("CollectionView_EinsatzSuche: 1 items", shell.Run("OK"));
        Assert.Equal("E-2", Stored(shell, "einsatz", "einsatznummer"));
    }
}
