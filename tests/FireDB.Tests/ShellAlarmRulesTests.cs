/*
 * Drives the alarm-and-turnout-plan admin screens through scripted shell input and checks both the
 * page text that Run returns and the records the in-process server holds. Each Run answers prompts
 * and clicks in the given order, so every helper's array is a fixed dialog sequence that must
 * match the screens exactly. Most tests start from OpenPlanWithCatalogsAsync, then apply AddRule
 * and Publish, because rules pick from the catalogs and the outage, lookup and diff tests work on
 * a published version. The last two tests call the error projector and a catalog editor directly,
 * without a shell.
 */
using System.Text.Json.Nodes;
using FireDB.Server;
using Xunit;

namespace FireDB.Tests;

public class ShellAlarmRulesTests
{
    /// <summary>Logs in and opens the admin tile "Alarm- und Ausrückeordnung" (its own window).</summary>
    private static async Task<Shell> OpenAaoAsync()
    {
        var shell = await Shell.StartAsync();
        // Login comes first; the tile is clicked by its visible caption, so the string must match
        // it character for character.
        shell.Run([.. Shell.Login(), "click BtnAdmin", "click Alarm- und Ausrückeordnung"]);
        // The caller owns the returned shell and disposes it with await using.
        return shell;
    }

    /// <summary>
    /// Answers the new-plan dialog in order: name, then description, then the closing OK. Without a
    /// description argument, the description prompt is answered with OK as well.
    /// </summary>
    private static string[] CreatePlan(string name, string description = "OK") => ["click ＋ Neue AAO", name, description, "OK"];

    /// <summary>Two vehicles on the server, a plan with its draft and the catalogs a rule picks from: two damage types, a scope, a time profile, a strength, a qualification profile.</summary>
    private static async Task<Shell> OpenPlanWithCatalogsAsync()
    {
        var shell = await OpenAaoAsync();
        // The catalogs are added inside the AAO window that was opened just before.
        AddPlanWithCatalogs(shell);
        return shell;
    }

    private static void AddPlanWithCatalogs(Shell shell)
    {
        // Vehicles are written straight into server state, not through the UI. Both name station
        // id 1, which the station created next receives as the first of its kind, so a station
        // outage for Nord later covers both of them.
        foreach (var (kennung, typ) in new[] { ("1-46-1", "HLF20"), ("1-23-1", "TLF3000") })
            Collections.Create(shell.Server.State, Collections.Info("fahrzeug"), new JsonObject { ["fahrzeug_kennung"] = kennung, ["fahrzeug_typ"] = typ, ["ortswehr_id"] = 1 });
        Collections.Create(shell.Server.State, Collections.Info("ortswehr"), new JsonObject { ["ortswehr_name"] = "Nord" });
        // One script for the whole catalog setup: damage types B1 and TH1, scope Standard, time
        // profile Ganztags, strength Staffel and qualification profile AGT, which are the names
        // AddRule picks later. The Staffel answers 1 and 5 appear in the matrix as 1/5.
        shell.Run([.. CreatePlan("AAO Nord"),
            "click ◈ Schadenarten", "B1", "Kleinbrand", "Brandbekämpfung", "OK", "click ◈ Schadenarten", "TH1", "Verkehrsunfall", "Technische Hilfe", "OK",
            "click ⌖ Geltungsbereiche", "Standard", "Default", "OK", "OK", "click ◷ Zeiträume", "type Bezeichnung Ganztags", "click Speichern", "OK",
            "click ♟  Stärke", "Staffel", "OK", "1", "0", "5", "LeaderCrew", "OK", "OK", "Speichern", "OK", "click ✓  Qualifikationen", "AGT", "OK", "Fertig", "OK"]);
    }

    /// <summary>From the draft matrix: a rule for the damage type with the two vehicles as its positions, the first with strength and qualification.</summary>
    private static string[] AddRule(string damage, string profile = "AGT") =>
        ["click ▦  Matrix konfigurieren", "Regel hinzufügen", damage, "Ganztags", "Standard", "Base",
         "Position hinzufügen", "1-46-1 · HLF20", "Staffel", profile, "Position hinzufügen", "1-23-1 · TLF3000", "Keine", "Keine", "Speichern"];

    /// <summary>
    /// AddRule always leaves its second position without a strength, which the check reports as a
    /// warning. Publishing therefore needs Trotzdem fortfahren before the final confirmation.
    /// </summary>
    private static string[] Publish() => ["click Veröffentlichen", "Trotzdem fortfahren", "Veröffentlichen"];

    /// <summary>
    /// Reports 1-46-1 as unavailable with the given reason. The choice decides whether a
    /// replacement vehicle is picked next (Ersatz wählen) or none is (Kein Ersatz).
    /// </summary>
    private static string[] Outage(string reason, string choice) =>
        ["click ↻  Ausfälle & Ersatz", "Fahrzeugausfall", "1-46-1 · HLF20", "OK", "OK", "Unavailable", reason, "Keine", "Keine", choice];

    /// <summary>
    /// Reads the server's stored collection directly, so assertions see what was saved rather than
    /// what the page shows.
    /// </summary>
    private static List<JsonObject> Held(Shell shell, string route) => shell.Server.State.Collection(route);

    [Fact]
    public async Task PlansAreCreatedWithTheirFirstDraftAndPickedInTheSelector()
    {
        await using var shell = await OpenAaoAsync();
        shell.Run(CreatePlan("AAO Nord", "Standardplan"));
        var page = shell.Run(CreatePlan("AAO Süd"));
        // The selector shows the plan created last, and each plan is listed with version 1 as a
        // draft.
        Assert.Contains("Picker AAO_Selector: AAO Süd · V1 · Draft  items: AAO Nord · V1 · Draft | AAO Süd · V1 · Draft", page);
        Assert.Equal(["AAO Nord", "AAO Süd"], Held(shell, "api/v1/aao").Select(p => Json.Text(p["name"])));
        // Creating a plan also creates its first version as draft number 1 with the reason
        // Initialer Aufbau, whatever description was given.
        Assert.All(Held(shell, "aao/versions"), v => Assert.Equal(("Draft", "1", "Initialer Aufbau"), (Json.Text(v["status"]), Json.Text(v["version_number"]), Json.Text(v["change_reason"]))));

        // Names are compared without regard to case: aao nord collides with AAO Nord, and nothing
        // is stored.
        page = shell.Run(CreatePlan("aao nord"));
        Assert.Contains("Eine AAO mit dem Namen aao nord besteht bereits.", page);
        Assert.Equal(2, Held(shell, "api/v1/aao").Count);

        // OK dismisses the refusal before the selector is switched back to the first plan, whose
        // draft has no matrix rows yet.
        page = shell.Run("OK", "pick AAO_Selector AAO Nord · V1 · Draft");
        Assert.Contains("Picker AAO_Selector: AAO Nord · V1 · Draft", page);
        Assert.Contains("ENTWURF · Version 1 · 0 Matrixzeilen", page);
    }

    [Fact]
    public async Task TheCatalogsFeedTheDraftMatrixWhoseRulesAndPositionsAreAddedOrderedEditedAndDeleted()
    {
        await using var shell = await OpenPlanWithCatalogsAsync();
        // The damage-type dialog is run without a code. It is refused, and the stored damage types
        // stay the two from setup.
        var page = shell.Run("click ◈ Schadenarten", "OK", "OK", "Brandbekämpfung");
        Assert.Contains("Code ist erforderlich.", page);
        Assert.Equal(["Kleinbrand", "Verkehrsunfall"], Held(shell, "aao/schadenarten").Select(d => Json.Text(d["display_name"])));

        // OK closes the error alert before the rule script starts.
        page = shell.Run(["OK", .. AddRule("Kleinbrand")]);
        Assert.Contains("Label: B1 – Kleinbrand", page);
        // Position 1 shows vehicle type, number, strength 1/5 and profile AGT. Position 2, given
        // no strength, shows the missing-strength text.
        Assert.Matches(@"Label: HLF20\s+Label: 1\. 1-46-1\s+Label: 1/5\s+Label: AGT\s+\S*\s*Label: TLF3000\s+Label: 2\. 1-23-1\s+Label: Stärke nicht hinterlegt", page);
        // Stored order follows sort_order, mapped to vehicle numbers through Kennung.
        Assert.Equal(["1-46-1", "1-23-1"], Held(shell, "aao/positions").OrderBy(p => (int)p["sort_order"]!).Select(p => Kennung(shell, p)));

        page = shell.Run("click ▦  Matrix konfigurieren", "Regel hinzufügen", "Kleinbrand", "Ganztags", "Standard", "Base");
        // A second rule with the same damage type, time profile and scope in one draft is refused.
        Assert.Contains("Für Schadenart, Zeitraum und Geltungsbereich besteht in diesem Entwurf bereits eine Regel.", page);
        // Moving position 1 down swaps the two positions, both on the page and in stored
        // sort_order.
        page = shell.Run("OK", "click ▦  Matrix konfigurieren", "Position runter", "B1 – Kleinbrand · Ganztags · Standard", "1. 1-46-1");
        Assert.Matches(@"Label: 1\. 1-23-1[\s\S]*Label: 2\. 1-46-1", page);
        Assert.Equal(["1-23-1", "1-46-1"], Held(shell, "aao/positions").OrderBy(p => (int)p["sort_order"]!).Select(p => Kennung(shell, p)));

        // Position 1, now 1-23-1, is edited to vehicle 1-46-1 with strength Staffel and no
        // profile. The rule then gets merge strategy Replace, priority 5 and a description.
        page = shell.Run("click ▦  Matrix konfigurieren", "Position bearbeiten", "B1 – Kleinbrand · Ganztags · Standard", "1. 1-23-1", "Add", "1-46-1 · HLF20", "Staffel", "Keine", "zweites HLF",
            "click ▦  Matrix konfigurieren", "Regel bearbeiten", "B1 – Kleinbrand · Ganztags · Standard", "Replace", "5", "Hauptregel");
        Assert.Matches(@"Label: HLF20\s+Label: 1\. 1-46-1\s+Label: 1/5\s+Label: Keine Mindestqualifikation", page);
        var rule = Held(shell, "aao/rules").Single();
        Assert.Equal(("Replace", "5", "Hauptregel"), (Json.Text(rule["merge_strategy"]), Json.Text(rule["priority"]), Json.Text(rule["description"])));
        // Cancelling the priority prompt leaves the rule as it is.
        page = shell.Run("click ▦  Matrix konfigurieren", "Regel bearbeiten", "B1 – Kleinbrand · Ganztags · Standard", "Base", "Cancel");
        // No description prompt follows the cancel, and the Base picked just before it is not
        // stored either.
        Assert.DoesNotContain("Beschreibung", page);
        rule = Held(shell, "aao/rules").Single();
        Assert.Equal(("Replace", "5", "Hauptregel"), (Json.Text(rule["merge_strategy"]), Json.Text(rule["priority"]), Json.Text(rule["description"])));
        // Deleting the rule also removes its positions from the server.
        page = shell.Run("click ▦  Matrix konfigurieren", "Regel löschen", "B1 – Kleinbrand · Ganztags · Standard", "Löschen");
        Assert.Contains("ENTWURF · Version 1 · 0 Matrixzeilen", page);
        Assert.Empty(Held(shell, "aao/rules"));
        Assert.Empty(Held(shell, "aao/positions"));
    }

    /// <summary>
    /// Finds the vehicle a position points at by comparing both ids as text. Single throws unless
    /// exactly one vehicle matches.
    /// </summary>
    private static string? Kennung(Shell shell, JsonObject position) =>
        Json.Text(Held(shell, "fahrzeug").Single(f => Json.Text(f["fahrzeug_id"]) == Json.Text(position["fahrzeug_id"]))["fahrzeug_kennung"]);

    [Fact]
    public async Task ARuleForASpecialPlaceReplacesAPositionOfTheStandardRule()
    {
        await using var shell = await OpenPlanWithCatalogsAsync();
        // A special place, Klinikum, is recorded with its address, then a scope of kind
        // SpecificLocation is bound to it.
        shell.Run([.. AddRule("Kleinbrand"), "click ▣  Besondere Orte", "Klinikum", "Krankenhaus", "Keiner", "Hauptstr.", "1", "12345", "Musterstadt", "OK", "Keine", "OK", "OK",
            "click ⌖  Geltungsbereiche", "Klinikum-Bereich", "SpecificLocation", "Klinikum", "OK", "OK"]);
        // The place's rule merges with Supplement. Its Replace position needs a target, and the
        // standard rule's positions are offered as the choices.
        var page = shell.Run("click ▦  Matrix konfigurieren", "Regel hinzufügen", "Kleinbrand", "Ganztags", "Klinikum-Bereich", "Supplement", "Position hinzufügen", "Replace", "1-23-1 · TLF3000", "Keine", "Keine");
        Assert.Contains("[1. 1-46-1] [2. 1-23-1] [Abbrechen]", page);
        page = shell.Run("1. 1-46-1", "Speichern");
        // In the places section, the replacing TLF3000 takes position 1 and is marked ERSETZT.
        Assert.Matches(@"AAO – Besondere Orte / Gebäude\s+List: 1 items\s+\[0\]\s+Label: B1 – Kleinbrand[\s\S]*Label: 1\. 1-23-1\s+Label: Stärke nicht hinterlegt\s+Label: Keine Mindestqualifikation\s+Label: ERSETZT", page);
        var place = Held(shell, "aao/einsatzorte").Single();
        // The place and its scope are linked through aao_einsatzort_id.
        Assert.Equal(Json.Text(place["aao_einsatzort_id"]), Json.Text(Held(shell, "aao/geltungsbereiche").Single(g => Json.Text(g["name"]) == "Klinikum-Bereich")["aao_einsatzort_id"]));
        var positions = Held(shell, "aao/positions");
        // The first stored position is the standard rule's 1-46-1, and the Replace position points
        // at it through its lineage id.
        Assert.Equal(Json.Text(positions[0]["position_lineage_id"]), Json.Text(positions.Single(p => Json.Text(p["merge_action"]) == "Replace")["target_lineage_id"]));

        // A damage type ruled only for the place: in the active matrix it stands among the places; the standard row keeps the standard rule,
        // the place's row has it with the place's replacement merged in. So does the print of what is in force, without the places when they are left out.
        page = shell.Run(["click ▦  Matrix konfigurieren", "Regel hinzufügen", "Verkehrsunfall", "Ganztags", "Klinikum-Bereich", "Base", "Position hinzufügen", "Add", "1-23-1 · TLF3000", "Staffel", "Keine", "Speichern", .. Publish()]);
        // The standard section has one rule: B1 with HLF20 first. The places section has two
        // rules: B1 with TLF3000 first after the merge, and TH1.
        Assert.Matches(@"AAO – Standard \(Alle Orte\)[^\[]+List: 1 items\s+\[0\]\s+Label: B1 – Kleinbrand[^\[]+List: 2 items\s+\[0\]\s+Label: HLF20\s+Label: 1\. 1-46-1[\s\S]*AAO – Besondere Orte / Gebäude\s+List: 2 items\s+\[0\]\s+Label: B1 – Kleinbrand[^\[]+List: 2 items\s+\[0\]\s+Label: TLF3000\s+Label: 1\. 1-23-1[\s\S]*\s+\[1\]\s+Label: TH1 – Verkehrsunfall", page);
        page = shell.Run("click ▣ Drucken", "pick Darstellung Aktuell effektiv", "click Vorschau aktualisieren");
        // The effective print names the place's scope in its heading and shows the time profile as
        // Ganztags / 00:00–23:59.
        Assert.Matches(@"AAO – Besondere Orte / Gebäude – Klinikum-Bereich[\s\S]*Label: B1 – Kleinbrand\s+Label: Ganztags / 00:00–23:59\s+Label: TLF3000\s+Label: 1\. 1-23-1", page);
        Assert.DoesNotContain("Klinikum-Bereich", shell.Run("check CheckBox#1", "click Vorschau aktualisieren"));
    }

    [Fact]
    public async Task AQualificationProfilesRequirementsShowInTheMatrixCell()
    {
        await using var shell = await OpenPlanWithCatalogsAsync();
        // Qualifications are seeded into the member catalog that profile requirements pick from.
        foreach (var (code, name) in new[] { ("AGT", "Atemschutzgeräteträger"), ("MA", "Maschinist") })
            Collections.Create(shell.Server.State, Collections.Info("mitglied-quavivel/catalog/qualifications"), new JsonObject { ["code"] = code, ["display_name"] = name, ["category"] = "Lehrgang", ["is_active"] = true });
        // Profile Löschangriff gets two requirements: AGT with count 2, and MA, whose count prompt
        // is answered with OK.
        var page = shell.Run("click ✓  Qualifikationen", "Löschangriff", "OK", "Hinzufügen", "Qualification", "AGT · Atemschutzgeräteträger", "2", "OK", "Ja",
            "Hinzufügen", "Qualification", "MA · Maschinist", "OK", "OK", "Nein");
        Assert.Contains("Requirements · 2", page);
        // A requirement count of 0 is refused.
        Assert.Contains("Die Anzahl einer Anforderung muss mindestens 1 sein.", shell.Run("Hinzufügen", "Qualification", "MA · Maschinist", "0", "OK", "Ja"));

        // The catalogs are refreshed before the rule picks the new profile for position 1.
        page = shell.Run(["OK", "click ↻ Aktualisieren", .. AddRule("Kleinbrand", "Löschangriff")]);
        // A count above 1 is prefixed (2 × Atemschutzgeräteträger), while a count of 1 prints the
        // name alone. Requirements are joined with a middle dot.
        Assert.Matches(@"Label: 1\. 1-46-1\s+Label: 1/5\s+Label: 2 × Atemschutzgeräteträger · Maschinist", page);
        var profile = Held(shell, "aao/qualifikationsprofile").Single(q => Json.Text(q["name"]) == "Löschangriff");
        // The stored profile keeps the requirements in order, with counts 2 and 1.
        Assert.Equal(["2", "1"], profile["requirements"]!.AsArray().Select(q => Json.Text(q!["quantity"])));

        // Published, the active matrix and the print of what is in force keep the counts; a position without a profile prints none.
        Assert.Matches(@"Label: 1/5\s+Label: 2 × Atemschutzgeräteträger · Maschinist\s+Label: Verfügbar", shell.Run(Publish()));
        page = shell.Run("click ▣ Drucken", "pick Darstellung Aktuell effektiv", "click Vorschau aktualisieren");
        Assert.Contains("AAO Nord · Version 1 · Aktuell effektiv", page);
        // In print a missing strength is a dash, where the matrix says Stärke nicht hinterlegt.
        Assert.Matches(@"Label: 1\. 1-46-1\s+Label: 1/5\s+Label: 2 × Atemschutzgeräteträger · Maschinist\s+Label: TLF3000\s+Label: 2\. 1-23-1\s+Label: –\s+Label: Keine Mindestqualifikation", page);
    }

    [Fact]
    public async Task AnEmptyDraftIsRefusedAndAValidOneIsPublishedAndResolvedAsTheActiveVersion()
    {
        await using var shell = await OpenPlanWithCatalogsAsync();
        // Checking a draft without rules reports AaoVersionEmpty, and publishing is then blocked
        // with the same error.
        Assert.Contains("AaoVersionEmpty: Die Version enthält keine Regel.", shell.Run("click Prüfen"));
        var page = shell.Run("OK", "click Veröffentlichen");
        Assert.Contains("Publish blockiert", page);
        Assert.Contains("AaoVersionEmpty: Die Version enthält keine Regel.", page);

        page = shell.Run(["OK", .. AddRule("Kleinbrand"), "click Prüfen"]);
        // With one rule there are no errors left, only the warning for the second position, which
        // has no strength; publishing asks to confirm it.
        Assert.Contains("Fehler: 0", page);
        Assert.Contains("AaoPositionWithoutStrength: Position 2 der Regel B1 · Ganztags · Standard: keine Stärke hinterlegt.", page);
        Assert.Contains("Warnungen bestätigen", shell.Run("OK", "click Veröffentlichen"));
        page = shell.Run("Trotzdem fortfahren", "Veröffentlichen");
        // After publishing, the version is Active and the matrix resolves to it, with position 1
        // shown as available.
        Assert.Contains("Picker AAO_Selector: AAO Nord · V1 · Active", page);
        Assert.Contains("Label: Resolved · Version 1", page);
        Assert.Matches(@"Label: 1\. 1-46-1\s+Label: 1/5\s+Label: AGT\s+Label: Verfügbar", page);
        var version = Held(shell, "aao/versions").Single();
        // The plan's current_active_version_id points at its only version.
        Assert.Equal(("Active", Json.Text(version["aao_version_id"])), (Json.Text(version["status"]), Json.Text(Held(shell, "api/v1/aao").Single()["current_active_version_id"])));
    }

    [Fact]
    public async Task ANewDraftCopiesThePublishedVersionAndItsChangesShowInTheDiff()
    {
        await using var shell = await OpenPlanWithCatalogsAsync();
        shell.Run([.. AddRule("Kleinbrand"), .. Publish()]);
        // A new version with reason Fahrzeugtausch becomes V2 as a draft, holding a copy of V1's
        // rule.
        var page = shell.Run("click Neue Version", "Fahrzeugtausch", "OK");
        Assert.Contains("Picker AAO_Selector: AAO Nord · V2 · Draft", page);
        Assert.Contains("ENTWURF · Version 2 · 1 Matrixzeilen", page);
        // There are 4 positions: V1's two plus the two copied into V2.
        Assert.Equal(4, Held(shell, "aao/positions").Count);

        // A second new version is refused while V2 is a draft, and no version is added.
        Assert.Contains("V2 ist bereits ein Entwurf; erst veröffentlichen oder verwerfen.", shell.Run("click Neue Version", "Zweiter Entwurf", "OK"));
        Assert.Equal(2, Held(shell, "aao/versions").Count);

        // V2 loses position 2 and gains a Verkehrsunfall rule, then it is compared with V1.
        page = shell.Run(["OK", "click ▦  Matrix konfigurieren", "Position löschen", "B1 – Kleinbrand · Ganztags · Standard", "2. 1-23-1", "Löschen", .. AddRule("Verkehrsunfall"),
            "click ◴  Versionen", "V2 · Draft", "Mit vorheriger vergleichen"]);
        Assert.Contains("Semantischer Diff · lineage-basiert", page);
        Assert.Contains("Rule: 1 (Added 1)", page);
        // Counts go by lineage, so unchanged copied positions are not counted: one removed and two
        // added with the new rule, 3 in all.
        Assert.Contains("Position: 3 (Removed 1, Added 2)", page);
    }

    [Fact]
    public async Task AVehicleOutageTakesTheReplacementIntoTheActiveMatrixUntilItIsCancelledAndAStationOutageLeavesOrDropsItsVehicles()
    {
        await using var shell = await OpenPlanWithCatalogsAsync();
        shell.Run([.. AddRule("Kleinbrand"), .. Publish()]);
        // The outage for 1-46-1 picks 1-23-1 as its replacement, and the preview reports one
        // replacement before anything is committed.
        var page = shell.Run([.. Outage("Pumpe defekt", "Ersatz wählen"), "1-23-1 · TLF3000"]);
        Assert.Contains("Ersatz: 1", page);
        page = shell.Run("Verbindlich übernehmen");
        // Once committed, position 1 shows 1-23-1 with the replaced vehicle's strength and
        // profile, plus an ERSATZ note.
        Assert.Matches(@"Label: TLF3000\s+Label: 1\. 1-23-1\s+Label: 1/5\s+Label: AGT\s+Label: ERSATZ für 1-46-1", page);
        var outage = Held(shell, "aao/overrides").Single();
        // The stored override is Active, keeps the reason and holds a Substitute action.
        Assert.Equal(("Active", "Pumpe defekt", "Substitute"), (Json.Text(outage["status"]), Json.Text(outage["reason"]), Json.Text(outage["actions"]![0]!["action_type"])));

        // A second outage for the same vehicle in the period is flagged as a conflict in the
        // preview and refused on commit, leaving one override.
        page = shell.Run([.. Outage("Werkstatt", "Kein Ersatz")]);
        Assert.Contains("Konflikte: 1", page);
        Assert.Contains("Für Ausfall 1-46-1 ist im Zeitraum bereits ein Ausfall erfasst.", shell.Run("Verbindlich übernehmen"));
        Assert.Single(Held(shell, "aao/overrides"));

        // Menu path to the active override for 1-46-1, reused for each step below.
        string[] active = ["click ↻  Ausfälle & Ersatz", "Override-Verwaltung", "Aktiv", "Ausfall 1-46-1 · Active"];
        Assert.Contains("Regeln: 1\n  Positionen: 1\n  Ersatz: 1\n  Unterdrückt: 0\n  Unaufgelöst: 0\n  Konflikte: 0", shell.Run(["OK", .. active, "Auswirkung prüfen"]));
        // A new revision replaces the override: the old record becomes Expired, and a new one is
        // Active at revision 2.
        Assert.Contains("Status Active · Revision 2", shell.Run(["OK", .. active, "Neue Revision", "OK", .. active]));
        Assert.Equal(["Expired", "Active"], Held(shell, "aao/overrides").Select(o => Json.Text(o["status"])));

        // Cancelling with a reason brings HLF20 back into position 1 as available; the record
        // stays, marked Cancelled.
        page = shell.Run("Stornieren", "Fahrzeug wieder da", "Bestätigen", "click ↻ Aktualisieren");
        Assert.Matches(@"Label: HLF20\s+Label: 1\. 1-46-1\s+Label: 1/5\s+Label: AGT\s+Label: Verfügbar", page);
        Assert.Equal(["Expired", "Cancelled"], Held(shell, "aao/overrides").Select(o => Json.Text(o["status"])));

        // A station outage for Nord covers both of its vehicles. Without a replacement, the
        // preview counts one position suppressed and one unresolved.
        page = shell.Run("click ↻  Ausfälle & Ersatz", "Wachen-/Ortswehrausfall", "Nord", "OK", "OK", "Unavailable", "Unwetter", "Keine", "Keine", "Kein Ersatz", "Unterdrücken");
        Assert.Contains("Fahrzeuge: 2\n  Regeln: 1\n  Positionen: 2\n  Ersatz: 0\n  Unterdrückt: 1\n  Unaufgelöst: 1", page);
        page = shell.Run("Verbindlich übernehmen");
        // After commit the rule's list keeps one entry: HLF20 with KEIN ERSATZ in place of a
        // vehicle number.
        Assert.Matches(@"List: 1 items\s+\[0\]\s+Label: HLF20\s+Label: 1\. KEIN ERSATZ", page);
        Assert.Equal("Ausfall Nord", Json.Text(Held(shell, "aao/overrides").Last()["display_name"]));
    }

    [Fact]
    public async Task ThePrintPreviewRendersTheVersionAndItsPdfIsWritten()
    {
        await using var shell = await OpenAaoAsync();
        // Printing with no plan chosen is refused. The catalogs are then added on the same shell.
        Assert.Contains("Bitte zuerst eine AAO auswählen.", shell.Run("click ▣ Drucken"));
        shell.Run("OK");
        AddPlanWithCatalogs(shell);
        var page = shell.Run([.. AddRule("Kleinbrand"), .. AddRule("Verkehrsunfall"), "click ▣ Drucken"]);
        // With no display mode picked, the preview shows the plan view of version 1 with both
        // rules.
        Assert.Contains("AAO Nord · Version 1 · Plan", page);
        Assert.Matches(@"Label: B1 – Kleinbrand\s+Label: Ganztags / 00:00–23:59\s+Label: HLF20\s+Label: 1\. 1-46-1\s+Label: 1/5\s+Label: AGT", page);
        Assert.Contains("Label: TH1 – Verkehrsunfall", page);

        shell.Run("click PDF erstellen");
        // The PDF is written to the MAUI cache directory. Latin1 maps each byte to one character,
        // so the text literals in the file can be searched.
        var pdf = System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(Path.Combine(Microsoft.Maui.Storage.FileSystem.CacheDirectory, "AAO_Plan_A4.pdf")));
        Assert.StartsWith("%PDF", pdf);
        // In the PDF the preview's en dashes become hyphens, and a missing strength prints as a
        // hyphen.
        Assert.Contains("(B1 - Kleinbrand · Ganztags 00:00-23:59)", pdf);
        Assert.Contains("(   2. 1-23-1 · - · Keine Mindestqualifikation)", pdf);
        Assert.Contains("(TH1 - Verkehrsunfall · Ganztags 00:00-23:59)", pdf);
    }

    [Fact]
    public async Task TheLookupShowsTheActiveRuleAndADraftIsDiscardedAndThePlanDeactivatedWithoutDeletingThem()
    {
        await using var shell = await OpenPlanWithCatalogsAsync();
        shell.Run([.. AddRule("Kleinbrand"), .. Publish()]);
        var page = shell.Run("click AAO anzeigen");
        // The lookup shows the active rule with both positions in order.
        Assert.Contains("Kleinbrand\n  Version 1\n  Resolved\n  Pos. 1 · HLF20 · 1-46-1\n  Pos. 2 · TLF3000 · 1-23-1", page);
        // Discarding is refused while the selected version is the Active V1.
        Assert.Contains("Nur die aktuell ausgewählte Draft-Version kann verworfen werden.", shell.Run("no", "click Verwalten", "Entwurf verwerfen"));

        // A new draft, Umbau, is created and the discard dialog is opened; the second Entwurf
        // verwerfen confirms it.
        shell.Run("OK", "click Neue Version", "Umbau", "OK", "click Verwalten", "Entwurf verwerfen");
        page = shell.Run("Entwurf verwerfen");
        Assert.Contains("Picker AAO_Selector: AAO Nord · V1 · Active", page);
        // Discarding keeps the record with status Discarded, and the selector returns to V1.
        Assert.Equal(["Active", "Discarded"], Held(shell, "aao/versions").Select(v => Json.Text(v["status"])));

        // Deactivation keeps the plan and sets is_active to false; a second attempt is refused.
        Assert.Contains("AAO Nord wurde deaktiviert und nicht gelöscht.", shell.Run("click Verwalten", "Deaktivieren", "AAO deaktivieren"));
        Assert.Contains("Diese AAO ist bereits deaktiviert.", shell.Run("OK", "click Verwalten", "Deaktivieren"));
        Assert.Equal("false", Json.Text(Held(shell, "api/v1/aao").Single()["is_active"]));
    }

    // The error projection: known codes get the view's own text (only a concurrency conflict offers a reload); a body that is not JSON keeps the status's text.
    [Theory]
    [InlineData(409, "{\"detail\":{\"code\":\"AaoImmutable\",\"message\":\"x\"}}", "ImmutablePublishedContent", "Veröffentlichte Inhalte sind schreibgeschützt.", false)]
    [InlineData(409, "{\"code\":\"AaoConcurrencyConflict\"}", "ConcurrencyConflict", "Datensatz wurde zwischenzeitlich geändert.", true)]
    [InlineData(404, "kein JSON", "NotFound", "Der Datensatz wurde nicht gefunden.", false)]
    public void ServerErrorsAreShownWithTheViewsOwnText(int status, string body, string code, string message, bool reload) =>
        Assert.Equal(new FireDB.ViewModels.Aao.AaoErrorPresentation(code, message, reload),
            FireDB.ViewModels.Aao.AaoErrorProjector.Project(new FireDB.Client.Http.ApiException((System.Net.HttpStatusCode)status, body)));

    // A catalog entry's payload: a count that is not a whole number is refused; an edited entry sends the updated_at it was read with.
    [Fact]
    public void ACatalogPayloadRefusesAFractionalCountAndCarriesTheReadTimestamp()
    {
        var editor = FireDB.ViewModels.Aao.AaoEditorDefinitions.All["staerken"];
        // A leader count of 1.5 is rejected with an InvalidOperationException carrying the field's
        // message.
        var error = Assert.Throws<InvalidOperationException>(() => editor.CreatePayload(new Dictionary<string, string?> { ["name"] = "Staffel", ["leader_count"] = "1.5", ["display_mode"] = "LeaderCrew" }));
        Assert.Equal("Führungsanteil muss eine ganze Zahl sein.", error.Message);
        var source = System.Text.Json.JsonSerializer.Deserialize<FireDB.Shared.DTOs.Aao.AaoEntityDto>("{\"aao_staerke_id\":\"5d0f3c52-8a47-4c8e-9a4e-0a0d1c2b3e4f\",\"updated_at\":\"2026-12-01T10:00:00Z\"}")!;
        // When an existing entry is edited, its DTO is passed as the source. The payload then
        // carries leader_count as the number 1 and expected_updated_at equal to the source's
        // updated_at.
        var payload = editor.CreatePayload(new Dictionary<string, string?> { ["name"] = "Staffel", ["leader_count"] = "1", ["display_mode"] = "LeaderCrew" }, source);
        Assert.Equal((1, "2026-12-01T10:00:00Z"), (payload["leader_count"], payload["expected_updated_at"]));
    }
}
