/*
 * End-to-end tests for the duty, youth brigade, fire safety education, training library and
 * document template screens. Each test starts its own Shell, logs in, and sends text commands
 * through Run. Each test then checks two things: the page text that Run returns, and the records
 * that the in-process server keeps in Shell.Server.State collections. Some tests seed those
 * collections before the first Run so that the screens load the seeded records. Commands depend on
 * their order, because each one acts on the screen the earlier ones left open. A message or
 * question must be answered with "OK" or "Ja" before the next step can reach the form behind it.
 */
using System.Text.Json.Nodes;
using DocumentFormat.OpenXml.Packaging;
using FireDB.Server;
using W = DocumentFormat.OpenXml.Wordprocessing;
using Xunit;

namespace FireDB.Tests;

public class ShellDutiesTests
{
    /// <summary>
    /// Builds the commands that fill the duty form on Tab1 and save it from Tab3. The start date is
    /// fixed and typed as year-month-day, which is why the messages expect it back as
    /// day.month.year. With an empty leiter, the command ends in "type Dienstleiter_field " and
    /// nothing else, so the field stays blank.
    /// </summary>
    private static string[] NewDuty(string nummer, string thema, string leiter) =>
        ["click Tab1", $"type Dienstnummer_field {nummer}", "type DienstStartDatum_field 2026-12-20", $"type DienstThema_field {thema}",
         $"type Dienstleiter_field {leiter}", "click Tab3", "click BtnDienst_Anlegen_inDB"];

    // Admin tile "Dienste": a duty without leader is refused; two are created, one found through the search and changed, the other deleted.
    [Fact]
    public async Task DutiesAreCreatedFoundChangedAndDeleted()
    {
        // await using disposes the shell when the test ends, so every test works on a shell and
        // state of its own.
        await using var shell = await Shell.StartAsync();
        // Shell.Login() yields a command sequence, which is spread ahead of the tile clicks so
        // that one Run logs in and opens the duty screen.
        shell.Run([.. Shell.Login(), "click BtnAdmin", "click Dienste"]);
        // The collection is fetched once and read again after later Run calls, so the asserts see
        // the records that the screen saved through the server.
        var duties = shell.Server.State.Collection("dienst");

        // The leader is left blank, so the save is refused and nothing is stored, as the next line
        // checks.
        Assert.Contains("Dienstthema und Dienstleiter sind Pflichtfelder.", shell.Run(NewDuty("101", "Atemschutz", "")));
        Assert.Empty(duties);
        // "OK" first closes the refusal. NewDuty then types every field again, including the
        // leader, so the save succeeds.
        Assert.Contains("Angelegt: Thema Atemschutz am 20.12.2026", shell.Run(["OK", .. NewDuty("101", "Atemschutz", "Meier")]));
        // Clears the form so that the second duty does not carry over any value from the first.
        shell.Run("OK", "click BtnDienst_FelderLeeren");
        // The trailing "OK" closes the creation message, so the search popup can be opened next.
        shell.Run([.. NewDuty("102", "Maschinisten", "Schulz"), "OK"]);
        Assert.Equal(2, duties.Count);

        // Index 0 of the search result is the first duty; the leader check below confirms this.
        // "Bearbeiten" loads it back into the form.
        var page = shell.Run("click BtnDienstSuchePopup", "select CollectionView_EinsatzSuche 0", "Bearbeiten", "click Tab1");
        Assert.Contains("Dienstleiter_field: \"Meier\"", page);
        // Saving a loaded duty changes it in place. The message therefore says "Geändert", and a
        // single record remains after the other duty is deleted.
        page = shell.Run("type DienstThema_field Atemschutz Praxis", "click Tab3", "click BtnDienst_Anlegen_inDB");
        Assert.Contains("Geändert: Thema Atemschutz Praxis am 20.12.2026", page);

        // Index 1 is the other duty. "Ja" confirms the deletion, and the final "OK" closes the
        // result message so the shrunken list is rendered.
        page = shell.Run("OK", "click BtnDienstSuchePopup", "select CollectionView_EinsatzSuche 1", "Löschen", "Ja", "OK");
        Assert.Contains("CollectionView_EinsatzSuche: 1 items", page);
        Assert.Contains("Atemschutz Praxis", page);
        // Assert.Single checks that exactly one record is left and returns it, so its subject can
        // be compared.
        Assert.Equal("Atemschutz Praxis", Json.Text(Assert.Single(duties)["dienstthema"]));
    }

    // Start page "Teilnehmen" on the current duty records the member once; Dienstbeteiligung's search shows who took part.
    [Fact]
    public async Task AMemberTakesPartInTheCurrentDutyFromTheStartPage()
    {
        await using var shell = await Shell.StartAsync();
        // Creates one duty through the admin tile and returns to the start page, which offers
        // participation in the current duty.
        shell.Run([.. Shell.Login(), "click BtnAdmin", "click Dienste", .. NewDuty("101", "Atemschutz", "Meier"), "OK", "click btn_home"]);

        Assert.Contains("Teilnahme wurde eingetragen.", shell.Run("click Btn_Aktueller_Dienst_Teilnahme"));
        // A second click by the same member is refused, and the stored row count stays at one.
        Assert.Contains("Du warst für diesen Dienst bereits eingetragen.", shell.Run("OK", "click Btn_Aktueller_Dienst_Teilnahme"));
        var row = Assert.Single(shell.Server.State.Collection("dienstteilnahmen"));
        // The participation row carries the logged-in admin's mitglied_id, read from State.Admin.
        Assert.Equal(Json.Text(shell.Server.State.Admin!["mitglied_id"]), Json.Text(row["mitglied_id"]));

        // Opens the participants of the duty found at index 0 of the Dienstbeteiligung search.
        var page = shell.Run("OK", "click BtnBeteiligung", "click Btn_Dienstbeteiligung", "click Dienst suchen",
            "select CollectionView_EinsatzSuche 0", "Teilnehmer");
        Assert.Contains("Teilnehmer – #101", page);
        Assert.Contains("CollectionView_Teilnehmer: 1 items", page);
        Assert.Contains("Label: admin", page);
    }
    // Dienstverwaltung "JF Dienst": a duty without subject is refused; duties, an event and a course are saved and shown in the
    // month's calendar; a youth member and a supervisor assigned to a duty show under Dienstteilnahmen.
    [Fact]
    public async Task YouthBrigadeDutiesEventsCoursesAndParticipationsAreSavedAndShown()
    {
        await using var shell = await Shell.StartAsync();
        // Seeds two members before login. The one in the department "Jugendfeuerwehr" is expected
        // under JF-Mitglieder, and the one with the function "JF-Betreuer" under Betreuer.
        shell.Server.State.Collection("mitglied-quavivel").AddRange([
            new JsonObject { ["mitglied_id"] = "m1", ["vorname"] = "Tom", ["nachname"] = "Adler", ["abteilung"] = "Jugendfeuerwehr" },
            new JsonObject { ["mitglied_id"] = "m2", ["vorname"] = "Uwe", ["nachname"] = "Kraft", ["funktion"] = "JF-Betreuer" }]);
        // A "yyyy-MM-" prefix plus a two-digit day gives a date in the current month, so all four
        // entries fall into the month the calendar shows.
        var month = DateTime.Today.ToString("yyyy-MM-");
        // Saving the empty duty form is refused for lack of a subject.
        var page = shell.Run([.. Shell.Login(), "click BtnBeteiligung", "click Btn_JFDienst", "click Dienste", "click Speichern"]);
        Assert.Contains("Bitte einen Betreff eingeben.", page);
        // Saves two duties, one event and one course. "Neu" starts a fresh duty form, and each
        // tab's "Speichern" stores its entry in its own collection.
        shell.Run("OK", "type Betreff Knoten und Stiche", $"type Datum {month}18", "type Anzahl Teilnehmer 12", "click Speichern",
            "click Neu", "type Betreff Schlauchkunde", $"type Datum {month}04", "click Speichern",
            "click Veranstaltungen", "type Betreff Weihnachtsfeier", $"type Datum {month}19", "click Speichern",
            "click Lehrgänge", "type Betreff Truppmann JF", $"type Datum {month}12", "click Speichern");
        // Only the two duties land in "jf-dienst/dienste". The participant count typed as 12 reads
        // back as "12" through Json.Text.
        Assert.Equal(2, shell.Server.State.Collection("jf-dienst/dienste").Count);
        Assert.Equal("12", Json.Text(shell.Server.State.Collection("jf-dienst/dienste")[0]["anzahl_teilnehmer"]));

        // The calendar lists all four entries: two duties, the event and the course.
        page = shell.Run("click Kalender");
        Assert.Contains("List: 4 items", page);
        // The course on the 12th comes before the event on the 19th in the page text.
        Assert.True(page.IndexOf("Truppmann JF") < page.IndexOf("Weihnachtsfeier"));

        // Assigns the youth member and then the supervisor to the same duty, then opens the
        // participation overview.
        page = shell.Run("click JF-Mitglieder", "click Dienst zuweisen", "click Knoten und Stiche", "click Speichern",
            "click Betreuer", "click Dienst zuweisen", "click Knoten und Stiche", "click Speichern", "click Dienstteilnahmen");
        Assert.Contains("Betreuer (1)", page);
        Assert.Contains("Label: Uwe Kraft", page);
        Assert.Contains("JF-Mitglieder (1)", page);
        Assert.Contains("Label: Tom Adler", page);
    }

    // JF Dienst, a duty's "Material planen" (more than the stock is refused) and "Fahrzeug planen": both show in the
    // calendar, and the reserved vehicle shows its conflict when the duty's time is planned again.
    [Fact]
    public async Task YouthBrigadeDutyPlansMaterialAndAVehicle()
    {
        await using var shell = await Shell.StartAsync();
        // Seeds stock before login: 10 of the first item and 4 of the second. The count of 10 sets
        // the allowed range shown in the refusal below.
        shell.Server.State.Collection("material-verleih/gegenstaende").AddRange([
            new JsonObject { ["gegenstand_id"] = "g1", ["bezeichnung"] = "Pylonen", ["anzahl"] = 10 },
            new JsonObject { ["gegenstand_id"] = "g2", ["bezeichnung"] = "Funkgeraet", ["anzahl"] = 4 }]);
        // One active vehicle is seeded, so "Fahrzeug planen" offers it by its type.
        shell.Server.State.Collection("fahrzeug").Add(new JsonObject { ["fahrzeug_id"] = "f1", ["fahrzeug_typ"] = "MTW", ["fahrzeug_kennung"] = "Florian 1-19-1", ["fahrzeug_aktiv"] = true });
        shell.Run([.. Shell.Login(), "click BtnBeteiligung", "click Btn_JFDienst", "click Dienste", "type Betreff Knoten und Stiche",
            $"type Datum {DateTime.Today:yyyy-MM-}18", "click Speichern"]);

        // Asking for 12 of an item with a stock of 10 is refused, and the message states the range
        // 1 to 10.
        var page = shell.Run("click Material planen", "click Pylonen", "type Anzahl 12", "click Speichern");
        Assert.Contains("Bitte eine Anzahl zwischen 1 und 10 eingeben.", page);
        // After "OK" closes the refusal, 3 is within the stock and the loan is planned.
        Assert.Contains("Ausleihe wurde geplant.", shell.Run("OK", "type Anzahl 3", "click Speichern"));
        Assert.Contains("Fahrzeug wurde reserviert.", shell.Run("OK", "click Fahrzeug planen", "click MTW", "click Speichern"));

        page = shell.Run("OK", "click Kalender");
        Assert.Contains("Material: Pylonen (3x)", page);
        Assert.Contains("Fahrzeug: MTW - Florian 1-19-1", page);
        // Planning a vehicle for the same duty again shows the duty's own reservation of that
        // vehicle as a conflict.
        Assert.Contains("Dienst: Knoten und Stiche (", shell.Run("click Dienste", "click Fahrzeug planen"));
    }
    // Mitgliederverwaltung "Ausbildung": two folders (a blank name makes none), a file uploaded into one, opened from the list.
    [Fact]
    public async Task TrainingLibraryKeepsFoldersAndOpensAnUploadedFile()
    {
        await using var shell = await Shell.StartAsync();
        // The upload is an 11-character text file named .docx. Written as UTF-8 without a byte
        // order mark, it is 11 bytes long, which is what the list later shows as "11 B".
        var upload = Path.Combine(Directory.CreateTempSubdirectory().FullName, "knoten.docx");
        File.WriteAllText(upload, "Knotenkunde");
        // Three folder prompts are made, but the first is answered without a name. Only two
        // folders result, as the count below checks.
        var page = shell.Run([.. Shell.Login(), "click BtnMitgliederverwaltung", "click Mv_Ausbildung",
            "click Ordner erstellen", "Speichern", "click Ordner erstellen", "Lehrunterlagen", "click Ordner erstellen", "Videos"]);
        Assert.Contains("2 Ordner · 0 Dateien", page);

        // Opens the first folder. The path after "click Datei hochladen" answers the file picker.
        page = shell.Run("click Lehrunterlagen", "click Datei hochladen", upload);
        Assert.Contains("Start / Lehrunterlagen", page);
        Assert.Contains("DOCX · 11 B", page);
        var datei = Assert.Single(shell.Server.State.Collection("ausbildung/dateien"));
        // The stored file points at the first stored folder, the one the upload went into.
        Assert.Equal(Json.Text(shell.Server.State.Collection("ausbildung/ordner")[0]["ordner_id"]), Json.Text(datei["ordner_id"]));

        // The list shows the file by its name without the extension.
        page = shell.Run("click knoten");
        Assert.Contains("Diese Datei wurde geladen", page);
        // Opening the file writes a copy into the MAUI cache directory, named after the file's
        // datei_id and its original name. The copy's text must equal the upload.
        var copy = Path.Combine(Microsoft.Maui.Storage.FileSystem.CacheDirectory, $"ausbildung_{Json.Text(datei["datei_id"])}_knoten.docx");
        Assert.Equal("Knotenkunde", File.ReadAllText(copy));
    }
    // Dienstverwaltung "Brandschutzerziehung": an event without subject is refused; two events of the month, one with an
    // educator, show in the calendar's list; material lent (a count of 0 refused) and a vehicle reserved for one show under it.
    [Fact]
    public async Task FireSafetyEducationEventsWithEducatorsAndAVehicle()
    {
        await using var shell = await Shell.StartAsync();
        // Seeds two educators before login. The first is chosen for one event below, and its id
        // "e1" is expected in that event.
        shell.Server.State.Collection("brandschutzerziehung/erzieher").AddRange([
            new JsonObject { ["mitglied_id"] = "e1", ["vorname"] = "Anna", ["nachname"] = "Roth" },
            new JsonObject { ["mitglied_id"] = "e2", ["vorname"] = "Ben", ["nachname"] = "Vogt" }]);
        shell.Server.State.Collection("fahrzeug").Add(new JsonObject { ["fahrzeug_id"] = "f1", ["fahrzeug_typ"] = "MTW", ["fahrzeug_kennung"] = "Florian 1-19-1", ["fahrzeug_aktiv"] = true });
        var month = DateTime.Today.ToString("yyyy-MM-");
        // Saving the empty event form is refused for lack of a subject.
        var page = shell.Run([.. Shell.Login(), "click BtnBeteiligung", "click Btn_Brandschutzerziehung", "click Veranstaltungen", "click Speichern"]);
        Assert.Contains("Bitte einen Betreff eingeben.", page);
        // Two events are saved, on the 16th and the 9th. Only the first has an educator ticked.
        shell.Run("OK", "type Betreff Kita Sonnenschein", $"type Datum {month}16", "type Gruppenart Kita", "click Anna Roth", "click Speichern",
            "click Veranstaltungen", "type Betreff Grundschule Nord", $"type Datum {month}09", "click Speichern");
        var events = shell.Server.State.Collection("brandschutzerziehung/veranstaltungen");
        Assert.Equal(2, events.Count);
        // events[0] is the first event saved. Its erzieher_ids array must hold exactly the ticked
        // educator.
        Assert.Equal("e1", Json.Text(Assert.Single(events[0]["erzieher_ids"]!.AsArray())));

        // The item is added after the events but before the material screen is opened, so that
        // screen offers it. Its stock of 1 allows exactly one loan.
        shell.Server.State.Collection("material-verleih/gegenstaende").Add(new JsonObject { ["gegenstand_id"] = "g1", ["bezeichnung"] = "Rauchhaus", ["anzahl"] = 1 });
        // A count of 0 is refused.
        page = shell.Run("click Material", "click Kita Sonnenschein", "click Rauchhaus", "type Anzahl 0", "click Speichern");
        Assert.Contains("Bitte eine gültige Anzahl eingeben.", page);
        // A count of 1, equal to the stock, is accepted.
        Assert.Contains("Ausleihe wurde geplant.", shell.Run("OK", "type Anzahl 1", "click Speichern"));
        Assert.Contains("Fahrzeug wurde reserviert.", shell.Run("OK", "click Fahrzeug", "click Ort: Wache", "click MTW", "click Speichern"));
        // The "OK" closes the reservation message. The page then shows both events, with the loan
        // and the vehicle listed under the first event.
        page = shell.Run("OK");
        Assert.Contains("List: 2 items", page);
        Assert.Contains("- Rauchhaus (1)", page);
        Assert.Contains("- MTW Florian 1-19-1", page);
        Assert.Equal("f1", Json.Text(Assert.Single(shell.Server.State.Collection("brandschutzerziehung/fahrzeug-reservierungen"))["fahrzeug_id"]));
    }
    // Brandschutzerziehung "Unterlagen": a document is refilled, taking more than its stock is refused, and one assigned to an
    // event leaves the stock and shows under the event.
    [Fact]
    public async Task FireSafetyEducationDocumentsAreRefilledAndAssignedToAnEvent()
    {
        await using var shell = await Shell.StartAsync();
        // Creates one event and one document of type "Broschüre" whose stock starts at 0.
        shell.Run([.. Shell.Login(), "click BtnBeteiligung", "click Btn_Brandschutzerziehung", "click Veranstaltungen", "type Betreff Kita Sonnenschein",
            $"type Datum {DateTime.Today:yyyy-MM-}16", "click Speichern", "click Unterlagen", "type Typ Broschüre", "type Name Brandschutz-Fibel", "click Speichern"]);

        // The list label carries the current stock in parentheses, so each click names the label
        // as it reads at that moment: (0), and after the refill of 50, (50).
        var page = shell.Run("click Broschüre: Brandschutz-Fibel (0)", "type Anzahl 50", "click Auffüllen");
        Assert.Contains("Broschüre: Brandschutz-Fibel (50)", page);
        // Taking 60 for own use from a stock of 50 is refused, and the message shows the stock.
        Assert.Contains("Nicht genug Bestand (50).", shell.Run("click Broschüre: Brandschutz-Fibel (50)", "type Anzahl 60", "click Eigenverbrauch"));
        // Assigning the document to the event takes one piece, so the stock reads 49 and the event
        // lists 1.
        page = shell.Run("OK", "click Kita Sonnenschein", "click Veranstaltung zuordnen");
        Assert.Contains("Broschüre: Brandschutz-Fibel (49)", page);
        Assert.Contains("- Broschüre: Brandschutz-Fibel (1)", page);
        // Only the refill and the assignment are logged as movements. The refused own use left no
        // movement record.
        Assert.Equal(["Auffuellen", "Veranstaltung"], shell.Server.State.Collection("brandschutzerziehung/unterlagen-bewegungen").Select(m => Json.Text(m["bewegung_typ"])));
    }

    // Admin tile "Dokumente Orga", Vorlagenverwaltung: a type without name and a second of the same key are refused; two are
    // made, one deleted; the one left is offered in Mitgliederverwaltung's "Dokumente".
    [Fact]
    public async Task DocumentTypesAreMadeRefusedTwiceAndDeleted()
    {
        await using var shell = await Shell.StartAsync();
        // The command prefix targets the entry by its placeholder text. Each use appends the name
        // to type.
        const string name = "type z.B. Lehrgangsbescheinigung";
        var page = shell.Run([.. Shell.Login(), "click BtnAdmin", "click Dokumente Orga", "click Vorlagenverwaltung", "click Neuer Dokumenttyp", "click Speichern"]);
        Assert.Contains("Bitte einen Namen eingeben.", page);
        // The key is derived from the name. "Lehrgangsbescheinigung" becomes
        // "lehrgangsbescheinigung", and "Atemschutz Nachweis" becomes "atemschutz_nachweis", as
        // the picker label later shows.
        Assert.Contains("Dokumenttyp angelegt: lehrgangsbescheinigung", shell.Run("OK", $"{name} Lehrgangsbescheinigung", "click Speichern"));
        shell.Run("OK", "click Neuer Dokumenttyp", $"{name} Atemschutz Nachweis", "click Speichern", "OK");
        // The same name yields the same key, so the second type is refused and the count stays at
        // 2.
        Assert.Contains("existiert bereits", shell.Run("click Neuer Dokumenttyp", $"{name} Lehrgangsbescheinigung", "click Speichern"));
        Assert.Equal(2, shell.Server.State.Collection("dokumente/typen").Count);

        // "Abbrechen" leaves the editor. The picker item is named by its label, two spaces, and
        // the key in parentheses. "Ja" confirms the deletion.
        page = shell.Run("OK", "click Abbrechen", "pick Vorlagenverwaltung Atemschutz Nachweis  (atemschutz_nachweis)", "click Löschen", "Ja");
        Assert.Contains("Typ gelöscht.", page);
        Assert.Equal("lehrgangsbescheinigung", Json.Text(Assert.Single(shell.Server.State.Collection("dokumente/typen"))["typ"]));
        // The remaining type is offered in Mitgliederverwaltung's document list.
        Assert.Contains("items: Lehrgangsbescheinigung", shell.Run("OK", "click btn_home", "click BtnMitgliederverwaltung", "click Mv_Dokumente"));
    }

    // Dokumente Orga: a type's .docx templates are uploaded (another file is refused); the newest version is the active one.
    [Fact]
    public async Task DocumentTemplatesAreUploadedAndTheNewestIsActive()
    {
        await using var shell = await Shell.StartAsync();
        var folder = Directory.CreateTempSubdirectory().FullName;
        // Both files hold only the two letters "PK". The .pdf is refused by its extension, while
        // the .docx with this content is accepted twice below.
        foreach (var file in new[] { "bescheinigung.docx", "bescheinigung.pdf" }) File.WriteAllText(Path.Combine(folder, file), "PK");
        shell.Run([.. Shell.Login(), "click BtnAdmin", "click Dokumente Orga", "click Vorlagenverwaltung", "click Neuer Dokumenttyp",
            "type z.B. Lehrgangsbescheinigung Lehrgangsbescheinigung", "click Speichern", "OK", "click Abbrechen", "click Suchen"]);

        Assert.Contains("Bitte eine .docx Datei auswählen.", shell.Run("click Upload", Path.Combine(folder, "bescheinigung.pdf")));
        // Two uploads of the same .docx become versions 1 and 2 of the type chosen by "Suchen".
        var page = shell.Run("OK", "click Upload", Path.Combine(folder, "bescheinigung.docx"), "OK", "click Upload", Path.Combine(folder, "bescheinigung.docx"), "OK");
        Assert.Contains("List: 2 items", page);
        Assert.Contains("Label: v2", page);
        Assert.Contains("Aktiv: False", page);
        // ToJsonString of the stored booleans gives "false" and "true". The first stored version
        // is inactive and the second is active.
        Assert.Equal(["false", "true"], shell.Server.State.Collection("dokumente/vorlagen").Select(v => v["active"]!.ToJsonString()));
    }

    // Dokumente Orga "Vorlage bearbeiten": a member field and a free field are mapped (a placeholder with an umlaut refused) and
    // read back; Mitgliederverwaltung "Dokumente": the member's fields previewed, the request filled into the template and mailed.
    [Fact]
    public async Task ADocumentTemplateIsMappedAndAMemberRequestsTheFilledDocument()
    {
        await using var shell = await Shell.StartAsync();
        var template = Path.Combine(Directory.CreateTempSubdirectory().FullName, "bescheinigung.docx");
        // Writes a real Word document whose single run holds two placeholders: one filled from the
        // member and one entered freely.
        using (var doc = WordprocessingDocument.Create(template, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            doc.AddMainDocumentPart().Document = new(new W.Body(new W.Paragraph(new W.Run(new W.Text("Name: {{mitglied_display_name}}, Grund: {{begruendung}}")))));
        // Seeds the type, so "Suchen" finds it without going through Vorlagenverwaltung.
        shell.Server.State.Collection("dokumente/typen").Add(new JsonObject { ["typ"] = "bescheinigung", ["label"] = "Bescheinigung" });
        var page = shell.Run([.. Shell.Login(), "click BtnAdmin", "click Dokumente Orga", "click Suchen", "click Upload", template, "OK", "click Vorlage bearbeiten"]);
        // The command prefix addresses the free placeholder entry by its placeholder text.
        const string free = "type Freier Platzhalter (z.B. {{begruendung}} oder begruendung)";
        // "Begründung" contains an umlaut and a capital letter, so it fails the a-z 0-9 _ rule and
        // is refused.
        page = shell.Run("click Hinzufügen#1", "check CheckBox", free + " Begründung", "click Hinzufügen#2");
        Assert.Contains("Placeholder ungültig. Erlaubt: a-z 0-9 _", page);
        // The lowercase "begruendung" passes, and both mappings are saved together.
        Assert.Contains("Mapping gespeichert.", shell.Run("OK", free + " begruendung", "click Hinzufügen#2", "click Speichern"));
        page = shell.Run("OK", "click Vorlage bearbeiten");
        Assert.Contains("mitglied_display_name  ←  mitglied.display_name   (editierbar)", page);
        Assert.Contains("begruendung  ←  freie Eingabe   (editierbar)", page);

        // Pressing "Absenden" before "Anfordern" is refused, since no form has been loaded yet.
        page = shell.Run("click Abbrechen", "click btn_home", "click BtnMitgliederverwaltung", "click Mv_Dokumente", "click Absenden");
        Assert.Contains("Bitte zuerst auf „Anfordern“ klicken, damit das Formular geladen wird.", page);
        page = shell.Run("OK", "click Anfordern");
        // The preview fills mitglied_display_name with the logged-in admin's name.
        Assert.Contains("Entry: \"admin\" (mitglied_display_name)", page);
        page = shell.Run("type begruendung Lehrgang F1", "click Absenden");
        // Runs up to 20 polls, each followed by a 200 ms sleep, so the assert below fails after
        // about 4 seconds without the message.
        for (int i = 0; i < 20 && !page.Contains("per E-Mail versendet"); i++, Thread.Sleep(200))   // the view polls the request after a delay the host does not wait for
            page = shell.Run("show");
        Assert.Contains("Das Dokument wurde per E-Mail versendet.", page);
        // Exactly one mail was sent. Its anfrage_id names the generated document on the server.
        var anfrage = Json.Text(Assert.Single(shell.Server.State.SentMails)["anfrage_id"]);
        using var api = new HttpClient { BaseAddress = new Uri(Shell.ServerAddress) };
        // The download is requested as the admin by sending the admin's mitglied_id in the
        // X-User-UUID header.
        api.DefaultRequestHeaders.Add("X-User-UUID", Json.Text(shell.Server.State.Admin!["mitglied_id"]));
        using var file = WordprocessingDocument.Open(await api.GetStreamAsync($"dokumente/download/{anfrage}"), false);
        // Both placeholders in the downloaded document are replaced: the member's name and the
        // reason typed above.
        Assert.Equal("Name: admin, Grund: Lehrgang F1", file.MainDocumentPart!.Document!.Body!.InnerText);
    }

    // Dienstverwaltung "Dienstbeteiligung": the duties are listed newest first, found by the search text, and "nur aktuelle"
    // leaves out the one past more than two days.
    [Fact]
    public async Task DutiesInDienstbeteiligungAreSearchedAndFilteredToCurrentOnes()
    {
        await using var shell = await Shell.StartAsync();
        // One duty started 10 days ago and one starts in 3 days. The "s" format gives a sortable
        // date-time text.
        shell.Server.State.Collection("dienst").AddRange([
            new JsonObject { ["dienst_id"] = "d1", ["dienstnummer"] = "101", ["dienstthema"] = "Maschinisten", ["dienststartdatum"] = DateTime.Today.AddDays(-10).ToString("s") },
            new JsonObject { ["dienst_id"] = "d2", ["dienstnummer"] = "102", ["dienstthema"] = "Sprechfunk", ["dienststartdatum"] = DateTime.Today.AddDays(3).ToString("s") }]);
        var page = shell.Run([.. Shell.Login(), "click BtnBeteiligung", "click Btn_Dienstbeteiligung"]);
        Assert.Contains("LblAnzahl: 2 Dienste", page);
        // Newest first: the duty in 3 days is listed before the one 10 days back.
        Assert.True(page.IndexOf("Sprechfunk") < page.IndexOf("Maschinisten"));
        // The upper-case search text still finds the duty, so the search ignores case.
        page = shell.Run("type SearchBar MASCH");
        Assert.Contains("LblAnzahl: 1 / 2 gefiltert", page);
        Assert.DoesNotContain("Sprechfunk", page);
        // The duty 10 days back is past by more than two days and is left out. The one ahead
        // stays, giving 1 of 2.
        page = shell.Run("check CbNurAktuelle");
        Assert.Contains("LblAnzahl: 1 / 2 aktuell", page);
        Assert.DoesNotContain("Maschinisten", page);
    }

    // Dokumente Orga: a template chosen in the list is updated in place (its version made the active one again) and another
    // deleted; a type that still has templates is not deleted.
    [Fact]
    public async Task DocumentTemplatesAreUpdatedAndDeletedAndKeepTheirType()
    {
        await using var shell = await Shell.StartAsync();
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "bescheinigung.docx");
        File.WriteAllText(file, "PK");
        shell.Server.State.Collection("dokumente/typen").Add(new JsonObject { ["typ"] = "bescheinigung", ["label"] = "Bescheinigung" });
        // Uploading the same file twice gives two versions of the seeded type.
        shell.Run([.. Shell.Login(), "click BtnAdmin", "click Dokumente Orga", "click Suchen", "click Upload", file, "OK", "click Upload", file, "OK"]);

        // "Aktualisieren" answers the picker with the same file. Afterwards two records are still
        // stored, one active, and the page shows v1 as active.
        var page = shell.Run("select List 1", "Aktualisieren", file, "OK");
        Assert.Equal(["false", "true"], shell.Server.State.Collection("dokumente/vorlagen").Select(v => v["active"]!.ToJsonString()));
        Assert.Contains("Label: v1\n    Label: Aktiv: True", page);
        // Deleting a listed version asks for confirmation first.
        Assert.Contains("Soll die Vorlage wirklich gelöscht werden?", shell.Run("select List 1", "Löschen"));
        page = shell.Run("Ja", "OK");
        Assert.Contains("List: 1 items", page);
        // The version left after the deletion is version 1.
        Assert.Equal(1, Assert.Single(shell.Server.State.Collection("dokumente/vorlagen"))["version"]!.GetValue<int>());

        // With a version still stored, deleting the type is refused and the type stays.
        page = shell.Run("click Vorlagenverwaltung", "pick Vorlagenverwaltung Bescheinigung  (bescheinigung)", "click Löschen", "Ja");
        Assert.Contains("Für diesen Typ gibt es noch Vorlagen.", page);
        Assert.Single(shell.Server.State.Collection("dokumente/typen"));
    }

    // Brandschutzerziehung: an event opened from its day in the calendar is changed and saved, then deleted there.
    [Fact]
    public async Task FireSafetyEducationEventIsChangedAndDeletedFromTheCalendar()
    {
        await using var shell = await Shell.StartAsync();
        // Creates one event on the 16th of the current month.
        shell.Run([.. Shell.Login(), "click BtnBeteiligung", "click Btn_Brandschutzerziehung", "click Veranstaltungen", "type Betreff Kita Sonnenschein",
            $"type Datum {DateTime.Today:yyyy-MM-}16", "click Speichern"]);
        var events = shell.Server.State.Collection("brandschutzerziehung/veranstaltungen");

        // "click 16" opens the event from its day in the calendar. The changes are saved in place,
        // not as a second event.
        var page = shell.Run("click 16", "type Betreff Kita Regenbogen", "type Gruppenart Kita", "click Speichern");
        Assert.Contains("Label: Kita Regenbogen", page);
        Assert.Equal("Kita", Json.Text(Assert.Single(events)["gruppenart"]));
        Assert.Contains("Diese Veranstaltung löschen?", shell.Run("click 16", "click Löschen"));
        // The second "Löschen" confirms the question shown by the first, and the event disappears
        // from both the page and the collection.
        page = shell.Run("Löschen");
        Assert.DoesNotContain("Kita Regenbogen", page);
        Assert.Empty(events);
    }

    // Dokumente Orga "PIM-Bestellvorlagen": the legal entities load, a file that is no DOCX is refused by the server, two DOCX
    // versions are uploaded for the first legal entity (picked at load) and the newest is the active one.
    [Fact]
    public async Task OrderTemplatesOfALegalEntityAreUploadedAndTheNewestIsActive()
    {
        await using var shell = await Shell.StartAsync();
        // Reads the id of the first legal entity already present in the server state. The screen
        // picks this entity at load, and every uploaded version must carry it.
        var entity = Json.Text(shell.Server.State.Collection("api/v1/procurement/legal-entities")[0]["id"]);
        var folder = Directory.CreateTempSubdirectory().FullName;
        var (fake, docx) = (Path.Combine(folder, "falsch.docx"), Path.Combine(folder, "bestellung.docx"));
        // The file is named .docx but holds plain text rather than a zip, so the server answers
        // 400 and the screen shows that status.
        File.WriteAllText(fake, "kein zip");
        using (var doc = WordprocessingDocument.Create(docx, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            doc.AddMainDocumentPart().Document = new(new W.Body(new W.Paragraph(new W.Run(new W.Text("Bestellung {{bestellnummer}}")))));

        var page = shell.Run([.. Shell.Login(), "click BtnAdmin", "click Dokumente Orga", "click Bestellvorlage prüfen"]);
        Assert.Contains("Keine Bestellvorlage eingerichtet.", page);
        Assert.Contains("The FireDB API returned status code 400", shell.Run("click Neue DOCX-Version hochladen", fake));
        var versions = shell.Server.State.Collection("api/v1/procurement/document-templates/order");
        Assert.Empty(versions);
        // Two valid uploads become versions 1 and 2. "Bestellvorlage prüfen" then reports version
        // 2 as active, with its security check result.
        page = shell.Run("OK", "click Neue DOCX-Version hochladen", docx, "OK", "click Neue DOCX-Version hochladen", docx, "OK", "click Bestellvorlage prüfen");
        Assert.Contains("Aktiv: Version 2 · Sicherheitsprüfung Clean", page);
        Assert.Equal(["false", "true"], versions.Select(v => v["active"]!.ToJsonString()));
        Assert.All(versions, v => Assert.Equal(entity, Json.Text(v["legalEntityId"])));
    }
}
