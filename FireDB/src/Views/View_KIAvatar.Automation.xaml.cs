/*
 * Drives the automation side of the KI-Avatar admin view. It sends tool calls and client actions
 * through `_mainPage` and shows the outcome in `LblFooter` and the diagnostics log. It loads the
 * automation audit into a list and publishes this view's context and the project manifest to the
 * assistant context host. It also imports runtime-asset ZIP packages into the runtime asset
 * folder. On load, `View_KIAvatar_Loaded` first resolves services from the handler's MAUI context,
 * then loads initial data, then publishes the manifest and the view context. Context publishing
 * reads the form controls, so the UI must already be filled. Every method here except
 * `ImportRuntimeAssetsZipAsync` catches its own exceptions and reports them instead of rethrowing.
 */
using System.Text.Json;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using FireDB.KIAvatar.Abstractions;
using FireDB.KIAvatar.Actions;
using FireDB.KIAvatar.Config;
using FireDB.KIAvatar.Tools;
using FireDB.Services.KIAvatar;

namespace FireDB.Views;

public partial class View_KIAvatar : ContentView
{
    /// <summary>
    /// Asks the tool `client.get_automation_audit` for the audit and reads two keys from
    /// `result.Data`: `count` for the summary line and `entries` for the rows. The summary comes
    /// from the reported `count`, not from the number of rows, so a missing `count` key shows the
    /// "no entries" text even when `entries` holds data.
    /// </summary>
    private async Task RefreshAutomationAuditAsync()
    {
        try
        {
            WriteDiagnostics("Automation-Audit wird geladen...");

            var toolRequest = new AssistantToolCallRequest
            {
                ToolName = "client.get_automation_audit",
                Source = "View_KIAvatar"
            };

            var result = await _mainPage.ExecuteAssistantToolAsync(toolRequest);

            // On a failed tool result the list is cleared and the tool's message is shown, so rows
            // from an earlier load never stay next to an error text.
            if (!result.Success)
            {
                LblAutomationAuditSummary.Text = $"Audit konnte nicht geladen werden: {result.Message}";
                CvAutomationAudit.ItemsSource = null;
                WriteDiagnostics($"Automation-Audit fehlgeschlagen: {result.Message}");
                return;
            }

            int count = 0;
            if (result.Data.TryGetValue("count", out var countValue))
                count = ConvertToInt(countValue);

            List<AutomationAuditDisplay> items = new();

            if (result.Data.TryGetValue("entries", out var entriesValue) && entriesValue is not null)
            {
                // The `entries` value arrives as an untyped object. Serializing it and
                // deserializing again turns it into typed DTOs. Case-insensitive matching lets
                // keys such as `CreatedAtUtc` or `createdAtUtc` fill the DTO's lower-case fields.
                // A JSON `null` becomes an empty list.
                string json = JsonSerializer.Serialize(entriesValue);
                var list = JsonSerializer.Deserialize<List<AutomationAuditEntryDto>>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                }) ?? new List<AutomationAuditEntryDto>();

                // Rows are sorted newest first and blank text fields show "-". The success flag
                // picks both the label and the colour. The UTC timestamp is converted to local
                // time and formatted day-first, for example 05.03.2024 14:07:09.
                items = list
                    .OrderByDescending(x => x.createdAtUtc)
                    .Select(x => new AutomationAuditDisplay
                    {
                        ActionName = string.IsNullOrWhiteSpace(x.actionName) ? "-" : x.actionName,
                        SuccessText = x.success ? "Erfolg" : "Fehler",
                        SuccessColor = x.success ? Colors.LightGreen : Colors.OrangeRed,
                        TargetKeyText = $"Target: {(string.IsNullOrWhiteSpace(x.targetKey) ? "-" : x.targetKey)}",
                        TimestampText = $"Zeit: {x.createdAtUtc.ToLocalTime():dd.MM.yyyy HH:mm:ss}",
                        Message = string.IsNullOrWhiteSpace(x.message) ? "-" : x.message,
                        SourceText = $"Quelle: {(string.IsNullOrWhiteSpace(x.source) ? "-" : x.source)}",
                        TimeoutText = x.timedOut ? "Timeout: Ja" : "Timeout: Nein"
                    })
                    .ToList();
            }

            // Sets the source to null before assigning the freshly built list, so the collection
            // view drops the old rows before binding the new ones.
            CvAutomationAudit.ItemsSource = null;
            CvAutomationAudit.ItemsSource = items;
            // `count` stays 0 when the key is missing, and any value that converts to zero or less
            // also picks the "no entries" text.
            LblAutomationAuditSummary.Text = count <= 0
                ? "Keine Automation-Audit-Einträge vorhanden."
                : $"{count} Audit-Eintrag(e) geladen.";
            WriteDiagnostics($"Automation-Audit geladen: {count} Eintrag(e).");
        }
        catch (Exception ex)
        {
            LblAutomationAuditSummary.Text = $"Audit konnte nicht geladen werden: {ex.Message}";
            CvAutomationAudit.ItemsSource = null;
            WriteDiagnostics($"Automation-Audit Fehler: {ex}");
        }
    }

    /// <summary>
    /// Runs any registered tool by name. A null `arguments` becomes an empty dictionary, so the
    /// request never carries null arguments. The result message is always logged, the footer shows
    /// success or failure, and exceptions go only to the footer and the log.
    /// </summary>
    private async Task RunToolCallAsync(string toolName, Dictionary<string, object?>? arguments = null)
    {
        try
        {
            var request = new AssistantToolCallRequest
            {
                ToolName = toolName,
                Source = "View_KIAvatar",
                Arguments = arguments ?? new Dictionary<string, object?>()
            };

            var result = await _mainPage.ExecuteAssistantToolAsync(request);
            WriteDiagnostics("ToolCall: " + result.Message);

            if (result.Success)
            {
                LblFooter.Text = "Tool erfolgreich: " + toolName;

                // Only `client.get_context` gets extra logging. A missing key logs "-", while a
                // key present with a null value logs an empty string, because concatenating a null
                // string adds nothing.
                if (toolName == "client.get_context")
                {
                    var viewKey = result.Data.TryGetValue("currentViewKey", out var currentViewKey) ? currentViewKey?.ToString() : "-";
                    var viewTitle = result.Data.TryGetValue("currentViewTitle", out var currentViewTitle) ? currentViewTitle?.ToString() : "-";
                    WriteDiagnostics("Kontext: viewKey=" + viewKey + ", viewTitle=" + viewTitle);
                }
            }
            else
            {
                LblFooter.Text = "Tool fehlgeschlagen: " + toolName;
            }
        }
        catch (Exception ex)
        {
            WriteDiagnostics("ToolCall-Fehler: " + ex.Message);
            LblFooter.Text = "Tool-Fehler: " + toolName;
        }
    }

    /// <summary>
    /// Sends a parameterless client action by name through the action bus. It follows the same
    /// pattern as the tool call: the message goes to the log and the footer reports success,
    /// failure or exception.
    /// </summary>
    private async Task RunClientActionAsync(string actionName)
    {
        try
        {
            var actionRequest = new ClientActionRequest
            {
                ActionName = actionName,
                Source = "View_KIAvatar"
            };

            var result = await _mainPage.ExecuteAssistantActionAsync(actionRequest);
            WriteDiagnostics("ActionBus: " + result.Message);

            if (result.Success)
            {
                LblFooter.Text = "Action erfolgreich: " + actionName;
                return;
            }

            LblFooter.Text = "Action fehlgeschlagen: " + actionName;
        }
        catch (Exception ex)
        {
            WriteDiagnostics("ActionBus-Fehler: " + ex.Message);
            LblFooter.Text = "Action-Fehler: " + actionName;
        }
    }

    /// <summary>
    /// Opens a view by sending the `OpenView` action with the key in the `viewKey` parameter. The
    /// footer names the view key, not the action.
    /// </summary>
    private async Task RunOpenViewActionAsync(string viewKey)
    {
        try
        {
            var actionRequest = new ClientActionRequest
            {
                ActionName = "OpenView",
                Source = "View_KIAvatar",
                Parameters = new Dictionary<string, object?>
                {
                    ["viewKey"] = viewKey
                }
            };

            var result = await _mainPage.ExecuteAssistantActionAsync(actionRequest);
            WriteDiagnostics("OpenView: " + result.Message);

            if (result.Success)
            {
                LblFooter.Text = "OpenView erfolgreich: " + viewKey;
                return;
            }

            LblFooter.Text = "OpenView fehlgeschlagen: " + viewKey;
        }
        catch (Exception ex)
        {
            WriteDiagnostics("OpenView-Fehler: " + ex.Message);
            LblFooter.Text = "OpenView-Fehler: " + viewKey;
        }
    }

    /// <summary>
    /// Lets the context host decide whether the project manifest must be sent again. The returned
    /// flag only chooses which log line is written. A missing host skips the sync, and errors are
    /// logged in full.
    /// </summary>
    private async Task PublishProjectManifestIfNeededAsync()
    {
        WriteDiagnostics("PublishProjectManifestIfNeededAsync gestartet.");

        if (_assistantContextHost is null)
        {
            WriteDiagnostics("Projektmanifest-Sync übersprungen: AssistantContextHost ist NULL.");
            return;
        }

        try
        {
            bool changed = await _assistantContextHost.EnsureProjectManifestPublishedAsync();

            if (changed)
                WriteDiagnostics("Projektmanifest wurde aktualisiert und an den lokalen Assistant-Service übertragen.");
            else
                WriteDiagnostics("Projektmanifest unverändert, keine erneute Übertragung notwendig.");
        }
        catch (Exception ex)
        {
            WriteDiagnostics($"Projektmanifest konnte nicht publiziert werden: {ex}");
        }
    }

    /// <summary>
    /// Publishes this view's state to the context host under the fixed key `admin.kiavatar`. It
    /// sends the names of the tools and client actions it offers, a snapshot of every form field as
    /// strings, and fixed context notes. With `includeDemoSelection` it also sends a fixed selected
    /// entity and one extra note. Otherwise the selection fields stay null.
    /// </summary>
    private async Task PublishKiAvatarContextAsync(bool includeDemoSelection = false)
    {
        if (_assistantContextHost is null)
        {
            WriteDiagnostics("KI-Avatar-Kontext übersprungen: AssistantContextHost ist NULL.");
            return;
        }

        try
        {
            var tools = new List<string>
            {
                "runtime.start",
                "runtime.stop",
                "runtime.refresh_status",
                "runtime.test_chat",
                "runtime.test_tool",
                "settings.save",
                "settings.load",
                "settings.reset",
                "settings.delete_file",
                "client.get_context",
                "client.open_view",
                "client.invoke_action",
                "voice.manual_turn",
                "voice.recorded_turn",
                "voice.tts_test",
                "voice.apply_tuning",
                "avatar.refresh",
                "avatar.snapshot",
                "avatar.apply_visual_settings",
                "avatar.reset_visual_settings",
                // The client actions this view's own buttons run through the action bus.
                "GoHome", "OpenAdmin", "OpenKIAvatar", "OpenMitgliederverwaltung"
            };

            // Text entries are trimmed, and checkboxes become "True" or "False" through
            // `bool.ToString`. The slider uses the "0.00" format with the current culture, so a
            // rate of 1.25 becomes "1.25" or "1,25" depending on the culture. The labels read
            // through `?.` send null if the control is null.
            var formValues = new Dictionary<string, string?>
            {
                ["assistant_base_url"] = EntryAssistantBaseUrl.Text?.Trim(),
                ["ollama_base_url"] = EntryOllamaBaseUrl.Text?.Trim(),
                ["default_model"] = EntryDefaultModel.Text?.Trim(),
                ["wakeword"] = EntryWakeword.Text?.Trim(),
                ["listen_window_seconds"] = EntryListenWindow.Text?.Trim(),
                ["voice_preferred_model"] = EntryVoicePreferredModel.Text?.Trim(),
                ["voice_timeout_seconds"] = EntryVoiceTimeoutSeconds.Text?.Trim(),
                ["voice_max_sentences"] = EntryVoiceMaxSentences.Text?.Trim(),
                ["voice_max_chars"] = EntryVoiceMaxChars.Text?.Trim(),
                ["voice_sentence_pause_ms"] = EntryVoiceSentencePauseMs.Text?.Trim(),
                ["tts_speaking_rate"] = SliderTtsSpeakingRate.Value.ToString("0.00"),
                ["wakeword_enabled"] = ChkWakewordEnabled.IsChecked.ToString(),
                ["audio_enabled"] = ChkAudioEnabled.IsChecked.ToString(),
                ["tool_calling_enabled"] = ChkToolCallingEnabled.IsChecked.ToString(),
                ["action_bus_enabled"] = ChkActionBusEnabled.IsChecked.ToString(),
                ["ui_automation_fallback_enabled"] = ChkUiAutomationFallback.IsChecked.ToString(),
                ["require_allow_list"] = ChkRequireAllowList.IsChecked.ToString(),
                ["assistant_state"] = LblAssistantState.Text,
                ["assistant_state_detail"] = LblAssistantStateDetail.Text,
                ["runtime_status"] = LblLocalRuntimeStatus.Text,
                ["bridge_health"] = LblBridgeHealth.Text,
                ["voice_state_live"] = LblVoiceStateLive.Text,
                ["last_transcript_live"] = LblLastTranscriptLive.Text,
                ["last_assistant_text_live"] = LblLastAssistantTextLive.Text,
                ["avatar_state"] = LblAvatarStateTitle?.Text,
                ["avatar_state_source"] = LblAvatarStateSource?.Text,
                ["avatar_visual_profile"] = PickerAvatarVisualProfile.SelectedItem?.ToString(),
                ["avatar_animations_enabled"] = ChkAvatarAnimationsEnabled.IsChecked.ToString(),
                ["avatar_compact_mode"] = ChkAvatarCompactMode.IsChecked.ToString(),
                ["avatar_show_status_text"] = ChkAvatarShowStatusText.IsChecked.ToString(),
                ["avatar_show_voice_hints"] = ChkAvatarShowVoiceHints.IsChecked.ToString(),
                ["avatar_executive_summary"] = LblAvatarExecutiveSummary?.Text
            };

            var executiveSummary = new List<string>
            {
                "Admin- und Diagnoseansicht für den lokalen Assistant-Service.",
                "Hier werden Runtime, Bridge, Modellstatus, Tool-Schicht und Sprachpipeline überwacht.",
                "Der Voice-Tuning-Bereich dient der Feinjustierung von Antwortlänge, Timeout und TTS-Verhalten."
            };

            // All three selection values stay null unless the demo selection is requested, so a
            // normal publish reports no selected entity.
            string? selectedModuleKey = null;
            string? selectedHostElementName = null;
            string? selectedHostElementTitle = null;

            if (includeDemoSelection)
            {
                selectedModuleKey = "settings";
                selectedHostElementName = "ki-avatar";
                selectedHostElementTitle = "KI-Avatar Einstellungen";

                executiveSummary.Add("Der Kontext wurde manuell über die Diagnosefunktion aktualisiert.");
            }

            // No popups are reported as open, because an empty array is always passed.
            await _assistantContextHost.PublishViewAsync(
                viewKey: "admin.kiavatar",
                viewTitle: "KI-Avatar Verwaltung",
                visibleActions: tools,
                selectedEntityType: selectedModuleKey,
                selectedEntityId: selectedHostElementName,
                selectedEntityLabel: selectedHostElementTitle,
                openPopups: Array.Empty<string>(),
                formState: formValues,
                contextNotes: executiveSummary);
        }
        catch (Exception ex)
        {
            WriteDiagnostics($"KI-Avatar-Kontext konnte nicht publiziert werden: {ex}");
        }
    }

    /// <summary>
    /// Finds the folder that holds the runtime assets inside an extracted ZIP and stops at the
    /// first match. The checks run in this order: `extractedRoot/runtime_assets`, then the root
    /// itself if it contains `whisper`, `piper` or `wakeword`, then each direct subfolder the same
    /// way. Only one level below the root is searched. For example,
    /// `root/pkg/runtime_assets/whisper` resolves to `root/pkg/runtime_assets`.
    /// </summary>
    private static string? DetectRuntimeAssetsPackageRoot(string extractedRoot)
    {
        if (!Directory.Exists(extractedRoot))
            return null;

        string directRuntimeAssets = Path.Combine(extractedRoot, "runtime_assets");
        if (Directory.Exists(directRuntimeAssets))
            return directRuntimeAssets;

        // The non-short-circuit `|` runs all three existence checks, but the result equals a
        // logical OR: one matching folder is enough.
        bool rootLooksLikeRuntimeAssets =
            Directory.Exists(Path.Combine(extractedRoot, "whisper")) |
            Directory.Exists(Path.Combine(extractedRoot, "piper")) |
            Directory.Exists(Path.Combine(extractedRoot, "wakeword"));

        if (rootLooksLikeRuntimeAssets)
            return extractedRoot;

        // Subfolders are tried in the order `Directory.GetDirectories` returns them, so with
        // several candidates the first one listed wins.
        foreach (string directory in Directory.GetDirectories(extractedRoot))
        {
            string candidate = Path.Combine(directory, "runtime_assets");
            if (Directory.Exists(candidate))
                return candidate;

            bool candidateLooksLikeRuntimeAssets =
                Directory.Exists(Path.Combine(directory, "whisper")) |
                Directory.Exists(Path.Combine(directory, "piper")) |
                Directory.Exists(Path.Combine(directory, "wakeword"));

            if (candidateLooksLikeRuntimeAssets)
                return directory;
        }

        return null;
    }

    /// <summary>
    /// Copies the whole tree of `sourceDir` into `targetDir` and keeps relative paths. Files with
    /// the same relative path are overwritten, and files that exist only in the target are left in
    /// place. The first pass also creates empty source folders, which the file pass alone would
    /// not.
    /// </summary>
    private static void MergeDirectory(string sourceDir, string targetDir)
    {
        Directory.CreateDirectory(targetDir);

        foreach (string directory in Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(sourceDir, directory);
            Directory.CreateDirectory(Path.Combine(targetDir, relative));
        }

        foreach (string file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(sourceDir, file);
            string destination = Path.Combine(targetDir, relative);
            string? destinationDir = Path.GetDirectoryName(destination);

            // Makes sure the file's parent folder exists before `File.Copy`, which fails when the
            // destination folder is missing.
            if (!string.IsNullOrWhiteSpace(destinationDir))
                Directory.CreateDirectory(destinationDir);

            File.Copy(file, destination, true);
        }
    }

    /// <summary>
    /// Imports a runtime-assets ZIP into the known runtime asset folder. Unlike the other methods
    /// here, it throws when the ZIP is missing, the target is unknown or no asset structure is
    /// found, so the caller must catch. The body contains no `await`, so extraction and copying run
    /// synchronously on the calling thread.
    /// </summary>
    private async Task ImportRuntimeAssetsZipAsync(string zipPath)
    {
        if (string.IsNullOrWhiteSpace(zipPath) || !File.Exists(zipPath))
            throw new FileNotFoundException("Die ausgewählte ZIP-Datei wurde nicht gefunden.", zipPath);

        // The target folder comes from `_lastRuntimeAssetsRootDir` first, then from the label
        // text. The label's "-" placeholder is treated as unknown.
        string? runtimeAssetsRoot = _lastRuntimeAssetsRootDir;

        if (string.IsNullOrWhiteSpace(runtimeAssetsRoot))
        {
            runtimeAssetsRoot = LblRuntimeAssetsRoot.Text?.Trim();
            if (runtimeAssetsRoot == "-")
                runtimeAssetsRoot = null;
        }

        if (string.IsNullOrWhiteSpace(runtimeAssetsRoot))
            throw new InvalidOperationException("Der Runtime-Asset-Ordner ist aktuell nicht bekannt.");

        Directory.CreateDirectory(runtimeAssetsRoot);

        // Each import extracts into its own cache subfolder, named by a GUID in "N" format (32 hex
        // digits without dashes), so separate imports never share extracted files.
        string extractTempRoot = Path.Combine(
            FileSystem.CacheDirectory,
            "kiavatar_runtime_assets_import",
            Guid.NewGuid().ToString("N"));

        Directory.CreateDirectory(extractTempRoot);

        try
        {
            WriteDiagnostics("ZIP-Import gestartet: " + zipPath);

            System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, extractTempRoot, overwriteFiles: true);

            // The structure is detected in the extracted copy, and only the detected package root
            // is merged, so wrapper folders from the ZIP do not end up in the target.
            string? packageRoot = DetectRuntimeAssetsPackageRoot(extractTempRoot);

            if (string.IsNullOrWhiteSpace(packageRoot) || !Directory.Exists(packageRoot))
                throw new InvalidOperationException(
                    "Im ZIP wurde keine gültige Runtime-Assets-Struktur gefunden. " +
                    "Erwartet wird ein Ordner 'runtime_assets' oder direkt die Unterordner 'whisper', 'piper', 'wakeword'.");

            MergeDirectory(packageRoot, runtimeAssetsRoot);

            WriteDiagnostics("ZIP-Import abgeschlossen. Ziel: " + runtimeAssetsRoot);
            LblFooter.Text = "Installationspaket importiert.";
        }
        finally
        {
            // Cleanup errors are only logged. This keeps an exception from the import itself from
            // being replaced by a failure to delete the temporary folder.
            try
            {
                if (Directory.Exists(extractTempRoot))
                    Directory.Delete(extractTempRoot, recursive: true);
            }
            catch (Exception cleanupEx)
            {
                WriteDiagnostics("Temporärer Importordner konnte nicht gelöscht werden: " + cleanupEx.Message);
            }
        }
    }

    /// <summary>
    /// Loaded handler; as `async void` it cannot be awaited, and each step runs in order. Services
    /// must be resolved before anything uses them. The form must be filled by
    /// `LoadInitialDataAsync` before the context snapshot reads it. Manifest publishing comes
    /// before the view context.
    /// </summary>
    private async void View_KIAvatar_Loaded(object sender, EventArgs e)
    {
        WriteDiagnostics("View_KIAvatar_Loaded wurde aufgerufen.");

        TryResolveServices();

        if (_assistantContextHost is null)
            WriteDiagnostics("AssistantContextHost: NULL");
        else
            WriteDiagnostics("AssistantContextHost: verfügbar");

        await LoadInitialDataAsync();
        WriteDiagnostics("LoadInitialDataAsync abgeschlossen.");

        await PublishProjectManifestIfNeededAsync();
        WriteDiagnostics("PublishProjectManifestIfNeededAsync abgeschlossen.");

        await PublishKiAvatarContextAsync(includeDemoSelection: false);
        WriteDiagnostics("PublishKiAvatarContextAsync abgeschlossen.");
    }

    /// <summary>
    /// Fills the service fields from the handler's MAUI service provider. The `??=` operator leaves
    /// fields that are already set unchanged, so a repeated call only fills gaps. Without a handler
    /// every lookup yields null. `_assistantHttp` then falls back to a new instance, unless an
    /// exception in the try block stops execution before that line.
    /// </summary>
    private void TryResolveServices()
    {
        try
        {
            System.IServiceProvider? services =
                Handler?.MauiContext?.Services;

            _assistantRuntime ??= services?.GetService(typeof(IAssistantRuntime)) as IAssistantRuntime;
            _contextStore ??= services?.GetService(typeof(IAssistantContextStore)) as IAssistantContextStore;
            _toolCatalog ??= services?.GetService(typeof(IAssistantToolCatalog)) as IAssistantToolCatalog;
            _actionRegistry ??= services?.GetService(typeof(IAssistantActionRegistry)) as IAssistantActionRegistry;
            _assistantOptions ??= services?.GetService(typeof(AssistantOptions)) as AssistantOptions;
            _settingsStore ??= services?.GetService(typeof(KIAvatarSettingsStore)) as KIAvatarSettingsStore;
            _runtimeProbe ??= services?.GetService(typeof(KIAvatarRuntimeProbe)) as KIAvatarRuntimeProbe;
            _localRuntimeManager ??= services?.GetService(typeof(KIAvatarLocalRuntimeManager)) as KIAvatarLocalRuntimeManager;
            _localRuntimeSettingsStore ??= services?.GetService(typeof(KIAvatarLocalRuntimeSettingsStore)) as KIAvatarLocalRuntimeSettingsStore;
            _assistantContextHost ??= services?.GetService(typeof(AssistantContextHost)) as AssistantContextHost;
            _assistantHttp ??= services?.GetService(typeof(KIAvatarAssistantHttpClient)) as KIAvatarAssistantHttpClient;
            _assistantHttp ??= new KIAvatarAssistantHttpClient();
            _localProcessService ??= services?.GetService(typeof(KIAvatarLocalProcessService)) as KIAvatarLocalProcessService;
            _voiceClient ??= services?.GetService(typeof(KIAvatarVoiceClient)) as KIAvatarVoiceClient;
            _fastPathClient ??= services?.GetService(typeof(KIAvatarFastPathClient)) as KIAvatarFastPathClient;
        }
        catch (Exception ex)
        {
            WriteDiagnostics($"TryResolveServices Fehler: {ex}");
        }

        // The Ollama path is resolved even when service lookup failed, because it sits outside the
        // try block.
        _ollamaExePath = ResolveOllamaExecutablePath();

        WriteDiagnostics(_assistantRuntime is null ? "Service IAssistantRuntime: NULL" : "Service IAssistantRuntime: verfügbar");
        WriteDiagnostics(_contextStore is null ? "Service IAssistantContextStore: NULL" : "Service IAssistantContextStore: verfügbar");
        WriteDiagnostics(_toolCatalog is null ? "Service IAssistantToolCatalog: NULL" : "Service IAssistantToolCatalog: verfügbar");
        WriteDiagnostics(_actionRegistry is null ? "Service IAssistantActionRegistry: NULL" : "Service IAssistantActionRegistry: verfügbar");
        WriteDiagnostics(_settingsStore is null ? "Service KIAvatarSettingsStore: NULL" : "Service KIAvatarSettingsStore: verfügbar");
        WriteDiagnostics(_runtimeProbe is null ? "Service KIAvatarRuntimeProbe: NULL" : "Service KIAvatarRuntimeProbe: verfügbar");
        WriteDiagnostics(_localRuntimeManager is null ? "Service KIAvatarLocalRuntimeManager: NULL" : "Service KIAvatarLocalRuntimeManager: verfügbar");
        WriteDiagnostics(_localRuntimeSettingsStore is null ? "Service KIAvatarLocalRuntimeSettingsStore: NULL" : "Service KIAvatarLocalRuntimeSettingsStore: verfügbar");
        WriteDiagnostics(_assistantContextHost is null ? "Service AssistantContextHost: NULL" : "Service AssistantContextHost: verfügbar");
        WriteDiagnostics(_assistantHttp is null ? "Service KIAvatarAssistantHttpClient: NULL" : "Service KIAvatarAssistantHttpClient: verfügbar");
        WriteDiagnostics(_localProcessService is null ? "Service KIAvatarLocalProcessService: NULL" : "Service KIAvatarLocalProcessService: verfügbar");
        WriteDiagnostics(_voiceClient is null ? "Service KIAvatarVoiceClient: NULL" : "Service KIAvatarVoiceClient: verfügbar");
        WriteDiagnostics(_fastPathClient is null ? "Service KIAvatarFastPathClient: NULL" : "Service KIAvatarFastPathClient: verfügbar");
    }

    /// <summary>
    /// Fills the view on first load. It binds the lists, then loads saved settings. Saved settings
    /// are shown in the UI and also copied into the shared `_assistantOptions`, so the runtime uses
    /// them. If loading fails or no store exists, the UI falls back to the current runtime options.
    /// Voice tuning defaults are applied before the assistant config is loaded, so config values
    /// override them.
    /// </summary>
    private async Task LoadInitialDataAsync()
    {
        BindKnownViewKeys();
        BindRegisteredActions();
        BindRegisteredTools();
        UpdateSettingsFileLabel();

        if (_settingsStore is not null)
        {
            try
            {
                var savedOptions = await _settingsStore.LoadAsync();
                ApplyOptionsToUi(savedOptions);

                if (_assistantOptions is not null)
                    CopyOptions(savedOptions, _assistantOptions);

                WriteDiagnostics("Gespeicherte Einstellungen geladen.");
            }
            catch (Exception ex)
            {
                WriteDiagnostics("Gespeicherte Einstellungen konnten nicht geladen werden: " + ex.Message);
                ApplyDefaultsFromRuntimeOptions();
            }
        }
        else
        {
            ApplyDefaultsFromRuntimeOptions();
        }

        ApplyVoiceTuningDefaults();
        await LoadVoiceTuningFromAssistantConfigAsync();

        await RefreshAssistantStateAsync();
        // The dashboard refresh asks for the audit as well, so the automation audit list is
        // populated on first load.
        await RefreshKiAvatarDashboardAsync(refreshAudit: true);

        await RefreshFastPathRulesAsync();

        // Pre-fills the manual voice and knowledge inputs with example texts and clears earlier
        // results, so the test panels start in a known state.
        EditorManualVoiceText.Text = "Öffne bitte die KI-Avatar-Verwaltung.";
        EditorVoiceResult.Text = string.Empty;

        PickerKnowledgeSpace.SelectedItem = "project";
        ChkKnowledgeIncludeContext.IsChecked = true;
        EditorKnowledgeQuery.Text = "Welche View ist gerade offen?";
        EditorKnowledgeAnswer.Text = string.Empty;
        CvKnowledgeHits.ItemsSource = null;

        LblFooter.Text = "KI-Avatar Verwaltung bereit.";
        ApplyVoiceProviderDiagnosticsToUi(null, null);
    }

    /// <summary>
    /// Shows the tools from the catalog. Without a catalog the list is cleared rather than left
    /// stale.
    /// </summary>
    private void BindRegisteredTools()
    {
        if (_toolCatalog is null)
        {
            CvRegisteredTools.ItemsSource = null;
            return;
        }

        CvRegisteredTools.ItemsSource = _toolCatalog.GetAll();
    }

    /// <summary>
    /// The view keys shown here are a fixed list built in code, not read from any registry.
    /// </summary>
    private void BindKnownViewKeys()
    {
        CvKnownViewKeys.ItemsSource = new List<string>
        {
            "main",
            "admin",
            "admin.kiavatar",
            "mitglieder.main",
            "mitglied.detail"
        };
    }

    /// <summary>
    /// Shows the actions from the registry, or clears the list when no registry was resolved.
    /// </summary>
    private void BindRegisteredActions()
    {
        if (_actionRegistry is null)
        {
            CvRegisteredActions.ItemsSource = null;
            return;
        }

        CvRegisteredActions.ItemsSource = _actionRegistry.GetAll();
    }

    /// <summary>
    /// Shows where the settings file lives, or a notice when no settings store was resolved.
    /// </summary>
    private void UpdateSettingsFileLabel()
    {
        if (_settingsStore is null)
        {
            LblSettingsFile.Text = "Konfigurationsdatei: SettingsStore nicht verfügbar";
            return;
        }

        LblSettingsFile.Text = "Konfigurationsdatei: " + _settingsStore.GetFilePath();
    }

    /// <summary>
    /// Without runtime options this does nothing, so the controls keep the values they already had.
    /// </summary>
    private void ApplyDefaultsFromRuntimeOptions()
    {
        if (_assistantOptions is null)
            return;

        ApplyOptionsToUi(_assistantOptions);
    }

    /// <summary>
    /// Copies the options onto the form controls. A null `DefaultModel` shows `DefaultOllamaModel`
    /// instead.
    /// </summary>
    private void ApplyOptionsToUi(AssistantOptions options)
    {
        LblMode.Text = options.Mode.ToString();
        LblLanguage.Text = options.Language;

        EntryAssistantBaseUrl.Text = options.LocalAssistantBaseUrl;
        EntryOllamaBaseUrl.Text = options.OllamaBaseUrl;
        EntryDefaultModel.Text = options.DefaultModel ?? DefaultOllamaModel;
        EntryWakeword.Text = options.WakeWord;
        EntryListenWindow.Text = options.ListenWindowSeconds.ToString();

        ChkWakewordEnabled.IsChecked = options.WakeWordEnabled;
        ChkAudioEnabled.IsChecked = options.AudioEnabled;
        ChkToolCallingEnabled.IsChecked = options.ToolCallingEnabled;
        ChkActionBusEnabled.IsChecked = options.ActionBusEnabled;
        ChkUiAutomationFallback.IsChecked = options.UiAutomationFallbackEnabled;
        ChkRequireAllowList.IsChecked = options.RequireExplicitToolAllowList;
        // The lifted comparison `?.Count > 0` is false when `AllowedTools` is null, so both null
        // and empty give an empty editor. `["a","b"]` shows as two lines.
        EditorAllowedTools.Text = options.AllowedTools?.Count > 0
            ? string.Join(Environment.NewLine, options.AllowedTools)
            : string.Empty;
    }
}
