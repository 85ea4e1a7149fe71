using System.Net.Http.Json;
using System.Text.Json.Nodes;
using FireDB.Server;
using Xunit;

namespace FireDB.Tests;

/// <summary>The incident-command module (FELIS), opened by the logo on the start page's incident card.</summary>
public class ShellIncidentCommandTests
{
    /// <summary>Starts with two incidents, two vehicles and the given tactical signs on the server, logs in and opens FELIS.</summary>
    private static async Task<Shell> OpenFelisAsync(params JsonObject[] signs)
    {
        var shell = await Shell.StartAsync();
        foreach (var (nummer, art, tag) in new[] { ("E-1", "Brand", "2026-12-13"), ("E-2", "THL", "2026-12-12") })
            Collections.Create(shell.Server.State, Collections.Info("einsatz"), new JsonObject
            {
                ["einsatznummer"] = nummer, ["einsatzschadenart"] = art, ["einsatzstartdatum"] = tag + "T00:00:00", ["einsatzstrasse"] = "Hauptstr. 1", ["einsatzort"] = "Musterstadt",
            });
        foreach (var (id, typ, kennung) in new[] { ("f1", "HLF", "1-46-1"), ("f2", "TLF", "1-23-1") })
            Collections.Create(shell.Server.State, Collections.Info("fahrzeug"), new JsonObject
            {
                ["fahrzeug_id"] = id, ["fahrzeug_typ"] = typ, ["fahrzeug_kennung"] = kennung, ["fahrzeug_aktiv"] = true,
            });
        Add(shell, "taktikzeichen", signs);
        shell.Run([.. Shell.Login(), "click felis_logo_final.png"]);
        return shell;
    }

    private static JsonObject Record(Shell shell, string nummer)
    {
        lock (shell.Server.State.Gate)
            return (JsonObject)shell.Server.State.Collection("felis/einsatz").Single(o => (string?)o["einsatznummer"] == nummer).DeepClone();
    }

    private static string[] Journal(Shell shell, string nummer)
    {
        lock (shell.Server.State.Gate)
            return [.. shell.Server.State.Collection("felis/journal").Where(o => (string?)o["einsatznummer"] == nummer).Select(o => (string)o["message"]!)];
    }

    // Incidents: the list holds both, newest first; opening one creates its FELIS record from the
    // row, what is typed is saved by itself (also when another incident is opened at once); completing
    // is refused while a vehicle is bound, then done.
    [Fact]
    public async Task IncidentIsListedOpenedAutosavedAndCompleted()
    {
        await using var shell = await OpenFelisAsync();
        var page = shell.Run("show");
        Assert.Contains("Label: E-1 00:00 Brand", page);
        Assert.Contains("Label: E-2 00:00 THL", page);
        page = shell.Run("select CvEinsaetze 1");
        Assert.Contains("Label: Einsatz: E-2", page);
        page = shell.Run("type Lage Baum auf Fahrbahn", "select CvEinsaetze 0");
        Assert.Equal("Baum auf Fahrbahn", (string?)Record(shell, "E-2")["einsatzlage"]);
        Assert.Contains("FELIS geladen: E-1", page);
        Assert.Contains("Entry: \"Brand\" (Schadenart)", page);
        shell.Run("type Einsatzleiter Meier", "type Lage Feuer im EG");
        Assert.Contains("Auto gespeichert: E-1", shell.Until("Auto gespeichert"));
        // On a slow machine the first field's save can end before the second is typed; the second's save follows it.
        for (var until = DateTime.UtcNow.AddSeconds(15); (string?)Record(shell, "E-1")["einsatzlage"] != "Feuer im EG" && DateTime.UtcNow < until; Thread.Sleep(300)) { }
        Assert.Equal("Feuer im EG", (string?)Record(shell, "E-1")["einsatzlage"]);
        Assert.Equal("Meier", (string?)Record(shell, "E-1")["einsatzleiter"]);

        page = shell.Run("select CvFahrzeuge 1", "click 3", "click Einsatz abschließen");
        Assert.Contains("Nicht möglich: Es sind noch Fahrzeuge gebunden.", page);
        page = shell.Run("OK", "select CvFahrzeuge 1", "click 1", "click Einsatz abschließen");
        Assert.Contains("Label: Einsatz abgeschlossen.", page);
        Assert.Equal("abgeschlossen", (string?)Record(shell, "E-1")["status"]);
        Assert.Equal(true, (bool?)Record(shell, "E-1")["action_c_completed"]);
        Assert.Equal("Einsatz abgeschlossen.", Journal(shell, "E-1")[^1]);
    }

    // Vehicles: status 3 binds the vehicle to the open incident, a jump to 2 is refused with the
    // code's toast, 4 is taken and then only 1, which releases it; the other vehicle stays bound.
    [Fact]
    public async Task VehicleStatusFollowsTheFmsRulesAndBindsAndReleases()
    {
        await using var shell = await OpenFelisAsync();
        var page = shell.Run("select CvEinsaetze 0", "select CvFahrzeuge 1", "click 3", "select CvFahrzeuge 0", "click 3");
        Assert.Contains("List CvEinsatzFahrzeuge: 2 items", page);
        Assert.Contains("Label: 1-46-1 HLF FMS 3", page);
        Assert.Contains("Status 2 ist erst nach Status 1 zulässig.", shell.Run("select CvFahrzeuge 1", "click 2"));
        Assert.Contains("Aus Status 4 ist nur Status 1 zulässig.", shell.Run("OK", "click 4", "select CvFahrzeuge 1", "click 3"));
        page = shell.Run("OK", "click 1");
        Assert.Contains("List CvEinsatzFahrzeuge: 1 items", page);
        Assert.Contains("Label: 1-46-1 HLF FMS 1", page);
        Assert.Contains("Label: 1-23-1 TLF FMS 3", page);
        Assert.Equal(true, (bool?)Record(shell, "E-1")["action_b_status4_seen"]);
        Assert.Contains("HLF 1-46-1 Status 1", Journal(shell, "E-1"));
        Assert.Contains("List CvEinsatzFahrzeuge: 1 items", shell.Run("select CvEinsaetze 1", "select CvEinsaetze 0"));   // read back from the server
    }

    // Journal: a note, the ELW crew (refused without its Maschinist) and a feedback (refused when
    // empty) are written by the server into the journal, listed by time with the feedback marked,
    // and exported as a PDF file that holds them.
    [Fact]
    public async Task JournalTakesNotesElwAndFeedbackAndIsExportedAsPdf()
    {
        await using var shell = await OpenFelisAsync();
        shell.Run("select CvEinsaetze 0", "click Notiz", "type EditorManualJournal Lagemeldung 1", "click Notiz speichern");
        Assert.Contains("ELW Maschinist fehlt.", shell.Run("click ELW", "type Führungsassistent Meier", "click ELW speichern"));
        shell.Run("OK", "type Maschinist Schulz", "type Funker Kurz", "click ELW speichern");
        Assert.Contains("Rückmeldung ist leer.", shell.Run("click Rückmeldung", "click Rückmeldung speichern"));
        var page = shell.Run("OK", "type EditorRueckmeldung Feuer aus", "click Rückmeldung speichern", "click Journal");
        Assert.Contains("Label: 4 Einträge.", page);
        string[] written = ["Einsatz in FELIS angelegt.", "Lagemeldung 1", "ELW-Besatzung: Führungsassistent Meier, Maschinist Schulz, Funker Kurz, Melder -, Standort -", "RÜCKMELDUNG: Feuer aus"];
        Assert.Equal(written, Journal(shell, "E-1"));
        Assert.True(page.IndexOf("Lagemeldung 1") < page.IndexOf("ELW-Besatzung") && page.IndexOf("ELW-Besatzung") < page.IndexOf("Label: 🚩 RÜCKMELDUNG: Feuer aus"));

        var lines = shell.Run("click PDF exportieren").Split('\n').Select(l => l.Trim()).ToList();
        var pdf = File.ReadAllText(lines[lines.IndexOf("PDF gespeichert:") + 1], System.Text.Encoding.Latin1);
        File.Delete(lines[lines.IndexOf("PDF gespeichert:") + 1]);
        Assert.StartsWith("%PDF", pdf);
        Assert.All(written, w => Assert.Contains(w, pdf));
        Assert.Contains("Label: PDF exportiert.", shell.Run("OK"));
    }

    // Vehicle card: a bound vehicle's crew is entered (a strength that is no number is refused),
    // saved on the server, written into the journal and read back when the incident is opened again.
    [Fact]
    public async Task BoundVehicleCrewIsSavedAndReadBack()
    {
        await using var shell = await OpenFelisAsync();
        shell.Run("select CvEinsaetze 0", "select CvFahrzeuge 1", "click 3", "select CvEinsatzFahrzeuge 0", "type Fahrzeugführer Meier", "type Stärke sechs");
        Assert.Contains("Stärke ist keine Zahl.", shell.Run("click Karte speichern"));
        shell.Run("OK", "type Stärke 6", "type PA-Träger 2", "click Karte speichern");
        lock (shell.Server.State.Gate)
            Assert.Equal("f1|Meier|6|2", string.Join("|", new[] { "fahrzeug_id", "fahrzeugfuehrer", "staerke", "pa_traeger" }.Select(f => shell.Server.State.Collection("felis/fahrzeug_details").Single()[f]!.ToString())));
        Assert.Contains("Fahrzeug 1-46-1: Fahrzeugführer=Meier, Stärke=6, PA=2, Einsatzabschnitt=", Journal(shell, "E-1"));
        Assert.Contains("Label: 1-46-1 HLF FMS 3 Meier", shell.Run("select CvEinsaetze 1", "select CvEinsaetze 0"));
    }

    // Rote Seiten: the areas and their contacts are listed, an area's contacts shown when tapped, the
    // search finds a contact by any field; dialling is refused while no phone is configured, then
    // goes through the default adapter (SIP URI) with the number normalized.
    [Fact]
    public async Task PhoneDirectoryIsSearchedAndANumberDialled()
    {
        await using var shell = await OpenFelisAsync();
        Add(shell, "rote-seiten/bereiche", new() { ["name"] = "Behoerden", ["ebene"] = 1, ["sortierung"] = 1 }, new() { ["name"] = "Versorger", ["ebene"] = 1, ["sortierung"] = 2 });
        var ids = shell.Server.State.Collection("rote-seiten/bereiche").Select(b => (string)b["bereich_id"]!).ToArray();
        Add(shell, "rote-seiten/kontakte", new() { ["bereich_id"] = ids[0], ["vorname"] = "Anna", ["nachname"] = "Meier", ["funktion"] = "Ordnungsamt", ["telefon_arbeit"] = "030 1234" },
            new() { ["bereich_id"] = ids[1], ["vorname"] = "Bernd", ["nachname"] = "Kraft", ["organisation_firma"] = "Stadtwerke", ["mobil_arbeit"] = "0171 999" });
        var page = shell.Run("select CvEinsaetze 0", "click Rote Seiten");
        Assert.Contains("Label: Anna Meier", page);
        page = shell.Run("click -  Versorger (1)");
        Assert.Contains("Label: Bereich: Versorger", page);
        Assert.DoesNotContain("Anna Meier", page);
        page = shell.Run("type Suche ab 3 Zeichen: Name, Funktion, Organisation, Kontakt... ordnungs", "select List 0");
        Assert.Contains("Label: Telefon Arbeit: 030 1234", page);
        Assert.Contains("Label: Keine aktive Telefon-Schnittstelle konfiguriert.", shell.Run("click call_icon.png #1"));
        Add(shell, "telefonie/devices", new JsonObject { ["name"] = "Wache", ["adapter_key"] = "sip_uri", ["ist_aktiv"] = true });
        Assert.Contains("Nummer: +49301234 ueber Wache", shell.Run("click call_icon.png #1"));
    }

    // Recordings: with no incident open there are none to show; the open incident's recordings,
    // uploaded by the mobile side, are listed newest first, a photo previewed and opened.
    [Fact]
    public async Task RecordingsOfTheIncidentAreListedPreviewedAndOpened()
    {
        await using var shell = await OpenFelisAsync();
        var mobile = new FireDB.Client.Api.MediaApiClient(new HttpClient { BaseAddress = new Uri(Shell.ServerAddress) });
        foreach (var (type, name, minute) in new[] { (FireDB.Shared.Enums.FirstGlimpseMediaType.Photo, "lage.png", 0), (FireDB.Shared.Enums.FirstGlimpseMediaType.Audio, "funk.wav", 5) })
            await mobile.UploadAsync(new FireDB.Shared.DTOs.Media.FirstGlimpseMediaMetadataDto
            {
                ClientId = "first-glimpse", ClientMediaId = name, Einsatznummer = "E-1", MediaType = type, OriginalFilename = name,
                ContentType = name.EndsWith("png") ? "image/png" : "audio/wav", CapturedAtUtc = new DateTimeOffset(2026, 12, 13, 10, minute, 0, TimeSpan.Zero),
            }, new MemoryStream(System.Text.Encoding.UTF8.GetBytes("Inhalt " + name)));
        Assert.Contains("Label: Kein aktiver Einsatz vorhanden.", shell.Run("click Aufnahmen"));
        var page = shell.Run("click Schliessen", "select CvEinsaetze 0", "click Aufnahmen");
        Assert.Contains("Label: 2 Aufnahmen gefunden.", page);
        Assert.True(page.IndexOf("funk.wav") < page.IndexOf("lage.png"));
        Assert.Contains("Label: Medium kann ueber Oeffnen gestartet werden.", shell.Run("select List 0"));
        Assert.Contains("Label: Bild geladen.", shell.Run("select List 1"));
        page = shell.Run("click Oeffnen");
        Assert.Contains("Label: Datei geoeffnet.", page);
        Assert.Equal("Inhalt lage.png", File.ReadAllText(Fetched("felis-aufnahme-*-lage.png")));
    }

    // Building plans: listed and found by search; opening one before any is chosen is refused; the
    // chosen plan's PDF is fetched, the in-app viewer is unavailable off Windows, so it opens externally.
    [Fact]
    public async Task BuildingPlansAreFoundAndOpenedExternally()
    {
        await using var shell = await OpenFelisAsync();
        var plans = new FireDB.Client.Api.BuildingPlansApiClient(new HttpClient { BaseAddress = new Uri(Shell.ServerAddress) });
        foreach (var (title, street) in new[] { ("Schule Nord", "Schulweg"), ("Halle Sued", "Hallenweg") })
        {
            var plan = await plans.CreateAsync(new FireDB.Shared.DTOs.BuildingPlans.BuildingPlanCreateDto { Title = title, Street = street, City = "Musterstadt" });
            await plans.UploadVersionAsync(plan.BuildingPlanId, new MemoryStream(System.Text.Encoding.ASCII.GetBytes("%PDF-1.4 " + title)), title + ".pdf");
        }
        var page = shell.Run("select CvEinsaetze 0", "click Gebäudepläne");
        Assert.Contains("Label: 2 Gebaeudeplaene gefunden.", page);
        Assert.Contains("Label: Kein Plan geoeffnet.", shell.Run("click Extern"));
        page = shell.Run("type Gebaeudeplan suchen Schule", "click Gebaeudeplan suchen");
        Assert.Contains("Label: 1 Gebaeudeplan gefunden.", page);
        Assert.Contains("Label: Schulweg, Musterstadt", page);
        Assert.Contains("Label: PDF konnte nicht geoeffnet werden.", shell.Run("select List 0"));
        shell.Run("click Extern");
        Assert.Equal("%PDF-1.4 Schule Nord", File.ReadAllText(Fetched("felis-gebaeudeplan-*.pdf")));
    }

    // Sections: two are created, each given one of the incident's bound vehicles (a third has none
    // left), a leader found by search and a radio channel; saved, changed and saved again, and the
    // bound vehicles show their section.
    [Fact]
    public async Task SectionsAreCreatedGivenUnitsAndChanged()
    {
        await using var shell = await OpenFelisAsync();
        shell.Run("select CvEinsaetze 0", "select CvFahrzeuge 1", "click 3", "select CvFahrzeuge 0", "click 3", "click Einsatzabschnitte");
        shell.Run("click Einsatzabschnitt hinzufügen", "Nord", "click + Fahrzeug", "1-46-1 HLF", "click Leiter wählen", "adm", "admin", "click Funkkanal", "K 2");
        shell.Run("click Einsatzabschnitt hinzufügen", "Sued", "click + Fahrzeug#2", "1-23-1 TLF");
        Assert.Contains("Keine freien Fahrzeuge.", shell.Run("click + Fahrzeug#2"));
        Assert.Contains("Overlay gespeichert.", shell.Run("OK", "click Overlay speichern"));
        var page = shell.Run("OK");
        Assert.Contains("Label: Einsatz E-1 | Version 1 | Leitung: -", page);
        Assert.Contains("Label: Leitung: admin", page);
        shell.Run("click Funkkanal#2", "K 3", "click Overlay speichern", "OK");
        JsonObject board;
        lock (shell.Server.State.Gate) board = (JsonObject)shell.Server.State.Collection("felis/sections").Single().DeepClone();
        Assert.Equal(2, (int)board["version"]!);
        Assert.Equal(["Nord|K 2|f1", "Sued|K 3|f2"], board["sections"]!.AsArray().Select(x => $"{x!["name"]}|{x["radio_channel"]}|{x["vehicle_ids"]![0]}"));
        page = shell.Run("click Schließen", "select CvEinsaetze 1", "select CvEinsaetze 0");
        Assert.Contains("Label: 1-46-1 HLF FMS 3  Nord", page);
        Assert.Contains("Label: 1-23-1 TLF FMS 3  Sued", page);
    }

    // Messages: the FELIS instance is registered, a message goes to one FireBuddy device (refused
    // without a recipient) and one to all with a photo; an incoming message is acknowledged with a reply.
    [Fact]
    public async Task MessagesAreSentAndAcknowledged()
    {
        await using var shell = await OpenFelisAsync();
        foreach (var (device, vehicle) in new[] { ("FB-1", "f1"), ("FB-2", "f2") })
            Add(shell, "api/v1/mobile/firebuddy/device/pending", new JsonObject { ["deviceId"] = device, ["status"] = "assigned", ["fahrzeugId"] = vehicle });
        shell.Run("select CvEinsaetze 0", "click Nachrichten");
        shell.Run("click FELIS registrieren", "ELW 1");
        Assert.Contains("Bitte Empfaenger auswaehlen.", shell.Run("type Nachricht eingeben Lage melden", "click Senden"));
        Assert.Contains("Label: Lage melden", shell.Run("pick Picker 1-46-1 (FB-1)", "click Senden"));
        var photo = Path.Combine(Directory.CreateTempSubdirectory().FullName, "lage.jpg");
        File.WriteAllBytes(photo, [0xFF, 0xD8, 0xFF, 0xD9]);
        Assert.Contains("lage.jpg", shell.Run("click Foto auswaehlen", photo));
        var page = shell.Run("type Nachricht eingeben Wasser marsch", "click Senden an Alle");
        Assert.Contains("Label: 2 Nachrichten geladen.", page);
        Assert.Contains("Label: Wasser marsch", page);
        JsonObject[] sent;
        lock (shell.Server.State.Gate) sent = [.. shell.Server.State.Collection("platform/messages").Select(m => (JsonObject)m.DeepClone())];
        Assert.Equal(["Lage melden|ELW 1|firebuddy:FB-1", "Wasser marsch|ELW 1|firebuddy:FB-2,firebuddy:FB-1"],
            sent.Select(m => $"{m["bodyText"]}|{m["senderDisplayName"]}|{string.Join(",", m["recipients"]!.AsArray().Select(x => (string?)x!["recipientParticipantId"]))}"));

        Assert.Equal("lage.jpg|4", $"{sent[1]["attachments"]![0]!["originalFilename"]}|{sent[1]["attachments"]![0]!["sizeBytes"]}");
        var felis = (string)sent[0]["senderParticipantId"]!;
        using var fireBuddy = new HttpClient { BaseAddress = new Uri(Shell.ServerAddress) };   // the FireBuddy device FB-1 answers FELIS
        fireBuddy.DefaultRequestHeaders.Add("X-FireBuddy-Device-Id", "FB-1");
        (await fireBuddy.PostAsJsonAsync("api/v1/platform/messaging/messages", new { einsatznummer = "E-1", bodyText = "Brauchen Wasser", recipientIds = new[] { felis } })).EnsureSuccessStatusCode();
        page = shell.Run("click Aktualisieren");   // unread: it opens by itself
        Assert.Contains("== ALERT: Neue Nachricht\n  1-46-1 (FB-1)", page);
        Assert.Contains("Brauchen Wasser", page);
        Assert.Contains("Label: Brauchen Wasser", shell.Run("Weiter", "Verstanden und Antworten", "Komme sofort"));
        lock (shell.Server.State.Gate)
        {
            var receipt = shell.Server.State.Collection("platform/messages").Single(m => (string?)m["bodyText"] == "Brauchen Wasser")["recipients"]![0]!;
            Assert.Equal("acknowledgedWithReply|Komme sofort", $"{receipt["deliveryStatus"]}|{receipt["replyText"]}");
        }
    }

    // Tactical map: the DV 102 tools are the stored signs with their PNG and no vehicle; the incident's
    // stored overlays are not reported as loaded while no map can show them (no map page runs here) and
    // are cleared; the snapshot is refused with no incident open, then by the
    // server (no renderer here), each with its reason.
    [Fact]
    public async Task TacticalMapListsTheSignsLoadsAndClearsOverlaysAndShowsTheRefusedSnapshot()
    {
        await using var shell = await OpenFelisAsync(new JsonObject { ["name"] = "Gruppe FW", ["png_url"] = "/static/taktikzeichen/g.png" }, new JsonObject { ["name"] = "Ohne Bild" },
            new JsonObject { ["name"] = "HLF 1", ["png_url"] = "/static/taktikzeichen/h.png", ["fahrzeug_id"] = "f1" });
        Assert.Contains("Kein Einsatz geöffnet.", shell.Run("click Snapshot"));
        shell.Run("OK", "select CvEinsaetze 0");
        lock (shell.Server.State.Gate)
            shell.Server.State.Collection("felis/einsatz").Single(o => (string?)o["einsatznummer"] == "E-1")["map_overlays"] = new JsonArray(
                new JsonObject { ["id"] = "o1", ["kind"] = "icon", ["lat"] = 52.52, ["lon"] = 13.40, ["iconKey"] = "/static/taktikzeichen/g.png" },
                new JsonObject { ["id"] = "o2", ["kind"] = "text", ["lat"] = 52.53, ["lon"] = 13.41, ["text"] = "Wasser" });
        Assert.Contains("List CvMapTools: 1 items\n  [0]\n    Label: Gruppe FW\n", shell.Run("click Karte öffnen", "click DV 102"));
        Assert.Contains("Label LblOverlayStatus: Karte nicht bereit", shell.Run("click Overlays laden"));
        Assert.Contains("Label LblOverlayStatus: Overlays gelöscht", shell.Run("click Overlays löschen"));
        Assert.Empty(Record(shell, "E-1")["map_overlays"]!.AsArray());
        Assert.Contains("Snapshot-Render fehlgeschlagen: 503 ServiceUnavailable: Kein Karten-Renderer auf diesem Server", shell.Run("click Snapshot"));
    }

    /// <summary>The file the view fetched last into the app's cache (the host's cache folder stays the first test's).</summary>
    private static string Fetched(string pattern) =>
        new DirectoryInfo(Microsoft.Maui.Storage.FileSystem.CacheDirectory).GetFiles(pattern).OrderBy(f => f.LastWriteTimeUtc).Last().FullName;

    private static void Add(Shell shell, string route, params JsonObject[] items)
    {
        foreach (var item in items) Collections.Create(shell.Server.State, Collections.Info(route), item);
    }
}
