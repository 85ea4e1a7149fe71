/*
 * End-to-end tests that script the shell through text commands passed to Shell.Run, against a test
 * server started per test, and check both the rendered page text and the server's in-memory State.
 * Each Run call continues from the screen the previous one left, so the order of commands matters;
 * "OK", "Ja" and similar entries answer the dialog that is open at that point. Some tests seed
 * members and groups straight into server collections before the first UI step. The tests cover
 * direct and group messages with read receipts, the mail inbox from settings to import, press
 * reports, and uploaded incident media.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace FireDB.Tests;

/// <summary>Messages (hub tile Nachrichten), the e-mail inbox, press reports and incident media.</summary>
public class ShellCommunicationTests
{
    /// <summary>
    /// Both GUIDs are created once when the class loads and are shared by every test; that works
    /// because each test starts its own shell and seeds the IDs again.
    /// </summary>
    private static readonly string Max = Guid.NewGuid().ToString("D"), Erika = Guid.NewGuid().ToString("D");
    /// <summary>
    /// Navigation from the hub to the messages page; tests splice it in after a login.
    /// </summary>
    private static readonly string[] OpenMessages = ["click BtnMitgliederverwaltung", "click Mv_Nachrichten"];

    /// <summary>Two members who can log in (max, erika; password pw) and the member group Atemschutz of both.</summary>
    private static async Task<Shell> StartWithMembersAsync()
    {
        var shell = await Shell.StartAsync();
        // The server reads the same State object, so the seed is written while holding its Gate.
        lock (shell.Server.State.Gate)
        {
            // Both members get the password "pw" and the surname Muster, which is why the pickers
            // offer "Max Muster".
            foreach (var (id, user, first) in new[] { (Max, "max", "Max"), (Erika, "erika", "Erika") })
                shell.Server.State.Collection("mitglied-quavivel").Add(new JsonObject
                {
                    ["mitglied_id"] = id, ["APP_USERNAME"] = user, ["APP_PASSWORT"] = "pw", ["VORNAME"] = first, ["NACHNAME"] = "Muster",
                });
            // The group lists both member IDs, so a group send reaches two recipients; the second
            // test changes this group through index 0.
            shell.Server.State.Collection("mitglied_gruppen").Add(new JsonObject
            {
                ["gruppe_id"] = "1", ["name"] = "Atemschutz", ["mitglied_ids"] = new JsonArray(Max, Erika),
            });
        }
        return shell;
    }

    // Job 1: the admin writes to Max and to the group Atemschutz (an empty text is refused first);
    // Max finds both as toast and in the inbox and reads one; the admin sees Max's read receipt.
    [Fact]
    public async Task MessageToAMemberAndToAGroupIsReadByTheRecipientAndTheSenderSeesTheReceipt()
    {
        await using var shell = await StartWithMembersAsync();
        // The send has a recipient and a subject but no body, so it is refused before any message
        // is stored.
        var page = shell.Run([.. Shell.Login(), .. OpenMessages, "click BtnNeueNachricht", "pick RecipientPicker Max Muster", "type SubjectEntry Übung Freitag", "click Senden"]);
        Assert.Contains("ErrorLabel: Bitte einen Nachrichtentext eingeben.", page);
        // The popup is still open, so typing the body and sending again completes the first
        // message.
        Assert.Contains("Nachricht gesendet.", shell.Run("type BodyEditor Treffen 19 Uhr", "click Senden"));
        page = shell.Run("OK", "click BtnNeueNachricht", "check GroupRadio", "pick GroupPicker Atemschutz");
        Assert.Contains("GroupInfoLabel: Atemschutz - 2 Empfänger", page);
        Assert.Contains("Nachricht an Gruppe Atemschutz gesendet.", shell.Run("type SubjectEntry Geräteprüfung", "type BodyEditor Samstag 10 Uhr", "click Senden"));
        // Logs out: the login button, confirmed with "Ja".
        shell.Run("OK", "click Btn_Login", "Ja");
        // One direct message plus one message per group member gives 3 stored messages; the group
        // send stores a separate copy for Erika, which the last check of this test confirms.
        Assert.Equal(3, shell.Server.State.Messages.Count);

        page = shell.Run(Shell.Login("max", "pw"));
        // The toast on login shows the newest unread subject, the group message.
        Assert.Contains("MsgToastSubject: Geräteprüfung", page);
        page = shell.Run(OpenMessages);
        Assert.Contains("LastUnreadSubject: Geräteprüfung", page);
        // Max has his direct message and his copy of the group message.
        Assert.Contains("List InboxList: 2 items", page);
        // Index 0 holds the older message, whose body is "Treffen 19 Uhr"; showing its text marks
        // it as read.
        Assert.Contains("Treffen 19 Uhr", shell.Run("select InboxList 0", "Text anzeigen"));
        shell.Run("OK", "click Btn_Login", "Ja");

        page = shell.Run([.. Shell.Login(), .. OpenMessages]);
        // The admin sees one receipt for each of the three sent messages.
        Assert.Contains("List ReceiptList: 3 items", page);
        // The receipt for the message Max read carries a date and time label.
        Assert.Matches(@"Max Muster hat deine Nachricht Übung Freitag erhalten\n\s+Label: \d\d\.\d\d\.\d{4} \d\d:\d\d", page);
        Assert.Matches(@"Max Muster hat deine Nachricht Geräteprüfung erhalten\n\s+\[2\]", page);
        Assert.Contains(shell.Server.State.Messages, m => (string?)m["recipient_uuid"] == Erika && (string?)m["subject"] == "Geräteprüfung");
    }

    // The popup's recipient rules: a group without members is not offered, a message needs a
    // recipient, and a group emptied after the popup loaded is refused at send time.
    [Fact]
    public async Task NewMessageRefusesAMissingRecipientAndAGroupEmptiedSinceLoading()
    {
        await using var shell = await StartWithMembersAsync();
        lock (shell.Server.State.Gate)
            shell.Server.State.Collection("mitglied_gruppen").Add(new JsonObject { ["gruppe_id"] = "2", ["name"] = "Leer", ["mitglied_ids"] = new JsonArray() });
        // Subject and body are filled, but no recipient is picked.
        var page = shell.Run([.. Shell.Login(), .. OpenMessages, "click BtnNeueNachricht", "type SubjectEntry Test", "type BodyEditor Text", "click Senden"]);
        Assert.Contains("ErrorLabel: Bitte einen Empfänger wählen.", page);
        page = shell.Run("check GroupRadio", "pick GroupPicker Atemschutz");
        // The picker offers only Atemschutz: the memberless group "Leer" is left out.
        Assert.Contains("Picker GroupPicker: Atemschutz  items: Atemschutz\n", page);

        // The members are removed after the popup has already loaded the group, so only a check at
        // send time can catch it.
        lock (shell.Server.State.Gate)
            shell.Server.State.Collection("mitglied_gruppen")[0]["mitglied_ids"] = new JsonArray();
        Assert.Contains("ErrorLabel: Der Funktionsgruppe 'Atemschutz' sind aktuell keine aktiven Mitglieder zugeordnet.", shell.Run("click Senden"));
        // The refused send stores nothing.
        Assert.Empty(shell.Server.State.Messages);
    }

    // Job 2: Max deletes the newest unread message; inbox and the last unread header follow. The
    // admin clears the read receipts.
    [Fact]
    public async Task DeletingAMessageUpdatesTheInboxAndTheLastUnread()
    {
        await using var shell = await StartWithMembersAsync();
        shell.Run([.. Shell.Login(), .. OpenMessages]);
        // Sends two direct messages to Max, closing each confirmation with "OK".
        foreach (var (subject, body) in new[] { ("Übung Freitag", "19 Uhr"), ("Geräteprüfung", "Samstag") })
            shell.Run("click BtnNeueNachricht", "pick RecipientPicker Max Muster", "type SubjectEntry " + subject, "type BodyEditor " + body, "click Senden", "OK");
        shell.Run("click Btn_Login", "Ja");

        // Index 1 is the newer message; deleting it makes the older one the last unread.
        var page = shell.Run([.. Shell.Login("max", "pw"), .. OpenMessages, "select InboxList 1", "Löschen"]);
        Assert.Contains("List InboxList: 1 items", page);
        Assert.Contains("LastUnreadSubject: Übung Freitag", page);
        page = shell.Run("select InboxList 0", "Löschen");
        Assert.Contains("LastUnreadSubject: Keine ungelesenen Nachrichten", page);
        Assert.Contains("List InboxList: 0 items", page);
        // Deleted messages stay in server state and only carry the deleted flag.
        Assert.All(shell.Server.State.Messages, m => Assert.True((bool?)m["deleted"]));

        page = shell.Run(["click Btn_Login", "Ja", .. Shell.Login(), .. OpenMessages]);
        // The receipts of both messages outlast their deletion by Max until the admin clears them
        // with "Alle löschen".
        Assert.Contains("List ReceiptList: 2 items", page);
        Assert.Contains("List ReceiptList: 0 items", shell.Run("click Alle löschen", "Ja"));
    }

    // Job 3: the admin sets the mail settings (defaults, with the Leitstelle as depesche sender); two
    // mails arrive at the mailbox, one alarm mail and one other; the poll lists both, the alarm mail
    // parsed; the filter shows the parsed one; import makes it an incident; delete all empties the inbox.
    [Fact]
    public async Task MailSettingsPollFilterImportAndDeleteAll()
    {
        await using var shell = await Shell.StartAsync();
        // Loading the defaults needs a confirmation; the depesche sender is typed over them.
        var page = shell.Run([.. Shell.Login(), "click BtnAdmin", "click Email-Dienst", "click Einstellungen", "click Standard laden", "Ja", "type DepescheSenderEntry leitstelle@kreis.example"]);
        Assert.Contains("List FieldsList: 9 items", page);
        Assert.Contains("Einstellungen gespeichert.", shell.Run("click Speichern"));
        shell.Run("OK");
        // Saving sends the sender to the server's mail ingest settings.
        Assert.Equal("leitstelle@kreis.example", (string?)shell.Server.State.MailIngestSettings!["depesche_sender"]);

        using var http = new HttpClient();
        // Two mails come from the depesche sender and one from another address; they are posted
        // straight to the mailbox endpoint the poll reads.
        foreach (var (sender, subject, body) in new[]
        {
            ("leitstelle@kreis.example", "Depesche 4711", "Einsatznummer: 2026004711\nEinsatzdatum: 13.12.2026\nEinsatzuhrzeit: 19:30\nStrasse: Hauptstr. 5\nPLZ 12345\nOrt: Musterdorf\nStichwort: B2 Wohnung"),
            ("leitstelle@kreis.example", "Depesche Probealarm", "Probealarm ohne Nummer"),
            ("info@verein.example", "Sommerfest", "Einladung"),
        })
            (await http.PostAsJsonAsync("https://localhost:8021/email-monitor/mailbox", new { sender, subject, body })).EnsureSuccessStatusCode();
        page = shell.Run("click Poll jetzt");
        // The poll lists all three mails; the Probealarm mail has no incident number to parse.
        Assert.Contains("List EmailList: 3 items", page);
        Assert.Contains("Keine Einsatznummer erkannt.", page);
        page = shell.Run("pick StatusPicker parsed");
        // Filtering on status parsed leaves only "Depesche 4711".
        Assert.Matches(@"List EmailList: 1 items\n.*\n\s+Label: Depesche 4711\n\s+Label: parsed", page);

        // Importing builds one incident from the parsed fields; the postal code is stored as the
        // number 12345.
        Assert.Contains("1 Einträge nach 'einsatz' übernommen.", shell.Run("click In Einsätze übernehmen"));
        var einsatz = Assert.Single(shell.Server.State.Collection("einsatz"));
        Assert.Equal(("2026004711", "Musterdorf", "B2 Wohnung", 12345), ((string?)einsatz["einsatznummer"], (string?)einsatz["einsatzort"], (string?)einsatz["einsatzschadenart"], (int?)einsatz["einsatzpostleitzahl"]));
        // After the dialog the list, still filtered on parsed, is empty because the mail's status
        // changed.
        Assert.Contains("List EmailList: 0 items", shell.Run("OK"));

        // With the filter on imported, "Alle löschen" still removes all 3 mails, leaving the
        // server's ingested mails empty.
        Assert.Contains("3 E-Mail(s) gelöscht.", shell.Run("pick StatusPicker imported", "click Alle löschen", "Ja, löschen"));
        Assert.Empty(shell.Server.State.IngestedMails);
    }

    // Job 4: the press reports the media portal published are listed, found by their words, and one opens with the image it was published with.
    [Fact]
    public async Task PressReportsAreListedSearchedAndOpened()
    {
        await using var shell = await Shell.StartAsync();
        // Publications are posted through the server's media portal API, as the portal would
        // publish them.
        using var portal = new HttpClient { BaseAddress = new Uri(Shell.ServerAddress) };
        // These bytes are sent base64-encoded as the first report's preview and must come back
        // unchanged.
        byte[] image = [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10];
        foreach (var (title, body, preview) in new[] { ("Wohnungsbrand in der Hauptstraße", "Zwei Personen gerettet.", Convert.ToBase64String(image)), ("Tag der offenen Tür", "Besuch der Kita am Gerätehaus.", null) })
            (await portal.PostAsJsonAsync("api/v1/media-portal/publications", new { title, author = "Pressewart", teaser = body, body, contact = "presse@wehr.example", preview })).EnsureSuccessStatusCode();
        // Both reports are listed when the page opens.
        var page = shell.Run([.. Shell.Login(), "click BtnAdmin", "click Presseberichte"]);
        Assert.Contains("StatusLabel: 2 Presseberichte gefunden.", page);
        // Typing alone does not search; clicking the search box runs it.
        page = shell.Run("type SearchBox Tür Kita", "click SearchBox");
        Assert.Contains("StatusLabel: 1 Pressebericht gefunden.", page);
        Assert.Contains("Label: Tag der offenen Tür", page);
        Assert.DoesNotContain("Wohnungsbrand", page);

        page = shell.Run("select PublicationList 0");
        Assert.Contains("DetailTitle: Tag der offenen Tür", page);
        Assert.Contains("DetailBody: Besuch der Kita am Gerätehaus.", page);
        Assert.Contains("DetailContact: Pressekontakt: presse@wehr.example", page);
        // A report published without a preview shows no image element.
        Assert.DoesNotContain("Image DetailImage", page);
        page = shell.Run("type SearchBox Wohnungsbrand", "click SearchBox", "select PublicationList 0");
        Assert.Contains("DetailTitle: Wohnungsbrand in der Hauptstraße", page);
        Assert.Contains("Image DetailImage", page);
        // Opening the report with a preview stores it as exactly one media entry whose content
        // decodes to the original bytes.
        Assert.Equal(image, Convert.FromBase64String((string)Assert.Single(shell.Server.State.Collection("api/v1/media-portal/media"))["content"]!));
        Assert.Contains("StatusLabel: 0 Presseberichte gefunden.", shell.Run("type SearchBox Hochwasser", "click SearchBox"));
    }

    // Job 5: media the mobile side uploaded are listed; the filters narrow them; one shows its details
    // and preview, opens (handed to the host) and copies its coordinates; the export writes its bytes.
    [Fact]
    public async Task IncidentMediaAreListedFilteredOpenedAndExported()
    {
        await using var shell = await Shell.StartAsync();
        // Uploads go through the client's media API, as the mobile side sends them.
        var mobile = new FireDB.Client.Api.MediaApiClient(new HttpClient { BaseAddress = new Uri(Shell.ServerAddress) });
        // A photo and a video, each under its own incident number, with the same coordinates.
        foreach (var (nummer, type, name, captured) in new[] { ("2026000001", FireDB.Shared.Enums.FirstGlimpseMediaType.Photo, "lage.jpg", 10), ("2026000002", FireDB.Shared.Enums.FirstGlimpseMediaType.Video, "anfahrt.mp4", 11) })
            await mobile.UploadAsync(new FireDB.Shared.DTOs.Media.FirstGlimpseMediaMetadataDto
            {
                ClientId = "first-glimpse", ClientMediaId = name, Einsatznummer = nummer, MediaType = type, OriginalFilename = name, DeviceId = "tablet-1",
                ContentType = type == FireDB.Shared.Enums.FirstGlimpseMediaType.Photo ? "image/jpeg" : "video/mp4", CapturedAtUtc = new DateTimeOffset(2026, 12, 1, captured, 0, 0, TimeSpan.Zero), Latitude = 52.5, Longitude = 9.75,
            }, new MemoryStream(System.Text.Encoding.UTF8.GetBytes("Inhalt " + name)));

        var page = shell.Run([.. Shell.Login(), "click BtnAdmin", "click Einsatzmedien"]);
        Assert.Contains("List MediaCollection: 2 items", page);
        // The counts by type and source cover both uploads.
        Assert.Contains("DiagnosticsLabel: Foto 1 | Video 1 | Audio 0 | FireBuddy 0 | First Glimpse 2", page);
        // The number filter applies when its entry is clicked, leaving only the photo, whose
        // preview loads.
        page = shell.Run("type EinsatznummerEntry 2026000001", "click EinsatznummerEntry");
        Assert.Contains("List MediaCollection: 1 items", page);
        Assert.Contains("Label: lage.jpg", page);
        Assert.Contains("PreviewHintLabel: Vorschau geladen.", page);
        Assert.Contains("StatusLabel: Datei geoeffnet.", shell.Run("click Oeffnen"));
        Assert.Contains("StatusLabel: Koordinaten kopiert.", shell.Run("click Koordinaten kopieren"));
        // The coordinates are copied as latitude and longitude, separated by a comma.
        Assert.Equal("52.5, 9.75", await Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.Default.GetTextAsync());
        // The video filter combines with the number filter still set, so nothing matches.
        Assert.Contains("DiagnosticsLabel: Keine Treffer fuer die aktuellen Filter.", shell.Run("pick MediaTypePicker Video"));

        // Resetting clears the number filter, so the video filter alone finds the video.
        page = shell.Run("click Filter zuruecksetzen", "pick MediaTypePicker Video");
        Assert.Contains("List MediaCollection: 1 items", page);
        Assert.Contains("Label: anfahrt.mp4", page);
        page = shell.Run("click Exportieren");
        // The saved path is the trimmed line that follows "Datei wurde gespeichert:" on the page.
        var lines = page.Split('\n').Select(l => l.Trim()).ToList();
        var path = Path.GetFullPath(lines[lines.IndexOf("Datei wurde gespeichert:") + 1]);
        // The exported file holds exactly the bytes that were uploaded.
        Assert.Equal("Inhalt anfahrt.mp4", File.ReadAllText(path));
        // Removes the exported file so that it does not outlast the test.
        File.Delete(path);
    }
}
