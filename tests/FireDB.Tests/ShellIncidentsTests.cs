/*
 * Drives the shell through the incident screens and checks both the returned page text and what
 * the in-process server stored. Each test starts its own shell and seeds server collections under
 * the state's Gate lock through Seed. It then runs scripted steps (click, type, pick, select,
 * check, or a bare alert answer) and asserts on the page text each call returns, reading stored
 * fields back through Stored. Open puts the login and the admin tile clicks in front of the steps.
 * StartWithParticipationsAsync and AssertExported share the seeding and the XLSX checks between
 * the two export theories.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using DocumentFormat.OpenXml.Packaging;
using Row = DocumentFormat.OpenXml.Spreadsheet.Row;
using Cell = DocumentFormat.OpenXml.Spreadsheet.Cell;
using Xunit;

namespace FireDB.Tests;

public class ShellIncidentsTests
{
    /// <summary>
    /// Logs in, opens the admin page and clicks each named tile in order; with no tiles the steps
    /// end on the admin page, which the footer test relies on.
    /// </summary>
    private static string[] Open(params string[] tiles) => [.. Shell.Login(), "click BtnAdmin", .. tiles.Select(t => "click " + t)];

    /// <summary>
    /// Joins one field of every object in the route's collection with commas, in stored order, so a
    /// missing or null field leaves an empty slot: a first object with the field "X" and a second
    /// without it read as "X,". The read holds State.Gate, the same lock Seed takes.
    /// </summary>
    private static string Stored(Shell shell, string route, string field)
    {
        lock (shell.Server.State.Gate)
            return string.Join(",", shell.Server.State.Collection(route).Select(o => o[field]?.ToString()));
    }

    /// <summary>
    /// Appends in argument order, and later reads depend on it: seeding incidents 101 then 102
    /// makes search row 0 the 101 incident in the report test.
    /// </summary>
    private static void Seed(Shell shell, string route, params JsonObject[] items)
    {
        lock (shell.Server.State.Gate)
            shell.Server.State.Collection(route).AddRange(items);
    }

    /// <summary>
    /// Each call gets a fresh GUID id, so two seeds with the same number are still distinct
    /// objects; the start date is today in sortable format and the commander is fixed.
    /// </summary>
    private static JsonObject Einsatz(string nummer, string schadenart) => new()
    {
        ["einsatz_id"] = Guid.NewGuid().ToString(), ["einsatznummer"] = nummer, ["einsatzschadenart"] = schadenart,
        ["einsatzstartdatum"] = DateTime.Today.ToString("s"), ["einsatzleiter"] = "Meier",
    };

    // Admin "Einsätze": the form refuses a missing commander, then creates two incidents, finds the
    // first through the search, changes and saves it, and deletes it there.
    [Fact]
    public async Task IncidentIsCreatedFoundChangedAndDeleted()
    {
        // await using disposes the shell and its server when the test ends, also after a failed
        // assertion.
        await using var shell = await Shell.StartAsync();
        shell.Run(Open("Einsätze"));
        // The first save leaves the commander empty. The save button sits on Tab3, so each save
        // attempt switches there first.
        var page = shell.Run("type Einsatznummer_field E-1", "type EinsatzStartDatum_field 2026-12-01", "type EinsatzStartUhrzeit_field 10:15",
            "type Schadenart_field Brand", "type EinsatzortStrasse_field Hauptstr. 1", "type EinsatzortPLZ_field 12345",
            "type EinsatzortOrt_field Musterstadt", "pick Alarmierungsart_field Vollalarm", "click Tab3", "click BtnEinsatz_Anlegen_inDB");
        // A missing commander blocks the save with an alert, and the incident is stored only on
        // the later attempt.
        Assert.Contains("Einsatznummer und Einsatzleiter sind Pflichtfelder.", page);
        // OK answers the alert; the other typed fields stay in the form, so only the commander on
        // Tab1 is added before saving again.
        page = shell.Run("OK", "click Tab1", "type Einsatzleiter_field Meier", "click Tab3", "click BtnEinsatz_Anlegen_inDB");
        Assert.Contains("Angelegt: Einsatznummer E-1 Brand", page);
        // FelderLeeren empties the form, so this save creates a second incident instead of
        // changing the loaded one.
        shell.Run("OK", "click BtnEinsatz_FelderLeeren", "click Tab1", "type Einsatznummer_field E-2", "type Schadenart_field THL",
            "type Einsatzleiter_field Schulz", "click Tab3", "click BtnEinsatz_Anlegen_inDB", "OK");
        // Stored order follows creation order.
        Assert.Equal("E-1,E-2", Stored(shell, "einsatz", "einsatznummer"));
        // The postal code typed into the form lands in einsatzpostleitzahl of the first incident;
        // [0] takes that first slot.
        Assert.Equal("12345", Stored(shell, "einsatz", "einsatzpostleitzahl").Split(',')[0]);

        page = shell.Run("click BtnEinsatzSuchePopup");
        Assert.Contains("CollectionView_EinsatzSuche: 2 items", page);
        // Row 0 is E-1, and Bearbeiten loads it back into the form, which the commander value on
        // Tab1 shows.
        page = shell.Run("select CollectionView_EinsatzSuche 0", "Bearbeiten", "click Tab1");
        Assert.Contains("Einsatzleiter_field: \"Meier\"", page);
        // Saving a loaded incident reports Geändert and changes it in place: the collection still
        // has two entries, and only the first has a new damage type.
        page = shell.Run("type Schadenart_field Grossbrand", "click Tab3", "click BtnEinsatz_Anlegen_inDB");
        Assert.Contains("Geändert: Einsatznummer E-1 Grossbrand", page);
        Assert.Equal("Grossbrand,THL", Stored(shell, "einsatz", "einsatzschadenart"));

        // Löschen asks for confirmation, which Ja gives.
        page = shell.Run("OK", "click BtnEinsatzSuchePopup", "select CollectionView_EinsatzSuche 0", "Löschen", "Ja");
        Assert.Contains("Einsatz gelöscht.", page);
        // Answering the deletion alert refreshes the search, which then holds one item.
        Assert.Contains("CollectionView_EinsatzSuche: 1 items", shell.Run("OK"));
        Assert.Equal("E-2", Stored(shell, "einsatz", "einsatznummer"));
    }

    // Admin "Einsatzbericht": an incident is chosen through the search; the report text and the
    // vehicles are saved with the breathing apparatus its PA documentation holds, and read back.
    [Fact]
    public async Task IncidentReportIsWrittenWithVehiclesAndBreathingApparatusAndReadBack()
    {
        await using var shell = await Shell.StartAsync();
        Seed(shell, "einsatz", Einsatz("101", "Brand"), Einsatz("102", "THL"));
        // The ids f1 and f2, not the call signs, are what the report's vehicle snapshot stores.
        Seed(shell, "fahrzeug",
            new JsonObject { ["fahrzeug_id"] = "f1", ["fahrzeug_typ"] = "HLF", ["fahrzeug_kennung"] = "1-46-1", ["fahrzeug_aktiv"] = true },
            new JsonObject { ["fahrzeug_id"] = "f2", ["fahrzeug_typ"] = "TLF", ["fahrzeug_kennung"] = "1-23-1", ["fahrzeug_aktiv"] = true });
        // Two breathing apparatus uses for incident 101, one per wearer. The device ids are 7 and
        // 8 and the mask ids 17 and 18 (id + 10).
        Seed(shell, "nutzung_pa_geraet", [.. new[] { ("Anna", 7), ("Ben", 8) }.Select(p => new JsonObject
        {
            ["nutzung_pa_geraet_id"] = p.Item2, ["einsatznummer"] = "101", ["mitglied_id"] = Guid.NewGuid().ToString(),
            ["mitgliedvorname"] = p.Item1, ["mitgliednachname"] = "X", ["pageraet_id"] = p.Item2, ["pa_maske_id"] = p.Item2 + 10, ["created_at"] = "2026-12-01T10:00:00",
        })]);
        // The admin's participation as Maschinist for incident 101 feeds both the participant
        // overlay and the report's teilnehmer_snapshot.
        Seed(shell, "einsatzteilnahmen", new JsonObject { ["einsatznummer"] = "101", ["mitglied_id"] = shell.Server.State.Admin!["mitglied_id"]!.ToString(), ["funktion"] = "Maschinist", ["fahrzeug_kennung"] = "1-46-1" });
        shell.Run(Open("Einsatzbericht"));
        // Saving without any report text is refused.
        var page = shell.Run("click BtnEinsatzberichtSuchePopup", "select CollectionView_EinsatzSuche 0", "Bearbeiten", "click Tab3", "click BtnEinsatzbericht_Anlegen_inDB");
        Assert.Contains("Der Einsatzbericht-Text darf nicht leer sein.", page);
        page = shell.Run("OK", "click Tab2", "click BtnEinsatzteilnehmerOverlay");   // who took part, from Einsatzbeteiligung
        Assert.Contains("Maschinist", page);
        // List rows 0 and 1 choose both vehicles, and the image button opens the apparatus
        // assignment that lists both wearers.
        page = shell.Run("click Schließen", "type EinsatzberichtText_field Feuer gelöscht.", "select List 0", "select List 1", "click pageraetfzgzuweisung.png");
        Assert.Contains("Anna", page);
        Assert.Contains("Ben", page);
        page = shell.Run("click Schließen", "click Tab3", "click BtnEinsatzbericht_Anlegen_inDB");
        Assert.Contains("Einsatzbericht angelegt für Einsatz 101.", page);
        // The text is stored twice: in einsatzbericht and under bericht_text in the
        // einsatzberichttext collection.
        Assert.Equal("Feuer gelöscht.", Stored(shell, "einsatzbericht", "einsatzberichttext"));
        // The snapshot is stored as JSON text; removing newlines and spaces keeps the check
        // independent of its formatting.
        Assert.Equal("[\"f1\",\"f2\"]", Stored(shell, "einsatzbericht", "fahrzeuge_snapshot").Replace("\n", "").Replace(" ", ""));
        Assert.Equal("Feuer gelöscht.", Stored(shell, "einsatzberichttext", "bericht_text"));
        Assert.Contains("\"funktion\": \"Maschinist\"", Stored(shell, "einsatzbericht", "teilnehmer_snapshot"));

        // After the form is emptied, reopening the incident through the search loads the saved
        // report back into it.
        page = shell.Run("OK", "click BtnEinsatzbericht_FelderLeeren", "click BtnEinsatzberichtSuchePopup", "select CollectionView_EinsatzSuche 0", "Bearbeiten", "click Tab2");
        Assert.Contains("EinsatzberichtText_field: \"Feuer gelöscht.\"", page);
        Assert.Contains("PA-Geräte: 2", page);
        // Splitting on the mark gives one more piece than there are marks, so 3 pieces mean both
        // apparatus uses come back checked.
        Assert.Equal(2, page.Split("CheckBox: [x]").Length - 1);
        // A second save for the same incident reports an update, and Stored still yields a single
        // text.
        page = shell.Run("type EinsatzberichtText_field Feuer aus.", "click Tab3", "click BtnEinsatzbericht_Anlegen_inDB");
        Assert.Contains("Einsatzbericht aktualisiert für Einsatz 101.", page);
        Assert.Equal("Feuer aus.", Stored(shell, "einsatzbericht", "einsatzberichttext"));
    }

    // Dienstverwaltung "Einsatzbeteiligung": the logged-in member takes part in a listed incident
    // through the wizard (vehicle, function, breathing apparatus), and again in the start page's
    // current incident; the search's participant list reads both back.
    [Fact]
    public async Task MemberTakesPartThroughTheWizardAndFromTheStartPage()
    {
        await using var shell = await Shell.StartAsync();
        // Ten-digit numbers are used because taking part refuses other numbers, as the last test
        // shows.
        Seed(shell, "einsatz", Einsatz("2026000001", "Brand"), Einsatz("2026000002", "THL"));
        Seed(shell, "fahrzeug", new JsonObject { ["fahrzeug_id"] = "f1", ["fahrzeug_typ"] = "HLF", ["fahrzeug_kennung"] = "1-46-1", ["fahrzeug_kennzeichen"] = "XX-1" });
        // This member flow starts from BtnBeteiligung rather than the admin page, so Open is not
        // used.
        var page = shell.Run([.. Shell.Login(), "click BtnBeteiligung", "click Btn_Einsatzbeteiligung"]);
        // Alle counts the listed incidents and Meine counts the member's own participations.
        Assert.Contains("LblAnzahl: Alle: 2 | Meine: 0", page);
        // The vehicle is picked by its shown text (type • call sign (plate)). Pressing next twice
        // reaches the function step with no function chosen.
        page = shell.Run("select CollectionView_Einsaetze 0", "pick FahrzeugPicker HLF • 1-46-1 (XX-1)", "click BtnNext", "click BtnNext");
        Assert.Contains("ErrorLabel: Bitte eine Funktion auswählen.", page);
        // RbPaJa records breathing apparatus use, which the search later shows as PA: True.
        page = shell.Run("check RbMaschinist", "click BtnNext", "check RbPaJa", "click BtnNext");
        Assert.Contains("Teilnahme gespeichert.", page);
        Assert.Contains("LblAnzahl: Alle: 2 | Meine: 1", shell.Run("OK"));

        // The start page's current-incident button enters the same wizard for the other incident,
        // without choosing a vehicle.
        page = shell.Run("click btn_home", "click Btn_Aktueller_Einsatz_Teilnahme", "click BtnNext", "check RbMannschaft", "click BtnNext", "check RbPaNein", "click BtnNext");
        Assert.Contains("Teilnahme gespeichert.", page);
        Assert.Equal("2026000001,2026000002", Stored(shell, "einsatzteilnahmen", "einsatznummer"));
        // The trailing comma is the second participation, which has no vehicle.
        Assert.Equal("1-46-1,", Stored(shell, "einsatzteilnahmen", "fahrzeug_kennung"));

        page = shell.Run("OK", "click BtnBeteiligung", "click Btn_Einsatzbeteiligung");
        Assert.Contains("LblAnzahl: Alle: 2 | Meine: 2", page);
        // Teilnehmer opens the participant list of search row 0, the first incident.
        page = shell.Run("click Einsatz suchen", "select CollectionView_EinsatzSuche 0", "Teilnehmer");
        Assert.Contains("Teilnehmer – #2026000001", page);
        Assert.Contains("Maschinist", page);
        Assert.Contains("PA: True", page);
    }

    // Mitgliederverwaltung "KoAtEx-Doku": the member records exposures for two incidents (none
    // without an incident), exports them as the view offers and deletes them.
    [Fact]
    public async Task MemberRecordsExposuresPerIncidentExportsAndDeletesThem()
    {
        await using var shell = await Shell.StartAsync();
        Seed(shell, "einsatz", Einsatz("2026000001", "Brand"), Einsatz("2026000002", "THL"));
        // With no incident picked, a new entry is refused.
        var page = shell.Run([.. Shell.Login(), "click BtnMitgliederverwaltung", "click Mv_KoAtExDoku", "click Neuen Eintrag"]);
        Assert.Contains("Bitte Einsatz auswählen.", page);
        // The check steps mark the incident kind, the activity, the exposures and the protective
        // equipment. The duration and the substance are typed as text.
        page = shell.Run("OK", "pick PickerEinsatz 2026000001 • Brand", "click Neuen Eintrag", "check koatex_es_brand", "check koatex_ea_bbk", "check CbRauchgas",
            "check CbPpe", "type EntryDauer 45", "type EntryGefahrstoff Rauch", "click Senden");
        Assert.Contains("Eintrag wurde angelegt.", page);
        // The second entry, for the other incident, records only asbestos suspicion, and the list
        // shows it.
        page = shell.Run("OK", "pick PickerEinsatz 2026000002 • THL", "click Neuen Eintrag", "check koatex_ea_th", "check CbAsbest", "click Senden", "OK");
        Assert.Contains("ListEintraege: 2 items", page);
        Assert.Contains("Expositionen: Asbestverdacht", page);
        // Each entry keeps its incident number, in creation order.
        Assert.Equal("2026000001,2026000002", Stored(shell, "koatex_doku", "einsatznummer"));

        page = shell.Run("pick PickerFormat xlsx", "click Export");
        // The view prints the saved file's path into the page; Single fails if no line, or more
        // than one, names the file.
        var path = page.Split('\n').Single(l => l.Contains("KoAtEx_Dokumentation.xlsx")).Trim();
        shell.Run("OK");   // the view writes the file until its alert is answered
        try
        {
            // Opened read-only; the using block closes the file before finally deletes it.
            using var xlsx = SpreadsheetDocument.Open(path, false);
            var rows = xlsx.WorkbookPart!.WorksheetParts.Single().Worksheet.Descendants<Row>().Select(r => string.Join("|", r.Elements<Cell>().Select(c => c.InnerText))).ToList();
            // A header row plus one row for the entry exported here.
            Assert.Equal(3, rows.Count);
            Assert.StartsWith("2026000001|", rows[1]);
            // Cells are joined with "|", so this checks the exported values in column order:
            // incident kind, activity, exposure, two booleans, duration and substance.
            Assert.Contains("|Brand im Wohngebäude|Brandbekämpfung|Rauchgase|true|false|45|Rauch|", rows[1]);
        }
        finally { File.Delete(path); }

        page = shell.Run("click btn_home", "click BtnAdmin", "click KoAtEx per Einsatz");   // the records per incident
        // Both incidents that have records are listed.
        Assert.Contains("LblStatus: 2 Einsätze", page);
        page = shell.Run("select CvEinsaetze 0");
        // Each incident holds one record, the member's.
        Assert.Contains("CvTeilnehmer: 1 items", page);
        Assert.Contains("Rauchgase", page);
        page = shell.Run("click Export");   // the incident's records as PDF
        // The PDF path is taken from the page the same way as the XLSX path.
        var pdf = page.Split('\n').Single(l => l.Contains("KoAtEx_Einsatz_2026000001.pdf")).Trim();
        shell.Run("OK");
        // The file is read as Latin-1, and "." in the pattern matches the umlaut positions
        // whatever bytes they take. (.|\n)* lets the match span lines after the header.
        try { Assert.Matches("^%PDF-1.4(.|\n)*Brand im Wohngeb.ude \\| Brandbek.mpfung \\| Rauchgase \\| true", File.ReadAllText(pdf, System.Text.Encoding.Latin1)); }
        finally { File.Delete(pdf); }

        // icon_no.png closes the view, and deleting one's own entries asks for confirmation, which
        // "Ja, löschen" gives.
        page = shell.Run("click icon_no.png", "click btn_home", "click BtnMitgliederverwaltung", "click Mv_KoAtExDoku", "click Meine Einträge löschen", "Ja, löschen");
        Assert.Contains("2 Einträge gelöscht.", page);
        // An empty string means no entry is left in the collection.
        Assert.Equal("", Stored(shell, "koatex_doku", "einsatznummer"));
    }

    // Admin "Einsatzdokumentation": the entries devices wrote for an incident are read back, filtered
    // by type, shown in detail, and one is deleted (kept on the server with its deletion marked).
    [Fact]
    public async Task IncidentDocumentationIsReadBackFilteredAndAnEntryDeleted()
    {
        await using var shell = await Shell.StartAsync();
        var einsatz = Einsatz("2026000001", "Brand");
        Seed(shell, "einsatz", einsatz);
        // A plain HttpClient acts as a device and posts straight to the server's documentation
        // API, under the seeded incident's id.
        using var device = new HttpClient { BaseAddress = new Uri(Shell.ServerAddress) };
        foreach (var (type, text) in new[] { ("note", "Lage erkundet"), ("message", "Nachalarmierung") })
            (await device.PostAsJsonAsync($"api/v1/incidents/{einsatz["einsatz_id"]}/documentation", new
            {
                event_type = type, event_category = "documentation", source_app = "firebuddy", free_text = text, occurred_at_utc = DateTime.UtcNow,
            })).EnsureSuccessStatusCode();

        // Aktualisieren loads the incident's entries.
        var page = shell.Run([.. Open("Einsatzdokumentation"), "click Aktualisieren"]);
        Assert.Contains("2 Einträge geladen.", page);
        Assert.Contains("Lage erkundet | GPS: not_required", page);
        // Both entries came on the first page, so loading more adds none (not the first page again).
        Assert.Contains("2 Einträge geladen.", shell.Run("click Weitere laden"));
        // Deleting with nothing selected is refused.
        Assert.Contains("Bitte zuerst einen Eintrag auswählen.", shell.Run("click Eintrag löschen"));
        page = shell.Run("OK", "select List 0");
        Assert.Contains("Label: Lage erkundet", page);
        // After confirmation the list reloads with one entry, and the deleted text is gone from
        // the page.
        page = shell.Run("click Eintrag löschen", "Löschen");
        Assert.Contains("1 Einträge geladen.", page);
        Assert.DoesNotContain("Lage erkundet", page);
        // The deleted entry stays in the server collection with delete_reason set. The other entry
        // has no reason, hence the trailing comma.
        Assert.Equal("admin_deleted_from_firedb_ui,", Stored(shell, "incident-documentation", "delete_reason"));
    }

    // The station commander's and the incident commander's views (admin tiles) show the stored
    // incidents and duties and export their participations as XLSX, as the admin footer does; an
    // export with none chosen is refused.
    [Theory]
    [InlineData("Ortsbrandmeister", "EinsatzPicker", "Btn_Einsatzbeteiligung_Export", "DienstPicker", "Btn_Dienstbeteiligung_Export")]
    [InlineData("Einsatzleiter", "EinsatzPicker", "Einsatzbeteiligung exportieren", "DienstPicker", "Dienstbeteiligung exportieren")]
    public async Task CommandersViewsShowIncidentsAndDutiesAndExportTheirParticipations(string tile, string einsatzPicker, string einsatzExport, string dienstPicker, string dienstExport)
    {
        // Each theory row gets a fresh shell seeded with two incidents, one duty and the admin's
        // participations.
        await using var shell = await StartWithParticipationsAsync();
        var page = shell.Run(Open(tile));
        Assert.Contains("items: 2026000001 | 2026000002", page);
        Assert.Contains("items: D-7", page);
        // Exporting before an incident is picked is refused.
        Assert.Contains("Bitte zuerst einen Einsatz wählen.", shell.Run("click " + einsatzExport));

        // The incident export expects 3 rows (a header and the admin's two participations as
        // Maschinist and Mannschaft). The duty export expects 2 (a header and one participation).
        foreach (var (picker, item, button, rows) in new[] { (einsatzPicker, "2026000001", einsatzExport, 3), (dienstPicker, "D-7", dienstExport, 2) })
            AssertExported(shell, shell.Run("OK", $"pick {picker} {item}", "click " + button), item, rows);
    }

    /// <summary>
    /// Returns the shell undisposed; each caller owns it through await using.
    /// </summary>
    private static async Task<Shell> StartWithParticipationsAsync()
    {
        var shell = await Shell.StartAsync();
        Seed(shell, "einsatz", Einsatz("2026000001", "Brand"), Einsatz("2026000002", "THL"));
        Seed(shell, "dienst", new JsonObject { ["dienst_id"] = Guid.NewGuid().ToString(), ["dienstnummer"] = "D-7", ["dienststartdatum"] = "2026-03-06T19:00:00" });
        // The participations use the admin's mitglied_id, which AssertExported expects to see as
        // admin in the second column.
        var admin = shell.Server.State.Admin!["mitglied_id"]!.ToString();
        Seed(shell, "einsatzteilnahmen", [.. new[] { "Maschinist", "Mannschaft" }.Select(f => new JsonObject { ["einsatznummer"] = "2026000001", ["mitglied_id"] = admin, ["funktion"] = f })]);
        Seed(shell, "dienstteilnahmen", new JsonObject { ["dienstnummer"] = "D-7", ["mitglied_id"] = admin });
        return shell;
    }

    /// <summary>The XLSX the page says it saved holds a header and the rows, the first of the item and the admin.</summary>
    private static void AssertExported(Shell shell, string page, string item, int rows)
    {
        // The path follows "Gespeichert: " on its page line; Single fails if the page names no
        // saved file or several.
        var path = page.Split('\n').Single(l => l.Contains("Gespeichert: ")).Split("Gespeichert: ")[1].Trim();
        // The alert is answered before the file is opened.
        shell.Run("OK");
        try
        {
            using var xlsx = SpreadsheetDocument.Open(path, false);
            var cells = xlsx.WorkbookPart!.WorksheetParts.Single().Worksheet.Descendants<Row>().Select(r => string.Join("|", r.Elements<Cell>().Select(c => c.InnerText))).ToList();
            Assert.Equal(rows, cells.Count);
            Assert.StartsWith(item + "|admin|", cells[1]);
        }
        finally { File.Delete(path); }
    }

    // Admin footer: the chosen duty's and incident's participations are exported as XLSX (Dienstteilnahmen, Einsatzteilnahmen);
    // an incident whose number is not ten digits is refused.
    [Theory]
    [InlineData("Dienst", "D-7", "Export#1", 2)]
    [InlineData("Einsatz", "2026000001", "Export#2", 3)]
    public async Task AdminFooterExportsTheParticipationsOfTheChosenDutyOrIncident(string picker, string item, string button, int rows)
    {
        await using var shell = await StartWithParticipationsAsync();
        // An incident with a number that is not ten digits, so the footer refusal can be checked
        // before the valid export.
        Seed(shell, "einsatz", Einsatz("2026-01", "THL"));
        // Open() with no tiles leaves the shell on the admin page, where the footer's pickers and
        // export buttons are.
        Assert.Contains("Ungültige Einsatz-Nummer.", shell.Run([.. Open(), "pick Einsatz 2026-01", "click Export#2"]));
        AssertExported(shell, shell.Run("OK", $"pick {picker} {item}", "click " + button), item, rows);
    }

    // A new form whose number an incident already has (in another case) updates that incident
    // rather than storing a second one.
    [Fact]
    public async Task SavingAnExistingIncidentNumberUpdatesInsteadOfDuplicating()
    {
        await using var shell = await Shell.StartAsync();
        // The typed number differs from the seeded one only in case.
        Seed(shell, "einsatz", Einsatz("E-1", "Brand"));
        var page = shell.Run([.. Open("Einsätze"), "type Einsatznummer_field e-1", "type Schadenart_field THL", "type Einsatzleiter_field Schulz", "click Tab3", "click BtnEinsatz_Anlegen_inDB"]);
        // The save reports Geändert with the typed spelling instead of creating an incident.
        Assert.Contains("Geändert: Einsatznummer e-1 THL", page);
        // A single stored value, the newly typed commander, shows the one incident was
        // overwritten.
        Assert.Equal("Schulz", Stored(shell, "einsatz", "einsatzleiter"));
    }

    // Taking part needs a ten-digit incident number: another one is refused before the wizard opens.
    [Fact]
    public async Task TakingPartInAnIncidentWithoutATenDigitNumberIsRefused()
    {
        await using var shell = await Shell.StartAsync();
        Seed(shell, "einsatz", Einsatz("2026-01", "Brand"));
        // Selecting the incident is enough to trigger the check.
        var page = shell.Run([.. Shell.Login(), "click BtnBeteiligung", "click Btn_Einsatzbeteiligung", "select CollectionView_Einsaetze 0"]);
        Assert.Contains("Ungültige Einsatznummer.", page);
        // After the alert the wizard's vehicle picker does not appear on the page.
        Assert.DoesNotContain("FahrzeugPicker", shell.Run("OK"));
    }
}
