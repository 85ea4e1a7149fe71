using System.Text.Json.Nodes;
using FireDB.Server;
using Xunit;

namespace FireDB.Tests;

public class ShellBreathingProtectionTests
{
    /// <summary>Components already recorded (recording them is the first test's job): each barcode with the next id of its kind.</summary>
    private static void Seed(Shell shell, string route, params string[] barcodes)
    {
        foreach (var code in barcodes)
            FireDB.Server.Collections.Create(shell.Server.State, FireDB.Server.Collections.Info(route),
                new JsonObject { [FireDB.Server.BreathingProtectionRoutes.Barcodes[route]] = code, ["aktiv"] = true, ["zugewiesen_zu"] = "pool" });
    }

    // Cylinders, base units, demand valves and masks: a scanned barcode takes the next id and is saved with its station,
    // a second component likewise; the same barcode again and an unknown one are refused; one is changed,
    // moved to the pool and deleted.
    [Theory]
    [InlineData("PA-Flaschen", "flasche", "flaschebarcode", "flasche_zustand", "BtnSetActive")]
    [InlineData("PA-Grundgeräte", "grundgeraet", "grundgeraetbarcode", "grundgeraet_zustand", "BtnSetActive")]
    [InlineData("Lungenautomaten", "lungenautomat", "lungenautomatbarcode", "lungenautomat_zustand", "BtnSetActive")]
    [InlineData("PA Masken", "pamaske", "pa_maskebarcode", "pa_maske_zustand", "BtnPool")]
    public async Task ComponentIsScannedSavedChangedPooledAndDeleted(string tile, string route, string barcodeField, string stateField, string pool)
    {
        await using var shell = await Shell.StartAsync();
        FireDB.Server.Collections.Create(shell.Server.State, FireDB.Server.Collections.Info("ortswehr"), new JsonObject { ["ortswehr_name"] = "Mitte" });
        shell.Run([.. Shell.Login(), "click BtnAdmin", "click " + tile]);
        string[] New(string code, string zustand) => ["type EntryScan " + code, "click BtnNew", "type EntryZustand " + zustand, "pick PickerOrtswehr Mitte", "click BtnEditSave"];
        var page = shell.Run([.. New("B-100", "gut"), "OK", .. New("B-200", "neu"), "OK"]);
        Assert.Contains("EntryId: \"2\"", page);
        var items = shell.Server.State.Collection(route);
        Assert.Equal(["B-100", "B-200"], items.Select(o => (string?)o[barcodeField]));
        Assert.All(items, o => Assert.Equal(("Mitte", "1"), ((string?)o["ortswehr_name"], o["ortswehr_id"]?.ToString())));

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

    // PA Bauen: a new set takes its barcode; cylinder, base unit and demand valve are scanned and mounted,
    // the cylinder unmounted and another mounted; the set is finalized with its check data and active.
    // Mounting with no cylinder chosen is refused.
    [Fact]
    public async Task BreathingSetIsAssembledUnmountedAndFinalized()
    {
        await using var shell = await Shell.StartAsync();
        Seed(shell, "flasche", "F-1", "F-2");
        Seed(shell, "grundgeraet", "G-1");
        Seed(shell, "lungenautomat", "L-1");
        shell.Run([.. Shell.Login(), "click BtnAdmin", "click PA Bauen", "type PA- oder Komponenten-Barcode scannen PA-1", "click Gerät montieren"]);
        Assert.Contains("Bitte eine Flasche wählen.", shell.Run("click Montieren#1"));

        string[] Mount(string kind, string code, int slot) =>
            ["OK", $"type {kind}-Barcode scannen/eingeben {code}", $"click {kind}-Barcode scannen/eingeben", $"click Montieren#{slot}"];
        var page = shell.Run([.. Mount("Flaschen", "F-1", 1), .. Mount("Grundgerät", "G-1", 2), .. Mount("Lungenautomat", "L-1", 3)]);
        Assert.Contains("Lungenautomat vorgemerkt", page);
        var set = shell.Server.State.Collection("pa_geraet").Single();
        Assert.Equal(("PA-1", "1", "1", "1"), ((string?)set["pageraetbarcode"], (string?)set["flasche_id"], (string?)set["grundgeraet_id"], (string?)set["lungenautomat_id"]));

        Assert.Contains("Flasche demontiert.", shell.Run("OK", "click Demontieren#1"));
        Assert.Null((string?)shell.Server.State.Collection("pa_geraet").Single()["flasche_id"]);
        page = shell.Run([.. Mount("Flaschen", "F-2", 1), "OK", "click Speichern", "click Bestätigen"]);
        Assert.Contains("PA-Konfiguration wurde gespeichert.", page);
        set = shell.Server.State.Collection("pa_geraet").Single();
        Assert.Equal(("2", "1", "1", "admin", "true"), ((string?)set["flasche_id"], (string?)set["grundgeraet_id"], (string?)set["lungenautomat_id"], (string?)set["pag_lastchecker"], set["aktiv"]?.ToJsonString()));
    }

    // Fahrzeug-Zuweisung: sets and masks in the pool are tapped onto the vehicle's places, one set
    // goes back to the pool; opened again, the vehicle shows what it holds.
    [Fact]
    public async Task SetsAndMasksAreAssignedToAVehicleAndShownPerVehicle()
    {
        await using var shell = await Shell.StartAsync();
        var vehicle = FireDB.Server.Collections.Create(shell.Server.State, FireDB.Server.Collections.Info("fahrzeug"), new JsonObject
        {
            ["fahrzeug_typ"] = "HLF 20", ["fahrzeug_kennung"] = "1-46-1", ["pa_geraete_kabine_plaetze"] = 2, ["pa_geraete_reserve_plaetze"] = 1, ["pa_masken_plaetze"] = 1,
        });
        Seed(shell, "pa_geraet", "PA-1", "PA-2", "PA-3");
        Seed(shell, "pamaske", "M-1");
        shell.Run([.. Shell.Login(), "click BtnAdmin", "click Fahrzeug-Zuweisung", "click PA-2", "click PA-3", "click PA-1", "click PA-3", "click PA-Masken", "click M-1"]);
        string?[] Held(string route) => [.. shell.Server.State.Collection(route).Select(o => (string?)o["zugewiesen_zu"] == (string?)vehicle["fahrzeug_id"] ? (string?)o[FireDB.Server.BreathingProtectionRoutes.Barcodes[route]] : null).OfType<string>()];
        Assert.Equal(["PA-1", "PA-2"], Held("pa_geraet"));
        Assert.Equal(["M-1"], Held("pamaske"));
        Assert.Equal("pool", (string?)shell.Server.State.Collection("pa_geraet")[2]["zugewiesen_zu"]);

        var page = shell.Run("click btn_back", "click Fahrzeug-Zuweisung");
        Assert.Contains("Label: HLF 20\nLabel: PA-1\nLabel: PA-2\nLabel: frei\n", page);
        Assert.Contains("Label: PA-3", page[page.IndexOf("Verfügbar")..]);
    }

    // Atemschutz: with none chosen the view refuses; the incident or duty is found, a set and a mask are
    // picked (once forgotten, which the popup refuses) and the use is recorded for the wearer with the
    // found number and the parts the set holds.
    [Theory]
    [InlineData("Einsatz suchen", "Btn_PAGzuweisenEinsatz", "einsatz", "einsatznummer", "einsatzstartdatum", "Kein Einsatz ausgewählt.")]
    [InlineData("Dienst suchen", "Btn_PAzuweisen_Dienst", "dienst", "dienstnummer", "dienststartdatum", "Kein Dienst ausgewählt.")]
    public async Task UseIsRecordedForTheFoundIncidentOrDuty(string search, string assign, string route, string numberField, string dateField, string refusal)
    {
        await using var shell = await Shell.StartAsync();
        Assert.Contains(refusal, shell.Run([.. Shell.Login(), "click BtnAtemschutz", "click " + assign]));
        foreach (var (number, day) in new[] { ("N-001", "2026-12-01T10:00:00"), ("N-002", "2026-12-10T10:00:00") })
            FireDB.Server.Collections.Create(shell.Server.State, FireDB.Server.Collections.Info(route), new JsonObject { [numberField] = number, [dateField] = day });
        Seed(shell, "pa_geraet", "PA-1", "PA-2");
        shell.Server.State.Collection("pa_geraet")[1]["flasche_id"] = "7";
        Seed(shell, "pamaske", "M-1");

        var page = shell.Run("OK", "click " + search, "select CollectionView_EinsatzSuche 1", "click " + assign, "pick PickerGeraet 2 • PA-2", "click BtnOk");
        Assert.Contains("Bitte Gerät und Maske wählen.", page);
        page = shell.Run("OK", "pick PickerMaske 1 • M-1", "click BtnOk");
        Assert.Contains("Nutzung gespeichert.", page);
        var use = shell.Server.State.Collection("nutzung_pa_geraet").Single();
        Assert.Equal(("N-001", 2, 1, 7, "admin"), ((string?)use[numberField], (int?)use["pageraet_id"], (int?)use["pa_maske_id"], (int?)use["flaschen_id"], (string?)use["mitgliednachname"]));
    }

    // PA Doku: the usage history shows the newest uses up to the chosen count, and the export writes
    // them into an XLSX file.
    [Fact]
    public async Task UsageHistoryIsLimitedAndExportedAsXlsx()
    {
        await using var shell = await Shell.StartAsync();
        for (int i = 1; i <= 6; i++)
            FireDB.Server.Collections.Create(shell.Server.State, FireDB.Server.Collections.Info("nutzung_pa_geraet"), new JsonObject
            {
                ["einsatznummer"] = $"E-{i}", ["mitgliednachname"] = "Muster", ["mitgliedvorname"] = "Anna", ["pageraet_id"] = i, ["pa_maske_id"] = 1, ["created_at"] = new DateTime(2026, 12, i, 8, 0, 0, DateTimeKind.Utc),
            });
        var page = shell.Run([.. Shell.Login(), "click BtnAdmin", "click PA Doku"]);
        Assert.Contains("letzte 5 Nutzungen", page);
        Assert.Contains("#6 • 06.12.2026", page);
        Assert.Contains("Mitglied: Muster, Anna", page);
        Assert.DoesNotContain("#1 •", page);
        Assert.Contains("Einsatz: E-1", shell.Run("pick PickerHistoryLimit 10"));

        page = shell.Run("click Export (Excel)");
        Assert.Contains("Export erfolgreich", page);
        var file = page.Split('\n').Select(l => l.Trim()).Single(l => l.EndsWith(".xlsx"));
        shell.Run("Schließen");
        using var xlsx = System.IO.Compression.ZipFile.OpenRead(file);
        var sheet = new StreamReader(xlsx.GetEntry("xl/worksheets/sheet1.xml")!.Open()).ReadToEnd();
        Assert.Equal(6, System.Text.RegularExpressions.Regex.Matches(sheet, "<t>Muster</t>").Count);
        Assert.Contains("<t>E-6</t>", sheet);
    }

    // PA Bauen's search: the sets are listed with their state; one on a vehicle goes back to the
    // pool and another is deleted.
    [Fact]
    public async Task SetsAreFoundMovedToThePoolAndDeleted()
    {
        await using var shell = await Shell.StartAsync();
        var vehicle = FireDB.Server.Collections.Create(shell.Server.State, FireDB.Server.Collections.Info("fahrzeug"), new JsonObject { ["fahrzeug_typ"] = "HLF 20" });
        Seed(shell, "pa_geraet", "PA-1", "PA-2");
        var sets = shell.Server.State.Collection("pa_geraet");
        sets[0]["zugewiesen_zu"] = (string?)vehicle["fahrzeug_id"];
        var page = shell.Run([.. Shell.Login(), "click BtnAdmin", "click PA Bauen", "click Suchen"]);
        Assert.Contains("Label: PA-2\n    Label:   •  Nächster Check:   •  Standort: \n    Label: Unvollständig", page);

        Assert.Contains("PA-Gerät 1 wurde dem Pool zugewiesen.", shell.Run("click Pool#1"));
        Assert.Equal("pool", (string?)sets[0]["zugewiesen_zu"]);
        page = shell.Run("OK", "click Löschen#2", "Ja, löschen");
        Assert.DoesNotContain("PA-2", page);
        Assert.Equal(["PA-1"], shell.Server.State.Collection("pa_geraet").Select(o => (string?)o["pageraetbarcode"]));
    }

    // PA Masken: a mask that a recorded use names is marked used up instead of deleted; saved again it is
    // active and keeps its place.
    [Fact]
    public async Task UsedMaskIsMarkedUsedUpAndActivatedAgain()
    {
        await using var shell = await Shell.StartAsync();
        Seed(shell, "pamaske", "M-1");
        FireDB.Server.Collections.Create(shell.Server.State, FireDB.Server.Collections.Info("nutzung_pa_geraet"), new JsonObject { ["pageraet_id"] = 1, ["pa_maske_id"] = 1 });
        var page = shell.Run([.. Shell.Login(), "click BtnAdmin", "click PA Masken", "type EntryScan M-1", "click EntryScan", "click BtnDelete", "Ja, löschen"]);
        Assert.Contains("als verbraucht markiert", page);
        var mask = shell.Server.State.Collection("pamaske").Single();
        Assert.Equal("false", mask["aktiv"]?.ToJsonString());

        page = shell.Run("OK", "type EntryScan M-1", "click EntryScan", "click BtnEditSave", "click BtnEditSave");
        Assert.Contains("PA-Maskendaten wurden gespeichert.", page);
        Assert.Equal(("true", "pool"), (shell.Server.State.Collection("pamaske").Single()["aktiv"]?.ToJsonString(), (string?)shell.Server.State.Collection("pamaske").Single()["zugewiesen_zu"]));
    }

    // A vehicle's breathing-apparatus places (Fahrzeuge, pane 3): refused before the vehicle is saved; counted up and down, saved with the vehicle.
    [Fact]
    public async Task AVehiclesBreathingApparatusPlacesAreCountedAndSaved()
    {
        await using var shell = await Shell.StartAsync();
        Collections.Create(shell.Server.State, Collections.Info("ortswehr"), new JsonObject { ["ortswehr_name"] = "Nord" });
        shell.Run([.. Shell.Login(), "click BtnAdmin", "click Fahrzeuge"]);
        Assert.Contains("Bitte zuerst ein Fahrzeug auswählen oder speichern.", shell.Run("click Tab3", "click Atemschutz Plätze"));
        shell.Run("OK", "click Tab1", "type Fahrzeug_Typ_field HLF20", "type Fahrzeug_Kennung_field 1-46-1", "pick Fahrzeug_Ortswehr_field Nord",
            "click Tab3", "click BtnFahrzeug_Anlegen_inDB", "OK");
        var page = shell.Run("click Atemschutz Plätze", "click +#1", "click +#1", "click +#1", "click -#1", "click +#3", "click +#4", "click +#4");
        Assert.Contains("Label: 2\n", page);
        Assert.Contains("Geändert: HLF20 1-46-1", shell.Run("click Speichern"));
        var fahrzeug = Assert.Single(shell.Server.State.Collection("fahrzeug"));
        Assert.Equal(["2", "0", "1", "2"], new[] { "pa_geraete_kabine_plaetze", "pa_geraete_reserve_plaetze", "pa_flaschen_plaetze", "pa_masken_plaetze" }.Select(f => Json.Text(fahrzeug[f])));
        Assert.Contains("Label: 2\n", shell.Run("OK", "click Atemschutz Plätze"));
    }
}
