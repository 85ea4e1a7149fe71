using System.Net.Http.Json;
using System.Text.Json.Nodes;
using FireDB.Assistant;
using FireDB.Ollama;
using Xunit;

namespace FireDB.Tests;

/// <summary>
/// The assistant (part 004 and the app's KI views): the local assistant service and Ollama run as
/// their stand-ins on loopback beside the FireDB server stand-in; the admin opens the KI-Avatar tile.
/// </summary>
public class ShellAssistantTests
{
    /// <summary>
    /// Holds the three running parts so that a single await using stops them all: the app and
    /// server first, then the assistant, then Ollama.
    /// </summary>
    private sealed class Setting(Shell shell, AssistantService assistant, OllamaServer ollama) : IAsyncDisposable
    {
        public Shell Shell { get; } = shell;
        public AssistantService Assistant { get; } = assistant;
        public string Run(params string[] lines) => Shell.Run(lines);

        public async ValueTask DisposeAsync()
        {
            await Shell.DisposeAsync();
            await Assistant.DisposeAsync();
            await ollama.DisposeAsync();
        }
    }

    private static async Task<Setting> StartAtKIAvatarAsync()
    {
        // Ollama offers only the llama3.2 model. After logging in as admin and opening the
        // KI-Avatar tile, the footer text shows the view has loaded before any test step runs.
        var setting = new Setting(await Shell.StartAsync(), await AssistantService.StartAsync(), await OllamaServer.StartAsync(["llama3.2"]));
        var page = setting.Run([.. Shell.Login(), "click BtnAdmin", "click KI-Avatar"]);
        Assert.Contains("LblFooter: KI-Avatar Verwaltung bereit.", page);
        return setting;
    }

    [Fact]
    public async Task TextTurnIsAnsweredThroughTheServiceWithTheViewAndShowsInTheOverlay()
    {
        await using var setting = await StartAtKIAvatarAsync();
        // Opening the view has already pushed the app's context to the service, including the
        // title of the current view.
        Assert.Equal("KI-Avatar Verwaltung", (string?)setting.Assistant.Context?["currentViewTitle"]);

        var page = setting.Run("type EditorManualVoiceText Wie viele Fahrzeuge haben wir?", "click BtnManualVoiceTurn");
        // The reply repeats the question and the view title, showing that the text turn reached
        // the service together with the view context.
        Assert.Contains("LblLastAssistantTextLive: Stand-in-Antwort auf \"Wie viele Fahrzeuge haben wir?\" (Ansicht: KI-Avatar Verwaltung).", page);
        page = setting.Run("type EditorManualVoiceText Wer hat Dienst?", "click BtnManualVoiceTurn");
        Assert.Contains("Transcript: Wer hat Dienst?", page);

        // A blank text raises an alert and is not sent; OK closes it, and the service then holds
        // only the two earlier turns.
        Assert.Contains("Bitte zuerst einen Text eingeben.", setting.Run("type EditorManualVoiceText  ", "click BtnManualVoiceTurn"));
        setting.Run("OK");
        Assert.Equal(["Wie viele Fahrzeuge haben wir?", "Wer hat Dienst?"], setting.Assistant.Turns.Select(t => t.Text));

        // After going home, the overlay shows the start page's context and the llm route.
        page = setting.Run("click btn_home", "click AssistantOverlayMiniButton");
        Assert.Contains("LblContext: View: Startseite • Route: llm", page);
    }

    [Fact]
    public async Task ViewButtonsOpenTheMembersAndGoHomeThroughTheActionBus()
    {
        await using var setting = await StartAtKIAvatarAsync();
        // Mv_Maschinisten belongs to the members view, so it shows that view is open.
        var page = setting.Run("click BtnOpenViewMitglieder");
        Assert.Contains("Mv_Maschinisten", page);

        // AktuellerEinsatzLabel belongs to the home page, and the missing LblFooter shows the
        // KI-Avatar view was left.
        page = setting.Run("click btn_back", "click BtnActionGoHome");
        Assert.Contains("AktuellerEinsatzLabel", page);
        Assert.DoesNotContain("LblFooter", page);
    }

    /// <summary>
    /// One client shared by the bridge tests; it reaches the bridge only while a Shell is running.
    /// </summary>
    private static readonly HttpClient Bridge = new() { BaseAddress = new Uri("http://127.0.0.1:5005/") };

    /// <summary>Invokes a client action through the app's bridge as the assistant service does; gives the answer's message, or "ok".</summary>
    private static async Task<string?> InvokeAsync(string action, object? arguments = null)
    {
        // Serializes the arguments into a JSON object and adds the action name, so { username,
        // secret } is sent as { username, secret, action }; with no arguments only "action" is
        // sent.
        var args = System.Text.Json.JsonSerializer.SerializeToNode(arguments ?? new { })!.AsObject();
        args["action"] = action;
        var answer = await (await Bridge.PostAsJsonAsync("tools/invoke", new { toolName = "client.invoke_action", arguments = args })).Content.ReadFromJsonAsync<JsonObject>();
        // A success flag of true gives "ok"; otherwise the answer's message, or null when there is
        // none.
        return (bool?)answer?["success"] == true ? "ok" : (string?)answer?["message"];
    }

    [Fact]
    public async Task BridgeAnswersHealthContextAndRunsAKnownActionButRefusesAnUnknownOne()
    {
        await using var setting = await StartAtKIAvatarAsync();
        setting.Run("click btn_home");
        Assert.Contains("\"status\":\"ok\"", await Bridge.GetStringAsync("health"));
        // The context reports the view the app shows now, the start page after btn_home.
        Assert.Contains("\"currentViewTitle\":\"Startseite\"", await Bridge.GetStringAsync("context"));

        Assert.Equal("ok", await InvokeAsync("OpenMitgliederverwaltung"));
        Assert.Contains("Mv_Maschinisten", setting.Run("show"));
        // An unknown action is answered with a message and runs nothing.
        Assert.Equal("Die Aktion 'Fliegen' ist technisch nicht bekannt.", await InvokeAsync("Fliegen"));
    }

    [Fact]
    public async Task LoginAndSupportAutomationRunThroughTheAppsOwnControls()
    {
        await using var shell = await Shell.StartAsync();
        shell.Run("show");
        // A wrong secret is refused, and the page shows no welcome, so no login happened.
        Assert.NotEqual("ok", await InvokeAsync("legacy.login.with_credentials", new { username = Shell.AdminUser, secret = "falsch" }));
        Assert.DoesNotContain("Willkommen", shell.Run("show"));

        Assert.Equal("ok", await InvokeAsync("legacy.login.with_credentials", new { username = Shell.AdminUser, secret = Shell.AdminPassword }));
        Assert.Contains("Willkommen, admin", shell.Run("show"));

        Assert.Equal("ok", await InvokeAsync("legacy.support.open"));
        Assert.Contains("SupportMessageEditor", shell.Run("show"));
        Assert.Equal("ok", await InvokeAsync("legacy.support.send_message", new { category = "Fehler melden", message = "Drucker druckt nicht" }));
        // The support form's send arrives at the server as exactly one mail whose text holds the
        // message and the user's name.
        var mail = Assert.Single(shell.Server.State.SentMails);
        Assert.Contains("Drucker druckt nicht", (string?)mail["text"]);
        Assert.Contains("User: admin", (string?)mail["text"]);
    }

    // The assistant service is started by the app as local-runtime.json says (here the stand-in's
    // program), from a folder with its assistant.settings.json.
    [Fact]
    public async Task RuntimeStartsAndStopsTheServiceSettingsAreSavedAndLoadedAndAWrongAddressIsReported()
    {
        // No assistant service is started here: the app must launch it itself from the runtime
        // settings.
        await using var shell = await Shell.StartAsync();
        await using var ollama = await OllamaServer.StartAsync(["llama3.2"]);
        var folder = Directory.CreateTempSubdirectory("assistant-service-").FullName;
        // Preset with preferred model mistral, so the view's first load shows it read this file.
        File.WriteAllText(Path.Combine(folder, "assistant.settings.json"), """{"voice":{"response":{"preferred_model":"mistral"}}}""");
        // The start command is dotnet with the assembly that holds AssistantService as its
        // argument, run from the folder holding the settings file.
        await new FireDB.Services.KIAvatar.KIAvatarLocalRuntimeSettingsStore().SaveAsync(new()
        {
            AssistantServiceRootPath = folder,
            PythonExecutablePath = "dotnet",
            AssistantStartArguments = typeof(AssistantService).Assembly.Location,
        });
        var page = shell.Run([.. Shell.Login(), "click BtnAdmin", "click KI-Avatar"]);
        Assert.Contains("Entry EntryVoicePreferredModel: \"mistral\"", page);
        Assert.Contains("LblLocalRuntimeAssistantReachable: Nein", page);

        // The start waits for the service between probes, when the host sees nothing running: the alert comes later.
        page = shell.Run("click BtnRuntimeStart");
        // Polls every half second, for up to 30 s, until the start's alert appears.
        for (var until = DateTime.UtcNow.AddSeconds(30); !page.Contains("ALERT") && DateTime.UtcNow < until; Thread.Sleep(500))
            page = shell.Run("show");
        Assert.Contains("Assistant und Ollama erreichbar.", page);
        // Saving writes both stores: max_chars into the service's settings file, and the default
        // model into the app's own KIAvatarSettingsStore.
        page = shell.Run("OK", "type EntryDefaultModel llama3.2:3b", "type EntryVoiceMaxChars 240", "click BtnSaveSettings");
        Assert.Contains("LblFooter: KI-Avatar Verwaltung: Konfiguration aktualisiert", page);
        Assert.Contains("\"max_chars\": 240", File.ReadAllText(Path.Combine(folder, "assistant.settings.json")));
        Assert.Equal("llama3.2:3b", (await new FireDB.Services.KIAvatar.KIAvatarSettingsStore().LoadAsync()).DefaultModel);
        // The typed phi3 is replaced by the saved value on load.
        Assert.Contains("Entry EntryDefaultModel: \"llama3.2:3b\"", shell.Run("type EntryDefaultModel phi3", "click BtnLoadSettings"));

        // An address that is not the running Ollama server's makes the test report it as
        // unreachable.
        page = shell.Run("type EntryOllamaBaseUrl http://127.0.0.1:11999", "click BtnTestOllama");
        Assert.Contains("LblAssistantStateDetail: Ollama nicht erreichbar", page);

        // Stopping ends the process the app started, so the assistant becomes unreachable.
        Assert.Contains("Assistant nicht erreichbar.", shell.Run("click BtnRuntimeStop"));
        Assert.Contains("LblLocalRuntimeAssistantReachable: Nein", shell.Run("OK"));
    }

    [Fact]
    public async Task KnowledgeDocumentsAreUploadedReindexedDeletedAndAnswerAQuery()
    {
        await using var setting = await StartAtKIAvatarAsync();
        var folder = Directory.CreateTempSubdirectory("knowledge-").FullName;
        // Dienstanweisung.txt has two paragraphs separated by a blank line and
        // Ausrueckeordnung.txt one; the reindex below expects 3 chunks in total.
        File.WriteAllText(Path.Combine(folder, "Dienstanweisung.txt"), "Atemschutzgeräte prüft der Gerätewart monatlich.\n\nDie Fahrzeughalle wird samstags gereinigt.");
        File.WriteAllText(Path.Combine(folder, "Ausrueckeordnung.txt"), "Bei Brand rückt das HLF zuerst aus.");
        Assert.Contains("LblStatus: Wissensstatus geladen. Intern: 0", setting.Run("click Wissenssystem"));

        // Each "Upload vorbereiten" click opens a file prompt, and the path sent next answers it.
        setting.Run("click Upload vorbereiten");
        setting.Run(Path.Combine(folder, "Dienstanweisung.txt"), "click Upload vorbereiten");
        var page = setting.Run(Path.Combine(folder, "Ausrueckeordnung.txt"));
        Assert.Contains("LblStatus: Wissensstatus geladen. Intern: 2", page);
        Assert.Contains("Ausrueckeordnung.txt", page);

        // The reindex asks for confirmation first; "Ja" answers it.
        Assert.Contains("Chunks gesamt: 3", setting.Run("click Reindex vorbereiten", "Ja"));
        // "#2" addresses the control of that name in the second row, so this deletes
        // Ausrueckeordnung.txt after confirmation.
        setting.Run("OK", "click Löschen#2", "Ja");
        Assert.Equal("Dienstanweisung.txt", (string?)Assert.Single(setting.Assistant.Documents)["filename"]);

        page = setting.Run("click btn_back", "click KI-Avatar", "type EditorKnowledgeQuery Wer prüft die Atemschutzgeräte?", "click BtnRunKnowledgeQuery");
        Assert.Contains("Atemschutzgeräte prüft der Gerätewart monatlich.", page);
        Assert.Contains("Dokument: Dienstanweisung.txt", page);
        // Checks that the first hit is drawn through its item template: file name, a one-word
        // label, score 2 and the matching paragraph, in that order.
        Assert.Matches(@"List CvKnowledgeHits: 2 items\s+\[0\]\s+Label: Dienstanweisung\.txt\s+Label: \w+\s+Label: Score: 2\s+Label: Atemschutzgeräte prüft der Gerätewart monatlich\.", page);   // each hit through its template
        Assert.Contains("Bitte eine Frage eingeben.", setting.Run("type EditorKnowledgeQuery  ", "click BtnRunKnowledgeQuery"));
    }

    [Fact]
    public async Task WakewordStartsAndStopsThroughTheServiceAndTheStatusShowsIt()
    {
        await using var setting = await StartAtKIAvatarAsync();
        // Start and stop each change the service's WakewordRunning flag, and the status label
        // follows once the alert is closed.
        Assert.Contains("Wakeword-Livebetrieb wurde gestartet.", setting.Run("click BtnWakewordLiveStart"));
        Assert.True(setting.Assistant.WakewordRunning);
        Assert.Contains("LblVoiceStateLive: wakeword_listening", setting.Run("OK"));

        Assert.Contains("Wakeword-Livebetrieb wurde gestoppt.", setting.Run("click BtnWakewordLiveStop"));
        Assert.False(setting.Assistant.WakewordRunning);
        Assert.Contains("LblVoiceStateLive: idle", setting.Run("OK"));

        // A blank base URL is refused with an alert before any call.
        Assert.Contains("Assistant Base URL ist leer.", setting.Run("type EntryAssistantBaseUrl  ", "click BtnWakewordLiveStart"));
    }

    [Fact]
    public async Task FastPathRulesAreCreatedChangedDeletedSavedAndAnswerATextTurn()
    {
        await using var setting = await StartAtKIAvatarAsync();
        // Two empty rules are added, and #1 and #2 fill the first and second row.
        setting.Run("click BtnAddFastPathRule", "click BtnAddFastPathRule", "type Regelname#1 Mitglieder öffnen", "type Muster#1 öffne mitglieder",
            "type Tool#1 client.open_view", "type Regelname#2 Ping", "type Muster#2 ping bitte");
        Assert.Contains("LblFastPathSummary: 2 Regeln gespeichert.", setting.Run("click BtnSaveFastPathRules"));
        // The service stores the saved rules under "rules", each with its display_name, in row
        // order.
        Assert.Equal(["Mitglieder öffnen", "Ping"], ((JsonArray)setting.Assistant.FastPathRules["rules"]!).Select(r => (string?)r!["display_name"]));

        Assert.Contains("LblFastPathSummary: 1 Regeln gespeichert.", setting.Run("click Regel löschen#2", "click BtnSaveFastPathRules"));
        var page = setting.Run("type EditorManualVoiceText Bitte öffne Mitglieder", "click BtnManualVoiceTurn");
        // The pattern "öffne mitglieder" matches the turn text "Bitte öffne Mitglieder", so the
        // turn takes the fast path and calls the rule's tool instead of the model.
        Assert.Contains("LblLastAssistantTextLive: Stand-in: Regel 'Mitglieder öffnen' ruft client.open_view auf.", page);
        Assert.Contains("LblVoiceRoute: fast_path", page);

        Assert.Contains("Assistant Base URL ist leer.", setting.Run("type EntryAssistantBaseUrl  ", "click BtnSaveFastPathRules"));
    }

    [Fact]
    public async Task ActionBuilderSavesChangesAndReadsBackItsRules()
    {
        await using var setting = await StartAtKIAvatarAsync();
        // With no saved rule the builder offers a default proposal, which can be saved as it is.
        Assert.Contains("Keine gespeicherte Regel gefunden. Standardvorschlag geladen.", setting.Run("click BtnOpenActionBuilder"));
        Assert.Contains("Die Regel wurde gespeichert.", setting.Run("click Speichern"));
        setting.Run("OK", "type EditorPatterns Zeige Mitglied {query}");
        Assert.Contains("Die Regel wurde gespeichert.", setting.Run("click Speichern"));
        // Renaming after a save yields a second rule: the first keeps id mitglied_anzeigen with
        // the changed pattern, and the second holds the chosen tool.
        setting.Run("OK", "type EntryRuleName Kamerad suchen", "pick PickerTool firedb.search_members", "click Speichern");
        var page = setting.Run("OK");
        Assert.Contains("Mitglied anzeigen | Kamerad suchen", page);
        var rule = setting.Assistant.ActionRules.First();
        Assert.Equal("mitglied_anzeigen", (string?)rule["rule_id"]);
        Assert.Equal(["Zeige Mitglied {query}"], ((JsonArray)rule["patterns"]!).Select(p => (string?)p));
        Assert.Equal("firedb.search_members", (string?)setting.Assistant.ActionRules[1]["tool"]!["name"]);

        // A pattern without the {query} placeholder is refused.
        Assert.Contains("Jedes Sprachmuster muss aktuell den Platzhalter {query} enthalten.", setting.Run("type EditorPatterns Zeige Mitglied", "click Speichern"));
    }

    [Fact]
    public async Task VoiceProviderSettingsAreSavedToTheServiceAndLoadedBack()
    {
        await using var setting = await StartAtKIAvatarAsync();
        Assert.Contains("Keine gültige Konfiguration erhalten. Standardwerte geladen.", setting.Run("click BtnOpenVoiceProviderSettings"));
        var page = setting.Run("pick PickerSttEngine whisper_cpp", "pick PickerSttModel medium", "type EntrySttLanguage en", "click BtnSave");
        // Changing the STT engine or model asks for a restart of the local runtime.
        Assert.Contains("Gespeichert. STT-Engine oder STT-Modell wurde geändert: Bitte lokale Runtime neu starten.", page);
        Assert.Equal(("whisper_cpp", "medium", "en"), ((string?)setting.Assistant.VoiceConfig["stt_engine"], (string?)setting.Assistant.VoiceConfig["stt_model_name"], (string?)setting.Assistant.VoiceConfig["stt_language"]));

        (setting.Assistant.VoiceConfig["preferred_model"], setting.Assistant.VoiceConfig["max_chars"]) = ("llama3.2", 400);   // set on the service, not shown in the form
        page = setting.Run("type EntrySttLanguage de", "click BtnLoad");
        // Load replaces the typed "de" with the stored "en", from source memory.
        Assert.Contains("Konfiguration geladen: memory", page);
        Assert.Contains("EntrySttLanguage: \"en\"", page);
        Assert.Contains("Gespeichert.", setting.Run("click BtnSave"));
        // Saving after a load keeps the fields the form does not show, instead of erasing them.
        Assert.Equal(("llama3.2", 400), ((string?)setting.Assistant.VoiceConfig["preferred_model"], (int)setting.Assistant.VoiceConfig["max_chars"]!));
    }

    // The context a screen publishes can only narrow the global allow-list; an empty one narrows nothing.
    [Fact]
    public void ContextNarrowsTheAllowedActionsButNeverWidensThem()
    {
        var policy = new FireDB.Services.KIAvatar.AssistantClientAccessPolicy();
        var context = new FireDB.KIAvatar.Context.ClientContextSnapshot { AllowedActions = ["GoHome", "Fliegen"] };
        // Names match without regard to case; OpenAdmin is refused because the context does not
        // list it, and Fliegen is refused although listed, because the global allow-list lacks it.
        Assert.True(policy.IsActionAllowedInContext("gohome", context));
        Assert.False(policy.IsActionAllowedInContext("OpenAdmin", context));
        Assert.False(policy.IsActionAllowedInContext("Fliegen", context));
        // An empty context limits nothing, so the global allow-list alone decides.
        Assert.True(policy.IsActionAllowedInContext("OpenAdmin", new()));
    }

    // A service that answers but was started elsewhere counts as running and is not stopped from here.
    [Fact]
    public async Task RuntimeManagerLeavesAServiceStartedElsewhereRunning()
    {
        // A fresh data folder, so the manager reads no runtime settings left by an earlier test.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("firedb-test-").FullName);
        await using var assistant = await AssistantService.StartAsync();
        // Both constructor arguments are built with new().
        var manager = new FireDB.Services.KIAvatar.KIAvatarLocalRuntimeManager(new(), new());
        await manager.InitializeAsync();
        // Stopping a service this manager did not launch leaves it reachable and running and marks
        // it as not managed; Ollama is not started here, so it reports as unreachable.
        var state = await manager.StopAsync();
        Assert.True(state.IsAssistantReachable);
        Assert.True(state.IsProcessRunning);
        Assert.False(state.IsManagedProcess);
        Assert.Equal("Assistant erreichbar, Ollama nicht erreichbar.", state.StatusText);
    }
}
