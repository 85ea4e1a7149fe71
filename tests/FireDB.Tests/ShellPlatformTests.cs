/*
 * Drives the running app end to end through the Shell harness: each test starts its own shell with
 * `await using`, so the app and its fake server are disposed when the test ends. `Run` takes
 * scripted steps ("click", "type", "select", "pick", "show"), and it also takes bare entries such
 * as OK, yes, names or file paths that follow a click which opens a dialog, prompt or file picker.
 * `Run` returns the rendered page as text, and the assertions search that text. `Server.State`
 * exposes the collections the server serves, so tests seed data there before acting and inspect it
 * afterwards. `Shell.Login()` yields login steps, which collection expressions spread in front of
 * the steps that follow.
 */
using Xunit;

namespace FireDB.Tests;

/// <summary>The administration and platform jobs, run from the start page's header and the admin tiles through the host.</summary>
public class ShellPlatformTests
{
    /// <summary>
    /// The settings popup refuses a malformed address and a bad workstation id, accepts valid ones,
    /// shows them on the start page, and login still succeeds afterwards.
    /// </summary>
    [Fact]
    public async Task ChangesServerAddressAndWorkstationIdAndRefusesInvalidOnes()
    {
        await using var shell = await Shell.StartAsync();
        // "type UrlEntry a b" enters the text "a b", with its space, into UrlEntry.
        var page = shell.Run("click Btn_Einstellungen", "type UrlEntry a b", "click Speichern");
        Assert.Contains("ErrorLabel: Die Adresse ist keine gültige URL.", page);
        // The workstation error is the one expected for this pair, so this step checks only that
        // message and not how the scheme-less address is judged.
        page = shell.Run("type UrlEntry localhost:8000", "type WorkstationEntry x!", "click Speichern");
        Assert.Contains("ErrorLabel: WorkstationId ungültig.", page);

        // The address is given with a trailing slash, which step 23 expects to be gone from the
        // stored base URL.
        page = shell.Run("type UrlEntry https://localhost:8000/", "type WorkstationEntry GH_Schreibtisch_1", "click Speichern");
        Assert.Contains("ALERT: Gespeichert", page);
        Assert.Contains("GH_Schreibtisch_1", page);
        page = shell.Run("OK");
        // The client info label shows host and port without the scheme, joined to the workstation
        // id by a middle dot.
        Assert.Contains("LblClientInfo: GH_Schreibtisch_1 · localhost:8000", page);
        Assert.Equal("https://localhost:8000", FireDB.Config.AppConfig.GetApiBaseUrl());
        // Logging in again after the change checks that the fake server still answers at the newly
        // saved address.
        Assert.Contains("Willkommen, admin", shell.Run(Shell.Login()));
    }

    // Organisation data, a city role, the device code and the licence: each saved and read back as the popup shows it;
    // a too short device code and any licence are refused.
    [Fact]
    public async Task SavesPlatformSettingsAndRefusesTheLicence()
    {
        await using var shell = await Shell.StartAsync();
        // A fresh GUID per run keeps the seeded member's id distinct from any other row.
        var member = Guid.NewGuid().ToString();
        // The member is seeded directly into the server collection, under its name as it stands,
        // so that the member search in the popup has exactly one row to find.
        shell.Server.State.Collection("mitglied-quavivel").Add(new() { ["mitglied_id"] = member, ["VORNAME"] = "Anna", ["NACHNAME"] = "Meier", ["PERS_NR"] = "4711" });
        shell.Run([.. Shell.Login(), "click Btn_SystemEinstellungen", "click Organisation", "type OrganizationNameEntry Feuerwehr Musterstadt", "type CityEntry Musterstadt"]);
        Assert.Contains("StatusLabel: Einstellungen wurden installationsweit gespeichert.", shell.Run("click Speichern"));
        // The "#1" suffix picks one of several controls sharing this label; "Mei" has the three
        // characters the search needs as its minimum of two.
        var page = shell.Run("click Mitglied auswählen#1", "type Vorname, Nachname oder Personalnummer (mindestens 2 Zeichen) Mei");
        // Polls up to 20 times, 200 ms apart (about 4 s), and the increment and delay sit in the
        // loop's iterator, so a page that already shows the hit skips any wait.
        for (int i = 0; i < 20 && !page.Contains("1 Treffer"); i++, await Task.Delay(200))   // the search waits for typing to pause
            page = shell.Run("show");
        Assert.Contains("Label: Anna Meier", page);
        // Selecting the first row of the hit list assigns the city role to that member.
        page = shell.Run("select List 0");
        Assert.Contains("StatusLabel: Stadtbrandmeister wurde zugewiesen.", page);

        // "ab" has 2 characters, below the 4 to 64 range the status message names, so nothing is
        // saved.
        page = shell.Run("click Gerätecode", "type DeviceCodeEntry ab", "type DeviceCodeRepeatEntry ab", "click Gerätecode speichern");
        Assert.Contains("StatusLabel: Der Gerätecode muss 4 bis 64 Zeichen lang sein.", page);
        // "NEU-5678" has 8 characters, inside the range, and both entries match.
        page = shell.Run("type DeviceCodeEntry NEU-5678", "type DeviceCodeRepeatEntry NEU-5678", "click Gerätecode speichern");
        Assert.Contains("DeviceAuthorizationStateLabel: Ein individueller Gerätecode ist aktiv.", page);
        // Reads the server state directly, so the check covers what was stored and not only what
        // the label shows.
        Assert.Equal("NEU-5678", shell.Server.State.DeviceCode);

        // Any licence document is expected to be refused, so a minimal JSON body is enough here.
        page = shell.Run("click Lizenz", "type LicenseDocumentEditor {\"license\":\"x\"}", "click Lizenz installieren");
        Assert.Contains("StatusLabel: Die Lizenz ist ungültig und wurde nicht übernommen.", page);

        // Closing and reopening the popup reloads its fields, which proves the organisation values
        // and the role came back from storage.
        page = shell.Run("click Schließen", "click Btn_SystemEinstellungen", "click Organisation");
        Assert.Contains("OrganizationNameEntry: \"Feuerwehr Musterstadt\"", page);
        Assert.Contains("CityEntry: \"Musterstadt\"", page);
        Assert.Contains("Label: Anna Meier", page);
        // The refused licence leaves the overview's licence state at NotConfigured.
        Assert.Contains("OverviewLicenseState: NotConfigured", shell.Run("click Übersicht"));
    }

    // The organisation's logo uploaded in the branding panel is the start page's logo; the mail test is refused until
    // an SMTP server is saved (with its password, kept write-only), then reaches it; the platform test reaches the saved public address.
    [Fact]
    public async Task BrandingShowsOnTheStartPageAndConnectionTestsReachTheSavedServers()
    {
        await using var shell = await Shell.StartAsync();
        // A new temp subdirectory per run lets the file keep the fixed name "wappen.png", which
        // the metadata label is expected to show.
        var logo = Path.Combine(Directory.CreateTempSubdirectory().FullName, "wappen.png");
        File.WriteAllBytes(logo, [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R', 0, 0, 0, 64, 0, 0, 0, 48, 8, 6, 0, 0, 0]);   // its header: 64 × 48 px
        // The path after "click Logo hochladen" answers the file picker that the click opens.
        var page = shell.Run([.. Shell.Login(), "click Btn_SystemEinstellungen", "click Branding", "click Logo hochladen", logo]);
        for (int i = 0; i < 20 && !page.Contains("LogoMetadataLabel: wappen.png"); i++, await Task.Delay(200))   // the file is read off the UI thread
            page = shell.Run("show");
        Assert.Contains("LogoMetadataLabel: wappen.png · image/png · 64 × 48 px", page);
        // Testing mail before any server is saved still records a test, with the missing host and
        // port as its result.
        page = shell.Run("click Mail", "click Mailverbindung testen");
        Assert.Contains("MailTestStateLabel: Letzter Test", page);
        Assert.Contains("SMTP-Server und -Port sind nicht hinterlegt.", page);
        // The fake server accepts SMTP connections on localhost:8021, so this test is expected to
        // reach it.
        page = shell.Run("type SmtpHostEntry localhost", "type SmtpPortEntry 8021", "type MailPasswordEntry geheim123", "click Speichern", "click Mailverbindung testen");
        Assert.Contains("StatusLabel: SMTP-Server localhost:8021 ist erreichbar.", page);
        Assert.Contains("PasswordStateLabel: Zugangsdaten vorhanden", page);
        Assert.Contains("MailPasswordEntry: \"\"", page);   // write-only: stored on the server, never shown again
        // The password sits in the server collection keyed by the credential endpoint's path,
        // under "value".
        Assert.Equal("geheim123", shell.Server.State.Collection("api/v1/platform/settings/mail/credential").Single()["value"]!.ToString());
        // Typed with a trailing slash, and the status echoes the address exactly as saved.
        page = shell.Run("click Plattform", "type PublicBaseUrlEntry https://localhost:8000/", "click Speichern", "click Plattformadresse testen");
        Assert.Contains("StatusLabel: https://localhost:8000/ antwortet", page);

        page = shell.Run("click Schließen");
        // After closing, the start page's logo image is loaded from a cache file named after the
        // asset key "organization_logo_primary".
        Assert.Contains("Image OrganizationLogoImage: " + Path.Combine(Microsoft.Maui.Storage.FileSystem.CacheDirectory, "branding_organization_logo_primary"), page);
        // The server keeps the uploaded bytes unchanged under the same asset key.
        Assert.Equal(File.ReadAllBytes(logo), shell.Server.State.BrandingAssets["organization_logo_primary"].Content);
    }

    // Remote operations: the monitoring and backup hosts are saved with their test (reachable or not) and read back;
    // installing on another machine is refused with its reason.
    [Fact]
    public async Task SavesAndTestsTheRemoteOperationsHosts()
    {
        await using var shell = await Shell.StartAsync();
        // The monitoring host on port 8011 is reachable on the fake server, and the test step
        // alone stores the endpoint together with its result.
        var page = shell.Run([.. Shell.Login(), "click Btn_SystemEinstellungen", "click Betrieb & Ausfallsicherheit", "type MonitoringHostEntry localhost",
            "type MonitoringPortEntry 8011", "type MonitoringUserEntry monitor", "type MonitoringEmailEntry leitstelle@example.org", "click Überwachung testen"]);
        Assert.Contains("StatusLabel: localhost:8011 ist erreichbar.", page);
        // Port 1 has no listener, so the backup test is expected to fail while the endpoint is
        // still stored.
        page = shell.Run("type BackupHostEntry localhost", "type BackupPortEntry 1", "type BackupUserEntry backup", "click Datensicherung testen");
        Assert.Contains("StatusLabel: localhost:1 ist nicht erreichbar", page);
        // Setting up on a remote machine is refused, and the status names the error code.
        Assert.Contains("StatusLabel: Einrichtung fehlgeschlagen: RemoteInstallationUnavailable", shell.Run("click Datensicherung einrichten"));

        // "Verwerfen" answers the dialog that closing the popup raises; the reopened popup then
        // shows what the server kept.
        page = shell.Run("click Schließen", "Verwerfen", "click Btn_SystemEinstellungen", "click Betrieb & Ausfallsicherheit");
        Assert.Contains("MonitoringUserEntry: \"monitor\"", page);
        // The e-mail entry comes back empty, with only a masked form of the stored address shown
        // next to it.
        Assert.Contains("MonitoringEmailEntry: \"\" (Konfiguriert: l***@example.org)", page);
        Assert.Contains("BackupPortEntry: \"1\"", page);
        // The endpoints are kept in order: monitoring with an empty error code and backup with
        // "Unreachable" from its failed test.
        Assert.Equal(["monitoring:", "backup:Unreachable"], shell.Server.State.Collection("api/v1/platform/operations/endpoints").Select(e => $"{e["role"]}:{e["lastErrorCode"]}"));
    }

    // Backup: refused without a reachable backup host; then two restore points of the server's data, listed, the newest verified.
    [Fact]
    public async Task BacksUpTheDataToRestorePointsAndVerifiesThem()
    {
        await using var shell = await Shell.StartAsync();
        // With no backup host stored, starting a backup fails with BackupNodeNotConfigured.
        var page = shell.Run([.. Shell.Login(), "click Btn_SystemEinstellungen", "click Betrieb & Ausfallsicherheit", "click Datensicherung starten"]);
        Assert.Contains("StatusLabel: Sicherung fehlgeschlagen: BackupNodeNotConfigured", page);
        // A stored but unreachable host (port 1) changes the failure to BackupNodeUnreachable.
        page = shell.Run("type BackupHostEntry localhost", "type BackupPortEntry 1", "type BackupUserEntry backup", "click Datensicherung testen", "click Datensicherung starten");
        Assert.Contains("StatusLabel: Sicherung fehlgeschlagen: BackupNodeUnreachable", page);
        // After a successful test on the reachable port, two starts in a row create the two
        // restore points counted below.
        page = shell.Run("type BackupPortEntry 8021", "click Datensicherung testen", "click Datensicherung starten", "click Datensicherung starten");
        Assert.Contains("StatusLabel: Off-host-Sicherung erfolgreich und remote bestätigt.", page);
        var points = shell.Server.State.Collection("api/v1/platform/operations/backup/restore-points");
        Assert.Equal(2, points.Count);
        // The list shows the first restore point's id and integrity status, each preceded by a
        // middle dot.
        Assert.Contains($"· {points[0]["backupId"]} · {points[0]["integrity"]}", shell.Run("click Restore-Punkte"));
        // "Schließen" closes the restore point list before the check runs.
        Assert.Contains("StatusLabel: Backup ist lesbar;", shell.Run("Schließen", "click Backup prüfen"));
    }

    // Retention: a negative duration is refused; a saved rule becomes the table's next version and is read back.
    [Fact]
    public async Task SavesARetentionRuleAsItsNextVersion()
    {
        await using var shell = await Shell.StartAsync();
        // The picker item text combines table, version number and state; version 0 is the rule
        // before any save.
        var page = shell.Run([.. Shell.Login(), "click Btn_SystemEinstellungen", "click Datenschutz & Zugriffsprüfung", "pick RetentionPolicyPicker einsatz · Version 0 · Pending",
            "type RetentionValueEntry -3", "click Aufbewahrung speichern"]);
        // -3 is refused, and the save does not go ahead, as the later picker text shows the
        // version only reaching 1.
        Assert.Contains("StatusLabel: Bitte eine gültige Aufbewahrungsdauer eingeben.", page);
        page = shell.Run("type RetentionValueEntry 10", "pick RetentionUnitPicker Years", "type RetentionSourceEntry FwG Paragraph 5", "click Aufbewahrung speichern");
        Assert.Contains("StatusLabel: Die neue Aufbewahrungsregelversion wurde gespeichert.", page);
        // A valid save yields version 1, and the picker switches to it with the saved values read
        // back.
        Assert.Contains("RetentionPolicyPicker: einsatz · Version 1 · Pending", page);
        Assert.Contains("RetentionValueEntry: \"10\"", page);
        Assert.Contains("RetentionUnitPicker: Years", page);
        Assert.Contains("RetentionSourceEntry: \"FwG Paragraph 5\"", page);
    }

    // Readiness: each gate follows what is stored (here the organisation's name); the licence gate stays blocked.
    [Fact]
    public async Task ReadinessGatesFollowTheStoredSettings()
    {
        await using var shell = await Shell.StartAsync();
        var page = shell.Run([.. Shell.Login(), "click Btn_SystemEinstellungen", "click Produktivsetzung"]);
        // Five gates block at the start; the licence gate stays among them throughout.
        Assert.Contains("ReadinessOverallLabel: Blocked · 5 Blocker", page);
        // Saving the organisation name and reopening the view reloads the gates, lowering the
        // count from 5 to 4.
        page = shell.Run("click Organisation", "type OrganizationNameEntry Feuerwehr Musterstadt", "click Speichern", "click Schließen", "click Btn_SystemEinstellungen", "click Produktivsetzung");
        Assert.Contains("ReadinessOverallLabel: Blocked · 4 Blocker", page);
        // Each gate renders as a name label followed directly by a state label, so the newline
        // ties the state to that gate.
        Assert.Contains("Label: Operations · Organisation\nLabel: Technisch bereit", page);
        Assert.Contains("Label: Operations · Lizenz\nLabel: Gesperrt", page);
    }

    // Readiness: a deferral turns the monitoring gate from blocker to "deferred"; an owner decision (refused without a role) is stored and read back.
    [Fact]
    public async Task ReadinessDeferralAndDecisionAreStored()
    {
        await using var shell = await Shell.StartAsync();
        // "yes" confirms the deferral; the comment typed first is stored with it.
        var page = shell.Run([.. Shell.Login(), "click Btn_SystemEinstellungen", "click Produktivsetzung", "type DeferralCommentEditor Überwachung folgt", "click Externe Überwachung: Zurückstellung bestätigen", "yes"]);
        // The count drops from 5 to 4 because the deferred monitoring gate no longer counts as a
        // blocker.
        Assert.Contains("ReadinessOverallLabel: Blocked · 4 Blocker", page);
        Assert.Contains("Label: Operations · Monitoring\nLabel: Bewusst zurückgestellt", page);
        // This collection's key starts with a slash, unlike the others, and it must be looked up
        // exactly so.
        Assert.Equal("Überwachung folgt", shell.Server.State.Collection("/api/v1/platform/operations/production-readiness/configuration")[0]["operationalDeferrals"]!["Monitoring"]!["comment"]!.ToString());
        page = shell.Run("click Regelwerksprüfung: Für Produktivsetzung freigeben");
        // Approving without an owner role is refused before any decision is stored.
        Assert.Contains("StatusLabel: Bitte zuerst die verantwortliche Stelle oder Funktion eintragen.", page);
        page = shell.Run("type DecisionOwnerRoleEntry Wehrleitung", "click Regelwerksprüfung: Für Produktivsetzung freigeben", "yes");
        Assert.Contains("Label: Fachlich freigegeben durch", page);
        var decision = Assert.Single(shell.Server.State.Collection("/api/v1/platform/operations/production-readiness/decisions"));
        // Comparing a tuple checks status and owner in one assertion.
        Assert.Equal(("OwnerApproved", "Wehrleitung"), (decision["status"]!.ToString(), decision["owner"]!.ToString()));
    }

    // The start page's documentation shows the view's document; help in a view without one says which file it expects.
    [Fact]
    public async Task DocumentationAndHelpShowTheirContent()
    {
        await using var shell = await Shell.StartAsync();
        // Documentation opens from the start page without logging in and shows the main view's
        // document.
        var page = shell.Run("click Btn_Dokumentation");
        Assert.Contains("LblTitel: Dokumentation – View_Main", page);
        Assert.Contains("WebView DocWebView: Startseite Die Startseite zeigt", page);

        // "click icon_no.png" leaves the documentation; help in the admin view then opens
        // documentation for View_Admin, which has no document.
        page = shell.Run(["click icon_no.png", .. Shell.Login(), "click BtnAdmin", "click btn_help"]);
        Assert.Contains("LblTitel: Dokumentation – View_Admin", page);
        Assert.Contains("FallbackLabel: Keine Dokumentation für die aktuelle View gefunden.", page);
        // Leaving again returns to a page that offers the documentation button.
        Assert.Contains("Btn_Dokumentation", shell.Run("click icon_no.png"));
    }

    // Two plans; an upload without a chosen plan is refused; two PDF versions of one plan, the second current;
    // the plan opened is the current version's PDF; activated, then archived.
    [Fact]
    public async Task UploadsBuildingPlanVersionsAndOpensThePlan()
    {
        await using var shell = await Shell.StartAsync();
        var pdf = Path.Combine(Directory.CreateTempSubdirectory().FullName, "schule.pdf");
        // A minimal PDF body is enough, because the opened copy is compared with it as text.
        File.WriteAllText(pdf, "%PDF-1.4\n%%EOF\n");
        // Uploading before a plan is chosen is refused with a message in the page.
        var page = shell.Run([.. Shell.Login(), "click BtnAdmin", "click Gebäudepläne", "click PDF hochladen"]);
        Assert.Contains("Label: Bitte zuerst einen Plan auswaehlen.", page);
        // The names answer the prompts of "Neuer Plan"; two uploads of the same file to the first
        // listed plan create V1 and V2.
        page = shell.Run("click Neuer Plan", "Schule Nord", "click Neuer Plan", "Rathaus", "select List 0",
            "click PDF hochladen", pdf, "click PDF hochladen", pdf, "click Plan aktivieren");
        Assert.Contains("Label: 2 Gebaeudeplaene geladen.", page);
        // The selected plan is active at V2, and the other plan, still without versions, shows
        // "V-".
        Assert.Contains("Label: Active | Feuerwehrplan | V2", page);
        Assert.Contains("Label: Draft | Feuerwehrplan | V-", page);
        var versions = shell.Server.State.Collection("api/v1/platform/building-plans/versions");
        // Only the later upload is current, and the earlier version stays stored as not current.
        Assert.Equal([false, true], versions.Select(v => (bool)v["isCurrent"]!));

        shell.Run("click PDF oeffnen");   // handed to the PDF viewer from the cache folder
        // The cache file name carries the plan id taken from the stored version.
        var opened = Path.Combine(Microsoft.Maui.Storage.FileSystem.CacheDirectory, $"admin-gebaeudeplan-{versions[1]["buildingPlanId"]}.pdf");
        Assert.Equal(File.ReadAllText(pdf), File.ReadAllText(opened));
        // Archiving keeps V2 as the plan's version and changes only its state.
        Assert.Contains("Label: Archived | Feuerwehrplan | V2", shell.Run("click Archivieren"));

        // The other plan: "Version aktivieren" after an upload activates the version just uploaded.
        page = shell.Run("select List 1", "click PDF hochladen", pdf, "select List 1", "click PDF hochladen", pdf, "click Version aktivieren");
        Assert.Contains("Label: Draft | Feuerwehrplan | V2", page);
        // Four versions in all, and for each plan only its second upload is current.
        Assert.Equal([false, true, false, true], shell.Server.State.Collection("api/v1/platform/building-plans/versions").Select(v => (bool)v["isCurrent"]!));
    }

    // Two telephony devices (sip_uri by default) created and named, the first made the active one, the second deleted
    // after its confirmation (a cancelled confirmation keeps it).
    [Fact]
    public async Task CreatesActivatesAndDeletesTelephonyDevices()
    {
        await using var shell = await Shell.StartAsync();
        // Only the first device gets an IP address; "Als aktiv nutzen" marks it active right after
        // saving.
        shell.Run([.. Shell.Login(), "click BtnAdmin", "click Telefon-Schnittstelle",
            "click Geraet anlegen", "type Name ELW Telefon", "type IP-Adresse 192.168.1.20", "click Speichern", "click Als aktiv nutzen"]);
        var page = shell.Run("click Geraet anlegen", "type Name Wache PBX", "click Speichern");
        // The picker text shows the active device with its adapter label, followed by all item
        // texts joined by " | ".
        Assert.Contains("Picker: Aktiv: ELW Telefon (SIP-URI)  items: Aktiv: ELW Telefon (SIP-URI) | Wache PBX (SIP-URI)", page);
        var devices = shell.Server.State.Collection("telefonie/devices");
        // The second device has an empty IP, the default adapter key "sip_uri", and is not active.
        Assert.Equal(["ELW Telefon:192.168.1.20:sip_uri:true", "Wache PBX::sip_uri:false"],
            devices.Select(d => $"{d["name"]}:{d["ip_adresse"]}:{d["adapter_key"]}:{d["ist_aktiv"]}"));

        // "Abbrechen" cancels the delete confirmation, so both devices remain.
        shell.Run("click Loeschen", "Abbrechen");
        Assert.Equal(2, devices.Count);
        // Confirming deletes the device that was saved last, leaving only the active one.
        page = shell.Run("click Loeschen", "Loeschen");
        Assert.Equal("ELW Telefon", Assert.Single(devices)["name"]!.ToString());
        Assert.Contains("items: Aktiv: ELW Telefon (SIP-URI)", page);
        Assert.DoesNotContain("Wache PBX", page);
    }

    // Phone directory: two areas, a record refused without a chosen area, two records created, one changed, one deleted
    // after its confirmation; an area renamed and one deleted.
    [Fact]
    public async Task KeepsPhoneDirectoryAreasAndContacts()
    {
        await using var shell = await Shell.StartAsync();
        // Creating a record before an area is chosen is refused with a message.
        var page = shell.Run([.. Shell.Login(), "click BtnAdmin", "click Rote Seiten", "click Datensatz anlegen"]);
        Assert.Contains("Bitte zuerst einen Bereich auswaehlen.", page);
        // Areas are chosen by their list label, including its "-  " prefix; the final state shows
        // that the edited row is the one with the work phone and that the other one was deleted.
        page = shell.Run("OK", "click Bereich anlegen", "type Bereichsname Behoerden", "click Speichern",
            "click Bereich anlegen", "type Bereichsname Abschleppdienste", "click Speichern", "click -  Behoerden",
            "click Datensatz anlegen", "type Vorname * Max", "type Nachname * Mustermann", "type Telefon Arbeit 0511 1234", "click Speichern",
            "click Datensatz anlegen", "type Vorname * Erika", "type Nachname * Muster", "click Speichern",
            "select List 1", "click Bearbeiten", "type Telefon Arbeit 0511 9999", "click Speichern", "select List 0", "click Loeschen", "Loeschen", "click Aktualisieren");
        // The area label carries its record count in parentheses, here 1 after the delete.
        Assert.Contains("Label: -  Behoerden (1)", page);
        var kontakt = Assert.Single(shell.Server.State.Collection("rote-seiten/kontakte"));
        Assert.Equal("Mustermann:0511 9999", $"{kontakt["nachname"]}:{kontakt["telefon_arbeit"]}");

        // Clicking an area opens a choice; "Bearbeiten" then takes the new name.
        page = shell.Run("click Bereich anlegen", "click Abschleppdienste", "Bearbeiten", "Abschleppen");
        Assert.Contains("Label: -  Abschleppen", page);
        // The first "Löschen" chooses deletion and the second confirms it.
        page = shell.Run("click Bereich anlegen", "click Abschleppen", "Löschen", "Löschen");
        Assert.DoesNotContain("Abschleppen", page);
        var bereich = Assert.Single(shell.Server.State.Collection("rote-seiten/bereiche"));
        // The remaining area keeps its level 1.
        Assert.Equal("Behoerden:1", $"{bereich["name"]}:{bereich["ebene"]}");
    }

    // Database cleanup: a table is cleared only with its exact name typed (a wrong one is refused), the full reset only
    // after its preview and FIREDB RESET; both are audited with their reason, the local units (baseline) stay.
    [Fact]
    public async Task CleansUpTheDatabaseOnlyWithItsConfirmation()
    {
        await using var shell = await Shell.StartAsync();
        var state = shell.Server.State;
        // Two operations, one duty and one local unit are seeded; the local unit is baseline data
        // that must survive the reset.
        state.Collection("einsatz").AddRange([new() { ["einsatz_id"] = "e1", ["stichwort"] = "B2" }, new() { ["einsatz_id"] = "e2", ["stichwort"] = "TH1" }]);
        state.Collection("dienst").Add(new() { ["dienst_id"] = "d1", ["thema"] = "Knoten" });
        state.Collection("ortswehr").Add(new() { ["ortswehr_id"] = 1, ["ortswehr_name"] = "Nord" });
        // The search narrows the table list, and the first match is opened with its records.
        var page = shell.Run([.. Shell.Login(), "click BtnAdmin", "click Datenbankbereinigung", "type TableSearch einsatz", "select TablesList 0"]);
        Assert.Contains("Label: TH1", page);
        Assert.Contains("StatusLabel: 2 von 2 Datensätzen angezeigt.", page);

        // The reason "Altdaten" is accepted, but "einsätze" is not the exact table name, so the
        // confirmation fails and nothing is deleted.
        Assert.Contains("Bestätigung stimmt nicht überein.", shell.Run("click Tabelle leeren", "Altdaten", "einsätze"));
        Assert.Equal(2, state.Collection("einsatz").Count);
        // The exact name "einsatz" clears both records, and the result reports how many were
        // affected.
        Assert.Contains("Betroffene Datensätze: 2", shell.Run("OK", "click Tabelle leeren", "Altdaten", "einsatz"));
        Assert.Empty(state.Collection("einsatz"));

        // The preview counts only the duty record, because the operations table is already empty
        // and the local units are excluded.
        Assert.Contains("Geplant: 1 Datensätze in 1 Tabellen.", shell.Run("OK", "click Vollständiger Reset", "Neuinstallation"));
        // "RESET" alone does not match the required phrase, so the reset does not run.
        Assert.Contains("Bestätigung stimmt nicht überein.", shell.Run("Bestätigung eingeben", "RESET"));
        Assert.Single(state.Collection("dienst"));
        Assert.Contains("Betroffene Datensätze: 1", shell.Run("OK", "click Vollständiger Reset", "Neuinstallation", "Bestätigung eingeben", "FIREDB RESET"));
        Assert.Empty(state.Collection("dienst"));
        Assert.Single(state.Collection("ortswehr"));
        // Both operations are audited in order, each with the reason given at its confirmation.
        Assert.Equal(["clear-table:Altdaten", "full-reset:Neuinstallation"],
            state.Collection("api/v1/admin/database-reset/audit").Select(a => $"{a["operation"]}:{a["reason"]}"));
    }

    /// <summary>
    /// Logging in and then clicking the quit button ends the app's host, which `Ended` records.
    /// </summary>
    [Fact]
    public async Task QuitsTheProgram()
    {
        await using var shell = await Shell.StartAsync();
        shell.Run(Shell.Login());
        shell.Run("click App_Beenden");
        Assert.True(shell.Host.Ended);
    }

    // A table exported as XLSX and imported again: the rows changed since are updated, the deleted one inserted anew;
    // an import without a chosen table and one of a file that is no workbook are refused.
    [Fact]
    public async Task ExportsATableAsXlsxAndImportsItAgain()
    {
        await using var shell = await Shell.StartAsync();
        var areas = shell.Server.State.Collection("rote-seiten/bereiche");
        // Two areas are seeded with fixed ids so that the import can match rows by id.
        areas.AddRange([new() { ["bereich_id"] = "b1", ["name"] = "Behoerden", ["ebene"] = 1 }, new() { ["bereich_id"] = "b2", ["name"] = "Abschleppdienste", ["ebene"] = 1 }]);
        // Importing before a table is picked is refused.
        var page = shell.Run([.. Shell.Login(), "click BtnAdmin", "click Export / Import", "click Importieren (XLSX → DB)"]);
        Assert.Contains("Bitte zuerst eine Tabelle im Picker wählen.", page);
        // "OK" dismisses the dialog after the export; the saved file's path appears in the status
        // label.
        page = shell.Run("OK", "pick TablesPicker rote-seiten/bereiche", "click BtnExport", "OK");
        // Takes the single status line and cuts the path after its fixed prefix, trimming
        // whitespace.
        var file = page.Split('\n').Single(l => l.StartsWith("Label LblStatus: Gespeichert: "))["Label LblStatus: Gespeichert: ".Length..].Trim();

        // After the export, one row is deleted and the other renamed, so the file now differs from
        // the server on both.
        areas.RemoveAt(1);
        areas[0]["name"] = "Ämter";
        page = shell.Run("click Importieren (XLSX → DB)", file);
        Assert.Contains("Tabelle: rote-seiten/bereiche", page);
        Assert.Contains("Inserted: 1", page);
        // "Updated:" is followed by two spaces in the result text.
        Assert.Contains("Updated:  1", page);
        // The import restores the exported name and re-inserts the deleted row, in id order.
        Assert.Equal(["b1:Behoerden:1", "b2:Abschleppdienste:1"], areas.Select(a => $"{a["bereich_id"]}:{a["name"]}:{a["ebene"]}"));

        var notAWorkbook = Path.Combine(Directory.CreateTempSubdirectory().FullName, "liste.xlsx");
        // A text file with the .xlsx extension is not a workbook and is refused by its content.
        File.WriteAllText(notAWorkbook, "Name;Ebene");
        Assert.Contains("Die Datei ist keine lesbare XLSX-Arbeitsmappe.", shell.Run("OK", "click Importieren (XLSX → DB)", notAWorkbook));
        // The refused import leaves both rows in place.
        Assert.Equal(2, areas.Count);
    }
}
