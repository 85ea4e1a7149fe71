/*
 * Drives the KI avatar view's runtime and settings buttons. It starts and stops the local runtime
 * through the runtime manager, opens its config file, checks whether Ollama lists the default
 * model and installs it, and saves, loads, deletes or resets the assistant options. Most handlers
 * follow one pattern: return early if a service field is null, do the work, refresh the status
 * labels through RefreshLocalRuntimeUiAsync, then call PublishKiAvatarContextAsync. Results go to
 * WriteDiagnostics and often to a DisplayAlert. The async void handlers catch their own
 * exceptions, because an exception escaping an async void method cannot be awaited by the caller
 * and is rethrown on the UI context.
 */
using FireDB.KIAvatar.Config;
using FireDB.KIAvatar.Models;
using FireDB.KIAvatar.Services;
using FireDB.Services.KIAvatar;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using System.Net.Http.Json;
using System.Text.Json;

namespace FireDB.Views;

public partial class View_KIAvatar : ContentView
{
    /// <summary>
    /// The button is disabled only after the null guard passes. The finally block still runs on
    /// that early return, where it just sets IsEnabled to true again.
    /// </summary>
    private async void BtnRuntimeStart_Clicked(object sender, EventArgs e)
    {
        try
        {
            if (_localRuntimeManager is null)
            {
                await _mainPage.DisplayAlert("Lokale Runtime", "RuntimeManager ist nicht verfügbar.", "OK");
                return;
            }

            BtnRuntimeStart.IsEnabled = false;

            var state = await _localRuntimeManager.TryAutoStartAsync();
            // The labels are refreshed after the start attempt so they show the state that follows
            // it, and the context is published only after that refresh.
            await RefreshLocalRuntimeUiAsync();
            await PublishKiAvatarContextAsync();

            WriteDiagnostics($"Runtime-Start: {state.StatusText}");
            await _mainPage.DisplayAlert("Lokale Runtime", state.StatusText, "OK");
        }
        catch (Exception ex)
        {
            WriteDiagnostics($"Runtime-Start fehlgeschlagen: {ex.Message}");
            await _mainPage.DisplayAlert("Fehler", $"Runtime-Start fehlgeschlagen:\n{ex.Message}", "OK");
        }
        finally
        {
            BtnRuntimeStart.IsEnabled = true;
        }
    }

    /// <summary>
    /// Mirrors the start handler, but calls StopAsync and toggles BtnRuntimeStop instead.
    /// </summary>
    private async void BtnRuntimeStop_Clicked(object sender, EventArgs e)
    {
        try
        {
            if (_localRuntimeManager is null)
            {
                await _mainPage.DisplayAlert("Lokale Runtime", "RuntimeManager ist nicht verfügbar.", "OK");
                return;
            }

            BtnRuntimeStop.IsEnabled = false;

            var state = await _localRuntimeManager.StopAsync();
            await RefreshLocalRuntimeUiAsync();
            await PublishKiAvatarContextAsync();

            WriteDiagnostics($"Runtime-Stop: {state.StatusText}");
            await _mainPage.DisplayAlert("Lokale Runtime", state.StatusText, "OK");
        }
        catch (Exception ex)
        {
            WriteDiagnostics($"Runtime-Stop fehlgeschlagen: {ex.Message}");
            await _mainPage.DisplayAlert("Fehler", $"Runtime-Stop fehlgeschlagen:\n{ex.Message}", "OK");
        }
        finally
        {
            BtnRuntimeStop.IsEnabled = true;
        }
    }

    private async void BtnRuntimeOpenConfig_Clicked(object sender, EventArgs e)
    {
        try
        {
            if (_localRuntimeSettingsStore is null)
            {
                await _mainPage.DisplayAlert("Lokale Runtime", "SettingsStore ist nicht verfügbar.", "OK");
                return;
            }

            var path = _localRuntimeSettingsStore.GetFilePath();

            // A missing file is reported in an alert instead of being handed to
            // Launcher.OpenAsync. Errors from the launcher itself end in the catch below.
            if (!File.Exists(path))
            {
                await _mainPage.DisplayAlert("Lokale Runtime", $"Config-Datei nicht gefunden:\n{path}", "OK");
                return;
            }

            await Launcher.OpenAsync(new OpenFileRequest
            {
                File = new ReadOnlyFile(path)
            });

            WriteDiagnostics("Runtime-Konfigurationsdatei geöffnet.");
        }
        catch (Exception ex)
        {
            WriteDiagnostics($"Config-Datei konnte nicht geöffnet werden: {ex.Message}");
            await _mainPage.DisplayAlert("Fehler", $"Config-Datei konnte nicht geöffnet werden:\n{ex.Message}", "OK");
        }
    }
    /// <summary>
    /// Returns ok when Ollama answered at all and hasModel when the default model appears in the
    /// answer. It never throws: any failure, including the 8 second timeout or an invalid URL,
    /// becomes (false, message, false).
    /// </summary>
    private async Task<(bool ok, string message, bool hasModel)> ProbeDefaultModelAsync()
    {
        try
        {
            var baseUrl = EntryOllamaBaseUrl.Text?.Trim();
            if (string.IsNullOrWhiteSpace(baseUrl))
                return (false, "Ollama Base URL ist leer.", false);

            // A new client is created per call and disposed by the using declaration. The short
            // timeout bounds how long a button handler waits on an unreachable Ollama.
            using var http = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(8)
            };

            var json = await http.GetStringAsync($"{baseUrl.TrimEnd('/')}/api/tags");

            // The raw JSON text is searched, not parsed. A match needs the exact form
            // "name":"<model>" or "model":"<model>" with no whitespace around the colon. The
            // closing quote means the listed name must equal DefaultOllamaModel in full, ignoring
            // case.
            var hasModel =
                json.Contains($"\"name\":\"{DefaultOllamaModel}\"", StringComparison.OrdinalIgnoreCase) ||
                json.Contains($"\"model\":\"{DefaultOllamaModel}\"", StringComparison.OrdinalIgnoreCase);

            return hasModel
                ? (true, $"Standardmodell {DefaultOllamaModel} ist installiert.", true)
                : (true, $"Ollama ist erreichbar, aber {DefaultOllamaModel} ist nicht installiert.", false);
        }
        catch (Exception ex)
        {
            return (false, $"Modellprüfung fehlgeschlagen: {ex.Message}", false);
        }
    }
    /// <summary>
    /// Throws instead of returning false when the process service is missing.
    /// BtnInstallDefaultModel_Clicked catches that and shows it as an error alert.
    /// </summary>
    private async Task<bool> InstallDefaultModelAsync()
    {
        if (_localProcessService is null)
            throw new InvalidOperationException("KIAvatarLocalProcessService ist nicht verfügbar.");

        return await _localProcessService.InstallOllamaModelAsync(DefaultOllamaModel);
    }

    /// <summary>
    /// Fills every local runtime label from the runtime manager state, the model probe and the
    /// bridge probe. It needs both the runtime manager and the settings store; otherwise every
    /// label is set to "-". The catch block keeps exceptions inside this method, so callers can
    /// await it without their own handling.
    /// </summary>
    private async Task RefreshLocalRuntimeUiAsync()
    {
        try
        {
            if (_localRuntimeManager is null || _localRuntimeSettingsStore is null)
            {
                LblLocalRuntimeStatus.Text = "Lokale Runtime-Services nicht verfügbar.";
                LblLocalRuntimeAssistantReachable.Text = "-";
                LblLocalRuntimeOllamaReachable.Text = "-";
                LblLocalRuntimeModelStatus.Text = "-";
                LblLocalRuntimeProcessRunning.Text = "-";
                LblLocalRuntimeProcessId.Text = "-";
                LblLocalRuntimeConfigPath.Text = "-";
                LblLocalRuntimeLastError.Text = "-";
                LblBridgeHealth.Text = "Bridge: RuntimeProbe oder RuntimeManager nicht verfügbar.";
                return;
            }

            var state = await _localRuntimeManager.RefreshStatusAsync();
            // The model probe reads the Ollama URL from the entry field, not from the runtime
            // state. A failed probe has hasModel false, so the label then reads "fehlt".
            var modelProbe = await ProbeDefaultModelAsync();

            LblLocalRuntimeStatus.Text = state.StatusText;
            LblLocalRuntimeAssistantReachable.Text = state.IsAssistantReachable ? "Ja" : "Nein";
            LblLocalRuntimeOllamaReachable.Text = state.IsOllamaReachable ? "Ja" : "Nein";
            LblLocalRuntimeModelStatus.Text = modelProbe.hasModel ? $"{DefaultOllamaModel} vorhanden" : $"{DefaultOllamaModel} fehlt";
            // Three cases are shown: a process started by the manager, a running process the
            // manager only detected, or none.
            LblLocalRuntimeProcessRunning.Text = state.IsProcessRunning
                ? (state.IsManagedProcess ? "Ja (verwaltet)" : "Ja (extern erkannt)")
                : "Nein";
            LblLocalRuntimeProcessId.Text = state.ProcessId?.ToString() ?? "-";
            LblLocalRuntimeConfigPath.Text = _localRuntimeSettingsStore.GetFilePath();
            LblLocalRuntimeLastError.Text = string.IsNullOrWhiteSpace(state.LastError) ? "-" : state.LastError;

            if (_runtimeProbe is not null)
            {
                // The bridge probe always uses the fixed loopback address on port 5005. It does
                // not use EntryAssistantBaseUrl, which BtnTestAssistant_Clicked probes.
                var (bridgeOk, bridgeMessage) = await _runtimeProbe.ProbeAssistantAsync("http://127.0.0.1:5005");
                LblBridgeHealth.Text = bridgeOk
                    ? $"Bridge: erreichbar ({bridgeMessage})"
                    : $"Bridge: nicht erreichbar ({bridgeMessage})";
            }
            else
            {
                LblBridgeHealth.Text = "Bridge: RuntimeProbe nicht verfügbar.";
            }

            WriteDiagnostics($"Runtime prüfen: {(state.IsAssistantReachable ? "Assistant erreichbar" : "Assistant nicht erreichbar")} | {(state.IsOllamaReachable ? "Ollama erreichbar" : "Ollama nicht erreichbar")} | {(modelProbe.hasModel ? $"Modell {DefaultOllamaModel} vorhanden" : $"Modell {DefaultOllamaModel} fehlt")} | {(state.IsProcessRunning ? "Prozess läuft" : "Prozess läuft nicht")}");
        }
        catch (Exception ex)
        {
            LblLocalRuntimeStatus.Text = "Fehler beim Aktualisieren";
            LblLocalRuntimeAssistantReachable.Text = "-";
            LblLocalRuntimeOllamaReachable.Text = "-";
            LblLocalRuntimeModelStatus.Text = "-";
            LblLocalRuntimeProcessRunning.Text = "-";
            LblLocalRuntimeProcessId.Text = "-";
            // This branch writes the exception text into the last-error label. It leaves
            // LblLocalRuntimeConfigPath as it was, unlike the missing-services branch.
            LblLocalRuntimeLastError.Text = ex.Message;
            LblBridgeHealth.Text = "Bridge: Status konnte nicht gelesen werden.";

            WriteDiagnostics($"Fehler beim Aktualisieren der lokalen Runtime: {ex.Message}");
        }
    }
    /// <summary>
    /// Reads the options from the UI and copies them into the shared _assistantOptions instance
    /// before any file write. The in-memory options therefore change even when no settings store
    /// exists.
    /// </summary>
    private async void BtnSaveSettings_Clicked(object sender, EventArgs e)
    {
        try
        {
            var options = ReadOptionsFromUi();

            if (_assistantOptions is not null)
                CopyOptions(options, _assistantOptions);

            if (_settingsStore is not null)
            {
                await _settingsStore.SaveAsync(options);
                WriteDiagnostics("Einstellungen lokal gespeichert.");
            }
            else
            {
                WriteDiagnostics("SettingsStore nicht verfügbar, daher keine Dateispeicherung.");
            }

            // Voice configuration errors are caught here separately, so they only produce a
            // diagnostic. The labels, control center refresh and state change below still run.
            try
            {
                await ApplyVoiceTuningToAssistantConfigAsync();
                await SaveVoiceRuntimeConfigAsync();
            }
            catch (Exception ex)
            {
                WriteDiagnostics($"Voice-Runtime-Konfiguration konnte beim Speichern nicht übernommen werden: {ex.Message}");
            }

            LblMode.Text = options.Mode.ToString();
            LblLanguage.Text = options.Language;
            LblFooter.Text = "Einstellungen gespeichert.";
            UpdateSettingsFileLabel();

            await RefreshAvatarControlCenterAsync();
            await SetAssistantStateAsync(AssistantState.Idle, "Konfiguration aktualisiert");
            await PublishKiAvatarContextAsync();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler", $"Einstellungen konnten nicht gespeichert werden:\n{ex.Message}", "OK");
            WriteDiagnostics($"Fehler beim Speichern: {ex.Message}");
        }
    }

    /// <summary>
    /// Does nothing but log when no store exists. Otherwise the loaded options go to the UI first
    /// and are then copied into the shared options instance.
    /// </summary>
    private async void BtnLoadSettings_Clicked(object sender, EventArgs e)
    {
        try
        {
            if (_settingsStore is null)
            {
                WriteDiagnostics("SettingsStore nicht verfügbar.");
                return;
            }

            var loaded = await _settingsStore.LoadAsync();
            ApplyOptionsToUi(loaded);

            if (_assistantOptions is not null)
                CopyOptions(loaded, _assistantOptions);

            // Voice tuning and voice runtime config are reloaded after the main options. Any
            // exception from them aborts the rest of the handler through the outer catch.
            await LoadVoiceTuningFromAssistantConfigAsync();
            await RefreshVoiceRuntimeConfigAsync();

            UpdateSettingsFileLabel();
            LblFooter.Text = "Gespeicherte Einstellungen geladen.";
            WriteDiagnostics("Gespeicherte Einstellungen geladen.");
            await RefreshAvatarControlCenterAsync();
            await SetAssistantStateAsync(AssistantState.Idle, "Konfiguration geladen");
            await PublishKiAvatarContextAsync();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler", $"Einstellungen konnten nicht geladen werden:\n{ex.Message}", "OK");
            WriteDiagnostics($"Fehler beim Laden: {ex.Message}");
        }
    }

    /// <summary>
    /// Removes only the settings file after the user confirms. The UI fields and the shared options
    /// instance keep their current values.
    /// </summary>
    private async void BtnDeleteSettingsFile_Clicked(object sender, EventArgs e)
    {
        try
        {
            if (_settingsStore is null)
            {
                WriteDiagnostics("SettingsStore nicht verfügbar.");
                return;
            }

            var confirm = await _mainPage.DisplayAlert(
                "Datei löschen",
                "Möchtest du die lokale KI-Avatar-Einstellungsdatei wirklich löschen?",
                "Ja",
                "Nein");

            // Choosing "Nein" leaves the file and every label unchanged.
            if (!confirm)
                return;

            await _settingsStore.DeleteAsync();

            UpdateSettingsFileLabel();
            LblFooter.Text = "Lokale Einstellungsdatei gelöscht.";
            WriteDiagnostics("Lokale Einstellungsdatei gelöscht.");
            await PublishKiAvatarContextAsync();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler", $"Datei konnte nicht gelöscht werden:\n{ex.Message}", "OK");
            WriteDiagnostics($"Fehler beim Löschen der Datei: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds defaults from a fresh AssistantOptions, with DefaultModel set to DefaultOllamaModel.
    /// It applies them to the UI, voice tuning, avatar visuals and the shared options. The handler
    /// calls no settings store method itself.
    /// </summary>
    private async void BtnResetDefaults_Clicked(object sender, EventArgs e)
    {
        var defaults = new AssistantOptions
        {
            DefaultModel = DefaultOllamaModel
        };

        ApplyOptionsToUi(defaults);
        ApplyVoiceTuningDefaults();
        ResetAvatarVisualSettingsToDefaults();

        if (_assistantOptions is not null)
            CopyOptions(defaults, _assistantOptions);

        LblFooter.Text = "Startwerte wiederhergestellt.";
        WriteDiagnostics("Startwerte wiederhergestellt.");
        await SetAssistantStateAsync(AssistantState.Idle, "Startwerte geladen");
        await RefreshAvatarControlCenterAsync();
        await PublishKiAvatarContextAsync();
    }

    /// <summary>
    /// Probes the assistant URL exactly as typed, without the trimming the Ollama model probe
    /// applies. A reachable or unreachable result maps to the Idle or Error state.
    /// </summary>
    private async void BtnTestAssistant_Clicked(object sender, EventArgs e)
    {
        try
        {
            if (_runtimeProbe is null)
            {
                WriteDiagnostics("RuntimeProbe nicht verfügbar.");
                return;
            }

            var (ok, message) = await _runtimeProbe.ProbeAssistantAsync(EntryAssistantBaseUrl.Text);

            WriteDiagnostics(message);
            if (ok)
                await SetAssistantStateAsync(AssistantState.Idle, "Assistant erreichbar");
            else
                await SetAssistantStateAsync(AssistantState.Error, "Assistant nicht erreichbar");

            // The full refresh runs after the state change, so the status labels and the bridge
            // line are rechecked too.
            await RefreshLocalRuntimeUiAsync();
            await PublishKiAvatarContextAsync();
        }
        catch (Exception ex)
        {
            WriteDiagnostics($"Assistant-Test fehlgeschlagen: {ex.Message}");
        }
    }

    /// <summary>
    /// Same flow as the assistant test, but probes the Ollama base URL through ProbeOllamaAsync.
    /// </summary>
    private async void BtnTestOllama_Clicked(object sender, EventArgs e)
    {
        try
        {
            if (_runtimeProbe is null)
            {
                WriteDiagnostics("RuntimeProbe nicht verfügbar.");
                return;
            }

            var (ok, message) = await _runtimeProbe.ProbeOllamaAsync(EntryOllamaBaseUrl.Text);

            WriteDiagnostics(message);
            if (ok)
                await SetAssistantStateAsync(AssistantState.Idle, "Ollama erreichbar");
            else
                await SetAssistantStateAsync(AssistantState.Error, "Ollama nicht erreichbar");

            await RefreshLocalRuntimeUiAsync();
            await PublishKiAvatarContextAsync();
        }
        catch (Exception ex)
        {
            WriteDiagnostics($"Ollama-Test fehlgeschlagen: {ex.Message}");
        }
    }
    /// <summary>
    /// Updates only the model label instead of running a full refresh. ProbeDefaultModelAsync
    /// reports failures in its message rather than throwing, so this catch covers the alert and
    /// publish calls.
    /// </summary>
    private async void BtnCheckDefaultModel_Clicked(object sender, EventArgs e)
    {
        try
        {
            var result = await ProbeDefaultModelAsync();
            LblLocalRuntimeModelStatus.Text = result.hasModel ? $"{DefaultOllamaModel} vorhanden" : $"{DefaultOllamaModel} fehlt";
            WriteDiagnostics(result.message);
            await _mainPage.DisplayAlert("Standardmodell", result.message, "OK");
            await PublishKiAvatarContextAsync();
        }
        catch (Exception ex)
        {
            WriteDiagnostics($"Modellprüfung fehlgeschlagen: {ex.Message}");
            await _mainPage.DisplayAlert("Fehler", $"Modellprüfung fehlgeschlagen:\n{ex.Message}", "OK");
        }
    }
    /// <summary>
    /// Disables the button before the confirmation dialog opens, so a second tap cannot open
    /// another dialog or start a parallel install. The finally block re-enables it after "Nein",
    /// success or failure.
    /// </summary>
    private async void BtnInstallDefaultModel_Clicked(object sender, EventArgs e)
    {
        try
        {
            BtnInstallDefaultModel.IsEnabled = false;

            var confirm = await _mainPage.DisplayAlert(
                "Standardmodell installieren",
                $"Soll das Standardmodell {DefaultOllamaModel} jetzt lokal über Ollama installiert werden?\n\nDer Download ist mehrere GB groß.",
                "Ja",
                "Nein");

            if (!confirm)
                return;

            WriteDiagnostics($"Starte Installation des Standardmodells {DefaultOllamaModel} ...");

            var ok = await InstallDefaultModelAsync();

            // The refresh runs whether the install succeeded or not, so the model label reflects
            // what Ollama reports afterwards.
            await RefreshLocalRuntimeUiAsync();
            await PublishKiAvatarContextAsync();

            if (ok)
                await _mainPage.DisplayAlert("Standardmodell", $"Das Modell {DefaultOllamaModel} wurde erfolgreich installiert.", "OK");
            else
                await _mainPage.DisplayAlert("Standardmodell", $"Die Installation von {DefaultOllamaModel} ist fehlgeschlagen. Bitte Diagnose-Fenster prüfen.", "OK");
        }
        catch (Exception ex)
        {
            WriteDiagnostics($"Standardmodell-Installation fehlgeschlagen: {ex.Message}");
            await _mainPage.DisplayAlert("Fehler", $"Standardmodell-Installation fehlgeschlagen:\n{ex.Message}", "OK");
        }
        finally
        {
            BtnInstallDefaultModel.IsEnabled = true;
        }
    }
}
