/*
 * Drives the admin's member and organisation screens end to end: each test starts a Shell with its
 * own server, logs in, opens a tile, and feeds text commands (click, type, select, pick, and plain
 * words that answer a dialog) whose returned page text it asserts on. What the server stored is
 * checked through Stored, which copies records under the state's Gate lock; data the screens only
 * read is written straight into the server's collections under the same lock. AddMember seeds
 * members in the nested record shape the member form saves, and ScanUntilAsync stands in for a
 * card reader by posting scans to the server.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using FireDB.Server;
using Xunit;

namespace FireDB.Tests;

/// <summary>The members and organisation jobs, run from the start through the host as the admin.</summary>
public class ShellMembersTests
{
    /// <summary>
    /// The search field's placeholder and a space, so a query appended to it, as in Search +
    /// "4711", becomes the text typed into that field.
    /// </summary>
    private const string Search = "type Mitglied suchen nach Name, Personalnummer oder Ort ";

    /// <summary>
    /// Gives a fresh shell that has logged in with the default login, opened the admin area and
    /// tapped the named tile; callers hold it with await using so the shell is disposed when the
    /// test ends.
    /// </summary>
    private static async Task<Shell> OpenAsync(string tile)
    {
        var shell = await Shell.StartAsync();
        shell.Run([.. Shell.Login(), "click BtnAdmin", "click " + tile]);
        return shell;
    }

    /// <summary>
    /// Deep clones are taken while holding Gate, so the assertions neither race the server's writes
    /// nor see later changes to a list already read.
    /// </summary>
    private static List<JsonObject> Stored(Shell shell, string route)
    {
        lock (shell.Server.State.Gate) return shell.Server.State.Collection(route).Select(o => (JsonObject)o.DeepClone()).ToList();
    }

    /// <summary>
    /// Covers create, refused create, search, edit and delete of members through the member form.
    /// </summary>
    [Fact]
    public async Task RecordsFindsChangesAndRemovesMembers()
    {
        await using var shell = await OpenAsync("Mitglieder");
        var page = shell.Run("click Neues Mitglied", "type Nachname Meier", "type Vorname Anna", "type Personalnummer 4711", "click Speichern");
        Assert.Contains("Mitglied wurde gespeichert.", page);
        // The required Vorname left empty: the server refuses, the form shows why.
        page = shell.Run("OK", "click Neues Mitglied", "type Nachname Schulz", "click Speichern");
        Assert.Contains("422 Unprocessable Entity | Body: {\"detail\":\"Pflichtfeld fehlt: VORNAME\"}", page);
        // The refused form is still open, so adding the first name and saving stores Schulz; the
        // count of 2 shows the refused save stored nothing.
        shell.Run("OK", "type Vorname Bernd", "click Speichern", "OK");
        Assert.Equal(2, Stored(shell, "mitglied-quavivel").Count);

        page = shell.Run(Search + "4711", "click Mitglied auswählen");
        Assert.Contains("List: 1 items", page);
        // "Bearbeiten" (and later "Löschen", "Ja") are answers to the action sheet or confirmation
        // the preceding tap opened.
        page = shell.Run("select List 0", "Bearbeiten", "type Vorname Annika", "click Speichern", "OK");
        Assert.Contains("Label: Annika Meier", page);

        page = shell.Run(Search + "Schulz", "click Mitglied auswählen", "select List 0", "Löschen", "Ja");
        Assert.Contains("List: 0 items", page);
        var left = Assert.Single(Stored(shell, "mitglied-quavivel"));
        // The edit replaced Anna's first name in her existing record rather than adding a member,
        // and kept her personnel number.
        Assert.Equal("Annika", Json.Field(left, "VORNAME"));
        Assert.Equal("4711", Json.Field(left, "PERS_NR"));
    }

    /// <summary>
    /// The reader's scan fills the card field of a new member, the saved record holds the UID, and
    /// after logging out the same card logs that member in.
    /// </summary>
    [Fact]
    public async Task EnrolsACardAtTheReaderAndTheMemberLogsInWithIt()
    {
        await using var shell = await OpenAsync("Mitglieder");
        shell.Run("click Neues Mitglied", "type Nachname Meier", "type Vorname Anna", "click FireDB", "click RFID einlesen");
        // The scan is sent in lower case and shown as 04AA55EE, so the UID is upper-cased before
        // it reaches the form and, by the next assertion, the store.
        var page = await ScanUntilAsync(shell, "04aa55ee", "RFID empfangen: 04AA55EE");
        Assert.Contains("Entry: \"04AA55EE\" (RFID-Tag UID)", page);
        shell.Run("click Speichern", "OK");
        Assert.Equal("04AA55EE", Json.Field(Assert.Single(Stored(shell, "mitglied-quavivel")), "RFID_UID"));

        // Logging out asks for confirmation; the login page then waits for a card.
        Assert.Contains("Warte auf RFID", shell.Run("click Btn_Login", "Ja"));
        await ScanUntilAsync(shell, "04AA55EE", "LoginStatusLabel: Willkommen, Anna Meier (Mitglied)!");
    }

    /// <summary>
    /// Covers the member's record lists, the vehicle briefings tab and role assignment from the PIM
    /// tab.
    /// </summary>
    [Fact]
    public async Task MemberListsKeepRecordsShowBriefingsAndAssignRoles()
    {
        await using var shell = await OpenAsync("Mitglieder");
        // A record made with Datensatz anlegen and Übernehmen joins the list in the form but
        // reaches the server only with the member's Speichern.
        var page = shell.Run("click Neues Mitglied", "type Nachname Meier", "type Vorname Anna", "click Abteilungen", "click Datensatz anlegen",
            "type Bezeichnung der Abteilung Einsatzabteilung", "type Eintrittsdatum in die Abteilung 2020-01-01", "click Übernehmen", "click Speichern", "OK");
        Assert.Contains("ABTEILUNG: Einsatzabteilung · VON: 2020-01-01", page);
        var member = Assert.Single(Stored(shell, "mitglied-quavivel"));
        // Record lists are stored under the member's records object by list name, each an array of
        // entries.
        Assert.Equal("Einsatzabteilung", Json.Field(member["records"]?["Abteilungen"], "ABTEILUNG"));
        // A record typed into the form under the list is saved as one more.
        page = shell.Run("type Bezeichnung der Abteilung Jugendfeuerwehr", "type Eintrittsdatum in die Abteilung 2021-03-01", "click Speichern", "OK");
        Assert.Contains("ABTEILUNG: Jugendfeuerwehr · VON: 2021-03-01", page);
        Assert.Equal(["Einsatzabteilung", "Jugendfeuerwehr"], Assert.Single(Stored(shell, "mitglied-quavivel"))["records"]!["Abteilungen"]!.AsArray().Select(r => Json.Field(r, "ABTEILUNG")));

        // The vehicles from the vehicle management, Anna briefed on the HLF (kept as the vehicle's Maschinisten); a role to give.
        lock (shell.Server.State.Gate)
        {
            // The vehicles, the briefing row and the role are seeded only after the member is
            // saved, because the briefing row needs the id the server gave her.
            shell.Server.State.Collection("fahrzeug").Add(new JsonObject { ["fahrzeug_id"] = "f1", ["fahrzeug_typ"] = "HLF 20" });
            shell.Server.State.Collection("fahrzeug-maschinisten").Add(new JsonObject { ["fahrzeug_id"] = "f1", ["mitglied_id"] = Json.Text(member["mitglied_id"]) });
            shell.Server.State.Collection("fahrzeug").Add(new JsonObject { ["fahrzeug_id"] = "f2", ["fahrzeug_typ"] = "TLF 3000" });
            shell.Server.State.Collection("api/v1/access/roles").Add(new JsonObject { ["roleId"] = "lager", ["displayName"] = "Lagerwart", ["allowedScopeTypes"] = new JsonArray("Global") });
        }
        page = shell.Run("click Fahrzeuge");
        Assert.Contains("Label: HLF 20", page);
        Assert.Contains("Label: TLF 3000", page);
        // The tab shows a briefing only by its lamps' colour; what it read for them: briefed on the HLF, not on the TLF.
        using (var http = new HttpClient { BaseAddress = new Uri(Shell.ServerAddress) })
            Assert.Equal([("HLF 20", true), ("TLF 3000", false)], (await new FireDB.Services.MitgliedMaschinistenAnzeigeStore(http).GetEinweisungenAsync(Json.Text(member["mitglied_id"])!)).Select(b => (b.FahrzeugBezeichnung, b.Eingewiesen)));

        // The role assignment dialog: role, two scope answers, start date, then Weiter and
        // Zuweisen; kept as an array so the same steps can be replayed.
        string[] assign = ["click + Rolle zuweisen", "Lagerwart · Standard", "Global", "Global", "2026-01-01", "Weiter", "Zuweisen"];
        page = shell.Run(["click PIM", .. assign]);
        Assert.Contains("Label: Lagerwart", page);
        Assert.Contains("Label: Bereit", page);
        // Replaying the identical assignment is refused, so the server checks for an existing
        // assignment of that role to this member.
        Assert.Contains("Diese Rollenzuordnung besteht bereits.", shell.Run(assign));
        page = shell.Run("OK", "click Zuweisung beenden", "Beenden");
        Assert.Contains("Label: Inaktiv", page);
        // Ending the assignment keeps its record and only sets active to false, so exactly one
        // assignment is still stored.
        Assert.Equal("false", Json.Text(Assert.Single(Stored(shell, "api/v1/access/role-assignments"))["active"]));
    }

    [Fact]
    public async Task MemberGroupIsCreatedFilledEmptiedAndDeleted()
    {
        // Members are added before logging in so the group view lists them when it first loads.
        await using var shell = await Shell.StartAsync();
        var (anna, bernd) = (AddMember(shell, "Anna", "Meier"), AddMember(shell, "Bernd", "Schulz"));
        shell.Run([.. Shell.Login(), "click BtnAdmin", "click Mitgliedergruppen"]);

        // Moving a member into the group is not enough; saving without a group name is refused.
        Assert.Contains("Bitte einen Gruppennamen eingeben.", shell.Run("select CvLeft 0", "click Gruppe speichern"));
        // Both taps on CvLeft 0 land in the group, Anna first and then Bernd, so a moved member
        // leaves the left list and the next one takes index 0; the refused save did not undo the
        // first move.
        var page = shell.Run("OK", "select CvLeft 0", "type EntGroupName Atemschutz", "click Gruppe speichern", "OK");
        Assert.Contains("Picker PickerGruppe: Atemschutz", page);
        var group = Assert.Single(Stored(shell, "mitglied_gruppen"));
        Assert.Equal([anna, bernd], group["mitglied_ids"]!.AsArray().Select(Json.Text));

        // Tapping CvRight 0 takes Anna back out, leaving only Bernd in the saved group.
        page = shell.Run("select CvRight 0", "click Gruppe speichern", "OK");
        Assert.Contains("CvRight: 1 items", page);
        Assert.Equal([bernd], Assert.Single(Stored(shell, "mitglied_gruppen"))["mitglied_ids"]!.AsArray().Select(Json.Text));

        // Deletion is confirmed with Ja, then the info dialog with OK; no group is left stored.
        shell.Run("click Gruppe löschen", "Ja", "OK");
        Assert.Empty(Stored(shell, "mitglied_gruppen"));
    }

    [Fact]
    public async Task StationsAreCreatedEditedAndDeleted()
    {
        await using var shell = await OpenAsync("Ortswehren");
        // The station form is typed into by its placeholders; an empty name is refused first.
        Assert.Contains("Bitte einen Ortswehr-Namen eingeben.", shell.Run("click Neuer Eintrag", "click Speichern"));
        // The postal code field, found by its placeholder 12345, rejects 12a as not a number.
        Assert.Contains("PLZ muss eine Zahl sein.", shell.Run("OK", "type z. B. FF Beispielstadt Ortswehr Nord", "type 12345 12a", "click Speichern"));
        shell.Run("OK", "type 12345 31234", "type z. B. Beispielstadt Nordheim", "click Speichern");
        var page = shell.Run("click Neuer Eintrag", "type z. B. FF Beispielstadt Ortswehr Süd", "click Speichern");
        Assert.Contains("Label: 2 Einträge", page);
        Assert.Contains("Label:   31234 Nordheim", page);

        // The #1 suffix picks one of several buttons with the same text; here it opens the menu of
        // the row showing Ortswehr Nord.
        page = shell.Run("click ⋯ #1", "Bearbeiten", "type z. B. Musterstraße 1 Hauptstraße 5", "click Speichern");
        Assert.Contains("Label: Ortswehr Nord", page);
        Assert.Contains("Label: Hauptstraße 5  31234 Nordheim", page);
        Assert.Equal("Hauptstraße 5", Json.Text(Stored(shell, "ortswehr").Single(o => Json.Text(o["ortswehr_name"]) == "Ortswehr Nord")["ortswehr_strasse"]));

        // The same row's menu deletes Ortswehr Nord, which leaves only Süd stored.
        page = shell.Run("click ⋯ #1", "Löschen", "Löschen");
        Assert.Contains("Label: 1 Einträge", page);
        Assert.Equal("Ortswehr Süd", Json.Text(Assert.Single(Stored(shell, "ortswehr"))["ortswehr_name"]));
    }

    [Fact]
    public async Task BrigadeAndDepartmentInfoShowOnTheStartPage()
    {
        await using var shell = await OpenAsync("Wehr Info");
        // Two breathing air cylinders: one overdue for its check, one checked next year.
        lock (shell.Server.State.Gate)
            foreach (var (code, next) in new[] { ("FL-1", new DateTime(2020, 1, 1)), ("FL-2", DateTime.Today.AddYears(1)) })
                shell.Server.State.Collection("flasche").Add(new JsonObject { ["flasche_id"] = code, ["flaschebarcode"] = code, ["flasche_nextcheck"] = next.ToString("s") });
        var page = shell.Run("type EditorWehr1 Dienstabend Dienstag 19 Uhr", "click Absenden #1", "type EditorWehr2 Hauptversammlung am 3. März", "click Absenden #2");
        Assert.Contains("StatusLabel: Gespeichert", page);

        // Saving a department rule needs role, table, attribute, trigger mode and message.
        Assert.Contains("Bitte Rolle, Tabelle, Attribut, Trigger-Art und Nachricht ausfüllen.", shell.Run("click btn_back", "click Abteilung-Info", "click Speichern"));
        string[] rule = ["pick RolePicker Admin", "pick TablePicker flasche", "pick ColumnPicker flasche_nextcheck", "pick ModePicker date_after_today", "pick OutputColumnPicker flaschebarcode"];
        shell.Run(["OK", .. rule, "type MessageEditor Prüfung geplant", "click Speichern", "OK"]);
        // Only mode, output column and message are set again, so the second rule reuses role,
        // table and column still selected from the first.
        page = shell.Run("pick ModePicker date_before_today", "pick OutputColumnPicker flaschebarcode", "type MessageEditor Prüfung überfällig", "click Speichern", "OK");
        Assert.Contains("RulesCv: 2 items", page);
        Assert.Equal([("date_after_today", "flaschebarcode"), ("date_before_today", "flaschebarcode")],
            Stored(shell, "abteilunginfo/rules").Select(r => (Json.Text(r["trigger_mode"]), Json.Text(r["output_attribut"]))));

        // The start page shows each rule's message with the barcode of the cylinder it matched:
        // date_after_today finds FL-2, date_before_today finds FL-1.
        page = shell.Run("click btn_home");
        Assert.Contains("AktuelleInfoWehrLabel1: Dienstabend Dienstag 19 Uhr", page);
        Assert.Contains("AktuelleInfoWehrLabel2: Hauptversammlung am 3. März", page);
        Assert.Contains("AktuelleInfoAbteilung1: Prüfung geplant: FL-2", page);
        Assert.Contains("AktuelleInfoAbteilung2: Prüfung überfällig: FL-1", page);
    }

    [Fact]
    public async Task RoleIsCreatedGrantedAndAssignedAndItsMemberSeesWhatItGrants()
    {
        await using var shell = await OpenAsync("Zugriffsberechtigungen");
        AddMember(shell, "Max", "Meier", "max");
        AddMember(shell, "Moritz", "Schulz", "moritz");
        // Role creation steps, replayed to show that a second role with the id custom.lagerwart is
        // refused.
        string[] create = ["click Rollen", "click Neue Rolle", "Lagerwart", "custom.lagerwart", "Verwaltet das Lager", "Rolle anlegen"];
        Assert.Contains("Lagerwart", shell.Run(create));
        Assert.Contains("Diese Rollenkennung ist bereits vergeben.", shell.Run(create));
        // For each function the first search hit and the first available role are moved across and
        // the access policy saved; the stored inventory policy then lists custom.lagerwart.
        foreach (var function in new[] { "Inventory", "Ortswehren", "Mitgliedergruppen" })
            shell.Run("OK", "click Funktionen", "type Funktion suchen... " + function, "select TargetsList 0", "select AvailableRolesList 0", "click →", "click Richtlinie speichern", "Speichern");
        // Scope Gesamte Installation is stored as scope type Global, as the grant check below
        // shows.
        shell.Run("click Rollenberechtigungen", "select PermissionRolesList 0", "type Berechtigung suchen... Radio", "select PermissionTargetsList 0",
            "click Berechtigung vergeben", "Gesamte Installation", "Vergeben");
        var grant = Assert.Single(Stored(shell, "api/v1/access/role-permissions"));
        Assert.Equal(("custom.lagerwart", "firedb.radio", "Global"), (Json.Text(grant["roleId"]), Json.Text(grant["targetId"]), Json.Text(grant["scopeType"])));
        // The granted admin views become the role's function area (the areas by name: 0 Abteilung-Info, not granted; 24 Mitgliedergruppen, then Ortswehren).
        Assert.Contains("Berechtigung erforderlich", shell.Run("click Funktionsbereiche", "select FunctionAreaRolesList 0", "select FunctionAreaAvailableList 0", "click →"));
        // Index 24 is taken twice because moving Mitgliedergruppen across lets Ortswehren move up
        // into its place.
        var page = shell.Run("OK", "select FunctionAreaAvailableList 24", "click →", "select FunctionAreaAvailableList 24", "click →", "click Funktionsbereich speichern");
        Assert.Equal(["firedb.view.admin.member_groups", "firedb.view.admin.stations"], Assert.Single(Stored(shell, "api/v1/access/function-area/roles"))["items"]!.AsArray().Select(i => Json.Text(i!["navigationId"])));
        Assert.Equal(["custom.lagerwart"], Stored(shell, "api/v1/access/policies").Single(p => Json.Text(p["targetId"]) == "firedb.inventory")["roleIds"]!.AsArray().Select(Json.Text));
        page = shell.Run("click Protokoll");
        Assert.Contains("Label: role.created", page);
        Assert.Contains("Label: function_area.updated", page);
        Assert.Contains("Label: permission.granted", page);
        Assert.Contains("Label: policy.updated", page);

        // The role marked in the list is assigned; then it lists its member, whose effective rights show what the role grants.
        Assert.Contains("Bitte zuerst die zuzuweisende Rolle markieren.", shell.Run("click Rollen", "click Rolle zuweisen"));
        Assert.Contains("Dieser Rolle sind keine aktiven Mitglieder zugeordnet.", shell.Run("OK", "select RolesList 0", "Mitglieder anzeigen"));
        shell.Run("OK", "click Rolle zuweisen", "Max", "1. Max Meier", "Gesamte Installation", "Global", "Weiter", "Zuweisen");
        Assert.Equal("custom.lagerwart", Json.Text(Assert.Single(Stored(shell, "api/v1/access/role-assignments"))["roleId"]));
        // After the assignment the role's member list shows Max in the Ready state.
        Assert.Contains("[Max Meier (Ready)]", shell.Run("select RolesList 0", "Mitglieder anzeigen"));
        shell.Run("Abbrechen", "click Wirksame Rechte", "type Mitglied suchen... Max");
        shell.Until("List DiagnosticMemberSuggestions: 1 items");   // the search starts 300 ms after the typing
        page = shell.Run("select DiagnosticMemberSuggestions 0", "click Rechte anzeigen");
        Assert.Contains("• Mitglied · Global · aktiv / • Lagerwart · Global · aktiv", page);
        Assert.Contains("• Radio /   Geltungsbereich: Global /   Durch Rolle: Lagerwart", page);
        Assert.Contains("• Home /   Geltungsbereich: Global /   Durch Rolle: Mitglied", page);

        // Logs out and back in as max; his role's inventory policy makes BtnInventory appear.
        shell.Run("click btn_back", "click Btn_Login", "Ja");
        Assert.Contains("BtnInventory", shell.Run(Shell.Login("max", "pw")));
        page = shell.Run("click BtnFunktionsbereich");
        // His function area holds exactly the two granted admin views.
        Assert.Contains("List ItemsHost: 2 items", page);
        Assert.Contains("Label: Ortswehren", page);
        Assert.Contains("Label: Verteilergruppen verwalten", shell.Run("click Mitgliedergruppen"));
        shell.Run("click Btn_Login", "Ja");
        // Moritz has no Lagerwart assignment, so the inventory button is absent for him.
        Assert.DoesNotContain("BtnInventory", shell.Run(Shell.Login("moritz", "pw")));
    }

    [Fact]
    public async Task MemberOpensAnAssignedFunctionAndAnUnknownOneIsNamed()
    {
        await using var shell = await Shell.StartAsync();
        var max = Guid.NewGuid().ToString("D");
        lock (shell.Server.State.Gate)
        {
            shell.Server.State.Collection("mitglied-quavivel").Add(new JsonObject { ["mitglied_id"] = max, ["APP_USERNAME"] = "max", ["APP_PASSWORT"] = "pw", ["VORNAME"] = "Max" });
            // Builds a function-area entry with permission, licence and effect all set true, so
            // only the navigation id decides whether the client can open it.
            JsonObject Item(string target, string name, int order) => new() { ["navigationId"] = target, ["targetId"] = target, ["displayName"] = name, ["category"] = "Admin", ["iconKey"] = "", ["sortOrder"] = order, ["hasPermission"] = true, ["isLicensed"] = true, ["effective"] = true };
            shell.Server.State.Collection("api/v1/access/function-area/roles").Add(new JsonObject
            {
                ["roleId"] = "Mitglied", ["functionAreaRevision"] = 1,
                ["items"] = new JsonArray(Item("firedb.view.admin.stations", "Ortswehren", 1), Item("firedb.view.admin.unbekannt", "Neue Funktion", 2)),
            });
            // Max's second role holds Ortswehren too: its tile shows once.
            shell.Server.State.Collection("api/v1/access/function-area/roles").Add(new JsonObject { ["roleId"] = "custom.wache", ["functionAreaRevision"] = 1, ["items"] = new JsonArray(Item("firedb.view.admin.stations", "Ortswehren", 1)) });
            // Max is assigned custom.wache; both function areas name Ortswehren, yet it shows once
            // beside the unknown entry, giving two items.
            shell.Server.State.Collection("api/v1/access/role-assignments").Add(new JsonObject { ["memberId"] = max, ["roleId"] = "custom.wache", ["active"] = true });
        }
        var page = shell.Run([.. Shell.Login("max", "pw"), "click BtnFunktionsbereich"]);
        Assert.Contains("verfügbare Funktionen · Mitglied", page);
        Assert.Contains("List ItemsHost: 2 items", page);

        // An entry whose navigation id the client does not know is named in a message instead of
        // opened.
        Assert.Contains("Die Funktion 'firedb.view.admin.unbekannt' ist in diesem Client nicht verfügbar.", shell.Run("click Neue Funktion"));
        page = shell.Run("OK", "click Ortswehren");
        Assert.Contains("Label: Vorhandene Ortswehren", page);
    }

    [Fact]
    public async Task MemberPhotoIsUploadedStoredAndRemoved()
    {
        await using var shell = await OpenAsync("Mitglieder");
        var photo = Path.Combine(Directory.CreateTempSubdirectory().FullName, "anna.png");
        // Four bytes are enough; the stored value is their Base64 text, iVBORw==, with the file
        // name kept beside it.
        File.WriteAllBytes(photo, [0x89, 0x50, 0x4E, 0x47]);
        var page = shell.Run("click Neues Mitglied", "type Nachname Meier", "type Vorname Anna", "click FireDB", "click Profilbild hochladen", photo);
        Assert.Contains("Label: anna.png", page);
        shell.Run("click Speichern", "OK");
        var stored = Assert.Single(Stored(shell, "mitglied-quavivel"));
        Assert.Equal(("iVBORw==", "anna.png"), (Json.Field(stored, "PROFILBILD_BASE64"), Json.Field(stored, "PROFILBILD_DATEINAME")));

        // Removing the photo and saving shows the empty state and clears the stored Base64 field.
        Assert.Contains("Label: Kein Profilbild vorhanden.", shell.Run("click Entfernen", "click Speichern", "OK"));
        Assert.Null(Json.Field(Assert.Single(Stored(shell, "mitglied-quavivel")), "PROFILBILD_BASE64"));
    }

    /// <summary>A member as the member form stores it, for the views that list members.</summary>
    private static string AddMember(Shell shell, string vorname, string nachname, string? user = null)
    {
        // The id is returned so tests can compare group membership against it.
        var id = Guid.NewGuid().ToString("D");
        // Names go in a Personenstammdaten entry and login data in an Intern entry; the password
        // pw matches the one tests pass to Shell.Login.
        lock (shell.Server.State.Gate)
            shell.Server.State.Collection("mitglied-quavivel").Add(new JsonObject
            {
                ["mitglied_id"] = id,
                ["records"] = new JsonObject
                {
                    ["Personenstammdaten"] = new JsonArray(new JsonObject { ["data_json"] = new JsonObject { ["VORNAME"] = vorname, ["NACHNAME"] = nachname } }),
                    ["Intern"] = new JsonArray(new JsonObject { ["data_json"] = new JsonObject { ["APP_USERNAME"] = user, ["APP_PASSWORT"] = "pw" } }),
                },
            });
        return id;
    }

    /// <summary>Presents the card at the reader stand-in until the page shows <paramref name="mark"/> (the app's socket may still connect).</summary>
    private static async Task<string> ScanUntilAsync(Shell shell, string uid, string mark)
    {
        using var reader = new HttpClient { BaseAddress = new Uri(Shell.ServerAddress) };
        var page = "";
        // Up to 50 tries 200 ms apart; the scan is posted on every try, since one sent before the
        // app's socket is connected is not seen, and the delay follows each try.
        for (int i = 0; i < 50 && !page.Contains(mark); i++, await Task.Delay(200))
        {
            await reader.PostAsJsonAsync("rfid/reader/scan", new { uid });
            page = shell.Run("show");
        }
        // If no try showed the mark, the assertion fails and reports the last page read.
        Assert.Contains(mark, page);
        return page;
    }
}
