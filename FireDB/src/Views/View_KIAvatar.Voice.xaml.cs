/*
 * Shows the voice and knowledge panels of the avatar view. It pulls status, live runtime
 * configuration, Python package state and runtime asset state from the assistant service over HTTP
 * and renders each into labels, entries and collection views. It also sends knowledge queries and
 * renders their answers and hits. The tuning fields (model, timeout, sentence and character
 * limits, speaking rate, sentence pause) are shared state: ApplyVoiceRuntimeConfigToUi fills them
 * from the service, the settings JSON file or the defaults, and ReadVoiceRuntimeConfigFromUi and
 * ApplyVoiceTuningToAssistantConfigAsync read them back to save to the service or the file. The
 * Refresh methods catch and log their own exceptions through WriteDiagnostics, while
 * SaveVoiceRuntimeConfigAsync and the two settings-file methods let exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace FireDB.Views;

public partial class View_KIAvatar : ContentView
{
    /// <summary>
    /// Opens a folder in Windows Explorer. Empty or missing paths are reported in an alert and
    /// nothing is launched. A failure from Process.Start is logged and shown as an error alert.
    /// </summary>
    private async Task OpenFolderAsync(string? folderPath, string displayName)
    {
        try
        {
            // Null, empty and whitespace-only paths all stop here, before any file-system call.
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                await _mainPage.DisplayAlert("Ordner öffnen", $"{displayName} ist leer.", "OK");
                return;
            }

            if (!Directory.Exists(folderPath))
            {
                await _mainPage.DisplayAlert("Ordner öffnen", $"{displayName} wurde nicht gefunden:\n{folderPath}", "OK");
                return;
            }

            // The path is wrapped in quotes so that a folder name with spaces reaches explorer.exe
            // as one argument.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"\"{folderPath}\"",
                UseShellExecute = true
            });

            // The log and footer are updated only after Process.Start returned without an
            // exception.
            WriteDiagnostics($"{displayName} geöffnet: {folderPath}");
            LblFooter.Text = $"{displayName} geöffnet.";
        }
        catch (Exception ex)
        {
            WriteDiagnostics($"{displayName} konnte nicht geöffnet werden: {ex.Message}");
            await _mainPage.DisplayAlert("Fehler", $"{displayName} konnte nicht geöffnet werden:\n{ex.Message}", "OK");
        }
    }
    /// <summary>
    /// Formats an optional duration with one decimal, e.g. 12.34 becomes "12.3 ms" (the decimal
    /// separator follows the current culture). A missing value becomes "-".
    /// </summary>
    private static string FormatMs(double? value)
    {
        if (!value.HasValue)
            return "-";

        return $"{value.Value:0.0} ms";
    }

    /// <summary>
    /// Writes the last voice turn's route and per-stage timings to the diagnostics labels. A null
    /// status resets every label to "-", so numbers from an earlier poll are not left on screen.
    /// </summary>
    private void ApplyVoiceDiagnosticsToUi(StatusResponseDto? dto)
    {
        if (dto == null)
        {
            LblVoiceRoute.Text = "-";
            LblVoiceRouteDetail.Text = "-";
            LblVoiceRecordMs.Text = "-";
            LblVoiceSttMs.Text = "-";
            LblVoiceHandleMs.Text = "-";
            LblVoiceToolMs.Text = "-";
            LblVoiceFastpathMs.Text = "-";
            LblVoiceInstantMs.Text = "-";
            LblVoiceLlmMs.Text = "-";
            LblVoiceTtsMs.Text = "-";
            LblVoiceTotalMs.Text = "-";
            return;
        }

        // Route texts that are null, empty or whitespace show as "-", which matches the reset
        // branch above.
        LblVoiceRoute.Text = string.IsNullOrWhiteSpace(dto.last_voice_route) ? "-" : dto.last_voice_route;
        LblVoiceRouteDetail.Text = string.IsNullOrWhiteSpace(dto.last_voice_route_detail) ? "-" : dto.last_voice_route_detail;

        LblVoiceRecordMs.Text = FormatMs(dto.last_voice_record_ms);
        LblVoiceSttMs.Text = FormatMs(dto.last_voice_stt_ms);
        LblVoiceHandleMs.Text = FormatMs(dto.last_voice_handle_ms);
        LblVoiceToolMs.Text = FormatMs(dto.last_voice_tool_ms);
        LblVoiceFastpathMs.Text = FormatMs(dto.last_voice_fastpath_ms);
        LblVoiceInstantMs.Text = FormatMs(dto.last_voice_instant_ms);
        LblVoiceLlmMs.Text = FormatMs(dto.last_voice_llm_ms);
        LblVoiceTtsMs.Text = FormatMs(dto.last_voice_tts_ms);
        LblVoiceTotalMs.Text = FormatMs(dto.last_voice_total_ms);
    }
    
    /// <summary>
    /// Shows the speech-to-text settings that the running service reports, plus a combined
    /// readiness line. It also shows a restart hint when those runtime values differ from the given
    /// live configuration.
    /// </summary>
    private void ApplyVoiceProviderDiagnosticsToUi(StatusResponseDto? dto, VoiceRuntimeConfigDto? config = null)
    {
        // Without a status the hint is cleared and hidden. This is the only path that hides it.
        if (dto == null)
        {
            LblVoiceSttProviderSummary.Text = "-";
            LblVoiceSttModelName.Text = "-";
            LblVoiceSttLanguage.Text = "-";
            LblVoiceSttThreads.Text = "-";
            LblVoiceSttBeamSize.Text = "-";
            LblVoiceProviderHealth.Text = "Provider-Status nicht geladen.";
            LblVoiceProviderRestartHint.Text = "";
            LblVoiceProviderRestartHint.IsVisible = false;
            return;
        }

        // Runtime text values are trimmed once here, so the labels and the comparison below both
        // use the trimmed form.
        var runtimeEngine = dto.stt_engine?.Trim();
        var runtimeModel = dto.stt_model_name?.Trim();
        var runtimeLanguage = dto.stt_language?.Trim();
        var runtimeThreads = dto.stt_threads;
        var runtimeBeam = dto.stt_beam_size;

        LblVoiceSttProviderSummary.Text = string.IsNullOrWhiteSpace(runtimeEngine) ? "-" : runtimeEngine;
        LblVoiceSttModelName.Text = string.IsNullOrWhiteSpace(runtimeModel) ? "-" : runtimeModel;
        LblVoiceSttLanguage.Text = string.IsNullOrWhiteSpace(runtimeLanguage) ? "-" : runtimeLanguage;
        LblVoiceSttThreads.Text = runtimeThreads?.ToString() ?? "-";
        LblVoiceSttBeamSize.Text = runtimeBeam?.ToString() ?? "-";

        // There are always three parts in this order, e.g. "STT OK | Mikrofon nicht bereit | TTS
        // OK".
        var healthParts = new List<string>
        {
            dto.stt_engine_ready ? "STT OK" : "STT nicht bereit",
            dto.audio_input_ready ? "Mikrofon OK" : "Mikrofon nicht bereit",
            dto.tts_engine_ready ? "TTS OK" : "TTS nicht bereit"
        };

        LblVoiceProviderHealth.Text = string.Join(" | ", healthParts);

        var diffs = new List<string>();
        var restartRequired = false;

        // With no configuration nothing is compared, so restartRequired stays false and the
        // matching message below is shown.
        if (config != null)
        {
            // restartRequired is passed by ref so that each AddDiff call can raise the shared
            // flag. The first argument is the setting's name for the hint.
            AddDiff("STT-Engine", runtimeEngine, config.stt_engine, ref restartRequired, diffs);
            AddDiff("STT-Modell", runtimeModel, config.stt_model_name, ref restartRequired, diffs);
            AddDiff("Sprache", runtimeLanguage, config.stt_language, ref restartRequired, diffs);
            // A numeric setting counts as different only when the service reported a value, so a
            // missing runtime thread count or beam size never triggers the hint. Example: 4
            // runtime threads against 8 configured adds "Threads".
            if (runtimeThreads.HasValue && runtimeThreads.Value != config.stt_threads)
            {
                restartRequired = true;
                diffs.Add("Threads");
            }

            if (runtimeBeam.HasValue && runtimeBeam.Value != config.stt_beam_size)
            {
                restartRequired = true;
                diffs.Add("Beam Size");
            }
        }

        // For example, differing threads and beam size produce "⚠ Runtime-Neustart empfohlen.
        // Abweichung: Threads, Beam Size".
        if (restartRequired)
        {
            LblVoiceProviderRestartHint.Text =
                "⚠ Runtime-Neustart empfohlen. Abweichung: " + string.Join(", ", diffs);
            LblVoiceProviderRestartHint.IsVisible = true;
        }
        else
        {
            LblVoiceProviderRestartHint.Text = "Live-Konfiguration stimmt mit Runtime überein.";
            LblVoiceProviderRestartHint.IsVisible = true;
        }
    }

    /// <summary>
    /// Fills the tuning entries and the speaking-rate slider from a configuration. Service
    /// responses, the settings file and the defaults all reach the controls through this one
    /// method.
    /// </summary>
    private void ApplyVoiceRuntimeConfigToUi(VoiceRuntimeConfigDto config)
    {
        EntryVoicePreferredModel.Text = config.preferred_model ?? string.Empty;
        EntryVoiceTimeoutSeconds.Text = config.request_timeout_seconds.ToString();
        EntryVoiceMaxSentences.Text = config.max_sentences.ToString();
        EntryVoiceMaxChars.Text = config.max_chars.ToString();
        EntryVoiceSentencePauseMs.Text = config.tts_sentence_pause_ms.ToString();
        SliderTtsSpeakingRate.Value = config.tts_speaking_rate;
        // The rate label shows two decimals, e.g. 1.0 becomes "1.00x".
        LblTtsSpeakingRateValue.Text = $"{config.tts_speaking_rate:0.00}x";
    }

    /// <summary>
    /// Builds the configuration to send to the service from the tuning entries. Each field falls
    /// back separately when its text is not a valid number in range. The speech-to-text fields of
    /// the DTO are not set here.
    /// </summary>
    private VoiceRuntimeConfigDto ReadVoiceRuntimeConfigFromUi()
    {
        // Max sentences has no named default and falls back to 1, as in the other tuning methods.
        var timeoutSeconds = DefaultVoiceTimeoutSeconds;
        var maxSentences = 1;
        var maxChars = DefaultVoiceMaxChars;
        var sentencePauseMs = DefaultVoiceSentencePauseMs;

        // Timeout, sentence limit and character limit must be positive, so "0", "-3" or "abc" keep
        // the fallback value.
        if (int.TryParse(EntryVoiceTimeoutSeconds.Text?.Trim(), out var parsedTimeout) && parsedTimeout > 0)
            timeoutSeconds = parsedTimeout;

        if (int.TryParse(EntryVoiceMaxSentences.Text?.Trim(), out var parsedMaxSentences) && parsedMaxSentences > 0)
            maxSentences = parsedMaxSentences;

        if (int.TryParse(EntryVoiceMaxChars.Text?.Trim(), out var parsedMaxChars) && parsedMaxChars > 0)
            maxChars = parsedMaxChars;

        // The sentence pause accepts 0 as a valid value, unlike the three limits above.
        if (int.TryParse(EntryVoiceSentencePauseMs.Text?.Trim(), out var parsedSentencePauseMs) && parsedSentencePauseMs >= 0)
            sentencePauseMs = parsedSentencePauseMs;

        return new VoiceRuntimeConfigDto
        {
            preferred_model = string.IsNullOrWhiteSpace(EntryVoicePreferredModel.Text) ? null : EntryVoicePreferredModel.Text.Trim(),
            request_timeout_seconds = timeoutSeconds,
            max_sentences = maxSentences,
            max_chars = maxChars,
            tts_speaking_rate = SliderTtsSpeakingRate.Value,
            tts_sentence_pause_ms = sentencePauseMs
        };
    }

    /// <summary>
    /// Resets the tuning controls to the built-in defaults in the UI only. Nothing is sent to the
    /// service or written to disk.
    /// </summary>
    private void ApplyVoiceTuningDefaults()
    {
        ApplyVoiceRuntimeConfigToUi(new VoiceRuntimeConfigDto
        {
            preferred_model = DefaultVoicePreferredModel,
            request_timeout_seconds = DefaultVoiceTimeoutSeconds,
            max_sentences = 1,
            max_chars = DefaultVoiceMaxChars,
            tts_speaking_rate = DefaultTtsSpeakingRate,
            tts_sentence_pause_ms = DefaultVoiceSentencePauseMs
        });
    }

    /// <summary>
    /// Loads the live configuration from the service, shows it in the tuning controls and returns
    /// it for comparison with the runtime status. A response without a config, or any exception
    /// (including one from GetAssistantBaseUrlOrThrow), yields null instead of throwing.
    /// </summary>
    private async Task<VoiceRuntimeConfigDto?> RefreshVoiceRuntimeConfigAsync()
    {
        try
        {
            var response = await VoiceClient.GetRuntimeConfigAsync<VoiceRuntimeConfigResponseDto>(
                GetAssistantBaseUrlOrThrow());

            if (response?.config == null)
            {
                WriteDiagnostics("Voice-Runtime-Konfiguration konnte nicht geladen werden: leere Antwort.");
                return null;
            }

            // This overwrites the tuning entries, so unsaved edits in them are replaced by the
            // service's values.
            ApplyVoiceRuntimeConfigToUi(response.config);
            WriteDiagnostics("Voice-Runtime-Konfiguration erfolgreich geladen.");
            return response.config;
        }
        catch (Exception ex)
        {
            WriteDiagnostics($"RefreshVoiceRuntimeConfigAsync Fehler: {ex}");
            return null;
        }
    }

    /// <summary>
    /// Sends the tuning controls to the service. There is no catch here, so a bad base URL or a
    /// failed request throws to the caller.
    /// </summary>
    private async Task SaveVoiceRuntimeConfigAsync()
    {
        var saveResponse = await VoiceClient.SaveRuntimeConfigAsync<VoiceRuntimeConfigResponseDto>(
            GetAssistantBaseUrlOrThrow(),
            ReadVoiceRuntimeConfigFromUi());

        // The returned config is written back into the controls so they show the values the
        // service returned. Without a returned config, the entries keep what was typed.
        if (saveResponse?.config != null)
        {
            ApplyVoiceRuntimeConfigToUi(saveResponse.config);
        }

        // This is logged whenever the call returned, even if the response carried no config.
        WriteDiagnostics("Voice-Runtime-Konfiguration gespeichert und aktiv übernommen.");
    }

    private async Task LoadVoiceTuningFromAssistantConfigAsync()
    {
        // Without an assistant service folder there is no settings file: the defaults stay.
        if (await GetAssistantServiceRootPathAsync() is null)
            return;
        // Reading and parsing are not caught, so a missing file or invalid JSON throws to the
        // caller. Valid JSON whose root is not an object just leaves the controls unchanged.
        var configPath = await GetAssistantSettingsJsonPathAsync();
        var json = await File.ReadAllTextAsync(configPath);

        var root = JsonNode.Parse(json) as JsonObject;
        if (root == null)
            return;

        // Each setting starts at its default and is replaced only by a value found in the file.
        // For example, {"voice":{"tts":{"rate":1.2}}} gives rate 1.2 and defaults for all other
        // settings.
        var preferredModel = DefaultVoicePreferredModel;
        var timeoutSeconds = DefaultVoiceTimeoutSeconds;
        var maxSentences = 1;
        var maxChars = DefaultVoiceMaxChars;
        var ttsSpeakingRate = DefaultTtsSpeakingRate;
        var sentencePauseMs = DefaultVoiceSentencePauseMs;

        if (root["voice"] is JsonObject voice)
        {
            if (voice["response"] is JsonObject responseNode)
            {
                // A missing key or a JSON null yields null from the indexer and falls back to the
                // default. A value of another JSON type, such as the timeout written as the string
                // "30", makes GetValue throw. Values from the file are not range-checked, so a
                // timeout of 0 reaches the controls as is.
                preferredModel = responseNode["preferred_model"]?.GetValue<string?>() ?? DefaultVoicePreferredModel;
                timeoutSeconds = responseNode["request_timeout_seconds"]?.GetValue<int?>() ?? DefaultVoiceTimeoutSeconds;
                maxSentences = responseNode["max_sentences"]?.GetValue<int?>() ?? 1;
                maxChars = responseNode["max_chars"]?.GetValue<int?>() ?? DefaultVoiceMaxChars;
            }

            if (voice["tts"] is JsonObject ttsNode)
            {
                ttsSpeakingRate = ttsNode["rate"]?.GetValue<double?>() ?? DefaultTtsSpeakingRate;
                sentencePauseMs = ttsNode["sentence_pause_ms"]?.GetValue<int?>() ?? DefaultVoiceSentencePauseMs;
            }
        }

        // Only the controls are updated here; the service is not contacted.
        ApplyVoiceRuntimeConfigToUi(new VoiceRuntimeConfigDto
        {
            preferred_model = preferredModel,
            request_timeout_seconds = timeoutSeconds,
            max_sentences = maxSentences,
            max_chars = maxChars,
            tts_speaking_rate = ttsSpeakingRate,
            tts_sentence_pause_ms = sentencePauseMs
        });
    }

    /// <summary>
    /// Writes the tuning controls into voice.response and voice.tts of the settings file. All other
    /// content of the parsed JSON tree is written back with it. Reading, parsing and writing errors
    /// reach the caller.
    /// </summary>
    private async Task ApplyVoiceTuningToAssistantConfigAsync()
    {
        var configPath = await GetAssistantSettingsJsonPathAsync();
        var json = await File.ReadAllTextAsync(configPath);

        var root = JsonNode.Parse(json) as JsonObject;
        // A root that is not an object throws here, whereas the load method returns quietly in the
        // same case.
        if (root == null)
            throw new InvalidOperationException("assistant.settings.json konnte nicht als JSON-Objekt gelesen werden.");

        // The three nested objects are obtained through EnsureObjectNode before any value is set.
        var voice = EnsureObjectNode(root, "voice");
        var response = EnsureObjectNode(voice, "response");
        var tts = EnsureObjectNode(voice, "tts");

        var preferredModel = (EntryVoicePreferredModel.Text ?? string.Empty).Trim();
        // These fields fall back to defaults only on unparsable text. Unlike
        // ReadVoiceRuntimeConfigFromUi there is no range check, so "0" or "-5" is written to the
        // file as is.
        var timeoutSeconds = int.TryParse(EntryVoiceTimeoutSeconds.Text?.Trim(), out var parsedTimeout)
            ? parsedTimeout
            : DefaultVoiceTimeoutSeconds;
        var maxSentences = int.TryParse(EntryVoiceMaxSentences.Text?.Trim(), out var parsedMaxSentences)
            ? parsedMaxSentences
            : 1;
        var maxChars = int.TryParse(EntryVoiceMaxChars.Text?.Trim(), out var parsedMaxChars)
            ? parsedMaxChars
            : DefaultVoiceMaxChars;
        var sentencePauseMs = int.TryParse(EntryVoiceSentencePauseMs.Text?.Trim(), out var parsedSentencePauseMs)
            ? parsedSentencePauseMs
            : DefaultVoiceSentencePauseMs;
        // The rate is rounded to two decimals, e.g. a slider value of 1.2345 is stored as 1.23.
        var ttsRate = Math.Round(SliderTtsSpeakingRate.Value, 2);

        // A blank model is stored as JSON null, not as an empty string.
        response["preferred_model"] = string.IsNullOrWhiteSpace(preferredModel) ? null : preferredModel;
        response["request_timeout_seconds"] = timeoutSeconds;
        response["max_sentences"] = maxSentences;
        response["max_chars"] = maxChars;
        tts["rate"] = ttsRate;
        tts["sentence_pause_ms"] = sentencePauseMs;

        // The whole tree is serialized with indentation and replaces the previous file content.
        var updatedJson = root.ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = true
        });

        await File.WriteAllTextAsync(configPath, updatedJson);
    }

    /// <summary>
    /// Shows a voice test response as text, with one "label: value" line per field. The audio
    /// measurements appear only when the service sent them.
    /// </summary>
    private void RenderVoiceResult(VoiceTestResponseDto? dto)
    {
        if (dto == null)
        {
            EditorVoiceResult.Text = "Keine gültige Antwort erhalten.";
            return;
        }

        var lines = new List<string>
        {
            $"Success: {dto.success}",
            $"Message: {dto.message ?? "-"}",
            $"Voice-State: {dto.voice_state ?? "-"}",
            $"Transcript: {dto.transcript ?? "-"}",
            $"Assistant: {dto.assistant_text ?? "-"}"
        };

        if (dto.audio_duration_ms.HasValue)
            lines.Add($"Audio-Dauer: {dto.audio_duration_ms.Value} ms");

        // RMS values use six decimals, e.g. 0.0123456 shows as 0.012346.
        if (dto.audio_average_rms.HasValue)
            lines.Add($"Audio Avg RMS: {dto.audio_average_rms.Value:0.000000}");

        if (dto.audio_peak_rms.HasValue)
            lines.Add($"Audio Peak RMS: {dto.audio_peak_rms.Value:0.000000}");

        if (dto.audio_speech_detected.HasValue)
            lines.Add($"Speech erkannt: {(dto.audio_speech_detected.Value ? "Ja" : "Nein")}");

        EditorVoiceResult.Text = string.Join(Environment.NewLine, lines);
    }
    /// <summary>
    /// Polls the service status and live configuration, then updates the live labels, both
    /// diagnostics blocks and the avatar control center. Every outcome passes through
    /// RefreshAvatarControlCenterAsync, with null when no status is available.
    /// </summary>
    private async Task RefreshVoiceLiveStatusAsync()
    {
        try
        {
            var baseUrl = GetAssistantBaseUrlOrThrow();
            var status = await VoiceClient.GetStatusAsync<StatusResponseDto>(baseUrl);
            // This runs after the status call. RefreshVoiceRuntimeConfigAsync catches its own
            // errors, so a failing config request gives null here instead of reaching the catch
            // below. A successful request also overwrites the tuning entries.
            var runtimeConfig = await RefreshVoiceRuntimeConfigAsync();

            if (status == null)
            {
                LblVoiceStateLive.Text = "Status konnte nicht gelesen werden.";
                LblLastTranscriptLive.Text = "-";
                LblLastAssistantTextLive.Text = "-";
                ApplyVoiceDiagnosticsToUi(null);
                // runtimeConfig is still passed, but with a null status the provider method resets
                // its labels and does not use it.
                ApplyVoiceProviderDiagnosticsToUi(null, runtimeConfig);
                await RefreshAvatarControlCenterAsync(null);
                return;
            }

            LblVoiceStateLive.Text = string.IsNullOrWhiteSpace(status.voice_state) ? "-" : status.voice_state;
            LblLastTranscriptLive.Text = string.IsNullOrWhiteSpace(status.last_transcript) ? "-" : status.last_transcript;
            LblLastAssistantTextLive.Text = string.IsNullOrWhiteSpace(status.last_assistant_text) ? "-" : status.last_assistant_text;
            ApplyVoiceDiagnosticsToUi(status);
            ApplyVoiceProviderDiagnosticsToUi(status, runtimeConfig);
            
            // An exception thrown from here goes to the catch below, which calls
            // RefreshAvatarControlCenterAsync a second time with null.
            await RefreshAvatarControlCenterAsync(status);
        }
        catch (Exception ex)
        {
            LblVoiceStateLive.Text = $"Status konnte nicht gelesen werden.";
            LblLastTranscriptLive.Text = "-";
            LblLastAssistantTextLive.Text = "-";
            ApplyVoiceDiagnosticsToUi(null);
            // No configuration is passed here. The null status resets the provider labels in
            // either case.
            ApplyVoiceProviderDiagnosticsToUi(null);
            WriteDiagnostics($"RefreshVoiceLiveStatusAsync Fehler: {ex}");
            await RefreshAvatarControlCenterAsync(null);
        }
    }

    /// <summary>
    /// Asks the service for its Python dependency status with a 10-second timeout. It shows four
    /// voice-related packages on one line in a fixed order.
    /// </summary>
    private async Task RefreshVoicePythonPackagesAsync()
    {
        try
        {
            var result = await AssistantHttp.GetJsonAsync<PythonDependenciesStatusResponseDto>(
                GetAssistantBaseUrlOrThrow(),
                "/python-dependencies/status",
                TimeSpan.FromSeconds(10));

            if (result == null)
            {
                LblVoicePythonPackages.Text = "Keine Antwort vom Dependency-Status.";
                return;
            }

            // A missing dependency list is treated as empty, so each package lookup below resolves
            // to null.
            var deps = result.dependencies ?? new List<PythonDependencyInfoDto>();
            // Matching uses the exact, case-sensitive package name. If a name appears twice, the
            // first entry wins. A package that is not listed is passed as null to
            // BuildDependencyStatusText.
            var sounddevice = deps.FirstOrDefault(x => x.package_name == "sounddevice");
            var numpy = deps.FirstOrDefault(x => x.package_name == "numpy");
            var wakeword = deps.FirstOrDefault(x => x.package_name == "openwakeword");
            var piper = deps.FirstOrDefault(x => x.package_name == "piper-tts");

            var sdText = BuildDependencyStatusText(sounddevice, "sounddevice");
            var npText = BuildDependencyStatusText(numpy, "numpy");
            var owwText = BuildDependencyStatusText(wakeword, "openwakeword");
            var piperText = BuildDependencyStatusText(piper, "piper-tts");

            LblVoicePythonPackages.Text = $"{sdText} | {npText} | {owwText} | {piperText}";
            WriteDiagnostics("Voice-Python-Pakete aktualisiert.");
        }
        catch (Exception ex)
        {
            LblVoicePythonPackages.Text = $"Paketstatus konnte nicht geladen werden: {ex.Message}";
            WriteDiagnostics($"Voice-Python-Pakete Fehler: {ex}");
        }
    }

    /// <summary>
    /// Asks the service for the state of the voice runtime assets with a 10-second timeout. It
    /// renders readiness for Whisper, Piper and wakeword plus one list row per reported asset.
    /// </summary>
    private async Task RefreshRuntimeAssetsAsync()
    {
        try
        {
            var result = await AssistantHttp.GetJsonAsync<RuntimeAssetsStatusResponseDto>(
                GetAssistantBaseUrlOrThrow(),
                "/runtime-assets/status",
                TimeSpan.FromSeconds(10));

            // On an empty response the displayed values are reset, but _lastRuntimeAssetsRootDir
            // keeps its previous value. The catch branch behaves the same way.
            if (result == null)
            {
                LblRuntimeAssetsRoot.Text = "-";
                LblRuntimeAssetsSummary.Text = "Keine Asset-Antwort vom Assistant-Service.";
                LblRuntimeAssetsWhisper.Text = "-";
                LblRuntimeAssetsSpeech.Text = "-";
                CvRuntimeAssets.ItemsSource = null;
                WriteDiagnostics("Runtime-Assets: Leere oder ungültige Antwort.");
                return;
            }

            LblRuntimeAssetsRoot.Text = string.IsNullOrWhiteSpace(result.root_dir) ? "-" : result.root_dir;
            // Stores the reported root directory for use outside this method, or null when it is
            // blank.
            _lastRuntimeAssetsRootDir = string.IsNullOrWhiteSpace(result.root_dir) ? null : result.root_dir;
            LblRuntimeAssetsSummary.Text = result.all_required_assets_present
                ? "Alle benötigten Voice-Assets sind vorhanden."
                : "Es fehlen noch benötigte Voice-Assets.";

            LblRuntimeAssetsWhisper.Text =
                $"Ready: {(result.whisper_ready ? "Ja" : "Nein")}";

            LblRuntimeAssetsSpeech.Text =
                $"Piper: {(result.piper_ready ? "Ja" : "Nein")} | Wakeword: {(result.wakeword_ready ? "Ja" : "Nein")}";

            // Each asset becomes a display row, with "-" for blank texts, coloured light green or
            // orange-red by whether it exists. A missing asset list gives an empty list.
            var items = (result.assets ?? new List<RuntimeAssetInfoDto>())
                .Select(x => new RuntimeAssetDisplay
                {
                    DisplayName = string.IsNullOrWhiteSpace(x.display_name) ? "-" : x.display_name,
                    ExistsText = x.exists ? "Vorhanden" : "Fehlt",
                    ExistsColor = x.exists ? Colors.LightGreen : Colors.OrangeRed,
                    KeyText = $"Key: {(string.IsNullOrWhiteSpace(x.key) ? "-" : x.key)}",
                    Details = string.IsNullOrWhiteSpace(x.details) ? "-" : x.details,
                    ResolvedPathText = $"Pfad: {(string.IsNullOrWhiteSpace(x.resolved_path) ? "-" : x.resolved_path)}"
                })
                .ToList();

            CvRuntimeAssets.ItemsSource = null;
            CvRuntimeAssets.ItemsSource = items;

            WriteDiagnostics(
                $"Runtime-Assets geladen: Whisper={(result.whisper_ready ? "ok" : "fehlt")} | " +
                $"Piper={(result.piper_ready ? "ok" : "fehlt")} | " +
                $"Wakeword={(result.wakeword_ready ? "ok" : "fehlt")}");

            // The footer changes only after a successful load. Errors leave the previous footer
            // text in place.
            LblFooter.Text = result.all_required_assets_present
                ? "Voice-Assets vollständig."
                : "Voice-Assets unvollständig.";
        }
        catch (Exception ex)
        {
            LblRuntimeAssetsRoot.Text = "-";
            LblRuntimeAssetsSummary.Text = $"Assets konnten nicht geladen werden: {ex.Message}";
            LblRuntimeAssetsWhisper.Text = "-";
            LblRuntimeAssetsSpeech.Text = "-";
            CvRuntimeAssets.ItemsSource = null;

            WriteDiagnostics($"Runtime-Assets Fehler: {ex}");
        }
    }

    /// <summary>
    /// Sends the entered question to the knowledge endpoint and shows one combined answer text plus
    /// a list of hits. Missing input, an empty response and exceptions each end with a message in
    /// the answer editor.
    /// </summary>
    private async Task RunKnowledgeQueryAsync()
    {
        try
        {
            var query = EditorKnowledgeQuery.Text?.Trim();
            // A blank question returns before any request is sent, and the previous hits list
            // stays in place.
            if (string.IsNullOrWhiteSpace(query))
            {
                EditorKnowledgeAnswer.Text = "Bitte eine Frage eingeben.";
                return;
            }

            // Without a picker selection the query targets the "project" space.
            var preferredSpace = PickerKnowledgeSpace.SelectedItem?.ToString()?.Trim();
            if (string.IsNullOrWhiteSpace(preferredSpace))
                preferredSpace = "project";

            // At most three hits are requested. The context checkbox decides whether text context
            // is requested.
            var payload = new
            {
                query,
                preferred_space = preferredSpace,
                maxHits = 3,
                includeTextContext = ChkKnowledgeIncludeContext.IsChecked
            };

            // The difference between this UTC timestamp and the one after the POST is the
            // client-side duration shown in the answer. For example, 1234.6 ms is shown as "1235
            // ms".
            var requestStarted = DateTime.UtcNow;

            // A base URL error, a failed request or the 45-second timeout throws into the catch
            // below.
            var result = await AssistantHttp.PostJsonAsync<KnowledgeQueryResponseDto>(
                GetAssistantBaseUrlOrThrow(),
                "/knowledge/query",
                payload,
                TimeSpan.FromSeconds(45));

            var requestMs = (DateTime.UtcNow - requestStarted).TotalMilliseconds;

            if (result == null)
            {
                EditorKnowledgeAnswer.Text = "Leere oder ungültige Antwort vom Assistant-Service.";
                CvKnowledgeHits.ItemsSource = null;
                return;
            }

            var lines = new List<string>();

            // Picks the first non-blank answer in this order: detailed, full, short. For example,
            // with detailed_answer and answer_text blank and short_answer "Ja", the answer shows
            // "Ja", and the "Kurze Voice-Antwort" line below repeats it.
            var answerForDisplay = !string.IsNullOrWhiteSpace(result.detailed_answer)
                ? result.detailed_answer
                : !string.IsNullOrWhiteSpace(result.answer_text)
                    ? result.answer_text
                    : !string.IsNullOrWhiteSpace(result.short_answer)
                        ? result.short_answer
                        : "(Keine Antwort erzeugt)";

            lines.Add(answerForDisplay);
            
            lines.Add($"Dauer Client-Request: {requestMs:0} ms");
            if (!string.IsNullOrWhiteSpace(result.short_answer))
                lines.Add($"Kurze Voice-Antwort: {result.short_answer}");
            if (!string.IsNullOrWhiteSpace(result.source_label))
                lines.Add($"Quelle-Typ: {result.source_label}");
            if (!string.IsNullOrWhiteSpace(result.source_document))
                lines.Add($"Dokument: {result.source_document}");
            if (result.source_chunk_index.HasValue)
                lines.Add($"Chunk: {result.source_chunk_index.Value}");
            if (!string.IsNullOrWhiteSpace(result.answer_confidence))
                lines.Add($"Confidence: {result.answer_confidence}");
            if (!string.IsNullOrWhiteSpace(result.primary_source_id))
                lines.Add($"Primärtreffer: {result.primary_source_id}");

            // Only the first 25 debug lines are shown, joined into one block.
            if (result.debug_log != null && result.debug_log.Count > 0)
            {
                lines.Add("Debug-Log:");
                lines.Add(string.Join(Environment.NewLine, result.debug_log.Take(25)));
            }

            // Blocks are separated by an empty line.
            EditorKnowledgeAnswer.Text = string.Join(Environment.NewLine + Environment.NewLine, lines);

            // Hits are mapped to display rows, with "-" for missing texts. The score shows up to
            // two decimals, e.g. 0.8765 gives "Score: 0.88" and 1 gives "Score: 1".
            var hits = (result.hits ?? new List<KnowledgeHitDto>())
                .Select(x => new KnowledgeHitDisplay
                {
                    Title = x.title ?? "-",
                    SourceId = x.source_id ?? "-",
                    ScoreText = $"Score: {x.score:0.##}",
                    Snippet = x.snippet ?? "-"
                })
                .ToList();

            CvKnowledgeHits.ItemsSource = hits;

            WriteDiagnostics($"Wissensabfrage ausgeführt: '{query}' ({preferredSpace})");
            LblFooter.Text = "Wissensabfrage erfolgreich.";
        }
        catch (Exception ex)
        {
            // The hits list is cleared so that it does not keep the results of an earlier query
            // next to the error message.
            EditorKnowledgeAnswer.Text = $"Wissensabfrage fehlgeschlagen: {ex.Message}";
            CvKnowledgeHits.ItemsSource = null;
            WriteDiagnostics($"Wissensabfrage fehlgeschlagen: {ex}");
            LblFooter.Text = "Wissensabfrage fehlgeschlagen.";
        }
    }
    
}
