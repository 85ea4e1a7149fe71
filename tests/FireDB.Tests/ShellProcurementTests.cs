/*
 * Drives the app's shell end to end against the in-memory server it starts, across procurement and
 * inventory: tasks, search, requirements, cases, specifications, stock, assets, documents, orders,
 * rules, solicitations, tenders and awards. Each test starts a Shell and seeds JSON records into
 * the server's collections with Store. It then logs in and passes scripted steps to Run, which
 * returns the rendered page as text. Each test checks that text and also the stored JSON, read
 * back through Held or under the state's Gate lock. Resource, Task, Asset and Rule build the
 * record shapes the server keeps, and every read or write of server state takes the Gate lock
 * because the running shell works on the same collections.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using W = DocumentFormat.OpenXml.Wordprocessing;
using Xunit;

namespace FireDB.Tests;

public class ShellProcurementTests
{
    /// <summary>
    /// Builds a bare procurement record of the given kind with a fresh hyphenated GUID ("D"
    /// format), rowVersion 1, unsealed, and empty links; fields default to a new empty object.
    /// Callers add legalEntityId or createdAt afterwards when a test needs them, since the shape
    /// has neither.
    /// </summary>
    private static JsonObject Resource(string kind, string number, string title, string status = "Draft", JsonObject? fields = null) => new()
    {
        ["resourceId"] = Guid.NewGuid().ToString("D"), ["resourceKind"] = kind, ["number"] = number, ["title"] = title, ["status"] = status,
        ["rowVersion"] = 1, ["sealed"] = false, ["fields"] = fields ?? new JsonObject(), ["links"] = new JsonObject(),
    };

    /// <summary>
    /// Builds an open approval task that points at the target record, copying its kind, id and
    /// number into the summary, the scope reference and the navigation block. The target must
    /// already carry those string members, as Resource gives it; otherwise the copied values are
    /// null. The state "Open" is what makes the task count in the dashboard's task list.
    /// </summary>
    private static JsonObject Task(string title, JsonObject target) => new()
    {
        ["taskId"] = Guid.NewGuid().ToString("D"), ["taskType"] = "approval", ["title"] = title, ["summary"] = Json(target, "number"), ["module"] = "procurement",
        ["resourceKind"] = Json(target, "resourceKind"), ["resourceId"] = Json(target, "resourceId"), ["requiredRoleId"] = "", ["requiredRoleDisplayName"] = "Beschaffung", ["state"] = "Open",
        ["organizationalScope"] = new JsonObject { ["reference"] = Json(target, "number") },
        ["navigation"] = new JsonObject { ["resourceKind"] = Json(target, "resourceKind"), ["resourceId"] = Json(target, "resourceId") },
    };

    /// <summary>
    /// Reads a string member of the object: a missing or JSON-null member gives null through the
    /// "?." chain, while a member holding a number or another non-string value makes
    /// GetValue&lt;string&gt; throw instead of converting it.
    /// </summary>
    private static string? Json(JsonObject o, string field) => o[field]?.GetValue<string>();

    private static void Store(Shell shell, string route, params JsonObject[] items)
    {
        // Appends under the Gate lock because the shell's server reads and writes the same
        // collection lists; seeding happens before Login so the first pages already show the
        // records.
        lock (shell.Server.State.Gate) shell.Server.State.Collection(route).AddRange(items);
    }

    /// <summary>The id of the legal entity Stadt Nord of the server's master data.</summary>
    private static string StadtNord(Shell shell)
    {
        // First throws when no legal entity of that name exists, and the "!" assumes the match has
        // an id; tests use this id so that their seeded records belong to an entity the server
        // already holds suppliers and templates for.
        lock (shell.Server.State.Gate) return Json(shell.Server.State.Collection("api/v1/procurement/legal-entities").First(e => Json(e, "name") == "Stadt Nord"), "id")!;
    }

    // The dashboard shows the stored open tasks, the cases they point at and the inventory counts; a
    // task opens its case with the process computed from the records that name the case, from the
    // dashboard or from the bell's list (without an alert).
    [Fact]
    public async Task DashboardShowsMyTasksAndATaskOpensItsCase()
    {
        // await using disposes the shell, and with it the server, when the test ends, even after a
        // failed assertion.
        await using var shell = await Shell.StartAsync();
        // Two cases, but only the masks case gets a requirement below, so only its process
        // advances past the first stage.
        var masks = Resource("cases", "BA-2026-001", "Atemschutzmasken");
        var hoses = Resource("cases", "BA-2026-002", "Schläuche B");
        Store(shell, "api/v1/procurement/cases", masks, hoses);
        // An approved requirement whose caseId names the masks case; this record is what moves
        // that case to the specification stage (12%) and marks the requirement step as done when
        // the task opens it.
        Store(shell, "api/v1/procurement/requirements", Resource("requirements", "BD-1", "Masken", "Approved", new JsonObject { ["caseId"] = Json(masks, "resourceId") }));
        // Two open tasks, one per case, so the dashboard and the bell both report a count of 2.
        var tasks = new[] { Task("Vorgang prüfen", masks), Task("Schläuche freigeben", hoses) };
        Store(shell, "api/v1/tasks", tasks);
        shell.Run(Shell.Login());

        // Opening the inventory area lands on the dashboard, whose text the assertions below read.
        var page = shell.Run("click BtnInventory");
        Assert.Contains("Meine Aufgaben (2)", page);
        Assert.Contains("Button: BA-2026-002 · Schläuche B", page);
        // The Replace joins a caption label to the count label under it; no article is stored by
        // this test, so the count of 4 comes from the data the server starts with.
        Assert.Contains("Artikel\nLabel: 4", page.Replace("Label: Artikel\n", "Artikel\n"));

        // Clicking the task by its title opens the masks case, so the stage and the done
        // requirement step come from the requirement stored above.
        page = shell.Run("click Vorgang prüfen");
        Assert.Contains("Label: BA-2026-001", page);
        Assert.Contains("Aktuelle Stufe: Spezifikation · 12%", page);
        Assert.Contains("Button: Bedarf / Abgeschlossen", page);

        // The bell lists the same two tasks; its entries are addressed by "PimTask_" plus the task
        // id, and opening one must show no alert.
        page = shell.Run("click PlatformUserTasks");
        Assert.Contains("Label: Meine Aufgaben (2)", page);
        page = shell.Run("click PimTask_" + Json(tasks[1], "taskId"));
        Assert.DoesNotContain("ALERT", page);
        Assert.Contains("Label: BA-2026-002", page);
    }

    /// <summary>
    /// Builds an inventory asset row with fresh ids for asset, article, category and owner; it
    /// carries no identifiers unless a test adds them, as the mask below does.
    /// </summary>
    private static JsonObject Asset(string number, string status, string article) => new()
    {
        ["assetId"] = Guid.NewGuid().ToString("D"), ["inventoryNumber"] = number, ["articleId"] = Guid.NewGuid().ToString("D"), ["articleName"] = article,
        ["categoryId"] = Guid.NewGuid().ToString("D"), ["categoryName"] = "PSA", ["status"] = status, ["ownerEntityId"] = Guid.NewGuid().ToString("D"), ["ownerName"] = "Stadt",
        ["ortswehrName"] = "Mitte", ["locationName"] = "Lager", ["createdAt"] = "2026-03-01T10:00:00Z", ["updatedAt"] = "2026-03-01T10:00:00Z",
    };

    // Cases are found by the procurement search (a result opens its case) and in their list by text;
    // assets by their status filter (and sorted by status); articles and assets by the inventory search, an asset by its serial number or RFID too.
    [Fact]
    public async Task SearchAndListsFindCasesArticlesAndAssets()
    {
        await using var shell = await Shell.StartAsync();
        // The second case is Active, the first keeps the default Draft status.
        Store(shell, "api/v1/procurement/cases", Resource("cases", "BA-2026-001", "Atemschutzmasken"), Resource("cases", "BA-2026-002", "Schläuche B", "Active"));
        var mask = Asset("INV-1", "Available", "Atemschutzmaske");
        // Gives the mask one active serial number and one active RFID so the inventory search can
        // find it by either.
        mask["identifiers"] = JsonNode.Parse("""[{"identifierType":"SerialNumber","value":"SN-4711","active":true},{"identifierType":"Rfid","value":"E2801160","active":true}]""");
        // Three assets with the statuses Available, Retired and Assigned, which the status filter
        // and sorting below rely on.
        Store(shell, "api/v1/inventory/assets", mask, Asset("INV-2", "Retired", "Hitzeschutzhaube"), Asset("INV-3", "Assigned", "Hitzeschutzhaube"));
        // One article whose name matches the mask asset, so a name search finds both the asset and
        // the article.
        Store(shell, "api/v1/inventory/articles", new JsonObject
        {
            ["articleId"] = Guid.NewGuid().ToString("D"), ["articleNumber"] = "A-1", ["name"] = "Atemschutzmaske", ["categoryId"] = Guid.NewGuid().ToString("D"), ["categoryName"] = "PSA",
            ["assetMode"] = "Individual", ["archived"] = false, ["createdAt"] = "2026-03-01T10:00:00Z", ["updatedAt"] = "2026-03-01T10:00:00Z",
        });
        shell.Run(Shell.Login());

        // "schl" matches the title "Schläuche B" regardless of case but not "Atemschutzmasken", so
        // only the second case appears in the results.
        var page = shell.Run("click BtnInventory", "click Suche", "type PimPersistentSearch schl", "click Suchen");
        Assert.Contains("Label: BA-2026-002 · Schläuche B", page);
        Assert.DoesNotContain("Atemschutzmasken", page);
        // That case has no requirement naming it, so its process stays at the first stage at 0%.
        page = shell.Run("click BA-2026-002 · Schläuche B");
        Assert.Contains("Aktuelle Stufe: Bedarf · 0%", page);

        // Filters the case list by text; "masken" now leaves only the first case.
        page = shell.Run("click ✓ Beschaffungsakten", "type PimPersistentSearch masken", "click Suchen");
        Assert.Contains("Label: Atemschutzmasken", page);
        Assert.DoesNotContain("Schläuche B", page);

        // The status filter Retired keeps only INV-2.
        page = shell.Run("click Assets", "pick Status Retired");
        Assert.Contains("Label: INV-2", page);
        Assert.DoesNotContain("INV-1", page);
        // Singleline lets "." cross line breaks; sorting by status orders Assigned (INV-3),
        // Available (INV-1), Retired (INV-2), the alphabetical order of the status strings.
        Assert.Matches(new Regex("INV-3.*INV-1.*INV-2", RegexOptions.Singleline), shell.Run("pick Status Alle", "pick Sortierung Status"));

        // "maske" finds the mask asset and the article of the same name but not the heat hoods of
        // INV-2 and INV-3.
        page = shell.Run("click Suche / Scan", "type Entry maske", "click Entry");
        Assert.Contains("Button: INV-1 | Atemschutzmaske", page);
        Assert.Contains("Button: Atemschutzmaske | A-1", page);
        Assert.DoesNotContain("INV-2", page);
        // The lower-case serial number still finds the asset, so identifier lookup ignores case;
        // an identifier hit lists only the asset, not the article.
        foreach (var identifier in new[] { "sn-4711", "E2801160" })
        {
            page = shell.Run($"type Entry {identifier}", "click Entry");
            Assert.Contains("Button: INV-1 | Atemschutzmaske", page);
            Assert.DoesNotContain("Button: Atemschutzmaske | A-1", page);
        }
        // A serial number one digit off finds nothing, so identifiers are matched whole, not by
        // prefix or similarity.
        page = shell.Run("type Entry SN-4712", "click Entry");
        Assert.DoesNotContain("INV-1", page);
    }

    private static JsonObject Held(Shell shell, string route)
    {
        // Single throws unless the collection holds exactly one record, and DeepClone returns a
        // detached copy, so assertions can read it after the lock is released without seeing later
        // changes.
        lock (shell.Server.State.Gate) return (JsonObject)shell.Server.State.Collection(route).Single().DeepClone();
    }

    // A requirement is recorded with two lines, one linked to an article found by the article search (a first save without them is refused), edited,
    // submitted (an approval task for it shows on the dashboard and opens it), returned for revision, submitted again and rejected
    // (its tasks then done); a decision sent with a row version another change has passed is refused.
    [Fact]
    public async Task RequirementIsCreatedEditedAndRunsItsWorkflow()
    {
        await using var shell = await Shell.StartAsync();
        shell.Run(Shell.Login());

        // Saving a requirement with only a title and no lines is refused with an alert.
        var page = shell.Run("click BtnInventory", "click Neuen Bedarf erfassen", "type Kurze Bezeichnung Atemschutzmasken", "click RequirementEditor_Save");
        Assert.Contains("ALERT: Angaben unvollständig", page);
        // "OK" closes the alert; the first line is free text, the second is an article found by
        // the search "schlauch"; the legal entity, the justification and the amount (typed into
        // the field whose placeholder is "0,00") follow, and "Bedarf öffnen" answers the prompt
        // after saving.
        page = shell.Run("OK", "type Bezeichnung der Position Maske FFP3", "type Menge 10", "click Position hinzufügen",
            "click Artikel suchen", "type Artikelnummer, Bezeichnung oder Hersteller schlauch", "click A-300 · B-Schlauch", "type Menge 20", "click Position hinzufügen", "click Rechtsträger suchen", "click Stadt Nord",
            "type Warum wird die Beschaffung benötigt? Ersatz alter Masken", "type 0,00 1250", "click RequirementEditor_Save", "Bedarf öffnen");
        Assert.Contains("Label: Bedarfe · Entwurf", page);
        // The second line's quantity 20 shows in German format with two decimals.
        Assert.Contains("Label: 20,00 Stück", page);
        Assert.Equal(2, Held(shell, "api/v1/procurement/requirements")["fields"]!["lines"]!.AsArray().Count);
        // The line added through the article search stores the id of the chosen article, compared
        // here with a fixed id.
        Assert.Equal("d5e4f3a2-7b6c-4d5e-8f4a-000000000003", Json(Held(shell, "api/v1/procurement/requirements")["fields"]!["lines"]![1]!.AsObject(), "articleId"));

        // Editing changes the title in place; "yes" confirms the submission.
        page = shell.Run("click Bearbeiten", "type Kurze Bezeichnung Atemschutzmasken FFP3", "click RequirementEditor_Save", "Bedarf öffnen", "click Zur Freigabe einreichen", "yes");
        Assert.Contains("Label: Bedarfe · Zur Freigabe eingereicht", page);
        Assert.Equal("Atemschutzmasken FFP3", Json(Held(shell, "api/v1/procurement/requirements"), "title"));
        page = shell.Run("click Dashboard");
        Assert.Contains("Label: Meine Aufgaben (1)", page);
        // With one open task the bell shows its "on" image.
        Assert.Contains("ImageButton PlatformUserTasks: pim_glocke_on.png", page);
        // The approval task's title carries the number the server assigned to the requirement, and
        // clicking it opens the submitted requirement.
        Assert.Contains("Label: Bedarfe · Zur Freigabe eingereicht", shell.Run("click Freigabe: BD-2026-001 · Atemschutzmasken FFP3"));

        lock (shell.Server.State.Gate)
        {
            var stored = shell.Server.State.Collection("api/v1/procurement/requirements").Single();
            // Raises the stored rowVersion by one, as another user's change would, so the version
            // the open page holds is now behind.
            stored["rowVersion"] = stored["rowVersion"]!.GetValue<int>() + 1;
        }
        // The approval is sent with the old row version and refused with a request to refresh; the
        // status stays Submitted.
        page = shell.Run("click Genehmigen", "yes");
        Assert.Contains("Bitte aktualisieren und versuchen Sie es erneut.", page);
        Assert.Equal("Submitted", Json(Held(shell, "api/v1/procurement/requirements"), "status"));

        // "Aktualisieren" reloads the current row version before the return, whose reason answers
        // the prompt and "yes" confirms it.
        page = shell.Run("click Aktualisieren", "click ProcurementCommand_requirements_return", "Position fehlt", "yes");
        Assert.Contains("Label: Bedarfe · Zur Überarbeitung zurückgegeben", page);
        // Resubmitting creates a second approval task; rejecting needs a reason too.
        page = shell.Run("click Zur Freigabe einreichen", "yes", "click Ablehnen", "Zu teuer", "yes");
        Assert.Contains("Label: Bedarfe · Abgelehnt", page);
        Assert.Equal("Rejected", Json(Held(shell, "api/v1/procurement/requirements"), "status"));
        // The history tab lists the requirement's events.
        page = shell.Run("click InventoryTab_Historie");
        Assert.Contains("Label: Bedarf angelegt", page);
        Assert.Contains("Label: Bedarf zur Überarbeitung zurückgegeben", page);
        Assert.Contains("Label: Meine Aufgaben (0)", shell.Run("click Dashboard"));
        // One task per submission, and both are completed once the requirement was returned and
        // then rejected, so the dashboard count drops to 0.
        lock (shell.Server.State.Gate) Assert.Equal(["Completed", "Completed"], shell.Server.State.Collection("api/v1/tasks").Select(t => Json(t, "state")));
    }

    // An approved requirement starts a case; the case gets a specification whose draft is edited, gets
    // two items (a blank name sends nothing) and a criterion and is published; a
    // procedure is cancelled with a reason (a blank one sends nothing).
    [Fact]
    public async Task CaseGetsASpecificationAndAProcedureIsCancelled()
    {
        await using var shell = await Shell.StartAsync();
        // The requirement gets an entity known to the server's data, which the case started from
        // it takes over.
        var entity = StadtNord(shell);
        var requirement = Resource("requirements", "BD-2026-007", "Schläuche B", "Approved");
        requirement["legalEntityId"] = entity;
        Store(shell, "api/v1/procurement/requirements", requirement);
        // A procedure tied to no case, used only for the cancellation at the end.
        Store(shell, "api/v1/procurement/procedures", Resource("procedures", "VV-2026-001", "Verhandlungsvergabe Schläuche", "Active"));
        shell.Run(Shell.Login());

        // Starting a case prompts for its title and description; the new case takes the first free
        // case number and the requirement's step shows as done.
        var page = shell.Run("click BtnInventory", "click Bedarfe", "click BD-2026-007", "click Beschaffungsvorgang starten", "Schläuche B 2026", "20 B-Schläuche", "Vorgang anlegen");
        Assert.Contains("Label: BA-2026-001 · Schläuche B 2026", page);
        Assert.Contains("Button: Bedarf / Abgeschlossen", page);

        // The specification is created with a title and purpose, then "Grunddaten speichern" edits
        // both on the draft.
        page = shell.Run("click InventoryTab_Spezifikationen", "click Spezifikation erstellen", "Spezifikation B-Schlauch", "Druckfest bis 16 bar",
            "click Grunddaten speichern", "Spezifikation B-Schlauch 20 m", "Druckfest bis 16 bar, 20 m");
        Assert.Contains("Label: Version 1 · Spezifikation B-Schlauch 20 m", page);
        var specification = Held(shell, "api/v1/procurement/specifications");
        // The edited purpose sits in the first version, so editing the draft changes that version
        // instead of adding one.
        Assert.Equal("Druckfest bis 16 bar, 20 m", specification["fields"]!["versions"]![0]!["purpose"]!.GetValue<string>());
        // Three adds: the first two get a name and a value, the third a blank name, which sends
        // nothing; so the published version has 2 items and 1 criterion.
        page = shell.Run("click Position hinzufügen", "Nenndruck", "16 bar", "click Position hinzufügen", "Länge", "20 m", "click Position hinzufügen", "",
            "click Abnahmekriterium hinzufügen", "Druckprobe bestanden", "click Spezifikation veröffentlichen", "Veröffentlichen");
        Assert.Contains("Label: Status: Veröffentlicht · 2 Positionen · 1 Abnahmekriterien", page);
        Assert.Contains("Button: Neue Version erstellen", page);
        var version = Held(shell, "api/v1/procurement/specifications")["fields"]!["versions"]![0]!;
        Assert.Equal(("Published", "Länge", "Druckprobe bestanden"), (version["status"]!.GetValue<string>(), version["items"]![1]!["name"]!.GetValue<string>(), version["acceptanceCriteria"]![0]!["description"]!.GetValue<string>()));

        // Cancelling with a blank reason sends nothing, so the procedure stays Active.
        page = shell.Run("click Vergabeverfahren", "click VV-2026-001", "click Verfahren abbrechen", "");
        Assert.Equal("Active", Json(Held(shell, "api/v1/procurement/procedures"), "status"));
        // With a reason and the confirmation the procedure is cancelled, and the server status
        // follows.
        page = shell.Run("click Verfahren abbrechen", "Lieferant insolvent", "yes");
        Assert.Contains("Label: Vergabeverfahren · Cancelled", page);
        Assert.Equal("Cancelled", Json(Held(shell, "api/v1/procurement/procedures"), "status"));
    }

    private static decimal Quantity(Shell shell)
    {
        // Finds the stock position of the article named "B-Schlauch" from the server's data;
        // Single throws if there is not exactly one.
        lock (shell.Server.State.Gate) return shell.Server.State.Collection("api/v1/inventory/stocks").Single(s => Json(s, "articleName") == "B-Schlauch")["quantity"]!.GetValue<decimal>();
    }

    // Receipts, issues and corrections change the stock position and its timeline; a quantity that is
    // no number is refused by the view, an issue beyond the stock by the server; a decimal point is read as one.
    [Fact]
    public async Task StockBookingsChangeTheStockLevel()
    {
        await using var shell = await Shell.StartAsync();
        shell.Run(Shell.Login());

        // A receipt of 5 shows 17 afterwards, so the position started at 12 (17 - 5); the reason
        // appears on the timeline.
        var page = shell.Run("click BtnInventory", "click Bestand", "click B-Schlauch", "click Zugang buchen", "5", "Lieferung", "yes");
        Assert.Contains("Label: 17,0000 Stück", page);
        Assert.Contains("Label: Grund: Lieferung", page);

        // "abc" is refused by the view itself, before anything reaches the server.
        page = shell.Run("click Entnahme buchen", "abc");
        Assert.Contains("Bitte geben Sie eine gültige, von 0 verschiedene Menge ein.", page);
        // An issue of 30 from 17 is refused by the server with the code negative_stock, and the
        // stored quantity stays 17.
        page = shell.Run("OK", "click Entnahme buchen", "30", "Einsatz", "yes");
        Assert.Contains("Die Entnahme oder Korrektur würde einen negativen Bestand erzeugen. (negative_stock)", page);
        Assert.Equal(17m, Quantity(shell));

        // Issuing "3,5" gives 13.5, and the correction of -1 gives 12.5.
        page = shell.Run("click Entnahme buchen", "3,5", "Einsatz", "yes", "click Bestandskorrektur", "-1", "Inventur", "yes");
        Assert.Contains("Label: 12,5000 Stück", page);
        Assert.Contains("Label: Änderung: -1 Stück", page);
        Assert.Equal(12.5m, Quantity(shell));
        // Three movements: the receipt, the issue of 3.5 and the correction; the refused input and
        // the refused issue left none.
        lock (shell.Server.State.Gate) Assert.Equal(3, shell.Server.State.Collection("api/v1/inventory/stock-movements").Count);

        // A quantity typed with a decimal point is 2.5 on this German workstation too, not 25.
        page = shell.Run("click Zugang buchen", "2.5", "Lieferung", "yes");
        // 12.5 plus 2.5 gives 15, which shows that "2.5" was read as two and a half.
        Assert.Contains("Label: 15,0000 Stück", page);
        Assert.Equal(15m, Quantity(shell));
    }

    // An asset is created from an article and owner (without them it is refused) with its serial
    // number, gets its inventory number, its condition and note are edited, an identifier is added
    // (the serial number again is refused as a duplicate), it moves to a nested location and to another
    // owner and is retired.
    [Fact]
    public async Task AssetIsCreatedEditedMovedAndRetired()
    {
        await using var shell = await Shell.StartAsync();
        // A second owner, so that the later owner change has a target other than the asset's first
        // owner.
        Store(shell, "api/v1/inventory/owners", new JsonObject { ["legalEntityId"] = Guid.NewGuid().ToString("D"), ["displayName"] = "Förderverein" });
        shell.Run(Shell.Login());

        // Creating an asset without article and owner is refused with a message naming both.
        var page = shell.Run("click BtnInventory", "click Assets #1", "click Neues Asset", "click Asset anlegen");
        Assert.Contains("Artikel und Owner sind Pflichtfelder.", page);
        // Each "type" step fills the field with that label; the serial number is stored as the
        // asset's first identifier.
        page = shell.Run("type Artikel (Individual Asset) Wärmebildkamera", "type Owner Stadt Nord", "type Standort (optional) Gerätehaus",
            "type Identifier-Typ SerialNumber", "type Identifier (optional) SN-4711", "click Asset anlegen");
        // The server assigns the inventory number.
        Assert.Contains("Label: INV-00001", page);
        var asset = Held(shell, "api/v1/inventory/assets");
        Assert.Equal("SN-4711", asset["identifiers"]![0]!["value"]!.GetValue<string>());
        Assert.Equal("Gerätehaus", Json(asset, "locationName"));

        page = shell.Run("click Stammdaten bearbeiten", "type Zustand Gut", "type Bemerkung Akku neu", "click Speichern");
        Assert.Contains("Label: Akku neu", page);
        // The prompts take the identifier type, source, value and primary flag; the serial number
        // the asset already holds is refused with identifier_duplicate.
        page = shell.Run("click InventoryTab_Identifier", "click Identifier hinzufügen", "Seriennummer", "Hersteller", "OK", "SN-4711", "Nicht primär", "Speichern");
        Assert.Contains("(identifier_duplicate)", page);
        // A new RFID value is accepted, so the asset then has two identifiers.
        page = shell.Run("click Identifier hinzufügen", "RFID", "RFID", "OK", "04A1B2C3", "Nicht primär", "Speichern");
        Assert.Contains("Label: 04A1B2C3", page);
        asset = Held(shell, "api/v1/inventory/assets");
        Assert.Equal(("Gut", 2), (Json(asset, "condition"), asset["identifiers"]!.AsArray().Count));

        // The location change picks a vehicle from the location list and answers with a reason.
        page = shell.Run("click InventoryTab_Zuordnung", "click Standort ändern", "click HLF 20 (Fahrzeug)", "Umgelagert", "Ändern");
        Assert.Contains("Label: HLF 20", page);
        // The owner change picks the second owner and a reason.
        page = shell.Run("click Eigentümer ändern", "Förderverein", "Schenkung", "Übertragen");
        Assert.Contains("Label: Förderverein", page);
        // Retiring needs a reason and sets the status to Retired.
        page = shell.Run("click InventoryTab_Übersicht", "click Aussondern", "Defekt", "Aussondern");
        Assert.Contains("Label: Retired", page);
        asset = Held(shell, "api/v1/inventory/assets");
        Assert.Equal(("HLF 20", "Förderverein", "Retired"), (Json(asset, "locationName"), Json(asset, "ownerName"), Json(asset, "status")));

        // Expanding the building in the location tree shows the vehicle under it, the nested
        // location the asset moved to.
        page = shell.Run("click Standorte", "click ▸ Gerätehaus (Gebäude)");
        Assert.Contains("Button: HLF 20 (Fahrzeug)", page);
    }

    // A file uploaded to a case is kept as a document in Draft, opens as the same bytes, and passes
    // review and approval; a return for revision without a reason sends nothing.
    [Fact]
    public async Task DocumentIsUploadedOpenedAndReviewed()
    {
        await using var shell = await Shell.StartAsync();
        // A fresh temp directory per run; the file holds only a PDF header and text, enough for
        // the upload and the byte comparison.
        var file = Path.Combine(Directory.CreateTempSubdirectory("firedb-doc-").FullName, "angebot.pdf");
        File.WriteAllText(file, "%PDF-1.4 Angebot Drehleiter");
        var drehleiter = Resource("cases", "BA-2026-009", "Drehleiter", "Active");
        // The case needs a legal entity for the document upload; any new id does.
        drehleiter["legalEntityId"] = Guid.NewGuid().ToString("D");
        // A second case, so the targetId check below proves the document went to the case it was
        // uploaded from.
        Store(shell, "api/v1/procurement/cases", drehleiter, Resource("cases", "BA-2026-010", "Tauchpumpe", "Active"));
        shell.Run(Shell.Login());

        // The file path answers the file picker, and the next two answers give the title and the
        // document type.
        var page = shell.Run("click BtnInventory", "click Beschaffungsakten", "click BA-2026-009", "click InventoryTab_Dokumente", "click Dokument hinzufügen",
            file, "Angebot Drehleiter", "Technische Unterlage");
        Assert.Contains("Label: V1 · angebot.pdf · Entwurf · Sicherheitsprüfung bestanden", page);
        var document = Held(shell, "api/v1/procurement/document-families");
        Assert.Equal(Json(drehleiter, "resourceId"), Json(document, "targetId"));

        shell.Run("click Öffnen");
        var opened = Path.Combine(Microsoft.Maui.Storage.FileSystem.CacheDirectory, $"{Json(document, "latestVersionId")}-angebot.pdf");
        Assert.Equal("%PDF-1.4 Angebot Drehleiter", File.ReadAllText(opened));

        // The return for revision with a blank reason sends nothing, so the document stays in the
        // checking state.
        page = shell.Run("click Zur Prüfung", "Ausführen", "click Überarbeiten", "");
        Assert.Contains("· In Prüfung ·", page);
        // Finishing the check and approving move the version to approved.
        page = shell.Run("click Prüfung abschließen", "Ausführen", "click Freigeben", "Ausführen");
        Assert.Contains("Label: V1 · angebot.pdf · Freigegeben · Sicherheitsprüfung bestanden", page);
        Assert.Equal("Approved", Json(Held(shell, "api/v1/procurement/document-families"), "latestState"));
    }

    // A draft order is made for a new supplier with two lines (listed, numbered, with their sums; a price typed with a dot as decimal mark) and their gross total; a price that is
    // no number ends the wizard with its refusal and stores nothing.
    [Fact]
    public async Task OrderIsCreatedForANewSupplier()
    {
        await using var shell = await Shell.StartAsync();
        shell.Run(Shell.Login());

        // The wizard picks the legal entity, creates a supplier, then takes article number,
        // description and quantity; the price "abc" ends the wizard with its refusal.
        var page = shell.Run("click BtnInventory", "click Bestellungen", "click Neue Bestellung", "Weiter", "Stadt Nord", "Neuen Lieferanten anlegen",
            "Schlauchtechnik GmbH", "Weiter", "K-4711", "B-Schlauch 20 m", "4", "abc");
        Assert.Contains("Menge und Preis konnten nicht übernommen werden.", page);
        // Nothing was stored by the failed attempt.
        lock (shell.Server.State.Gate) Assert.Empty(shell.Server.State.Collection("api/v1/procurement/orders"));

        // Two lines: 4 × 89,50 = 358.00 and 8 × 12.00 = 96.00; the second price uses a dot as
        // decimal mark, and "Hinzufügen" is answered twice to add the second line.
        page = shell.Run("OK", "click Neue Bestellung", "Weiter", "Stadt Nord", "Schlauchtechnik GmbH", "B-Schlauch 20 m", "4", "89,50", "Stück",
            "Hinzufügen", "Hinzufügen", "Kupplung B", "8", "12.00", "Stück", "Weiter", "Entwurf speichern");
        Assert.Contains("Label: Bestellungen · Entwurf", page);
        // The gross total 358.00 + 96.00 = 454.00 shows with a dot here, while the positions tab
        // uses German formatting.
        Assert.Contains("Label: 454.00", page);
        var order = Held(shell, "api/v1/procurement/orders");
        Assert.Equal(("Schlauchtechnik GmbH", 2), (Json(order, "title"), order["fields"]!["order_lines"]!.AsArray().Count));
        page = shell.Run("click InventoryTab_Positionen");
        // The second line with its number, quantity, gross unit price and line sum of 8 × 12 = 96.
        Assert.Contains("Label: 2. Kupplung B\nLabel: Menge: 8,0000 Stück\nLabel: Brutto-Einzelpreis: 12,0000 € – Euro · Positionssumme: 96,00 € – Euro", page);
    }

    /// <summary>
    /// The wizard answers for a new rule: the key, a fixed summary, the rule type (minimum bids by
    /// default), an internal authority class, the whole installation as scope and the first value;
    /// callers append further answers after it.
    /// </summary>
    private static string[] NewRule(string key, string value, string type = "Mindestanzahl Angebote") =>
        ["click Neue Regel hinzufügen", key, "Drei Angebote ab 1000 EUR", "Weiter", type, "Interne Organisationsregel", "Weiter", "Gesamte Installation", "Weiter", value];

    // A rule of a stored rule type is built, previewed and saved for the whole installation (an amount as a German user types it,
    // a path chosen with its upper bound, a blank optional value left out of the summary); a blank required value, a value that is
    // no number and a second rule of the same key are refused.
    [Fact]
    public async Task RegulatoryRuleIsBuiltAndSaved()
    {
        await using var shell = await Shell.StartAsync();
        shell.Run(Shell.Login());
        // Opens the rule configuration through the administration menu.
        shell.Run("click BtnInventory", "click >  Administration", "click >  Vorgaben & Regelwerke", "click Regelwerk konfigurieren");

        // A blank required value is refused with a message naming the field.
        var page = shell.Run(NewRule("min-bids-3", ""));
        Assert.Contains("'Mindestanzahl' ist erforderlich.", page);
        // The amount "1.000" uses the German thousands separator and is read as 1000, and the
        // preview summary shows both values.
        page = shell.Run(["OK", .. NewRule("min-bids-3", "3"), "Weiter", "1.000", "Weiter", "Drei Vergleichsangebote"]);
        Assert.Contains("Mindestanzahl Angebote: Mindestanzahl = 3, Ab Betrag = 1000", page);
        page = shell.Run("Speichern", "OK");
        Assert.Contains("Label: Drei Angebote ab 1000 EUR", page);
        Assert.Contains("Label: Gesamte Installation", page);

        // A second rule with the same key is refused on saving, with the alert for a change made
        // in the meantime.
        page = shell.Run([.. NewRule("min-bids-3", "4"), "Weiter", "", "Weiter", "", "Speichern"]);
        Assert.Contains("ALERT: Zwischenzeitliche Änderung", page);
        // "OK" entered as the count appears unchanged in the preview, but saving it is refused
        // (next assertion).
        page = shell.Run(["OK", .. NewRule("min-bids-2", "OK"), "Weiter", "Weiter", "Weiter", "OK"]);
        Assert.Contains("Mindestanzahl Angebote: Mindestanzahl = OK\n", page);
        Assert.Contains("ALERT: Regel konnte nicht gespeichert werden", shell.Run("Speichern"));
        var rule = Held(shell, "api/v1/procurement/regulatory-rules");
        // Held's Single shows that only the first rule was stored; the amount is kept as the
        // number 1000.
        Assert.Equal((3, "1000"), (rule["fields"]!["values"]!["minimumBids"]!.GetValue<int>(), rule["fields"]!["values"]!["minimumAmount"]!.ToString()));

        // For the path rule, "Direct" is the path and "999,99" the upper bound, which the preview
        // shows as 999.99.
        page = shell.Run(["OK", .. NewRule("direkt-bis-999", "Direct", "Beschaffungsweg nach Wert"), "Weiter", "Weiter", "Weiter", "999,99", "Weiter", "OK"]);
        Assert.Contains("Beschaffungsweg nach Wert: Beschaffungsweg = Direct, Bis Betrag = 999.99\n", page);
        shell.Run("Speichern", "OK");
        // The path rule is the second record, and its bound is stored as 999.99.
        lock (shell.Server.State.Gate) Assert.Equal("999.99", shell.Server.State.Collection("api/v1/procurement/regulatory-rules")[1]["fields"]!["values"]!["maximumAmount"]!.ToString());
    }

    private static JsonObject Rule(string key, string type, string summary, JsonObject values)
    {
        // A Draft regulatory-rule record with its key, type, internal authority, installation-wide
        // scope and values in snake_case fields; the number is "RR-" plus the key.
        var rule = Resource("regulatory-rules", "RR-" + key, summary, "Draft", new JsonObject
        {
            ["stable_key"] = key, ["rule_type_key"] = type, ["authority_class"] = "Internal", ["scope_display_name"] = "Gesamte Installation", ["values"] = values, ["summary"] = summary,
        });
        // createdAt is set after building because Resource gives no timestamp.
        rule["createdAt"] = "2026-03-01T10:00:00Z";
        return rule;
    }

    // The case's rules are evaluated from its requirements' value; a value changed since then makes the
    // evaluation stale and the path can't be confirmed until it is evaluated anew; the path the rules
    // now permit (with its minimum bids) is recorded and the procurement is then authorized; its estimated value typed with a dot is kept as such.
    [Fact]
    public async Task CaseRulesAreEvaluatedAndItsPathAndAuthorizationDecided()
    {
        await using var shell = await Shell.StartAsync();
        var pump = Resource("cases", "BA-2026-003", "Tauchpumpen", "Active");
        // The requirement's estimated value 800 is what the first evaluation sees.
        var requirement = Resource("requirements", "BD-2026-011", "Tauchpumpen", "Approved", new JsonObject { ["caseId"] = Json(pump, "resourceId"), ["estimated_gross_value"] = 800 });
        Store(shell, "api/v1/procurement/cases", pump);
        Store(shell, "api/v1/procurement/requirements", requirement);
        // At 800 only the direct rule (below 1000) and the approval rule (from 500) apply; at 1250
        // the RFQ rule and the three-bid rule apply instead of the direct one.
        Store(shell, "api/v1/procurement/regulatory-rules",
            Rule("direkt-unter-1000", "ProcedureSelection", "Direktkauf unter 1000 EUR", new JsonObject { ["pathFamily"] = "Direct", ["comparison"] = "lt", ["amount"] = 1000 }),
            Rule("anfrage-ab-1000", "ProcedureSelection", "Angebotsvergleich ab 1000 EUR", new JsonObject { ["pathFamily"] = "Rfq", ["minimumAmount"] = 1000 }),
            Rule("drei-angebote", "MinimumBids", "Drei Angebote ab 1000 EUR", new JsonObject { ["minimumBids"] = 3, ["comparison"] = "gte", ["amount"] = 1000 }),
            Rule("freigabe-ab-500", "ValueBasedApproval", "Freigabe ab 500 EUR", new JsonObject { ["comparison"] = "gte", ["amount"] = 500, ["roleId"] = "Wehrführung" }));
        shell.Run(Shell.Login());

        // The first evaluation at 800 offers a path to decide.
        var page = shell.Run("click BtnInventory", "click Beschaffungsakten", "click BA-2026-003", "click Regelwerk auswerten");
        Assert.Contains("Button: Beschaffungsweg festlegen", page);
        // Raising the value to 1250 after the evaluation makes it stale.
        lock (shell.Server.State.Gate) shell.Server.State.Collection("api/v1/procurement/requirements").Single()["fields"]!["estimated_gross_value"] = 1250;
        page = shell.Run("click Beschaffungsweg festlegen");
        Assert.Contains("Auswertung veraltet: Die Angaben des Vorgangs", page);
        // The stale evaluation still lists the direct path, but it can't be confirmed.
        Assert.Contains("Direktbeschaffung", page);
        // Evaluating again at 1250 drops the direct path and offers the RFQ path with its minimum
        // of 3 bids.
        page = shell.Run("click ProcurementRegulatoryEvaluate", "OK", "click Beschaffungsweg festlegen");
        Assert.DoesNotContain("Direktbeschaffung", page);
        Assert.Contains("Nächster Schritt: Angebotsanfrage vorbereiten · Mindestens 3 Angebote", page);

        // Candidates are addressed by "ProcurementPathCandidate_" plus the rule key.
        page = shell.Run("click ProcurementPathCandidate_anfrage-ab-1000", "click ProcurementPathConfirm");
        Assert.Contains("Label: Angebotsanfrage / Angebotsvergleich", page);
        // Authorization follows the confirmed path and shows as granted.
        page = shell.Run("click Beschaffung freigeben", "click ProcurementAuthorizationApproveFinal", "OK");
        Assert.Contains("Label: Freigegeben", page);
        lock (shell.Server.State.Gate)
        {
            Assert.Equal("Rfq", shell.Server.State.Collection("procurement-path-decisions").Single()["pathFamily"]!.GetValue<string>());
            // The decision is recorded under the identity of the logged-in admin.
            Assert.Equal(shell.Server.State.Admin!["mitglied_id"]!.GetValue<string>(), shell.Server.State.Collection("procurement-path-decisions").Single()["decidedByIdentityId"]!.GetValue<string>());
            Assert.Equal("Rfq", shell.Server.State.Collection("api/v1/procurement/cases").Single()["fields"]!["procurement_path_family"]!.GetValue<string>());
            Assert.Equal("Approved", shell.Server.State.Collection("procurement-authorization-decisions").Single()["decision"]!.GetValue<string>());
        }
        // "1250.50" typed with a dot is kept as 1250.50 and shown in German format as 1.250,50 €.
        page = shell.Run("click InventoryTab_Grunddaten", "click Auftragsart, Wert und Finanzierung bearbeiten", "Lieferleistung", "1250.50", "Brutto", "Überspringen", "OK");
        Assert.Contains("Label: 1.250,50 € · Brutto", page);
    }

    private static string Docx(string text)
    {
        // Each call gets its own temp directory, so the same file name never clashes.
        var file = Path.Combine(Directory.CreateTempSubdirectory("firedb-template-").FullName, "bestellung.docx");
        using var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Create(file, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        // One paragraph per '|'-separated piece; the using declaration disposes the document when
        // the method returns, which writes the package to disk before the path is used.
        doc.AddMainDocumentPart().Document = new(new W.Body(text.Split('|').Select(t => new W.Paragraph(new W.Run(new W.Text(t)))).ToArray()));
        return file;
    }

    // A case whose rules permit a direct path, once that path is decided (its process then without the solicitation's stages), prepares its order from the requirement's lines
    // (a price each; the submitted order's approval task puts the case on the dashboard); the approved order's document is filled from the legal entity's order template,
    // uploaded (a file that is no DOCX and one without placeholders refused with their reasons) and mapped in the PIM window, and opens as a DOCX.
    [Fact]
    public async Task OrderIsPreparedFromACaseAndItsDocumentFilledFromTheTemplate()
    {
        await using var shell = await Shell.StartAsync();
        var entity = StadtNord(shell);
        // The supplier belongs to the same entity as the case, so the order wizard can offer it.
        Store(shell, "api/v1/procurement/suppliers", new JsonObject { ["id"] = Guid.NewGuid().ToString("D"), ["name"] = "Schlauchtechnik GmbH", ["legalEntityId"] = entity });
        var hoses = Resource("cases", "BA-2026-004", "Schläuche B", "Active");
        // Only a direct rule exists, so the case's sole candidate is the direct path.
        Store(shell, "api/v1/procurement/regulatory-rules", Rule("direkt-unter-1000", "ProcedureSelection", "Direktkauf unter 1000 EUR", new JsonObject { ["pathFamily"] = "Direct", ["comparison"] = "lt", ["amount"] = 1000 }));
        hoses["legalEntityId"] = entity;
        // The second line's quantity is the string "8", and the order built from it still shows 8.
        var requirement = Resource("requirements", "BD-2026-004", "Schläuche B", "Approved", new JsonObject
        {
            ["caseId"] = Json(hoses, "resourceId"), ["lines"] = JsonNode.Parse("""
                [{"requirementLineId":"6f1c1d52-0f7e-4a59-9d1e-3c4f5a6b7c81","description":"B-Schlauch 20 m","quantity":4,"unit":"Stück"},
                 {"requirementLineId":"6f1c1d52-0f7e-4a59-9d1e-3c4f5a6b7c82","description":"Kupplung B","quantity":"8","unit":"Stück"}]
                """),
        });
        requirement["legalEntityId"] = entity;
        Store(shell, "api/v1/procurement/cases", hoses);
        Store(shell, "api/v1/procurement/requirements", requirement);
        shell.Run(Shell.Login());

        var notDocx = Path.Combine(Directory.CreateTempSubdirectory("firedb-template-").FullName, "bestellung.docx");
        File.WriteAllText(notDocx, "Bestellung {{bestellnummer}}");
        // A text file with a .docx name is refused as an unreadable DOCX.
        var page = shell.Run("click BtnInventory", "click >  Vorlagen", "click Upload", "click Neue Vorlage hochladen", notDocx);
        Assert.Contains("ALERT: Vorlage konnte nicht hochgeladen werden\n  Die gewählte Datei ist keine gültige, lesbare DOCX-Datei.", page);
        // A real DOCX without any {{...}} placeholder is refused too.
        page = shell.Run("OK", "click Neue Vorlage hochladen", Docx("Bestellung"));
        Assert.Contains("Die DOCX-Datei enthält keine erkennbaren Platzhalter.", page);
        // This template has five placeholders in four paragraphs; "{{positionen}}" gets a
        // paragraph of its own.
        shell.Run("OK", "click Neue Vorlage hochladen", Docx("Bestellung {{bestellnummer}} vom {{datum}}|An: {{lieferant}}|{{positionen}}|Summe: {{summe}}"), "click Mapping");
        // The five mapping answers follow the placeholders in document order, and "Aktivieren"
        // makes this version the one in use.
        page = shell.Run("click Mapping bearbeiten", "Bestellung → Bestellnummer", "Bestellung → Bestelldatum", "Lieferant → Name", "Bestellung → Positionen", "Bestellung → Bruttosumme", "Aktivieren");
        Assert.Contains("Label: Bestellung · Version 2\nLabel: Aktiv verwendete Version", page);

        page = shell.Run("click Beschaffungsakten", "click BA-2026-004", "click Regelwerk auswerten", "click Beschaffungsweg festlegen", "click ProcurementPathCandidate_direkt-unter-1000", "click ProcurementPathConfirm");
        // The direct path leaves out the solicitation stages, so the stage percent differs from
        // the other paths and no solicitation step is offered.
        Assert.Contains("Aktuelle Stufe: Spezifikation · 25%", page);
        Assert.DoesNotContain("Button: Angebotsanfrage / ", page);
        // The order takes the requirement's lines, and only a price is asked per line: 4 × 89,50 +
        // 8 × 12.00 = 454.00.
        page = shell.Run("click Bestellung vorbereiten", "Weiter", "Schlauchtechnik GmbH", "89,50", "12.00", "Weiter", "Entwurf speichern");
        Assert.Contains("Label: Bestellungen · Entwurf", page);
        Assert.Contains("Label: 454.00", page);
        // The draft order carries the case's id.
        Assert.Equal(Json(hoses, "resourceId"), Held(shell, "api/v1/procurement/orders")["fields"]!["caseId"]!.GetValue<string>());
        page = shell.Run("click InventoryTab_Bedarfszuordnung");
        Assert.Contains("Label: BD-2026-004 · Schläuche B\nLabel: Bedarfsposition 2: Kupplung B\nLabel: Übernommene Menge: 8 Stück\nLabel: Beschaffungsakte: BA-2026-004 · Schläuche B", page);

        // Once submitted, the order's approval task puts the case on the dashboard.
        Assert.Contains("Button: BA-2026-004 · Schläuche B", shell.Run("click Einreichen", "Ausführen", "click Dashboard"));
        // Approving through the task allows the order document to be generated from the active
        // template.
        page = shell.Run("click Freigabe: BE-2026-001 · Schlauchtechnik GmbH", "click Genehmigen", "Ausführen", "click Bestelldokument erstellen", "Erstellen", "OK", "click Bestelldokument anzeigen");
        Assert.Contains("Button: E-Mail mit Bestelldokument", page);
        var document = Held(shell, "api/v1/procurement/document-families");
        var opened = Path.Combine(Microsoft.Maui.Storage.FileSystem.CacheDirectory, $"{Json(document, "latestVersionId")}-Bestellung-BE-2026-001.docx");
        using var docx = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(opened, false);
        // The paragraphs are joined with '|'; the two order lines render in the single positions
        // paragraph with no separator between them, and the date is today in UTC as dd.MM.yyyy.
        Assert.Equal($"Bestellung BE-2026-001 vom {DateTime.UtcNow:dd.MM.yyyy}|An: Schlauchtechnik GmbH|4 Stück B-Schlauch 20 m à 89.50 = 358.00 EUR8 Stück Kupplung B à 12.00 = 96.00 EUR|Summe: 454.00 EUR",
            string.Join("|", docx.MainDocumentPart!.Document!.Body!.Elements<W.Paragraph>().Select(p => p.InnerText)));
    }

    // An approved order is placed only with its document, filled from its legal entity's template once
    // that template's placeholders are mapped: an unmapped one (another entity's mapped one aside)
    // refuses the placement with the server's reason and nothing is generated or placed.
    [Fact]
    public async Task OrderIsNotPlacedWithoutAMappedTemplateOfItsLegalEntity()
    {
        await using var shell = await Shell.StartAsync();
        // Null mapping: the entity's template has an unmapped placeholder, while the other
        // entity's template beside it is mapped.
        StoreOrder(shell, "Approved", null);
        shell.Run(Shell.Login());

        var page = shell.Run("click BtnInventory", "click Bestellungen", "click BE-2026-007");
        // No generate button is offered while the template is unmapped.
        Assert.DoesNotContain("Bestelldokument erstellen", page);
        page = shell.Run("click Bestellung auslösen");
        // Placing is refused with the server's reason for the unmapped placeholders.
        Assert.Contains("ALERT: Bestellung noch nicht versandbereit\n  Die Platzhalter der Bestellvorlage sind noch nicht zugeordnet.", page);
        // The refusal generated no document and left the order Approved.
        lock (shell.Server.State.Gate) Assert.Empty(shell.Server.State.Collection("api/v1/procurement/document-families"));
        Assert.Equal("Approved", Json(Held(shell, "api/v1/procurement/orders"), "status"));
    }

    /// <summary>The order BE-2026-007 in that status of a new legal entity whose active template maps its placeholder so (null: unmapped), another entity's mapped one beside it.</summary>
    private static void StoreOrder(Shell shell, string status, JsonObject? mapping)
    {
        // A fresh entity id, so only the two templates stored below can apply to this order.
        var entity = Guid.NewGuid().ToString("D");
        // One line of 4 × 89.5; the supplier's display name is what the mail and history name.
        var order = Resource("orders", "BE-2026-007", "Schlauchtechnik GmbH", status, new JsonObject
        {
            ["order_lines"] = JsonNode.Parse("""[{"description":"B-Schlauch 20 m","quantity":4,"unit":"Stück","grossUnitPrice":89.5}]"""), ["supplier_display_name"] = "Schlauchtechnik GmbH",
        });
        (order["legalEntityId"], order["createdAt"]) = (entity, "2026-03-02T10:00:00Z");
        Store(shell, "api/v1/procurement/orders", order);
        // Two active templates: one for the order's entity with the given mapping, one for a new
        // entity with its placeholder mapped; both hold the same one-placeholder DOCX encoded in
        // Base64.
        foreach (var (owner, map) in new[] { (entity, mapping), (Guid.NewGuid().ToString("D"), new JsonObject { ["bestellnummer"] = "order.number" }) })
            Store(shell, "api/v1/procurement/document-templates/order", new JsonObject
            {
                ["templateVersionId"] = Guid.NewGuid().ToString("D"), ["legalEntityId"] = owner, ["version"] = 1, ["active"] = true, ["installationDefault"] = false,
                ["validation"] = new JsonObject { ["placeholders"] = new JsonArray("bestellnummer") }, ["mapping"] = map, ["content"] = Convert.ToBase64String(File.ReadAllBytes(Docx("Bestellung {{bestellnummer}}"))),
            });
    }

    // An approved order is placed through the placing assistant: its document is generated, the mail with it
    // is composed for the supplier in the local mail program, and only once the user confirms that it was
    // sent is the order placed (its history names the supplier); a placed order is not offered for placing again.
    [Fact]
    public async Task ApprovedOrderIsPlacedWithItsDocumentMailedToTheSupplier()
    {
        await using var shell = await Shell.StartAsync();
        StoreOrder(shell, "Approved", new JsonObject { ["bestellnummer"] = "order.number" });
        shell.Run(Shell.Login());

        // Placing first generates the document, then offers the channels in an action sheet.
        var page = shell.Run("click BtnInventory", "click Bestellungen", "click BE-2026-007", "click Bestellung auslösen", "Bestelldokument erstellen");
        Assert.Contains("ACTION SHEET: Bestellung an Schlauchtechnik GmbH übermitteln", page);
        page = shell.Run("E-Mail mit Bestelldokument vorbereiten");
        // Preparing the mail writes exactly one file to the "Mail" folder of the cache directory.
        var mail = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(Microsoft.Maui.Storage.FileSystem.CacheDirectory, "Mail"))));
        Assert.Contains("Subject: Bestellung BE-2026-007\n", mail);
        Assert.Contains("anbei erhalten Sie unsere Bestellung BE-2026-007.", mail);
        // The X-Attachment header holds the attachment's path, whose text is the template filled
        // with the order number.
        using (var docx = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(Regex.Match(mail, "X-Attachment: (.+)").Groups[1].Value, false))
            Assert.Equal("Bestellung BE-2026-007", docx.MainDocumentPart!.Document!.Body!.InnerText);
        // Only this confirmation places the order.
        page = shell.Run("Als ausgelöst bestätigen", "click InventoryTab_Historie");
        Assert.Equal("Placed", Json(Held(shell, "api/v1/procurement/orders"), "status"));
        Assert.Contains("Label: Bestellungen · Placed", page);
        Assert.DoesNotContain("Bestellung auslösen", page);
        Assert.Contains("Label: Bestellung ausgelöst\n", page);
        Assert.Contains("Label: Begründung: Extern an Schlauchtechnik GmbH übermittelt", page);
    }

    // The app sends nothing itself: an order is placed only once the user confirms the supplier channel was
    // used. Declined, it stays approved with its document, which a second attempt reuses (none generated anew).
    [Fact]
    public async Task OrderIsPlacedOnlyOnceTheUserConfirmsItsTransmission()
    {
        await using var shell = await Shell.StartAsync();
        StoreOrder(shell, "Approved", new JsonObject { ["bestellnummer"] = "order.number" });
        shell.Run(Shell.Login());

        // The user chooses another channel and declines the confirmation, so the order stays
        // approved.
        var page = shell.Run("click BtnInventory", "click Bestellungen", "click BE-2026-007", "click Bestellung auslösen", "Bestelldokument erstellen", "Externe Bestellung anderweitig auslösen", "Noch nicht");
        Assert.Contains("Label: Bestellungen · Freigegeben", page);
        // The place command is still offered after declining.
        Assert.Contains("Button ProcurementCommand_orders_place: Bestellung auslösen", page);
        Assert.Equal("Approved", Json(Held(shell, "api/v1/procurement/orders"), "status"));
        page = shell.Run("click Bestellung auslösen");
        Assert.Contains("ACTION SHEET: Bestellung an Schlauchtechnik GmbH übermitteln", page);
        // The second attempt goes straight to the action sheet, since the document already exists.
        page = shell.Run("Externe Bestellung anderweitig auslösen", "Als ausgelöst bestätigen");
        Assert.Contains("Label: Bestellungen · Placed", page);
        // A single document family: the second attempt reused the first document.
        lock (shell.Server.State.Gate) Assert.Single(shell.Server.State.Collection("api/v1/procurement/document-families"));
    }

    // A pending order returned for revision (with its reason) is offered for submitting again; a rejected one
    // offers no further step.
    [Fact]
    public async Task PendingOrderIsReturnedForRevisionSubmittedAgainAndRejected()
    {
        await using var shell = await Shell.StartAsync();
        StoreOrder(shell, "PendingApproval", null);
        shell.Run(Shell.Login());

        // The return for revision takes a reason and "Ausführen" confirms it.
        var page = shell.Run("click BtnInventory", "click Bestellungen", "click BE-2026-007", "click ProcurementCommand_orders_return", "Preise prüfen", "Ausführen");
        Assert.Equal("ReturnedForRevision", Json(Held(shell, "api/v1/procurement/orders"), "status"));
        // A returned order offers its submit command.
        Assert.Contains("Button ProcurementCommand_orders_submit: Einreichen", page);
        page = shell.Run("click ProcurementCommand_orders_submit", "Ausführen", "click ProcurementCommand_orders_reject", "Lieferant ungeeignet", "Ausführen", "click InventoryTab_Historie");
        Assert.Equal("Rejected", Json(Held(shell, "api/v1/procurement/orders"), "status"));
        // After the rejection no order command of any kind is shown.
        Assert.DoesNotContain("ProcurementCommand_orders_", page);
        Assert.Contains("Label: Bestellung zur Überarbeitung zurückgegeben\n", page);
        Assert.Contains("Label: Begründung: Lieferant ungeeignet", page);
    }

    // A solicitation of a case is prepared (title, description, a deadline with its contact; without a
    // contact the dialog refuses), gets the two bidders the rule for its value asks for, is issued, sent to both and receives a bid as a
    // sealed bid of the case, which makes the solicitation's draft award; an issue with a stale row version and a bid after the deadline are refused.
    [Fact]
    public async Task SolicitationIsIssuedSentAndReceivesBids()
    {
        await using var shell = await Shell.StartAsync();
        var entity = Guid.NewGuid().ToString("D");
        var hoses = Resource("cases", "BA-2026-004", "Schläuche B", "Active");
        // The caseId object is cloned for each record below because a JSON node can belong to only
        // one parent.
        var caseId = new JsonObject { ["caseId"] = Json(hoses, "resourceId") };
        var solicitation = Resource("solicitations", "AA-2026-001", "Angebotsanfrage Schläuche", fields: (JsonObject)caseId.DeepClone());
        solicitation["legalEntityId"] = entity;
        Store(shell, "api/v1/procurement/cases", hoses);
        Store(shell, "api/v1/procurement/solicitations", solicitation);
        var requirement = Resource("requirements", "BD-2026-004", "B-Schläuche", "Approved", (JsonObject)caseId.DeepClone());
        requirement["fields"]!["lines"] = new JsonArray(new JsonObject { ["title"] = "B-Schlauch 20 m", ["quantity"] = 20, ["unit"] = "Stück" });
        Store(shell, "api/v1/procurement/requirements", requirement);
        var specification = Resource("specifications", "SP-2026-004", "Spezifikation B-Schlauch", fields: (JsonObject)caseId.DeepClone());
        specification["fields"]!["versions"] = new JsonArray(new JsonObject { ["title"] = "Spezifikation B-Schlauch", ["purpose"] = "Druckfest bis 16 bar" });
        Store(shell, "api/v1/procurement/specifications", specification);
        // The value-free rule asks for 2 bidders; the second applies only from 50000, which no
        // value here reaches, so 2 bidders are required.
        Store(shell, "api/v1/procurement/regulatory-rules", Rule("zwei-angebote", "MinimumBids", "Zwei Angebote", new JsonObject { ["minimumBids"] = 2 }),
            Rule("fuenf-ab-50000", "MinimumBids", "Fünf Angebote ab 50000 EUR", new JsonObject { ["minimumBids"] = 5, ["minimumAmount"] = 50000 }));
        // A member record that the contact picker offers.
        Store(shell, "mitglied-quavivel", new JsonObject { ["mitglied_id"] = Guid.NewGuid().ToString("D"), ["VORNAME"] = "Ada", ["NACHNAME"] = "Admin" });
        shell.Run(Shell.Login());

        var page = shell.Run("click BtnInventory", "click Angebotsanfragen", "click AA-2026-001");
        Assert.Contains("Label: Die Angebotsfrist ist noch nicht festgelegt.", page);
        Assert.Contains("Label: Es sind mindestens 2 Anbieter erforderlich.", page);
        // The deadline can't be taken over without a contact.
        page = shell.Run("click Angebotsanfrage bearbeiten", "Schläuche B 2026", "20 B-Schläuche 20 m", "click Angebotsfrist übernehmen");
        Assert.Contains("ALERT: Kontakt fehlt", page);
        // After a contact is chosen, the content tab shows the requirement's line and the
        // specification's purpose.
        page = shell.Run("OK", "click Kontaktperson auswählen", "click Ada Admin", "click Angebotsfrist übernehmen", "click InventoryTab_Anfrageinhalt");
        Assert.Contains("Label: 1. B-Schlauch 20 m", page);
        Assert.Contains("Label: Druckfest bis 16 bar", page);

        // Two bidders are entered, the second without an e-mail address.
        page = shell.Run("click InventoryTab_Anbieter", "click Weiteren Anbieter erfassen", "Schlauchtechnik GmbH", "Schlauchtechnik GmbH", "info@schlauch.de", "",
            "click Weiteren Anbieter erfassen", "Feuerschutz AG", "Feuerschutz AG", "", "", "click InventoryTab_Übersicht");
        // Sets a row version the client never saw, so the issue is refused with
        // row_version_conflict.
        lock (shell.Server.State.Gate) shell.Server.State.Collection("api/v1/procurement/solicitations").Single()["rowVersion"] = 99;
        page = shell.Run("click Angebotsanfrage ausgeben");
        Assert.Contains("row_version_conflict", page);
        Assert.Equal("Draft", Json(Held(shell, "api/v1/procurement/solicitations"), "status"));
        // After refreshing, the issue succeeds.
        page = shell.Run("OK", "click Aktualisieren", "click Angebotsanfrage ausgeben");
        Assert.Contains("Angebotsanfrage wurde ausgegeben.", page);
        page = shell.Run("OK", "click InventoryTab_Anbieter", "click Als versendet markieren", "OK", "click Als versendet markieren", "OK");
        // Each bidder shows as sent and awaiting a bid.
        Assert.Equal(2, Regex.Matches(page, "Label: Versendet · Angebot ausstehend").Count);
        var file = Path.Combine(Directory.CreateTempSubdirectory("firedb-bid-").FullName, "angebot.pdf");
        File.WriteAllText(file, "%PDF-1.4 Angebot Schläuche");
        // The bid file is stored as a sealed bid.
        page = shell.Run("click Angebot erfassen", file);
        Assert.Contains("Label: Versiegelt", page);
        var held = Held(shell, "api/v1/procurement/solicitations");
        // Both participants are marked distributed and the chosen member is the contact.
        Assert.Equal(("Issued", "Ada Admin", 2), (Json(held, "status"), Json(held["fields"]!.AsObject(), "contact"), held["fields"]!["participants"]!.AsArray().Count(p => p!["distributed"]!.GetValue<bool>())));
        Assert.Equal(Json(hoses, "resourceId"), Held(shell, "api/v1/procurement/bids")["fields"]!["caseId"]!.GetValue<string>());
        // Receiving the bid created the solicitation's draft award.
        Assert.Contains("ZS-2026-001", shell.Run("click Zuschläge"));
        Assert.Equal(Json(solicitation, "resourceId"), Held(shell, "api/v1/procurement/awards")["fields"]!["solicitation_id"]!.GetValue<string>());

        // A deadline one minute in the past makes the next bid late.
        lock (shell.Server.State.Gate) shell.Server.State.Collection("api/v1/procurement/solicitations").Single()["fields"]!["deadline"] = DateTimeOffset.UtcNow.AddMinutes(-1).ToString("O");
        page = shell.Run("click Angebotsanfragen", "click AA-2026-001", "click InventoryTab_Anbieter", "click Angebot erfassen", file);
        Assert.Contains("bid_after_deadline", page);
        // The late bid was refused, so only the first bid remains.
        lock (shell.Server.State.Gate) Assert.Single(shell.Server.State.Collection("api/v1/procurement/bids"));
    }
    // A procedure starts its first tender round, built from the procedure and its case; the formal
    // draft gets its deadline, contact and award criteria, is issued and its publication recorded; a
    // new version is a draft again whose weighted award criteria are kept (a weight that is no number
    // is refused).
    [Fact]
    public async Task TenderOfAProcedureIsIssuedAndItsPublicationRecorded()
    {
        await using var shell = await Shell.StartAsync();
        var pump = Resource("cases", "BA-2026-005", "Tragkraftspritze", "Active");
        var caseId = new JsonObject { ["caseId"] = Json(pump, "resourceId") };
        // can_start_tender_round lets the procedure offer the start of a tender round.
        var procedure = Resource("procedures", "VV-2026-005", "Offenes Verfahren TS", "Active", new JsonObject { ["caseId"] = Json(pump, "resourceId"), ["can_start_tender_round"] = true });
        procedure["legalEntityId"] = Guid.NewGuid().ToString("D");
        var specification = Resource("specifications", "SP-2026-005", "Spezifikation TS", fields: (JsonObject)caseId.DeepClone());
        // The specification's purpose becomes part of the tender's requirements.
        specification["fields"]!["versions"] = new JsonArray(new JsonObject { ["title"] = "Spezifikation TS", ["purpose"] = "Förderleistung 1000 l/min" });
        Store(shell, "api/v1/procurement/cases", pump);
        Store(shell, "api/v1/procurement/procedures", procedure);
        Store(shell, "api/v1/procurement/specifications", specification);
        Store(shell, "mitglied-quavivel", new JsonObject { ["mitglied_id"] = Guid.NewGuid().ToString("D"), ["VORNAME"] = "Ada", ["NACHNAME"] = "Admin" });
        shell.Run(Shell.Login());

        var page = shell.Run("click BtnInventory", "click Vergabeverfahren", "click VV-2026-005", "click Ausschreibung starten");
        Assert.Contains("Label: VV-2026-005 · Offenes Verfahren TS", page);
        Assert.Contains("Label: Die Angebotsfrist ist noch nicht festgelegt.", page);
        // Answers in order: minimum requirements, contact and deadline, then the formal fields of
        // the draft such as submission form, platform, suitability proof, award criteria and
        // contract terms.
        shell.Run("click Mindestanforderungen bearbeiten", "Tragkraftspritze PFPN 10-1000", "TS nach DIN EN 14466", "click Kontaktperson auswählen", "click Ada Admin", "click Angebotsfrist übernehmen",
            "elektronisch über die Vergabeplattform", "Vergabeplattform des Landes", "Eignungsnachweise nach § 122 GWB", "Preis 70 %, Technik 30 %", "VOL/B", "VOL/B 2003", "Ohne Angabe");
        // After issuing, the publication is recorded with channel and reference, the last answer
        // left blank.
        page = shell.Run("click Ausschreibung verbindlich ausgeben", "OK", "click Veröffentlichung / Ausgabe nachweisen", "Externe Plattform", "VP-2026-0042", "");
        Assert.Contains("Label: Veröffentlichung oder externe Ausgabe nachweisen", page);
        Assert.Contains(" · VP-2026-0042", page);
        var tender = Held(shell, "api/v1/procurement/tenders");
        // The award criteria text and the channel ExternalPlatform are stored on the tender.
        Assert.Equal(("Issued", "Preis 70 %, Technik 30 %", "ExternalPlatform"), (Json(tender, "status"), Json(tender["fields"]!.AsObject(), "awardCriteria"), Json(tender["fields"]!["publicationEvidence"]![0]!.AsObject(), "channel")));
        // The procedure's first tender round shows as issued too.
        Assert.Equal("Issued", Json(Held(shell, "api/v1/procurement/procedures")["fields"]!["tender_rounds"]![0]!.AsObject(), "status"));

        // A new version is made with a reason, and the word "siebzig" as a weight is refused.
        page = shell.Run("click Neue Ausschreibungsfassung erstellen", "Frist verlängert", "click InventoryTab_Mindestanforderungen", "click Zuschlagskriterien",
            "type Kriterium Preis", "type Gewichtung in % siebzig", "click Eintrag hinzufügen");
        Assert.Contains("ALERT: Gewichtung ungültig", page);
        // Price at 70% and technical at 30% become two weighted items.
        page = shell.Run("OK", "type Gewichtung in % 70", "pick Wertungsmethode Preisformel", "click Eintrag hinzufügen",
            "type Kriterium Technik", "type Gewichtung in % 30", "pick Wertungsmethode Punkteskala", "click Eintrag hinzufügen");
        Assert.Contains("Label: 70 % · Preisformel", page);
        Assert.Contains("Label: Ausschreibungen · Entwurf", page);
        tender = Held(shell, "api/v1/procurement/tenders");
        // Version 2 keeps the award criteria text from version 1.
        Assert.Equal((2, 2, "Preis 70 %, Technik 30 %"), (tender["fields"]!["versionNumber"]!.GetValue<int>(), tender["fields"]!["awardCriteriaItems"]!.AsArray().Count, Json(tender["fields"]!.AsObject(), "awardCriteria")));
    }
    private static void Deadline(Shell shell, TimeSpan fromNow)
    {
        // Sets the deadline relative to now in round-trip "O" format; Single assumes one
        // solicitation.
        lock (shell.Server.State.Gate) shell.Server.State.Collection("api/v1/procurement/solicitations").Single()["fields"]!["deadline"] = DateTimeOffset.UtcNow.Add(fromNow).ToString("O");
    }

    // An award of a solicitation is submitted, approved and issued; without a bid received there and
    // before the solicitation's deadline it is refused (as a refusal, not as another person's change).
    [Fact]
    public async Task AwardIsIssuedOnlyAfterTheDeadlineWithABid()
    {
        await using var shell = await Shell.StartAsync();
        var solicitation = Resource("solicitations", "AA-2026-007", "Angebotsanfrage Pumpe", "Issued");
        Store(shell, "api/v1/procurement/solicitations", solicitation);
        Store(shell, "api/v1/procurement/awards", Resource("awards", "ZS-2026-001", "Zuschlag Pumpe", fields: new JsonObject { ["solicitation_id"] = Json(solicitation, "resourceId") }));
        // Past the deadline but with no bid, so submitting is refused.
        Deadline(shell, TimeSpan.FromMinutes(-1));
        shell.Run(Shell.Login());

        var page = shell.Run("click BtnInventory", "click Zuschläge", "click ZS-2026-001", "click Einreichen", "Ausführen");
        Assert.Contains("Die Aktion konnte nicht abgeschlossen werden.", page);
        // A received bid, but the deadline moved a day ahead, so submitting is still refused.
        Store(shell, "api/v1/procurement/bids", Resource("bids", "AN-2026-007", "Angebot Pumpen AG", "Received", new JsonObject { ["solicitation_id"] = Json(solicitation, "resourceId") }));
        Deadline(shell, TimeSpan.FromDays(1));
        page = shell.Run("click Einreichen", "Ausführen");
        Assert.Contains("Die Aktion konnte nicht abgeschlossen werden.", page);
        // The refusal must not read like a conflict with another person's change.
        Assert.DoesNotContain("von einer anderen Person", page);
        Assert.Equal("Draft", Json(Held(shell, "api/v1/procurement/awards"), "status"));

        // With a bid and a passed deadline, submitting, approving and issuing all succeed.
        Deadline(shell, TimeSpan.FromMinutes(-1));
        page = shell.Run("click Einreichen", "Ausführen", "click Genehmigen", "Ausführen", "click Erteilen", "Ausführen");
        Assert.Contains("Label: Zuschläge · Issued", page);
        Assert.Equal("Issued", Json(Held(shell, "api/v1/procurement/awards"), "status"));
    }

    // A decided Rfq path prepares the case's solicitation, a formal path its procedure and then the
    // procedure's tender; each opens with its workspace built from the case and is not offered again; the case's stages follow its path.
    [Theory]
    [InlineData("Rfq", "Anfrageinhalt", "28%", "click Angebotsanfrage vorbereiten")]
    [InlineData("Formal", "Ausschreibungsunterlagen", "37%", "click Vergabeverfahren vorbereiten", "click Beschaffungsakten", "click BA-2026-009", "click Ausschreibung vorbereiten")]
    public async Task DecidedPathPreparesTheCasesSolicitation(string family, string tab, string done, params string[] prepare)
    {
        await using var shell = await Shell.StartAsync();
        var lights = Resource("cases", "BA-2026-009", "Lichtmast", "Active");
        Store(shell, "api/v1/procurement/cases", lights);
        Store(shell, "api/v1/procurement/requirements", Resource("requirements", "BD-2026-009", "Lichtmast", "Approved", new JsonObject
        {
            ["caseId"] = Json(lights, "resourceId"), ["estimated_gross_value"] = 5000, ["lines"] = new JsonArray(new JsonObject { ["title"] = "LED-Lichtmast 4 x 55 W", ["quantity"] = 2, ["unit"] = "Stück" }),
        }));
        // The requirement's 5000 reaches the rule's 1000, so the only candidate path is the given
        // family.
        Store(shell, "api/v1/procurement/regulatory-rules", Rule("weg", "ProcedureSelection", "Weg ab 1000 EUR", new JsonObject { ["pathFamily"] = family, ["minimumAmount"] = 1000 }));
        shell.Run(Shell.Login());

        shell.Run("click BtnInventory", "click Beschaffungsakten", "click BA-2026-009", "click Regelwerk auswerten", "click Beschaffungsweg festlegen", "click ProcurementPathCandidate_weg", "click ProcurementPathConfirm");
        // The prepare steps vary by family: Rfq prepares a solicitation, Formal prepares a
        // procedure, then returns to the case to prepare the tender.
        var page = shell.Run([.. prepare, "click InventoryTab_" + tab]);
        Assert.Contains("Label: 1. LED-Lichtmast 4 x 55 W", page);
        page = shell.Run("click Beschaffungsakten", "click BA-2026-009");
        // The reopened case says the record already exists instead of offering to prepare it
        // again.
        Assert.Contains("Label: Zu diesem Vorgang besteht bereits eine", page);
        // The stage percent follows the path: 28% for Rfq, 37% for Formal.
        Assert.Contains("Aktuelle Stufe: Spezifikation · " + done, page);
        // Only the formal path shows the procedure step as done.
        Assert.Equal(family == "Formal", page.Contains("Button: Verfahren / Abgeschlossen"));
        lock (shell.Server.State.Gate)
            Assert.Equal(Json(lights, "resourceId"), shell.Server.State.Collection(family == "Rfq" ? "api/v1/procurement/solicitations" : "api/v1/procurement/tenders").Single()["fields"]!["caseId"]!.GetValue<string>());
    }
}
