/*
 * Backs the KI-Avatar management view with settings, state display, FastPath rule editing, avatar
 * testing and voice answer popups. Option controls are read into a fresh AssistantOptions or
 * copied field by field into an existing one, and assistant state is mirrored into a label, a
 * detail text and a coloured dot. FastPath rules live in the local `_fastPathRules` list, which
 * backs CvFastPathRules, and only reach the assistant runtime through FastPathClient at the URL
 * from GetAssistantBaseUrlOrThrow. Several handlers clear the shared demo-state fields and then
 * call RefreshAvatarControlCenterAsync, so the avatar view is rebuilt from runtime data. Many
 * handlers end with PublishKiAvatarContextAsync. During a voice turn, assistant status is polled
 * so a knowledge answer can be shown in a popup once, deduplicated through
 * `_lastShownVoiceKnowledgePopupKey`.
 */
using CommunityToolkit.Maui.Extensions;
using FireDB.Views.Popups;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using FireDB.KIAvatar.Models;
using FireDB.KIAvatar.Config;

namespace FireDB.Views;

public partial class View_KIAvatar : ContentView
{
    /// <summary>
    /// Builds a new options object from the current control values rather than changing an existing
    /// one. A null text falls back to the given literal, but text that is empty or only blanks is
    /// kept as an empty string after Trim. Only DefaultModel treats blank input as missing and uses
    /// DefaultOllamaModel. Language and Mode are fixed here, and PiperVoice, WhisperModelPath,
    /// ProjectKnowledgePath and ToolTimeoutSeconds are not set, so they keep whatever
    /// AssistantOptions gives them.
    /// </summary>
    private FireDB.KIAvatar.Config.AssistantOptions ReadOptionsFromUi()
    {
        var options = new FireDB.KIAvatar.Config.AssistantOptions
        {
            WakeWordEnabled = ChkWakewordEnabled.IsChecked,
            AudioEnabled = ChkAudioEnabled.IsChecked,
            ToolCallingEnabled = ChkToolCallingEnabled.IsChecked,
            ActionBusEnabled = ChkActionBusEnabled.IsChecked,
            UiAutomationFallbackEnabled = ChkUiAutomationFallback.IsChecked,
            RequireExplicitToolAllowList = ChkRequireAllowList.IsChecked,
            WakeWord = EntryWakeword.Text?.Trim() ?? "hallo avatar",
            LocalAssistantBaseUrl = EntryAssistantBaseUrl.Text?.Trim() ?? "http://127.0.0.1:8765",
            OllamaBaseUrl = EntryOllamaBaseUrl.Text?.Trim() ?? "http://127.0.0.1:11434",
            DefaultModel = string.IsNullOrWhiteSpace(EntryDefaultModel.Text) ? DefaultOllamaModel : EntryDefaultModel.Text!.Trim(),
            Language = "de-DE",
            Mode = FireDB.KIAvatar.Models.AssistantMode.Hybrid,
            AllowedTools = ParseAllowedTools(EditorAllowedTools.Text)
        };

        // Only a positive whole number replaces ListenWindowSeconds. Input such as "0", "-5",
        // "abc" or an empty field leaves the value the options object already had.
        if (int.TryParse(EntryListenWindow.Text?.Trim(), out var listenWindow) && listenWindow > 0)
            options.ListenWindowSeconds = listenWindow;

        return options;
    }

    /// <summary>
    /// Treats each line as one tool name. For the text "a\r\n A \n\n   \nb", splitting on CR and LF
    /// with empty entries removed gives "a", " A ", "   ", "b". Trimming gives "a", "A", "", "b",
    /// and the blank entry is dropped. The case-insensitive Distinct keeps the first spelling, so
    /// the result is ["a", "b"]. Null text yields an empty list.
    /// </summary>
    private static List<string> ParseAllowedTools(string? text)
    {
        return (text ?? string.Empty)
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Writes into the existing target instead of replacing it, so anything holding that instance
    /// sees the new values. Any AssistantOptions property not listed below is left unchanged on the
    /// target.
    /// </summary>
    private static void CopyOptions(FireDB.KIAvatar.Config.AssistantOptions source, FireDB.KIAvatar.Config.AssistantOptions target)
    {
        target.Mode = source.Mode;
        target.Language = source.Language;
        target.WakeWord = source.WakeWord;
        target.WakeWordEnabled = source.WakeWordEnabled;
        target.AudioEnabled = source.AudioEnabled;
        target.ToolCallingEnabled = source.ToolCallingEnabled;
        target.ActionBusEnabled = source.ActionBusEnabled;
        target.UiAutomationFallbackEnabled = source.UiAutomationFallbackEnabled;
        target.LocalAssistantBaseUrl = source.LocalAssistantBaseUrl;
        target.OllamaBaseUrl = source.OllamaBaseUrl;
        target.DefaultModel = source.DefaultModel;
        target.PiperVoice = source.PiperVoice;
        target.WhisperModelPath = source.WhisperModelPath;
        target.ProjectKnowledgePath = source.ProjectKnowledgePath;
        target.ListenWindowSeconds = source.ListenWindowSeconds;
        target.ToolTimeoutSeconds = source.ToolTimeoutSeconds;
        target.RequireExplicitToolAllowList = source.RequireExplicitToolAllowList;
        // ToList gives the target its own list, so later changes to the source's AllowedTools do
        // not show up in the target.
        target.AllowedTools = source.AllowedTools.ToList();
    }

    private async Task RefreshAssistantStateAsync()
    {
        // Without a runtime the view shows Offline with an explanatory detail rather than leaving
        // stale values.
        if (_assistantRuntime is null)
        {
            ApplyStateUi(FireDB.KIAvatar.Models.AssistantState.Offline, "Assistant Runtime nicht verfügbar.");
            return;
        }

        ApplyStateUi(_assistantRuntime.State, _assistantRuntime.StatusText);
        // Nothing here actually waits; the awaited completed task only keeps the async signature.
        await Task.CompletedTask;
    }

    private void ApplyStateUi(FireDB.KIAvatar.Models.AssistantState state, string detail)
    {
        // The label shows the enum member name. The switch below picks the dot colour, and any
        // value not listed falls back to gray, the same as Offline.
        LblAssistantState.Text = state.ToString();
        LblAssistantStateDetail.Text = detail;
        AssistantStateDot.Color = state switch
        {
            FireDB.KIAvatar.Models.AssistantState.Offline => Colors.Gray,
            FireDB.KIAvatar.Models.AssistantState.Idle => Colors.ForestGreen,
            FireDB.KIAvatar.Models.AssistantState.Listening => Colors.DeepSkyBlue,
            FireDB.KIAvatar.Models.AssistantState.Thinking => Colors.Goldenrod,
            FireDB.KIAvatar.Models.AssistantState.Speaking => Colors.OrangeRed,
            FireDB.KIAvatar.Models.AssistantState.Error => Colors.Red,
            _ => Colors.Gray
        };
    }

    private async Task SetAssistantStateAsync(FireDB.KIAvatar.Models.AssistantState state, string statusText)
    {
        // The runtime is updated first, so if SetStateAsync throws, none of the UI, footer or demo
        // fields below are changed.
        if (_assistantRuntime is not null)
            await _assistantRuntime.SetStateAsync(state, statusText);

        ApplyStateUi(state, statusText);
        LblFooter.Text = $"KI-Avatar Verwaltung: {statusText}";
        WriteDiagnostics($"Status geändert: {state} / {statusText}");
        // Clearing the demo fields before the control-center refresh makes the avatar show the
        // state just set instead of a manual test state still on display.
        _avatarDemoStateActive = false;
        _avatarDemoStateTitle = null;
        _avatarDemoStateSubtitle = null;
        _avatarStateSourceOverride = "Abgeleitet aus AssistantRuntime.SetStateAsync(...)";
        await RefreshAvatarControlCenterAsync();

        // Publishing comes last so the published context already reflects the refreshed control
        // center.
        await PublishKiAvatarContextAsync();
    }

    private async Task RefreshFastPathRulesAsync()
    {
        try
        {
            // GetAssistantBaseUrlOrThrow is inside the try block, so a missing URL ends up in the
            // catch and is shown in the summary label like any load error.
            var response = await FastPathClient.GetRulesAsync<FastPathRulesResponseDto>(GetAssistantBaseUrlOrThrow());
            _fastPathRules.Clear();
            // A null response or a response without a document or rules leaves the list empty; the
            // summary then tells apart a null response from an empty rule set.
            if (response?.document?.rules is not null)
                _fastPathRules.AddRange(response.document.rules);

            // Setting ItemsSource to null and back to the same list makes the view rebuild from
            // the current contents. Assigning the same reference alone would not count as a
            // change.
            CvFastPathRules.ItemsSource = null;
            CvFastPathRules.ItemsSource = _fastPathRules;
            LblFastPathSummary.Text = response is null
                ? "FastPath-Regeln konnten nicht gelesen werden."
                : $"{_fastPathRules.Count} FastPath-Regel(n) geladen. Datei: {response.config_path ?? "-"}";
            WriteDiagnostics($"FastPath-Regeln geladen: {_fastPathRules.Count}");
        }
        catch (Exception ex)
        {
            LblFastPathSummary.Text = "FastPath-Regeln konnten nicht geladen werden: " + ex.Message;
            // If the request itself fails, `_fastPathRules` has not been cleared yet, so it keeps
            // its earlier items even though the view is detached from them.
            CvFastPathRules.ItemsSource = null;
            WriteDiagnostics($"FastPath-Regeln laden Fehler: {ex}");
        }
    }

    private async Task SaveFastPathRulesAsync()
    {
        // The document refers to the live `_fastPathRules` list, so whatever is in the list at
        // this moment, including unsaved additions and deletions, is sent.
        var document = new FastPathRulesDocumentDto
        {
            version = 1,
            rules = _fastPathRules
        };

        // There is no catch here; errors, including a missing base URL, reach the caller, and
        // BtnSaveFastPathRules_Clicked reports them.
        var response = await FastPathClient.SaveRulesAsync<FastPathRulesResponseDto>(GetAssistantBaseUrlOrThrow(), document);
        // Local rules are replaced only when the response carries rules. Otherwise the local edits
        // stay as they were and only the message is shown.
        if (response?.document?.rules is not null)
        {
            _fastPathRules.Clear();
            _fastPathRules.AddRange(response.document.rules);
            CvFastPathRules.ItemsSource = null;
            CvFastPathRules.ItemsSource = _fastPathRules;
        }

        LblFastPathSummary.Text = response?.message ?? "FastPath-Regeln gespeichert.";
        WriteDiagnostics("FastPath-Regeln gespeichert und neu geladen.");
    }

    private async Task ReloadFastPathRulesAsync()
    {
        // Only asks the runtime to reload its rules; `_fastPathRules` and the view are untouched,
        // so a refresh is needed to see what was loaded.
        var response = await FastPathClient.ReloadRulesAsync<FastPathRulesResponseDto>(GetAssistantBaseUrlOrThrow());
        LblFastPathSummary.Text = response?.message ?? "FastPath-Regeln neu geladen.";
        WriteDiagnostics("FastPath-Regeln in Runtime neu geladen.");
    }

    private FastPathRuleEditorItem BuildNewFastPathRule()
    {
        // The number comes from the current count. With 3 rules the new rule is "custom_rule_4"
        // with display name "Neue Regel 4"; after one deletion the count is 2, and the next rule
        // is numbered 3 again.
        var index = _fastPathRules.Count + 1;
        return new FastPathRuleEditorItem
        {
            id = $"custom_rule_{index}",
            enabled = true,
            display_name = $"Neue Regel {index}",
            description = "Benutzerdefinierte FastPath-Regel",
            match_mode = "contains_any",
            patterns = new() { "beispiel phrase" },
            tool_name = "system.ping",
            arguments = new() { },
            argument_name = null
        };
    }
    private async void BtnOpenVoiceProviderSettings_Clicked(object? sender, EventArgs e)
    {
        try
        {
            var popup = new Popup_KIAvatarVoiceProviderSettings(GetAssistantBaseUrlOrThrow());
            // The await returns only when the popup has closed, so the dashboard refresh below
            // picks up whatever was changed in it.
            await _mainPage.ShowPopupAsync(popup);

            // The refresh also reloads the voice runtime configuration, so the view shows provider
            // settings changed in the popup.
            await RefreshKiAvatarDashboardAsync(refreshVoiceRuntimeConfig: true);

            WriteDiagnostics("STT-/Voice-Provider-Einstellungen geöffnet.");
            LblFooter.Text = "STT-/Voice-Provider aktualisiert.";
        }
        catch (Exception ex)
        {
            WriteDiagnostics("STT-/Voice-Provider konnte nicht geöffnet werden: " + ex.Message);
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }

    private async void BtnRefreshFastPathRules_Clicked(object? sender, EventArgs e)
    {
        try
        {
            // This handler has no catch because RefreshFastPathRulesAsync handles its own errors;
            // the finally still re-enables the button.
            BtnRefreshFastPathRules.IsEnabled = false;
            await RefreshFastPathRulesAsync();
        }
        finally
        {
            BtnRefreshFastPathRules.IsEnabled = true;
        }
    }

    private async void BtnSaveFastPathRules_Clicked(object? sender, EventArgs e)
    {
        try
        {
            BtnSaveFastPathRules.IsEnabled = false;
            // The context is published only after a successful save; if saving throws, the catch
            // skips the publish.
            await SaveFastPathRulesAsync();
            await PublishKiAvatarContextAsync();
        }
        catch (Exception ex)
        {
            WriteDiagnostics($"FastPath-Regeln speichern Fehler: {ex}");
            await _mainPage.DisplayAlert("FastPath", "Regeln konnten nicht gespeichert werden:\n" + ex.Message, "OK");
        }
        finally
        {
            BtnSaveFastPathRules.IsEnabled = true;
        }
    }

    private async void BtnReloadFastPathRules_Clicked(object? sender, EventArgs e)
    {
        try
        {
            BtnReloadFastPathRules.IsEnabled = false;
            await ReloadFastPathRulesAsync();
        }
        catch (Exception ex)
        {
            WriteDiagnostics($"FastPath-Regeln reload Fehler: {ex}");
            await _mainPage.DisplayAlert("FastPath", "Regeln konnten nicht neu geladen werden:\n" + ex.Message, "OK");
        }
        finally
        {
            BtnReloadFastPathRules.IsEnabled = true;
        }
    }

    private void BtnAddFastPathRule_Clicked(object? sender, EventArgs e)
    {
        // The new rule exists only in the local list until BtnSaveFastPathRules sends it.
        _fastPathRules.Add(BuildNewFastPathRule());
        CvFastPathRules.ItemsSource = null;
        CvFastPathRules.ItemsSource = _fastPathRules;
        LblFastPathSummary.Text = "Neue FastPath-Regel hinzugefügt. Bitte bearbeiten und speichern.";
    }

    private void BtnDeleteFastPathRule_Clicked(object? sender, EventArgs e)
    {
        // The rule to delete is the BindingContext of the pressed row button. Any other sender or
        // context type is ignored, and removal is local until saved.
        if (sender is Button button && button.BindingContext is FastPathRuleEditorItem item)
        {
            _fastPathRules.Remove(item);
            CvFastPathRules.ItemsSource = null;
            CvFastPathRules.ItemsSource = _fastPathRules;
            LblFastPathSummary.Text = "FastPath-Regel entfernt. Bitte speichern.";
        }
    }

    private async void BtnAvatarSupportSnapshot_Clicked(object? sender, EventArgs e)
    {
        try
        {
            BtnAvatarSupportSnapshot.IsEnabled = false;
            // One status fetch is passed to the control center, the summary and the snapshot, so
            // all three show the same reading.
            var status = await TryFetchAssistantStatusAsync();
            await RefreshAvatarControlCenterAsync(status);
            await RefreshAvatarSupportSummaryAsync(status);
            var snapshot = FormatAvatarSupportSnapshot(BuildAvatarSupportSnapshot(status));
            await _mainPage.DisplayAlert("KI-Avatar Support-Snapshot", snapshot, "OK");
            await PublishKiAvatarContextAsync();
            LblFooter.Text = "Avatar Support-Snapshot erzeugt.";
            WriteDiagnostics("Avatar Support-Snapshot erzeugt.");
        }
        catch (Exception ex)
        {
            WriteDiagnostics("Avatar Support-Snapshot Fehler: " + ex.Message);
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
        finally
        {
            BtnAvatarSupportSnapshot.IsEnabled = true;
        }
    }

    private async void BtnAvatarCopySupportSnapshot_Clicked(object? sender, EventArgs e)
    {
        try
        {
            BtnAvatarCopySupportSnapshot.IsEnabled = false;
            var status = await TryFetchAssistantStatusAsync();
            await RefreshAvatarControlCenterAsync(status);
            await RefreshAvatarSupportSummaryAsync(status);
            var snapshot = FormatAvatarSupportSnapshot(BuildAvatarSupportSnapshot(status));
            // Same steps as the alert snapshot, but the formatted text goes to the system
            // clipboard instead of a dialog.
            await Clipboard.Default.SetTextAsync(snapshot);
            await PublishKiAvatarContextAsync();
            LblFooter.Text = "Avatar Support-Snapshot kopiert.";
            WriteDiagnostics("Avatar Support-Snapshot in Zwischenablage kopiert.");
        }
        catch (Exception ex)
        {
            WriteDiagnostics("Avatar Snapshot kopieren fehlgeschlagen: " + ex.Message);
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
        finally
        {
            BtnAvatarCopySupportSnapshot.IsEnabled = true;
        }
    }

    private async void BtnAvatarWriteSnapshotToDiagnostics_Clicked(object? sender, EventArgs e)
    {
        try
        {
            BtnAvatarWriteSnapshotToDiagnostics.IsEnabled = false;
            var status = await TryFetchAssistantStatusAsync();
            await RefreshAvatarControlCenterAsync(status);
            await RefreshAvatarSupportSummaryAsync(status);
            var snapshot = FormatAvatarSupportSnapshot(BuildAvatarSupportSnapshot(status));
            // Same snapshot again, written to the diagnostics output instead of being shown or
            // copied.
            WriteDiagnostics(snapshot);
            await PublishKiAvatarContextAsync();
            LblFooter.Text = "Avatar Snapshot in Diagnose geschrieben.";
        }
        catch (Exception ex)
        {
            WriteDiagnostics("Avatar Snapshot Diagnosefehler: " + ex.Message);
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
        finally
        {
            BtnAvatarWriteSnapshotToDiagnostics.IsEnabled = true;
        }
    }

    private async void BtnRefreshAvatarControlCenter_Clicked(object? sender, EventArgs e)
    {
        try
        {
            BtnRefreshAvatarControlCenter.IsEnabled = false;
            // Clears any manual test state so the control center derives the avatar from runtime
            // and voice status again. The source text records why the state changed.
            _avatarDemoStateActive = false;
            _avatarDemoStateTitle = null;
            _avatarDemoStateSubtitle = null;
            _avatarStateSourceOverride = "Manuelle Aktualisierung aus Runtime-/Voice-Status";
            await RefreshAvatarControlCenterAsync();
            WriteDiagnostics("Avatar Control Center aktualisiert.");
            LblFooter.Text = "Avatar Control Center aktualisiert.";
        }
        finally
        {
            BtnRefreshAvatarControlCenter.IsEnabled = true;
        }
    }

    private async void BtnAvatarStateOffline_Clicked(object? sender, EventArgs e)
    {
        // Each of these six handlers passes one AssistantState with a short title and a German
        // description, then publishes and updates the footer. None of them disables its button
        // while running.
        await ApplyManualAvatarStateAsync(FireDB.KIAvatar.Models.AssistantState.Offline, "Offline", "Manueller Testzustand: Runtime/Avatar offline darstellen.");
        await PublishKiAvatarContextAsync();
        LblFooter.Text = "Avatar-Testzustand: Offline";
    }

    private async void BtnAvatarStateIdle_Clicked(object? sender, EventArgs e)
    {
        await ApplyManualAvatarStateAsync(FireDB.KIAvatar.Models.AssistantState.Idle, "Idle", "Manueller Testzustand: bereit, ruhig, ohne aktive Voice-Verarbeitung.");
        await PublishKiAvatarContextAsync();
        LblFooter.Text = "Avatar-Testzustand: Idle";
    }

    private async void BtnAvatarStateListening_Clicked(object? sender, EventArgs e)
    {
        await ApplyManualAvatarStateAsync(FireDB.KIAvatar.Models.AssistantState.Listening, "Listening", "Manueller Testzustand: aktives Zuhören / Aufnahmephase.");
        await PublishKiAvatarContextAsync();
        LblFooter.Text = "Avatar-Testzustand: Listening";
    }

    private async void BtnAvatarStateThinking_Clicked(object? sender, EventArgs e)
    {
        await ApplyManualAvatarStateAsync(FireDB.KIAvatar.Models.AssistantState.Thinking, "Thinking", "Manueller Testzustand: Anfrageanalyse / Routing / Tool- oder LLM-Entscheidung.");
        await PublishKiAvatarContextAsync();
        LblFooter.Text = "Avatar-Testzustand: Thinking";
    }

    private async void BtnAvatarStateSpeaking_Clicked(object? sender, EventArgs e)
    {
        await ApplyManualAvatarStateAsync(FireDB.KIAvatar.Models.AssistantState.Speaking, "Speaking", "Manueller Testzustand: aktive Ausgabe / Sprachantwort.");
        await PublishKiAvatarContextAsync();
        LblFooter.Text = "Avatar-Testzustand: Speaking";
    }

    private async void BtnAvatarStateError_Clicked(object? sender, EventArgs e)
    {
        await ApplyManualAvatarStateAsync(FireDB.KIAvatar.Models.AssistantState.Error, "Error", "Manueller Testzustand: Warn-/Fehlerdarstellung für Support und UI-Prüfung.");
        await PublishKiAvatarContextAsync();
        LblFooter.Text = "Avatar-Testzustand: Error";
    }

    private async void BtnAvatarApplyRuntimeState_Clicked(object? sender, EventArgs e)
    {
        try
        {
            BtnAvatarApplyRuntimeState.IsEnabled = false;
            // Same field reset as the manual refresh, with a different source text.
            _avatarDemoStateActive = false;
            _avatarDemoStateTitle = null;
            _avatarDemoStateSubtitle = null;
            _avatarStateSourceOverride = "Explizit aus echter Runtime-/Voice-Lage abgeleitet";
            await RefreshAvatarControlCenterAsync();
            WriteDiagnostics("Avatar auf echte Runtime-/Voice-Lage zurückgeführt.");
            await PublishKiAvatarContextAsync();
            LblFooter.Text = "Avatar verwendet wieder echte Runtime-/Voice-Daten.";
        }
        finally
        {
            BtnAvatarApplyRuntimeState.IsEnabled = true;
        }
    }

    private async void BtnAvatarResetVisualState_Clicked(object? sender, EventArgs e)
    {
        try
        {
            BtnAvatarResetVisualState.IsEnabled = false;
            // Same reset as the two handlers above; only the source text and the messages differ.
            _avatarDemoStateActive = false;
            _avatarDemoStateTitle = null;
            _avatarDemoStateSubtitle = null;
            _avatarStateSourceOverride = "Avatar-Demozustand zurückgesetzt";
            await RefreshAvatarControlCenterAsync();
            WriteDiagnostics("Avatar-Demozustand zurückgesetzt.");
            await PublishKiAvatarContextAsync();
            LblFooter.Text = "Avatar-Demozustand zurückgesetzt.";
        }
        finally
        {
            BtnAvatarResetVisualState.IsEnabled = true;
        }
    }

    private async void BtnApplyAvatarVisualSettings_Clicked(object? sender, EventArgs e)
    {
        try
        {
            BtnApplyAvatarVisualSettings.IsEnabled = false;
            await RefreshAvatarControlCenterAsync();
            // Logs the current picker and checkbox values; with no profile selected the log shows
            // "standard".
            WriteDiagnostics($"Avatar-UI angewendet: Profil={PickerAvatarVisualProfile.SelectedItem?.ToString() ?? "standard"}, " +
                             $"Animationen={(ChkAvatarAnimationsEnabled.IsChecked ? "an" : "aus")}, " +
                             $"Kompakt={(ChkAvatarCompactMode.IsChecked ? "an" : "aus")}, " +
                             $"VoiceHints={(ChkAvatarShowVoiceHints.IsChecked ? "an" : "aus")}");
            await PublishKiAvatarContextAsync();
            LblFooter.Text = "Avatar-UI-Einstellungen angewendet.";
        }
        finally
        {
            BtnApplyAvatarVisualSettings.IsEnabled = true;
        }
    }

    private async void BtnResetAvatarVisualSettings_Clicked(object? sender, EventArgs e)
    {
        try
        {
            BtnResetAvatarVisualSettings.IsEnabled = false;
            // The defaults must be in the controls before the refresh and the publish, or both
            // would still use the old settings.
            ResetAvatarVisualSettingsToDefaults();
            await RefreshAvatarControlCenterAsync();
            WriteDiagnostics("Avatar-UI-Einstellungen auf Standardwerte zurückgesetzt.");
            await PublishKiAvatarContextAsync();
            LblFooter.Text = "Avatar-UI-Einstellungen zurückgesetzt.";
        }
        finally
        {
            BtnResetAvatarVisualSettings.IsEnabled = true;
        }
    }

    private void SliderTtsSpeakingRate_ValueChanged(object? sender, ValueChangedEventArgs e)
    {
        // Formats the slider value with two decimals and an "x" suffix; 1.2 becomes "1.20x".
        LblTtsSpeakingRateValue.Text = $"{e.NewValue:0.00}x";
    }

    private async void BtnApplyVoiceTuning_Clicked(object? sender, EventArgs e)
    {
        try
        {
            BtnApplyVoiceTuning.IsEnabled = false;
            // The order matters: the tuning is put into the assistant config, that config is
            // saved, and then the view is reloaded. If either step throws, the refresh is skipped
            // and the error is shown.
            await ApplyVoiceTuningToAssistantConfigAsync();
            await SaveVoiceRuntimeConfigAsync();
            // Uses the same positional flag set as BtnRefreshVoiceTuning, so applying and
            // refreshing end in the same reloaded view.
            await RefreshKiAvatarDashboardAsync(false, false, false, false, true, true, true);
            WriteDiagnostics("Voice-Tuning wurde übernommen.");
            LblFooter.Text = "Voice-Tuning wurde übernommen.";
        }
        catch (Exception ex)
        {
            WriteDiagnostics("Voice-Tuning konnte nicht übernommen werden: " + ex.Message);
            await _mainPage.DisplayAlert("Fehler", "Voice-Tuning konnte nicht übernommen werden:\n" + ex.Message, "OK");
        }
        finally
        {
            BtnApplyVoiceTuning.IsEnabled = true;
        }
    }

    private async void BtnRefreshVoiceTuning_Clicked(object? sender, EventArgs e)
    {
        try
        {
            BtnRefreshVoiceTuning.IsEnabled = false;
            await RefreshKiAvatarDashboardAsync(false, false, false, false, true, true, true);
            WriteDiagnostics("Voice-Tuning wurde aktualisiert.");
            LblFooter.Text = "Voice-Tuning wurde aktualisiert.";
        }
        finally
        {
            BtnRefreshVoiceTuning.IsEnabled = true;
        }
    }

    private void BtnResetVoiceTuningDefaults_Clicked(object? sender, EventArgs e)
    {
        // No save call happens here; the reset values reach the runtime only when
        // BtnApplyVoiceTuning is pressed.
        ApplyVoiceTuningDefaults();
        WriteDiagnostics("Voice-Tuning auf Standardwerte zurückgesetzt.");
        LblFooter.Text = "Voice-Tuning zurückgesetzt.";
    }

    /// <summary>
    /// Watches a voice turn that the caller started and does not await. It polls status at least
    /// every 250 ms plus fetch time, and stops early as soon as a popup was shown. After the turn
    /// ends or 30 seconds pass, one final check catches an answer that arrived right at the end.
    /// For example, a turn lasting about one second gives a few polls and then the final check.
    /// </summary>
    private async Task PollAndShowVoiceKnowledgePopupDuringTurnAsync(Task runningVoiceTurn, string? baselinePopupTimestampUtc)
    {
        var started = DateTimeOffset.UtcNow;

        // The 30-second limit is measured from the start of the method and ends polling even if
        // the turn is still running.
        while (!runningVoiceTurn.IsCompleted && DateTimeOffset.UtcNow - started < TimeSpan.FromSeconds(30))
        {
            var status = await TryFetchAssistantStatusAsync();
            if (await TryShowVoiceKnowledgePopupAsync(status, baselinePopupTimestampUtc))
                return;

            await Task.Delay(250);
        }

        var finalStatus = await TryFetchAssistantStatusAsync();
        await TryShowVoiceKnowledgePopupAsync(finalStatus, baselinePopupTimestampUtc);
    }

    /// <summary>
    /// Shows the knowledge-answer popup for the latest status only once. The route must be
    /// "knowledge_answer" in any letter case, and at least one answer text must be present. The
    /// popup timestamp must differ from the baseline taken before the turn, and the dedupe key must
    /// differ from the last shown one. Returns true only after a popup was shown; every rejection
    /// or exception returns false.
    /// </summary>
    private async Task<bool> TryShowVoiceKnowledgePopupAsync(StatusResponseDto? status, string? baselinePopupTimestampUtc)
    {
        try
        {
            if (status is null)
                return false;

            if (!string.Equals(status.last_voice_route, "knowledge_answer", StringComparison.OrdinalIgnoreCase))
                return false;

            var popupTimestampUtc = status.last_voice_popup_timestamp_utc?.Trim();
            var detailedAnswer = status.last_voice_detailed_answer?.Trim();
            var spokenAnswer = status.last_assistant_text?.Trim();

            if (string.IsNullOrWhiteSpace(detailedAnswer) && string.IsNullOrWhiteSpace(spokenAnswer))
                return false;

            // The baseline check applies only when a baseline exists; with no baseline, any answer
            // passes this check and only the dedupe key below filters it.
            if (!string.IsNullOrWhiteSpace(baselinePopupTimestampUtc) &&
                string.Equals(popupTimestampUtc, baselinePopupTimestampUtc, StringComparison.OrdinalIgnoreCase))
                return false;

            // Without a timestamp the key is built from the route, source and answer texts. For
            // route "knowledge_answer", document "a.md" and chunk 3, it starts with
            // "knowledge_answer|a.md|3|", followed by the detailed and spoken answers.
            var dedupeKey = !string.IsNullOrWhiteSpace(popupTimestampUtc)
                ? popupTimestampUtc
                : $"{status.last_voice_route}|{status.last_voice_source_document}|{status.last_voice_source_chunk_index}|{detailedAnswer}|{spokenAnswer}";

            if (string.Equals(_lastShownVoiceKnowledgePopupKey, dedupeKey, StringComparison.Ordinal))
                return false;

            // The key is recorded before showing, so if showing fails the same answer is not
            // offered again by later polls.
            _lastShownVoiceKnowledgePopupKey = dedupeKey;

            // A missing chunk index stays null because of the `?.ToString()`; the other values are
            // passed as read.
            var popup = new Popup_KIAvatarAnswer(
                shortAnswer: spokenAnswer,
                detailedAnswer: detailedAnswer,
                sourceDocument: status.last_voice_source_document,
                sourceLabel: status.last_voice_source_label,
                sourceChunkIndex: status.last_voice_source_chunk_index?.ToString(),
                confidence: status.last_voice_answer_confidence);

            // The popup is shown on the main thread because the poll loop may continue elsewhere.
            // ShowPopupAsync returns only when the popup closes, so the caller's polling waits
            // until then. If neither host lookup yields a page, nothing is shown, yet the method
            // still returns true with the key recorded.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                var hostPage = UiHost.GetHostPage(this) ?? _mainPage;
                if (hostPage is not null)
                    await hostPage.ShowPopupAsync(popup);
            });

            WriteDiagnostics("Voice-Wissenspopup wurde frühzeitig geöffnet.");
            return true;
        }
        catch (Exception ex)
        {
            WriteDiagnostics("Voice-Wissenspopup konnte nicht geöffnet werden: " + ex.Message);
            return false;
        }
    }
}
