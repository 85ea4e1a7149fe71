/*
 * End-to-end tests for the equipment screens: protective clothing, service clothing, assignment
 * from the pool, a member's own equipment, the laundry, pagers and lending. Two start helpers seed
 * members, and optionally clothing, into the server state while holding State.Gate, then log in
 * and return the shell, which the test disposes. Held copies a collection under the same lock, so
 * the asserts read a snapshot. Field reads one field through the server's Json helper. Several
 * steps pick members or rows by list index, so they depend on the order in which each screen lists
 * them.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace FireDB.Tests;

public class ShellEquipmentTests
{
    /// <summary>
    /// Seeds two members with app logins, each with a fresh GUID as mitglied_id, then logs in as
    /// admin and clicks the given tile commands. With no commands, the shell stays on the admin
    /// page.
    /// </summary>
    private static async Task<Shell> StartAsAdminAsync(params string[] tile)
    {
        var shell = await Shell.StartAsync();
        // Server threads share State, so the members are added while holding its Gate lock.
        lock (shell.Server.State.Gate)
            foreach (var (vorname, nachname) in new[] { ("Max", "Muster"), ("Erika", "Berg") })
                shell.Server.State.Collection("mitglied-quavivel").Add(new JsonObject
                {
                    ["mitglied_id"] = Guid.NewGuid().ToString("D"), ["VORNAME"] = vorname, ["NACHNAME"] = nachname, ["APP_USERNAME"] = vorname.ToLowerInvariant(), ["APP_PASSWORT"] = "pw",
                });
        shell.Run([.. Shell.Login(), "click BtnAdmin", .. tile]);
        return shell;
    }

    /// <summary>Max (logged in) holds a helmet and a jacket, a pair of trousers is in the pool; Kurt is the Kleiderwart.</summary>
    private static async Task<Shell> StartAsMemberWithClothingAsync()
    {
        // The helmet and jacket point at the first member's id through zugewiesen_zu. The trousers
        // are "pool", so the member holds no trousers. The second member has no login; his name is
        // where replacement orders are sent.
        var shell = await Shell.StartAsync();
        var max = Guid.NewGuid().ToString("D");
        lock (shell.Server.State.Gate)
        {
            shell.Server.State.Collection("mitglied-quavivel").Add(new JsonObject { ["mitglied_id"] = max, ["VORNAME"] = "Max", ["NACHNAME"] = "Muster", ["APP_USERNAME"] = "max", ["APP_PASSWORT"] = "pw" });
            shell.Server.State.Collection("mitglied-quavivel").Add(new JsonObject { ["mitglied_id"] = Guid.NewGuid().ToString("D"), ["VORNAME"] = "Kurt", ["NACHNAME"] = "Kleiderwart" });
            shell.Server.State.Collection("schutz/helm").Add(new JsonObject { ["schutz_id"] = "1", ["barcode"] = "H-001", ["hersteller"] = "Dräger", ["modell"] = "HPS 7000", ["groesse"] = "M", ["zugewiesen_zu"] = max });
            shell.Server.State.Collection("schutz/jacke").Add(new JsonObject { ["schutz_id"] = "1", ["barcode"] = "J-002", ["zugewiesen_zu"] = max });
            shell.Server.State.Collection("schutz/hose").Add(new JsonObject { ["schutz_id"] = "1", ["barcode"] = "X-009", ["zugewiesen_zu"] = "pool" });
        }
        // Logs in as the seeded member with a login, not as the admin.
        shell.Run(Shell.Login("max", "pw"));
        return shell;
    }

    /// <summary>
    /// Returns a copy made under the Gate lock, so later Run calls cannot change the list while an
    /// assert reads it.
    /// </summary>
    private static List<JsonObject> Held(Shell shell, string route)
    {
        lock (shell.Server.State.Gate) return shell.Server.State.Collection(route).ToList();
    }

    // Schutzkleidung: two catalogue entries (one edited), a helmet into the pool and a jacket to a member by barcode,
    // the helmet assigned to a member, then deleted as defective; a missing barcode is refused.
    [Fact]
    public async Task ProtectiveClothingIsCreatedByBarcodeAssignedAndDeleted()
    {
        await using var shell = await StartAsAdminAsync("click Schutzkleidung");
        // Creates two catalogue entries, a helmet model and a jacket model. Their manufacturers
        // are later offered in PkHersteller.
        shell.Run("click Katalogeintrag anlegen", "type EntHersteller Dräger", "type EntModell HPS 7000", "pick PkKatalogTyp Helm", "click Speichern",
            "click Katalogeintrag anlegen", "type EntHersteller Rosenbauer", "type EntModell Fire Max", "pick PkKatalogTyp Jacke", "click Speichern");
        Assert.Equal(2, Held(shell, "schutz/katalog").Count);
        // Row 1 of the catalogue is the second entry. The assert on the next line finds it by
        // manufacturer to confirm that its model was changed.
        Assert.Contains("Label: Fire Max 2", shell.Run("select CvKatalog 1", "Bearbeiten", "type EntEditModell Fire Max 2", "click Speichern"));
        Assert.Equal("Fire Max 2", Field(Held(shell, "schutz/katalog").Single(k => Field(k, "hersteller") == "Rosenbauer"), "modell"));

        // The barcode is not stored yet, so the search reports it as missing and offers to create
        // it.
        var page = shell.Run("type ScanBarcodeEntry H-001", "click Suchen");
        Assert.Contains("Schutzkleidung – nicht vorhanden", page);
        // The helmet is created from the catalogue entry. Without a member it goes into the pool
        // and takes the model from the catalogue, as the asserts below check.
        page = shell.Run("click BtnNeuAnlegen", "click BtnTypHelm", "pick PkHersteller Dräger", "click Anlegen");
        Assert.Contains("Datensatz angelegt.", page);
        // The jacket is created with CbPool ticked and a member picked, and it ends up assigned to
        // that member's id.
        shell.Run("OK", "type ScanBarcodeEntry J-002", "click Suchen", "click BtnNeuAnlegen", "click BtnTypJacke",
            "pick PkHersteller Rosenbauer", "check CbPool", "pick PkMitglied Erika Berg", "click Anlegen");
        page = shell.Run("OK");
        Assert.Contains("LblBestandCount: (2 Items)", page);
        var erika = Held(shell, "mitglied-quavivel").Single(m => Field(m, "VORNAME") == "Erika");
        Assert.Equal(Field(erika, "mitglied_id"), Field(Held(shell, "schutz/jacke").Single(), "zugewiesen_zu"));
        Assert.Equal(("pool", "HPS 7000"), (Field(Held(shell, "schutz/helm").Single(), "zugewiesen_zu"), Field(Held(shell, "schutz/helm").Single(), "modell")));

        // Assigns the stored helmet to the member at index 1 of the assignment list.
        page = shell.Run("type ScanBarcodeEntry H-001", "click Suchen", "click BtnZuweisen", "select CvAssignMitglieder 1");
        Assert.Contains("LblZugewiesen: Max Muster", page);
        // Marking the helmet defective and confirming deletes it, which leaves one item in stock.
        page = shell.Run("click BtnDefekt", "click Löschen", "Ja");
        Assert.Contains("Eintrag gelöscht.", page);
        page = shell.Run("OK");
        Assert.Contains("LblBestandCount: (1 Items)", page);
        Assert.Empty(Held(shell, "schutz/helm"));

        // A "type" command without text empties the barcode entry, so the search is refused.
        page = shell.Run("type ScanBarcodeEntry", "click Suchen");
        Assert.Contains("Bitte zuerst einen Barcode eingeben.", page);
    }

    // Dienstkleidung: two catalogue entries, two pool batches by barcode (3 shirts, 2 jackets), the shirts' count
    // changed to 1 (a non-number refused), the jackets' group deleted.
    [Fact]
    public async Task ServiceClothingBatchesAndCatalogueAreKept()
    {
        await using var shell = await StartAsAdminAsync("click Dienstkleidung");
        shell.Run("click Katalog", "pick PkKatalogTyp Hemd", "type EntHersteller Alpha", "type EntModell Hemd Blau", "click Katalogeintrag anlegen",
            "click Katalog", "pick PkKatalogTyp Jacke", "type EntHersteller Beta", "type EntModell Jacke Nord", "click Katalogeintrag anlegen");
        // Three shirts are created under one barcode. Together with the two jackets below, the
        // pool holds 5 items in 2 groups.
        shell.Run("type EntBarcodeSearch DK-100", "click Suchen", "pick PkDienst Dienst-Hemd", "pick PkHersteller Alpha", "type TxtMengeAnlegen 3", "click BtnAnlegen");
        var page = shell.Run("OK", "type EntBarcodeSearch DK-200", "click Suchen", "pick PkDienst Dienst-Jacke", "pick PkHersteller Beta", "type TxtMengeAnlegen 2", "click BtnAnlegen");
        Assert.Contains("Angelegt: 2 Stück", page);
        page = shell.Run("OK");
        Assert.Contains("LblBestandCount: (2 Gruppen)", page);
        Assert.Equal(5, Held(shell, "items").Count(i => Field(i, "location_type") == "pool"));

        // A non-numeric target count is refused.
        page = shell.Run("select CvBestand 0", "Bearbeiten", "type TxtMenge x", "click Menge ändern");
        Assert.Contains("Bitte eine gültige Zielmenge (>= 0) eingeben.", page);
        // Lowering the group from 3 to a target of 1 removes 2 pieces.
        page = shell.Run("OK", "type TxtMenge 1", "click Menge ändern");
        Assert.Contains("Entfernt: 2 Stück", page);
        // "X" closes the edit view. Deleting group 1, the jackets, removes both of its entries, so
        // only the shirt barcode is left.
        page = shell.Run("OK", "click X", "select CvBestand 1", "Löschen", "Ja");
        Assert.Contains("Gelöscht: 2 Eintrag/Einträge.", page);
        Assert.Equal(["DK-100"], Held(shell, "items").Select(i => Field(i, "barcode")));

        // Deleting stock leaves the catalogue as it was: both entries remain.
        page = shell.Run("OK", "click Katalog");
        Assert.Contains("LblKatalogCount: (2 Items)", page);
        Assert.Contains("Jacke Nord", page);
    }

    // Kleidung Zuweisen: a jacket and a shirt go from the pool to two members; the shirt goes back to the pool;
    // a barcode search shows the jacket, an unknown barcode nothing.
    [Fact]
    public async Task ClothingIsAssignedFromThePoolAndReturned()
    {
        await using var shell = await StartAsAdminAsync();
        // The batches are posted straight to the server's items/batch route rather than through
        // the screens: 2 shirts under one barcode and 1 jacket under another.
        using (var http = new HttpClient { BaseAddress = new Uri(Shell.ServerAddress) })
        {
            await http.PostAsJsonAsync("items/batch", new { gruppe = "dienstkleidung", typ = "hemd", hersteller = "Alpha", modell = "Hemd Blau", groesse = "44", barcode = "DK-100", count = 2 });
            await http.PostAsJsonAsync("items/batch", new { gruppe = "uniform", typ = "jacke", hersteller = "Beta", modell = "Jacke Nord", groesse = "52", barcode = "U-7", count = 1 });
        }
        // Filters the pool to jackets, then assigns the single jacket to the member at index 0.
        // After that, no jacket is left in the filtered pool.
        var page = shell.Run("click Kleidung Zuweisen", "type FltPoolTyp Jacke", "click body_psa_full.png", "select CvMemberPick 0");
        Assert.Contains("LblOverlayTitle: Zuweisungen – Erika Berg", page);
        Assert.Contains("Aktuell keine Teile im Pool.", page);
        var erika = Field(Held(shell, "mitglied-quavivel").Single(m => Field(m, "VORNAME") == "Erika"), "mitglied_id");
        // An assigned item's location is stored as type "mitglied" plus the member's id.
        Assert.Equal("mitglied:" + erika, Held(shell, "items").Where(i => Field(i, "barcode") == "U-7").Select(i => $"{Field(i, "location_type")}:{Field(i, "location_id")}").Single());

        // Clears the filter and gives one of the two shirts to the member at index 1.
        page = shell.Run("click X #1", "type FltPoolTyp", "click body_psa_full.png", "select CvMemberPick 1");
        Assert.Contains("LblOverlayTitle: Zuweisungen – Max Muster", page);
        Assert.Equal(1, Held(shell, "items").Count(i => Field(i, "location_type") == "mitglied" && Field(i, "barcode") == "DK-100"));
        // "←" sends the shirt back, so that member holds nothing. Both shirts are in the pool
        // again, while the jacket stays with the first member.
        page = shell.Run("click ←");
        Assert.Contains("Keine Zuweisungen.", page);
        Assert.Equal(2, Held(shell, "items").Count(i => Field(i, "location_type") == "pool"));

        // The barcode search finds the assigned jacket, and an unknown barcode finds nothing.
        page = shell.Run("type EntBarcode U-7", "click Suchen");
        Assert.Contains("CvBarcodeResult: 1 items", page);
        page = shell.Run("type EntBarcode NIX-1", "click Suchen");
        Assert.Contains("CvBarcodeResult: 0 items", page);
    }

    // Ausrüstung: a member sees the helmet and jacket assigned to them, opens the helmet's info and orders a
    // replacement from the Kleiderwart (a quantity of 0 refused); the order is a message to the Kleiderwart.
    [Fact]
    public async Task AMemberSeesTheirItemsAndOrdersAReplacement()
    {
        await using var shell = await StartAsMemberWithClothingAsync();
        var page = shell.Run("click BtnAusruestung");
        Assert.Contains("LblHelm: H-001", page);
        Assert.Contains("LblJacke: J-002", page);
        // The trousers are in the pool, not with this member, so their slot shows a dash.
        Assert.Contains("LblHose: —", page);

        page = shell.Run("click FrmHelm");
        Assert.Contains("Label: HPS 7000", page);
        // A quantity of 0 is refused.
        page = shell.Run("click Bestellen", "type EntMenge 0", "click An Kleiderwart");
        Assert.Contains("Bitte eine gültige Menge angeben (= 1).", page);
        page = shell.Run("type EntMenge 2", "type EntWunschGroesse L", "click An Kleiderwart");
        Assert.Contains("Bestellwunsch an den Kleiderwart gesendet.", page);
        var message = Assert.Single(shell.Server.State.Messages);
        // The order goes to the seeded member without a login. The subject names the item and the
        // helmet's seeded size.
        Assert.Equal(("Bestellwunsch: Helm (M)", "Kurt Kleiderwart"), (Field(message, "subject"), Field(message, "recipient_name")));
        Assert.Contains("Menge:             2", Field(message, "body"));
    }

    // Wäscherei: the member gives helmet and jacket into the wash (an empty slot without a barcode refused); the admin
    // sees both in the Wäscherei, filters them by the member's name and takes the helmet back.
    [Fact]
    public async Task LaundryTakesItemsInAndGivesThemBack()
    {
        await using var shell = await StartAsMemberWithClothingAsync();
        // Sends the held helmet into the wash. The jacket follows below.
        var page = shell.Run("click BtnAusruestung", "click FrmHelm", "click BtnWaesche");
        Assert.Contains("Teil wurde in die Wäscherei gegeben.", page);
        page = shell.Run("OK", "click FrmJacke", "click BtnWaesche", "OK");
        Assert.Contains("PngJacke: waschmaschine.png", page);
        // The trousers slot is empty for this member, so there is no barcode and the hand-over is
        // refused.
        page = shell.Run("click FrmHose", "click BtnWaesche");
        Assert.Contains("Kein Barcode vorhanden – Übergabe an die Wäscherei nicht möglich.", page);
        Assert.Equal(["H-001", "J-002"], Held(shell, "waschmaschine").Select(w => Field(w, "barcode")));

        // Closes the item view, logs out with "Ja", and logs in as admin to see the laundry.
        page = shell.Run([.. new[] { "OK", "click ✕", "click Btn_Login", "Ja" }, .. Shell.Login(), "click BtnAdmin", "click Wäscherei"]);
        Assert.Contains("CvWaesche: 2 items", page);
        // Searching by the other member's first name shows nothing. The lower-case last name shows
        // both items, so the search ignores case.
        Assert.Contains("CvWaesche: 0 items", shell.Run("type SbMitglied Erika"));
        Assert.Contains("CvWaesche: 2 items", shell.Run("type SbMitglied muster"));
        // Marking the first row as returned removes it from the laundry collection, leaving only
        // the jacket.
        page = shell.Run("select CvWaesche 0", "Als zurückgekommen markieren", "Ja");
        Assert.Contains("CvWaesche: 1 items", page);
        Assert.Equal(["J-002"], Held(shell, "waschmaschine").Select(w => Field(w, "barcode")));
    }

    // DME Orga: two alarm groups, two pagers (a taken id refused), one edited with a group tile and given to Max,
    // the other deleted; Max then sees his pager and its groups under "DME Programmierung".
    [Fact]
    public async Task PagersAndGroupsAreKeptAndAMemberSeesTheirPager()
    {
        await using var shell = await StartAsAdminAsync();
        // Creates two alarm groups, then two pagers with different ids.
        shell.Run("click DME Orga", "click Alarmierungsgruppen", "type EntNewAlarmGroup Tauchergruppe", "click Neu", "type EntNewAlarmGroup Versorgergruppe", "click Neu", "click Schließen",
            "click Neuer Melder", "type EntNewId DME-01", "type EntNewTyp Swissphone", "click Speichern",
            "click Neuer Melder", "type EntNewId DME-02", "type EntNewTyp Motorola", "click Speichern");
        // Reusing the id of the first pager is refused, and "Abbrechen" leaves the form with 2
        // pagers stored.
        var page = shell.Run("click Neuer Melder", "type EntNewId DME-01", "click Speichern");
        Assert.Contains("Funkmelder-ID 'DME-01' ist leer oder bereits vergeben.", page);
        page = shell.Run("OK", "click Abbrechen");
        Assert.Contains("LblListStatus: 2 Funkmelder", page);

        // Ticks alarm group 0, which is the first group created. The stored pager then holds its
        // id and the taucheralarmierung flag.
        shell.Run("select CvFunkmelder 0", "Bearbeiten", "select CvEditAlarmGroups 0", "type EntEditTyp Swissphone s.QUAD", "click Speichern");
        // Gives pager 0 to the member at index 1, then deletes pager 1 after its confirmation.
        page = shell.Run("select CvFunkmelder 0", "Zuweisen", "select CvMitglieder 1", "select CvFunkmelder 1", "Löschen", "Ja, löschen");
        Assert.Contains("LblListStatus: 1 Funkmelder", page);
        var pager = Assert.Single(Held(shell, "funkmelder"));
        var taucher = Held(shell, "funkmelder-gruppen").Single(g => Field(g, "gruppe_name") == "Tauchergruppe");
        Assert.Equal(("Swissphone s.QUAD", "true", Field(taucher, "gruppe_id")), (Field(pager, "funkmelder_typ"), Field(pager, "taucheralarmierung"), pager["gruppen"]?["alarmierungsgruppe_ids"]?[0]?.ToString()));

        // Logs out and logs in as the member the pager was given to.
        page = shell.Run([.. new[] { "click Btn_Login", "Ja" }, .. Shell.Login("max", "pw"), "click BtnAusruestung", "click BtnFunkmelder"]);
        Assert.Contains("EntFunkmelderId: \"DME-01\"", page);
        Assert.Contains("EntZugewiesen: \"Max Muster\"", page);
        // Line endings are normalized so the two-line match works on any platform.
        Assert.Contains("Label: ✓\n    Label: Tauchergruppe", page.ReplaceLineEndings("\n"));
    }

    // Materialverleih: two items, both beamers lent for a period (a further loan in it refused), the loan taken back;
    // the journal shows the items created and the loan with its borrower.
    [Fact]
    public async Task LendingLendsAndTakesBackAndTheJournalShowsIt()
    {
        await using var shell = await StartAsAdminAsync("click Materialverleih");
        // The price is typed with a point and the fee with a comma. "select List 0" then opens the
        // first item.
        shell.Run("click Gegenstand anlegen", "type Bezeichnung * Beamer", "type Anzahl 2", "type Anschaffungspreis 12.50", "type Leihgebuehr/Tag 2,50", "click Speichern",
            "click Gegenstand anlegen", "type Bezeichnung * Zelt", "type Anzahl 1", "click Speichern", "select List 0");
        // A price typed with a point keeps its cents, as one typed with a comma.
        Assert.Equal(("12.50", "2.50"), Held(shell, "material-verleih/gegenstaende").Select(g => (Field(g, "anschaffungspreis"), Field(g, "leihgebuehr_tag"))).First());
        // Lends both pieces of the first item for the default period.
        var page = shell.Run("click Ausleihe planen", "type Ausleiher Jugendfeuerwehr", "type Anzahl 2", "click Planen");
        Assert.Contains("| Anzahl: 2", page);
        Assert.Equal(("Jugendfeuerwehr", "2"), Held(shell, "material-verleih/ausleihen").Select(l => (Field(l, "lend_to"), Field(l, "anzahl_lend"))).Single());
        // A second loan in the same period finds 0 of 2 free and is refused.
        page = shell.Run("click Ausleihe planen", "type Ausleiher Max Muster", "click Planen");
        Assert.Contains("Nicht genug verfuegbar: 0 von 2 im Zeitraum frei.", page);

        page = shell.Run("OK", "click journal.png");
        // The journal counts 3 entries: the two items created and the loan.
        Assert.Contains("StatusLabel: 3 Einträge", page);
        Assert.Contains("Label: Jugendfeuerwehr", page);
        // "back" leaves the journal. "X" on the loan and "Loeschen" take it back, which leaves no
        // planned loans.
        page = shell.Run("back", "click X", "Loeschen");
        Assert.Contains("Keine geplanten Ausleihen.", page);
        Assert.Empty(Held(shell, "material-verleih/ausleihen"));
    }

    // The stock filters of Schutzkleidung: the search matches type or model, each field filter its own column,
    // all ignoring case and combined; the reset shows all again.
    [Theory]
    [InlineData("type SbBestandSearch fire", 1)]
    [InlineData("type FltBestandTyp JAC", 1)]
    [InlineData("type FltBestandModell hps", 2)]
    [InlineData("type FltBestandTyp helm", 2)]
    public async Task ProtectiveClothingStockFiltersNarrowTheList(string filter, int shown)
    {
        await using var shell = await StartAsAdminAsync();
        lock (shell.Server.State.Gate)
        {
            // Seeds two helmets with different models and one jacket. Each theory case must narrow
            // these 3 to its expected count. For example, "hps" matches both helmet models, and
            // "JAC" matches only the jacket's type.
            shell.Server.State.Collection("schutz/helm").Add(new JsonObject { ["schutz_id"] = "1", ["kleidung_typ"] = "helm", ["barcode"] = "H-1", ["modell"] = "HPS 7000" });
            shell.Server.State.Collection("schutz/helm").Add(new JsonObject { ["schutz_id"] = "2", ["kleidung_typ"] = "helm", ["barcode"] = "H-2", ["modell"] = "HPS 4500" });
            shell.Server.State.Collection("schutz/jacke").Add(new JsonObject { ["schutz_id"] = "1", ["kleidung_typ"] = "jacke", ["barcode"] = "J-1", ["modell"] = "Fire Max" });
        }
        Assert.Contains("LblBestandCount: (3 Items)", shell.Run("click Schutzkleidung"));
        // The theory's filter is applied alone first.
        Assert.Contains($"LblBestandCount: ({shown} Items)", shell.Run(filter));
        // The model filter "xyz" is typed on top of the theory's filter, and nothing matches the
        // combination.
        Assert.Contains("LblBestandCount: (0 Items)", shell.Run("type FltBestandModell xyz"));
        Assert.Contains("LblBestandCount: (3 Items)", shell.Run("click Filter zurücksetzen #1"));
    }

    /// <summary>
    /// Reads a field through the server's Json.Field and returns null-able text, so the asserts
    /// compare plain strings.
    /// </summary>
    private static string? Field(JsonObject o, string field) => FireDB.Server.Json.Field(o, field);
}
