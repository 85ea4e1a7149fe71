/*
 * Integration tests that drive the vehicle administration screens by scripted commands and check
 * both what the UI shows and what the server stores. Each test starts its own Shell and seeds
 * records straight into the server's state with Collections.Create. It then runs text commands
 * (click, type, pick, select, check, plus dialog answers such as "OK", "yes" or a menu entry) and
 * asserts on the page text that Run returns. It also reads back the records the server holds under
 * a route through Held. OpenVehiclesAsync brings most tests to the vehicle form, and CreateVehicle
 * supplies the command sequence that fills and saves it. The order of commands matters, because an
 * open alert or prompt must be answered before the next command reaches the page.
 */
using System.Text.Json.Nodes;
using FireDB.Server;
using Xunit;

namespace FireDB.Tests;

public class ShellVehiclesTests
{
    /// <summary>Starts with two stations on the server, logs in and opens the admin tile "Fahrzeuge".</summary>
    private static async Task<Shell> OpenVehiclesAsync()
    {
        // Nord and Sued are seeded in this order, and the edit test expects Sued to be stored as
        // ortswehr_id "2", so this order fixes their ids.
        var shell = await Shell.StartAsync();
        foreach (var name in new[] { "Nord", "Sued" })
            Collections.Create(shell.Server.State, Collections.Info("ortswehr"), new JsonObject { ["ortswehr_name"] = name });
        // The login commands are spread in front of the navigation, so one Run both logs in and
        // opens the tile.
        shell.Run([.. Shell.Login(), "click BtnAdmin", "click Fahrzeuge"]);
        return shell;
    }

    /// <summary>
    /// Only builds the command list and runs nothing. Type, Kennung and station are filled on Tab1
    /// and the save button is clicked on Tab3. The success alert stays open, so callers append "OK"
    /// before any further command.
    /// </summary>
    private static string[] CreateVehicle(string typ, string kennung, string station) =>
        ["click Tab1", $"type Fahrzeug_Typ_field {typ}", $"type Fahrzeug_Kennung_field {kennung}", $"pick Fahrzeug_Ortswehr_field {station}",
         "click Tab3", "click BtnFahrzeug_Anlegen_inDB"];

    /// <summary>
    /// The live list the server holds under the route, so tests can check what was stored
    /// independently of what the UI shows.
    /// </summary>
    private static List<JsonObject> Held(Shell shell, string route) => shell.Server.State.Collection(route);

    [Fact]
    public async Task AVehicleIsCreatedFoundChangedDeactivatedAndDeleted()
    {
        // await using disposes the shell when the test ends, so each test gets a fresh server
        // state.
        await using var shell = await OpenVehiclesAsync();
        // Only Kennung is filled, so the save is refused because Typ is missing, and nothing is
        // stored.
        var page = shell.Run("type Fahrzeug_Kennung_field 1-46-1", "click Tab3", "click BtnFahrzeug_Anlegen_inDB");
        Assert.Contains("Typ und Kennung sind Pflichtfelder.", page);
        // The refusal alert is answered with OK before the form can be used again.
        shell.Run("OK", "click Tab1", "type Fahrzeug_Kennzeichen_field AB-C-112");

        Assert.Contains("Angelegt: HLF20 1-46-1", shell.Run(CreateVehicle("HLF20", "1-46-1", "Nord")));
        // Emptying the form between the two saves lets the second one start from blank fields.
        shell.Run("OK", "click BtnFahrzeug_FelderLeeren");
        Assert.Contains("Angelegt: TLF3000 1-23-1", shell.Run(CreateVehicle("TLF3000", "1-23-1", "Sued")));
        // Two saves with distinct Kennungen give exactly two stored vehicles.
        Assert.Equal(2, Held(shell, "fahrzeug").Count);

        page = shell.Run("OK", "click BtnFahrzeugSuchePopup");
        Assert.Contains("List CollectionView_FahrzeugSuche: 2 items", page);
        // Row 0 is the HLF, which is the vehicle asserted as changed below; "Bearbeiten" answers
        // the action menu and loads it into the form.
        shell.Run("select CollectionView_FahrzeugSuche 0", "Bearbeiten", "click Tab1");
        // The check command toggles the switch. The stored fahrzeug_aktiv of false shows that it
        // was on after loading.
        page = shell.Run("type Fahrzeug_Kennzeichen_field AB-C-113", "pick Fahrzeug_Ortswehr_field Sued", "check Fahrzeug_Aktiv_switch",
            "click Tab3", "click BtnFahrzeug_Anlegen_inDB");
        Assert.Contains("Geändert: HLF20 1-46-1", page);
        var hlf = Held(shell, "fahrzeug").Single(f => Json.Text(f["fahrzeug_kennung"]) == "1-46-1");
        // Sued, the second seeded station, comes out as ortswehr_id "2".
        Assert.Equal(("AB-C-113", "2", "false"), (Json.Text(hlf["fahrzeug_kennzeichen"]), Json.Text(hlf["ortswehr_id"]), Json.Text(hlf["fahrzeug_aktiv"])));

        // Row 1 is the TLF; "Löschen" picks the action and "yes" confirms it.
        page = shell.Run("OK", "click BtnFahrzeugSuchePopup", "select CollectionView_FahrzeugSuche 1", "Löschen", "yes");
        Assert.Contains("Fahrzeug gelöscht.", page);
        page = shell.Run("OK");
        Assert.Contains("List CollectionView_FahrzeugSuche: 1 items", page);
        // Only the HLF is left on the server.
        Assert.Equal("1-46-1", Json.Text(Held(shell, "fahrzeug").Single()["fahrzeug_kennung"]));
    }

    [Fact]
    public async Task TheLogbookTakesTripsCancelsAndCorrectsThemAndExportsThePdf()
    {
        await using var shell = await OpenVehiclesAsync();
        // Tab2 holds the logbook of the vehicle that was just saved.
        shell.Run([.. CreateVehicle("HLF20", "1-46-1", "Nord"), "OK", "click Tab2"]);

        // Checking the external driver box allows a typed driver name instead of a picked member.
        // Kilometres 100 to 120 give the first trip.
        shell.Run("click BtnFahrtenbuchNeu", "check CbExternerFahrer", "type EntFahrer Max Muster", "type EntKmBeginn 100", "type EntKmEnde 120",
            "pick PkZweck Werkstattfahrt", "type EntFahrtziel Werkstatt Nord", "click Speichern", "OK");
        // The next trip starts where the last one ended; an end below the start is refused.
        var page = shell.Run("click BtnFahrtenbuchNeu");
        // The prefilled start of 120 is the previous trip's end.
        Assert.Contains("Entry EntKmBeginn: \"120\"", page);
        // An end of 90 is below the start of 120, so the save is refused.
        page = shell.Run("check CbExternerFahrer", "type EntFahrer Erika Muster", "type EntKmEnde 90", "click Speichern");
        Assert.Contains("Kilometerstand Fahrtende darf nicht kleiner als Fahrtbeginn sein.", page);
        // With the end of 155 the save goes through, since 155 is not below 120.
        page = shell.Run("OK", "type EntKmEnde 155", "click Speichern", "OK");
        Assert.Contains("LblJournalStatus: 2 Einträge", page);
        // Driven kilometres are end minus start in storage order: 120 − 100 = 20 and 155 − 120 =
        // 35.
        Assert.Equal([20, 35], Held(shell, "fahrtenbuch").Select(e => (int)e["gefahrene_kilometer"]!));
        // Picking the vehicle again in the search popup reloads its trips once: each shows once.
        page = shell.Run("click BtnFahrzeug_FelderLeeren", "click BtnFahrzeugSuchePopup", "select CollectionView_FahrzeugSuche 0", "Bearbeiten");
        // Still 2 and not 4, which shows that reloading does not add the trips again.
        Assert.Contains("LblJournalStatus: 2 Einträge", page);

        // Cancel the older trip: it leaves the list, and stays on the server as cancelled.
        page = shell.Run("select CvJournal 1", "Stornieren", "Tippfehler");
        Assert.Contains("LblJournalStatus: 1 Einträge", page);
        // Exactly one stored entry is flagged cancelled, and it carries the typed reason.
        Assert.Equal("Tippfehler", Json.Text(Held(shell, "fahrtenbuch").Single(e => Json.Text(e["is_storniert"]) == "true")["storno_grund"]));

        // Correct the other: the entry is replaced by a new one pointing back to it.
        page = shell.Run("select CvJournal 0", "Korrigieren", "type EntKmEnde 150", "click Korrektur speichern");
        Assert.Contains("LblJournalStatus: 1 Einträge", page);
        var entries = Held(shell, "fahrtenbuch");
        // The correction is the only entry with a back reference. The entry it points to is the
        // replaced one and must be cancelled.
        var corrected = entries.Single(e => Json.Text(e["korrektur_von_eintrag_id"]) is not null);
        Assert.Equal((30, "true"), ((int)corrected["gefahrene_kilometer"]!, Json.Text(entries.Single(e => Json.Text(e["eintrag_id"]) == Json.Text(corrected["korrektur_von_eintrag_id"]))["is_storniert"])));

        page = shell.Run("click BtnFahrtenbuchExport");
        // The export reports the written file's path on its own line in the page, and the first
        // trimmed line ending in .pdf is taken.
        var path = page.Split('\n').Select(l => l.Trim()).First(l => l.EndsWith(".pdf"));
        // Latin1 maps each byte to one char, so the raw PDF bytes can be searched as text without
        // decoding errors.
        var pdf = System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(path));
        Assert.StartsWith("%PDF", pdf);
        Assert.Contains("Erika Muster", pdf);
        // This export leaves the cancelled entry's reason out, unlike the drivers' hub export
        // below.
        Assert.DoesNotContain("Tippfehler", pdf);
        File.Delete(path);

        // The drivers' hub opens the same logbook; its export keeps the cancelled entries.
        page = shell.Run("OK", "click BtnMitgliederverwaltung", "click Mv_Maschinisten", "click BtnFahrtenbuch", "click BtnFahrzeugAuswaehlen",
            "select CollectionView_FahrzeugSuche 0", "Bearbeiten", "click BtnExportPdf");
        // The path is read the same way as for the first export.
        path = page.Split('\n').Select(l => l.Trim()).First(l => l.EndsWith(".pdf"));
        Assert.Contains("STORNIERT: Tippfehler", System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(path)));
        File.Delete(path);
    }

    [Fact]
    public async Task DrivingPermissionsAreGrantedAndWithdrawnPerVehicle()
    {
        await using var shell = await OpenVehiclesAsync();
        // Three members are seeded, and their ids are kept in the order Anna, Bernd, Carla.
        var members = new[] { "Anna Becker", "Bernd Adler", "Carla Zander" }.Select(n => Collections.Create(shell.Server.State, Collections.Info("mitglied-quavivel"),
            new JsonObject { ["vorname"] = n.Split(' ')[0], ["nachname"] = n.Split(' ')[1] })).ToList();
        // Assigning drivers is refused while the form holds no saved vehicle.
        Assert.Contains("Bitte zuerst ein Fahrzeug auswählen oder speichern.", shell.Run("click Tab3", "click Maschinisten einweisen"));
        shell.Run(["OK", .. CreateVehicle("HLF20", "1-46-1", "Nord"), "OK"]);

        // Each "select CvLeft 0" moves the current first row, so two members move. The stored
        // order, Bernd Adler then Anna Becker, matches sorting by surname, and Carla Zander stays
        // behind.
        var page = shell.Run("click Maschinisten einweisen", "select CvLeft 0", "select CvLeft 0", "click Speichern");
        Assert.Contains("Maschinisten eingewiesen: 2", page);
        var vehicleId = Json.Text(Held(shell, "fahrzeug").Single()["fahrzeug_id"]);
        // Lists the member ids assigned to this vehicle, in stored order.
        string?[] Drivers() => Held(shell, "fahrzeug-maschinisten").Where(d => Json.Text(d["fahrzeug_id"]) == vehicleId).Select(d => Json.Text(d["mitglied_id"])).ToArray();
        Assert.Equal(new[] { members[1], members[0] }.Select(m => Json.Text(m["mitglied_id"])), Drivers());

        page = shell.Run("OK", "click Maschinisten einweisen");
        // Reopening the dialog shows both assigned members on the right side.
        Assert.Contains("List CvRight: 2 items", page);
        // Row 0 on the right is Bernd, so removing it leaves only Anna (members[0]).
        page = shell.Run("select CvRight 0", "click Speichern");
        Assert.Contains("Maschinisten eingewiesen: 1", page);
        Assert.Equal([Json.Text(members[0]["mitglied_id"])], Drivers());
    }

    [Fact]
    public async Task AWaitingFireBuddyDeviceIsAssignedReplacedAndReleased()
    {
        await using var shell = await OpenVehiclesAsync();
        // Two devices are waiting, each with its client id and the status pending.
        foreach (var (device, client) in new[] { ("FB-1", "handy-a"), ("FB-2", "handy-b") })
            Collections.Create(shell.Server.State, Collections.Info("api/v1/mobile/firebuddy/device/pending"), new JsonObject { ["deviceId"] = device, ["clientId"] = client, ["status"] = "pending" });
        // Registering a device is refused while no vehicle is loaded.
        Assert.Contains("Bitte zuerst ein Fahrzeug auswaehlen oder speichern.", shell.Run("click BtnFireBuddyRegistrieren"));
        shell.Run(["OK", .. CreateVehicle("HLF20", "1-46-1", "Nord"), "OK", "click Tab1"]);

        // The refresh loads the waiting devices, but registering without a picked device is
        // refused.
        var page = shell.Run("click BtnFireBuddyAktualisieren", "click BtnFireBuddyRegistrieren");
        Assert.Contains("Bitte ein wartendes FireBuddy-Device auswaehlen.", page);
        // Picker entries read device id · client id · contact state.
        page = shell.Run("OK", "pick FireBuddy_PendingDevices_Picker FB-1 · handy-a · kein Kontakt", "click BtnFireBuddyRegistrieren", "OK");
        Assert.Contains("FireBuddy_CurrentDevice_Label: FB-1", page);
        // The assigned FB-1 drops out of the picker items, so only FB-2 is offered.
        Assert.Contains("items: FB-2 · handy-b · kein Kontakt", page);

        page = shell.Run("pick FireBuddy_PendingDevices_Picker FB-2 · handy-b · kein Kontakt", "click BtnFireBuddyRegistrieren");
        // A vehicle that already has a device asks before switching; "Ersetzen" confirms.
        Assert.Contains("Fahrzeug ist bereits mit FB-1 verbunden.", page);
        page = shell.Run("Ersetzen", "OK");
        Assert.Contains("FireBuddy_CurrentDevice_Label: FB-2", page);
        string?[] States() => Held(shell, "api/v1/mobile/firebuddy/device/pending").Select(d => Json.Text(d["status"]) + ":" + Json.Text(d["fahrzeugId"])).ToArray();
        var vehicleId = Json.Text(Held(shell, "fahrzeug").Single()["fahrzeug_id"]);
        // Json.Text of a missing fahrzeugId concatenates as empty, so "pending:" means FB-1 was
        // sent back unassigned while FB-2 holds the vehicle.
        Assert.Equal(["pending:", "assigned:" + vehicleId], States());

        // Releasing sends FB-2 back to pending too, so no device is left assigned.
        page = shell.Run("click BtnFireBuddyLoesen", "Loesen", "OK");
        Assert.Contains("FireBuddy_CurrentDevice_Label: Kein FireBuddy registriert", page);
        Assert.Equal(["pending:", "pending:"], States());
    }

    [Fact]
    public async Task TheLoadingPlanHoldsItemsInCompartmentsAndMovesThemThroughThePool()
    {
        await using var shell = await OpenVehiclesAsync();
        // The HLF gets compartments G1 and G2. The form is then cleared and the TLF is created,
        // which stays loaded for the next steps.
        shell.Run([.. CreateVehicle("HLF20", "1-46-1", "Nord"), "OK", "click Gerätefächer bearbeiten", "click Hinzufügen", "type Name (z. B. G1) G1",
            "click Hinzufügen", "type Name (z. B. G1) G2", "click Speichern", "OK", "click BtnFahrzeug_FelderLeeren", .. CreateVehicle("TLF3000", "1-23-1", "Nord"), "OK"]);
        // Compartments are stored as JSON array text; the first stored vehicle is the HLF.
        Assert.Equal("[\"G1\",\"G2\"]", Json.Text(Held(shell, "fahrzeug").First()["geraetefaecher_json"]));
        // On the TLF: Abbrechen leaves the compartments, and removing all of them and saving clears them on the server.
        shell.Run("click Gerätefächer bearbeiten", "click Hinzufügen", "type Name (z. B. G1) G9", "click Speichern", "OK", "click Gerätefächer bearbeiten", "click Abbrechen");
        // The label still counts the one saved compartment G9, so the cancel did not change it.
        Assert.Contains("Label: 1 Gerätefach", shell.Run("click Gerätefächer bearbeiten"));
        shell.Run("click Löschen", "click Speichern", "OK");
        // After the only compartment is removed and saved, the TLF, stored last, holds an empty
        // array.
        Assert.Equal("[]", Json.Text(Held(shell, "fahrzeug").Last()["geraetefaecher_json"]));

        // btn_back returns to the admin tiles. Row 0 is picked in the loading plan, and a save
        // without a name is refused.
        var page = shell.Run("click btn_back", "click Beladung", "select CvFahrzeuge 0", "click Neu anlegen", "click Speichern");
        Assert.Contains("Name ist Pflicht.", page);
        // A date written as 05.03.2024 is refused; the ISO form below is accepted.
        page = shell.Run("OK", "type EntName Schlauch B", "type EntAnzahl 4", "pick PickerEntFach G1", "type EntPruefdatum 05.03.2024", "click Speichern");
        Assert.Contains("Datum ist ungültig", page);
        shell.Run("OK", "type EntPruefdatum 2024-03-05", "click Speichern");
        // Only the date prefix of the stored check date is compared.
        Assert.StartsWith("2024-03-05", Json.Text(Held(shell, "beladung/items").Single()["beladung_pruefdatum"]));
        page = shell.Run("click Neu anlegen", "type EntName Hohlstrahlrohr", "pick PickerEntFach G2", "click Speichern");
        Assert.Contains("List CvItems: 2 items", page);
        // Filtering by compartment G2 leaves only the item placed there.
        page = shell.Run("pick PickerGeraetefach G2");
        Assert.Contains("List CvItems: 1 items", page);
        Assert.Contains("Hohlstrahlrohr", page);

        // The item goes into the pool, and from there onto the other vehicle.
        page = shell.Run("select CvItems 0", "Pool");
        Assert.Contains("List CvItems: 0 items", page);
        page = shell.Run("click Schließen", "click btn_back", "click Beladung");
        Assert.Contains("Label: Pool", page);
        var tlf = Json.Text(Held(shell, "fahrzeug").Single(f => Json.Text(f["fahrzeug_typ"]) == "TLF3000")["fahrzeug_id"]);
        // The move target reads type plus id in brackets, which is why the TLF's id is looked up
        // first.
        page = shell.Run("select CvFahrzeuge 1", "select CvItems 0", "Auf Fahrzeug...", $"TLF3000 [{tlf}]");
        Assert.Contains("List CvItems: 0 items", page);
        var item = Held(shell, "beladung/items").Single(i => Json.Text(i["beladung_name"]) == "Hohlstrahlrohr");
        // The moved item now belongs to the TLF and keeps its compartment G2.
        Assert.Equal((tlf, "G2"), (Json.Text(item["fahrzeug_id"]), Json.Text(item["beladung_geraetefach"])));
    }

    [Fact]
    public async Task TheTableauShowsTheVehiclesWithADeviceAndTheirReportedState()
    {
        await using var shell = await OpenVehiclesAsync();
        // One waiting device is seeded for registration.
        Collections.Create(shell.Server.State, Collections.Info("api/v1/mobile/firebuddy/device/pending"), new JsonObject { ["deviceId"] = "FB-1", ["clientId"] = "handy-a", ["status"] = "pending" });
        // After the second save the TLF is the loaded vehicle, so FB-1 is registered to the TLF
        // and not to the HLF.
        shell.Run([.. CreateVehicle("HLF20", "1-46-1", "Nord"), "OK", "click BtnFahrzeug_FelderLeeren", .. CreateVehicle("TLF3000", "1-23-1", "Nord"), "OK",
            "click Tab1", "click BtnFireBuddyAktualisieren", "pick FireBuddy_PendingDevices_Picker FB-1 · handy-a · kein Kontakt", "click BtnFireBuddyRegistrieren", "OK"]);

        var page = shell.Run("click btn_back", "click Fahrzeug-Tableau");
        // Only the TLF has a device, so the tableau lists one vehicle.
        Assert.Contains("1 Fahrzeuge", page);
        Assert.Contains("TLF3000 1-23-1", page);
        Assert.Contains("Noch keine FireBuddy-Meldung empfangen", page);

        // The device reports its vehicle's state (as the FireBuddy app does); the reopened tableau shows it.
        var vehicleId = Json.Text(Held(shell, "fahrzeug").Single(f => Json.Text(f["fahrzeug_typ"]) == "TLF3000")["fahrzeug_id"]);
        // The report record is stored under its own collection, keyed by vehicle_id as text.
        Collections.Create(shell.Server.State, new CollectionInfo("api/v1/vehicle-tableau", "vehicle_id", IdKind.Text), new JsonObject
        {
            ["id"] = Guid.NewGuid(), ["vehicle_id"] = vehicleId, ["firebuddy_device_id"] = "FB-1", ["status_code"] = "auf_anfahrt", ["fms_status"] = 3,
            ["fahrzeugfuehrer"] = "Max Muster", ["fuehrungskraefte"] = 1, ["mannschaft_staerke"] = 5, ["last_seen_at_utc"] = DateTimeOffset.UtcNow,
        });
        // Going back and reopening the tableau makes it show the new report.
        page = shell.Run("back", "click Fahrzeug-Tableau");
        Assert.Contains("Fahrzeugführer: Max Muster", page);
        // Strength is shown as leaders/crew: fuehrungskraefte 1 and mannschaft_staerke 5 give 1/5.
        Assert.Contains("Stärke: 1/5", page);
    }

    [Fact]
    public async Task TacticalSignsAreMadeSavedOpenedAndDeleted()
    {
        await using var shell = await OpenVehiclesAsync();
        var page = shell.Run([.. CreateVehicle("HLF20", "1-46-1", "Nord"), "OK", "click btn_back", "click Taktik-Zeichen Editor"]);
        // The preview's page reports no navigation here: its load gives up after 8 s with an alert, answered first.
        for (var until = DateTime.UtcNow.AddSeconds(20); !page.Contains("Preview-Fehler") && DateTime.UtcNow < until; Thread.Sleep(300)) page = shell.Host.Show();
        // OK answers the preview alert; then saving without a name is refused.
        Assert.Contains("Bitte einen Namen eingeben.", shell.Run("OK", "click BtnSave"));

        // The vehicle picker entry holds type and Kennung separated by two spaces.
        page = shell.Run("OK", "type EntName HLF 1", "type EntZusatztext 1-46-1", "pick PkFahrzeug HLF20  1-46-1", "pick PkGrundzeichen Fahrzeug", "pick PkOrganisation Feuerwehr", "pick PkVerwaltungsstufe Kreis", "click BtnSave");
        Assert.Contains("Gespeichert.", page);
        // BtnNeu starts a second sign, and ELW is saved with only a name.
        page = shell.Run("OK", "click BtnNeu", "type EntName ELW", "click BtnSave", "OK");
        Assert.Contains("List CvSaved: 2 items", page);
        var hlf = Held(shell, "taktikzeichen").Single(z => Json.Text(z["name"]) == "HLF 1");
        Assert.Equal(Json.Text(Held(shell, "fahrzeug").Single()["fahrzeug_id"]), Json.Text(hlf["fahrzeug_id"]));
        // Picked options are stored in lower case, and the unpicked einheit is stored as null.
        Assert.Contains("\"zusatztext\":\"1-46-1\",\"grundzeichen\":\"fahrzeug\",\"organisation\":\"feuerwehr\",\"einheit\":null,\"verwaltungsstufe\":\"kreis\"", Json.Text(hlf["state_json"]));

        // Row 0 is HLF 1; opening it loads its saved state back into the form and pickers.
        page = shell.Run("select CvSaved 0", "Öffnen");
        Assert.Contains("Entry EntName: \"HLF 1\"", page);
        Assert.Contains("Picker PkFahrzeug: HLF20  1-46-1", page);
        Assert.Contains("Picker PkGrundzeichen: Fahrzeug  items: Taktische Formation | Befehlsstelle | Fahrzeug", page);
        Assert.Contains("Picker PkVerwaltungsstufe: Kreis  items: Gemeinde | Kreis | Land | Bund", page);
        // Row 1 is ELW, which is deleted after the confirmation.
        page = shell.Run("select CvSaved 1", "Löschen", "yes");
        Assert.Contains("List CvSaved: 1 items", page);
        Assert.Equal("HLF 1", Json.Text(Held(shell, "taktikzeichen").Single()["name"]));
    }

    // Saving needs a station; a new form whose call sign is already held (any case) updates that vehicle instead of making a second.
    [Fact]
    public async Task SavingRefusesAMissingStationAndUpdatesTheVehicleOfAKnownCallSign()
    {
        await using var shell = await OpenVehiclesAsync();
        // Type and Kennung are filled but no station is picked, so the save is refused.
        var page = shell.Run("type Fahrzeug_Typ_field HLF20", "type Fahrzeug_Kennung_field HLF-1", "click Tab3", "click BtnFahrzeug_Anlegen_inDB");
        Assert.Contains("Eine Ortsfeuerwehr muss ausgewählt werden.", page);
        // The refused save stored nothing.
        Assert.Empty(Held(shell, "fahrzeug"));

        shell.Run(["OK", .. CreateVehicle("HLF20", "HLF-1", "Nord"), "OK", "click BtnFahrzeug_FelderLeeren"]);
        // "hlf-1" differs from the held "HLF-1" only in case, so the save reports a change rather
        // than a new vehicle.
        page = shell.Run(CreateVehicle("HLF10", "hlf-1", "Nord"));
        Assert.Contains("Geändert: HLF10 hlf-1", page);
        // Still a single record, now carrying the new type.
        Assert.Equal("HLF10", Json.Text(Held(shell, "fahrzeug").Single()["fahrzeug_typ"]));
    }

    // A trip's driver comes from the members holding a class C licence; without one picked, the entry is refused.
    [Fact]
    public async Task TheLogbookOffersTheMembersWithALicenceOfClassCAsDrivers()
    {
        await using var shell = await OpenVehiclesAsync();
        // These members use upper-case field names. Anna holds licences B and CE, and only CE is a
        // class C licence.
        var anna = Collections.Create(shell.Server.State, Collections.Info("mitglied-quavivel"), new JsonObject
        {
            ["VORNAME"] = "Anna", ["NACHNAME"] = "Becker", ["PV_FSCHE"] = new JsonArray(new JsonObject { ["FSCHEIN"] = "B" }, new JsonObject { ["FSCHEIN"] = "CE" }),
        });
        // Bernd holds only B, so he must not be offered as a driver.
        Collections.Create(shell.Server.State, Collections.Info("mitglied-quavivel"), new JsonObject
        {
            ["VORNAME"] = "Bernd", ["NACHNAME"] = "Adler", ["PV_FSCHE"] = new JsonArray(new JsonObject { ["FSCHEIN"] = "B" }),
        });
        var page = shell.Run([.. CreateVehicle("HLF20", "1-46-1", "Nord"), "OK", "click Tab2", "click BtnFahrtenbuchNeu"]);
        // The newline after Anna's entry shows that no other driver follows her on the items line,
        // so Bernd is left out.
        Assert.Contains("items: Anna Becker (CE)\n", page);
        // With no driver picked and the external box unchecked, the save is refused.
        Assert.Contains("Bitte einen Fahrer aus der Maschinistenliste auswählen", shell.Run("type EntKmEnde 12", "click Speichern"));

        shell.Run("OK", "pick PkFahrer Anna Becker (CE)", "click Speichern", "OK");
        var entry = Held(shell, "fahrtenbuch").Single();
        // The entry stores both the member id and a copy of the name at the time of the trip.
        Assert.Equal((Json.Text(anna["mitglied_id"]), "Anna Becker"), (Json.Text(entry["fahrer_mitglied_id"]), Json.Text(entry["fahrer_name_snapshot"])));
    }

    // A vehicle's images: none before the vehicle is saved; two slots uploaded through the file picker, one deleted.
    [Fact]
    public async Task AVehiclesImagesAreUploadedAndDeleted()
    {
        await using var shell = await OpenVehiclesAsync();
        // Each file's content is its own name, so a download can be compared with the name it was
        // uploaded under.
        var folder = Directory.CreateTempSubdirectory().FullName;
        foreach (var name in new[] { "front.png", "heck.jpg" }) File.WriteAllText(Path.Combine(folder, name), name);
        // Uploading is refused while no vehicle is loaded.
        Assert.Contains("Bitte zuerst ein Fahrzeug auswählen oder speichern.", shell.Run("click Tab3", "click Upload"));

        shell.Run(["OK", .. CreateVehicle("HLF20", "1-46-1", "Nord"), "OK"]);
        // The #1 suffix picks the first Upload button, and the path answers the file picker.
        Assert.Contains("Bild 1 wurde hochgeladen.", shell.Run("click Upload#1", Path.Combine(folder, "front.png")));
        var page = shell.Run("OK", "click Upload#2", Path.Combine(folder, "heck.jpg"), "OK");
        Assert.Contains("Label: Vorhanden", page);
        Assert.Equal(["front.png", "heck.jpg"], Held(shell, "fahrzeug-bilder").Select(b => Json.Text(b["file_name"])));
        // Slot 2's download returns the content of heck.jpg, the file uploaded into it.
        Assert.Equal("heck.jpg", await new HttpClient().GetStringAsync($"{Shell.ServerAddress}fahrzeug/{Json.Text(Held(shell, "fahrzeug").Single()["fahrzeug_id"])}/bilder/2"));

        page = shell.Run("click Löschen#1", "Ja");
        Assert.Contains("Label: Nicht vorhanden", page);
        // Only slot 2 is left after slot 1 is deleted.
        Assert.Equal("2", Json.Text(Held(shell, "fahrzeug-bilder").Single()["slot"]));
    }

    // The vehicle dashboard (admin tile beside the tableau) shows each stored vehicle's card, its status from its active flag.
    [Fact]
    public async Task TheDashboardShowsTheStoredVehiclesAndTheirStatus()
    {
        await using var shell = await OpenVehiclesAsync();
        // The switch is toggled before the HLF is saved, so the HLF is stored as inactive. The
        // cleared form saves the TLF with the default active flag.
        shell.Run(["click Tab1", "check Fahrzeug_Aktiv_switch", .. CreateVehicle("HLF20", "1-46-1", "Nord"), "OK", "click BtnFahrzeug_FelderLeeren", .. CreateVehicle("TLF3000", "1-23-1", "Sued"), "OK"]);
        var page = shell.Run("back", "click Fahrzeug-Dashboard");
        Assert.Contains("List ThumbnailList: 2 items", page);
        Assert.Contains("Label: HLF20", page);
        // The first card, the HLF, shows out of service because of its inactive flag.
        Assert.Contains("Label: Status: außer Dienst", page);
        page = shell.Run("select ThumbnailList 1");
        // Card 1 is the TLF, which is active and shows as ready.
        Assert.Contains("Label: Kennung: 1-23-1", page);
        Assert.Contains("Label: Status: einsatzbereit", page);
    }

    // The saved signs' search (q): the list keeps the signs with the text (its box waits a moment before it asks).
    [Fact]
    public async Task TacticalSignsAreFoundByText()
    {
        // This test needs no stations, so it starts the shell directly.
        await using var shell = await Shell.StartAsync();
        foreach (var name in new[] { "HLF 1", "ELW 1", "ELW 2" })
            Collections.Create(shell.Server.State, Collections.Info("taktikzeichen"), new JsonObject { ["name"] = name, ["state_json"] = "{}" });
        Assert.Contains("List CvSaved: 3 items", shell.Run([.. Shell.Login(), "click BtnAdmin", "click Taktik-Zeichen Editor"]));
        // The lower-case "elw" is expected to match ELW 1 and ELW 2 but not HLF 1.
        shell.Run("type SbSaved elw");
        var page = "";
        // Polls up to 20 times at 100 ms, about 2 s, for the filtered list.
        for (int i = 0; i < 20 && !page.Contains("CvSaved: 2 items"); i++, Thread.Sleep(100)) page = shell.Run("show");
        // The filtered list is checked down to its first row, which is ELW 1.
        Assert.Contains("List CvSaved: 2 items\n  [0]\n    Label: ELW 1", page);
    }
}
