namespace FireDB.Views
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Net.Http;
    using System.Net.Http.Json;
    using System.Text.Json;
    using System.Text.Json.Nodes;
    using System.Linq;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using System.Threading.Tasks;
    using FireDB.KIAvatar.Services;
    using SkiaSharp;
    using Svg.Skia;
    using Microsoft.Maui.Controls;
    using Microsoft.Maui.Graphics;

    public partial class View_KIAvatar : ContentView
    {
        /// <summary>
        /// Records one runtime/config mismatch under the given label. Any difference marks the
        /// whole audit as needing a restart, so callers may invoke this for many fields and read a
        /// single flag at the end.
        /// </summary>
        private static void AddJsonDiffString(
            string label,
            string runtimeValue,
            string configuredValue,
            ref RuntimeConfigAuditResult result)
        {
            // Comparison trims both sides and ignores case, so "  Ollama " and "ollama" count as
            // equal. Null on both sides is equal, but null against an empty or blank string is a
            // difference, because trimming leaves "" which does not equal null.
            if (!string.Equals(
                runtimeValue?.Trim(),
                configuredValue?.Trim(),
                StringComparison.OrdinalIgnoreCase))
            {
                // The flag is only ever set here, never cleared, so it must start false in the
                // result passed in.
                result.restartRequired = true;
                // Duplicates are not filtered; calling twice with the same label adds the label
                // twice.
                result.diffs.Add(label);
            }
        }

        private sealed class StatusResponseDto
        {
            public string status { get; set; }
            public string service { get; set; }
            public string language { get; set; }
            public string mode { get; set; }

            public bool tool_calling_enabled { get; set; }
            public bool action_bus_enabled { get; set; }
            public bool ui_automation_fallback_enabled { get; set; }

            public string default_model { get; set; }
            public string ollama_base_url { get; set; }
            public bool ollama_reachable { get; set; }
            public bool assistant_ready { get; set; }
            public bool config_loaded { get; set; }
            public string started_at_utc { get; set; }
            public string last_error { get; set; }

            // Voice-Runtime
            public bool voice_enabled { get; set; }
            public string voice_state { get; set; }
            public bool wakeword_engine_ready { get; set; }
            public bool stt_engine_ready { get; set; }
            public bool tts_engine_ready { get; set; }
            public bool audio_input_ready { get; set; }
            public bool audio_output_ready { get; set; }
            public string last_voice_error { get; set; }
            public string last_wakeword_detected_at_utc { get; set; }
            public string last_recording_started_at_utc { get; set; }
            public string last_recording_finished_at_utc { get; set; }
            public string last_transcript { get; set; }
            public string last_assistant_text { get; set; }
            public string last_tts_text { get; set; }
            public string voice_pipeline_start_mode { get; set; }
            public string voice_pipeline_language { get; set; }
            public string wakeword_keyword { get; set; }
            public string stt_engine { get; set; }
            public string tts_engine { get; set; }

            // Runtime assets
            public string runtime_assets_root_dir { get; set; }
            public string whisper_executable_path { get; set; }
            public string whisper_model_path { get; set; }
            public string piper_executable_path { get; set; }
            public string piper_model_path { get; set; }
            public string piper_config_path { get; set; }
            public string wakeword_model_path { get; set; }

            public bool whisper_executable_exists { get; set; }
            public bool whisper_model_exists { get; set; }
            /// <summary>
            /// Nullable, unlike the other exists flags: null means the backend sent no value, not
            /// that the file is absent.
            /// </summary>
            public bool? piper_executable_exists { get; set; }
            public bool piper_model_exists { get; set; }
            public bool piper_config_exists { get; set; }
            public bool? wakeword_model_exists { get; set; }

            public bool python_dependencies_ready { get; set; }
            public bool sounddevice_installed { get; set; }
            public bool numpy_installed { get; set; }
            public bool openwakeword_installed { get; set; }
            /// <summary>
            /// Null here means the backend did not report the package, not that the check returned
            /// false.
            /// </summary>
            public bool? piper_installed { get; set; }
            public bool? wakeword_package_mode { get; set; }
            public bool? piper_package_mode { get; set; }

            public double? last_audio_input_rms { get; set; }
            public double? last_audio_peak_rms { get; set; }
            public bool last_audio_speech_detected { get; set; }
            public int? last_audio_duration_ms { get; set; }
            public string last_audio_capture_message { get; set; }

            public double? last_voice_record_ms { get; set; }
            public double? last_voice_stt_ms { get; set; }
            public double? last_voice_handle_ms { get; set; }
            public double? last_voice_tts_ms { get; set; }
            public double? last_voice_total_ms { get; set; }
            public double? last_voice_tool_ms { get; set; }

            public double? last_voice_fastpath_ms { get; set; }
            public double? last_voice_instant_ms { get; set; }
            public double? last_voice_llm_ms { get; set; }
            public string last_voice_route { get; set; }
            public string last_voice_route_detail { get; set; }
            public string last_voice_detailed_answer { get; set; }

            public string last_voice_source_label { get; set; }
            public string last_voice_source_document { get; set; }
            /// <summary>
            /// Typed as object because the backend may send a number, a string or null. With
            /// System.Text.Json this deserializes to a JsonElement, not an int.
            /// </summary>
            public object last_voice_source_chunk_index { get; set; }
            public string last_voice_answer_confidence { get; set; }

            public bool last_voice_popup_ready { get; set; }
            public string last_voice_popup_timestamp_utc { get; set; }

            // STT-Details
            public string stt_model_name { get; set; }
            public string stt_language { get; set; }
            public int? stt_threads { get; set; }
            public int? stt_beam_size { get; set; }
        }

        public sealed class KnowledgeHitDisplay
        {
            public string Title { get; set; } = string.Empty;
            public string SourceId { get; set; } = string.Empty;
            public string ScoreText { get; set; } = string.Empty;
            public string Snippet { get; set; } = string.Empty;
        }

        /// <summary>
        /// DTO für POST /api/knowledge/query.
        /// </summary>
        private sealed class KnowledgeQueryResponseDto
        {
            public string? chosen_space { get; set; }
            public string? reasoning { get; set; }
            public string? answer_hint { get; set; }
            public string? answer_text { get; set; }
            public string? short_answer { get; set; }
            public string? detailed_answer { get; set; }
            public string? source_label { get; set; }
            public string? source_document { get; set; }
            /// <summary>
            /// Typed as a nullable int here, whereas the status DTO uses object for its source
            /// chunk index. A non-numeric value from the backend would make deserialization fail.
            /// </summary>
            public int? source_chunk_index { get; set; }
            public string? source_character { get; set; }
            public string? reliability_note { get; set; }
            public string? primary_source_id { get; set; }
            public bool used_live_context { get; set; }
            public string? answer_confidence { get; set; }
            public string? followup_hint { get; set; }
            /// <summary>
            /// Values deserialize as JsonElement under System.Text.Json, so consumers must inspect
            /// ValueKind rather than cast to CLR types.
            /// </summary>
            public Dictionary<string, object?>? query_plan { get; set; }
            public List<string>? debug_log { get; set; }
            public List<KnowledgeHitDto>? hits { get; set; }
        }

        /// <summary>
        /// Ein einzelner Knowledge-Treffer aus KnowledgeQueryResponseDto.
        /// </summary>
        private sealed class KnowledgeHitDto
        {
            public string? source_id { get; set; }
            public string? title { get; set; }
            public string? snippet { get; set; }
            public double score { get; set; }
        }

        /// <summary>
        /// DTO für einen Automation-Audit-Eintrag aus dem Assistant-Backend.
        /// </summary>
        private sealed class AutomationAuditEntryDto
        {
            public DateTime createdAtUtc { get; set; }
            public string requestId { get; set; }
            public string actionName { get; set; }
            public string targetKey { get; set; }
            public bool success { get; set; }
            public bool timedOut { get; set; }
            public string message { get; set; }
            public string source { get; set; }
        }

        /// <summary>
        /// Anzeige-Modell für einen Automation-Audit-Eintrag.
        /// </summary>
        public sealed class AutomationAuditDisplay
        {
            public string ActionName { get; set; } = string.Empty;

            public string SuccessText { get; set; } = string.Empty;

            public Color SuccessColor { get; set; } = Colors.White;

            public string TargetKeyText { get; set; } = string.Empty;

            public string TimestampText { get; set; } = string.Empty;

            public string Message { get; set; } = string.Empty;

            public string SourceText { get; set; } = string.Empty;

            public string TimeoutText { get; set; } = string.Empty;
        }

        /// <summary>
        /// DTO für den Runtime-Asset-Status vom Python-Backend.
        /// </summary>
        private sealed class RuntimeAssetsStatusResponseDto
        {
            public string? root_dir { get; set; }
            public bool all_required_assets_present { get; set; }
            public bool whisper_ready { get; set; }
            public bool piper_ready { get; set; }
            public bool wakeword_ready { get; set; }
            public List<RuntimeAssetInfoDto>? assets { get; set; }
        }

        /// <summary>
        /// Ein einzelnes Runtime-Asset aus dem Status-Response.
        /// </summary>
        private sealed class RuntimeAssetInfoDto
        {
            public string? key { get; set; }
            public string? display_name { get; set; }
            public string? configured_path { get; set; }
            public string? resolved_path { get; set; }
            public bool exists { get; set; }
            /// <summary>
            /// The @ prefix only escapes the identifier; the JSON property name stays "required".
            /// </summary>
            public bool @required { get; set; }
            public string? category { get; set; }
            public string? details { get; set; }
        }

#if SECOND_COPY
        /// <summary>
        /// Anzeige-Modell für ein Runtime-Asset.
        /// </summary>
        public sealed class RuntimeAssetDisplay
        {
            public string DisplayName { get; set; } = string.Empty;

            public string ExistsText { get; set; } = string.Empty;

            public Color ExistsColor { get; set; } = Colors.White;

            public string KeyText { get; set; } = string.Empty;

            public string Details { get; set; } = string.Empty;

            public string ResolvedPathText { get; set; } = string.Empty;
        }
#endif

        /// <summary>
        /// DTO für Python-Dependency-Info.
        /// </summary>
        private sealed class PythonDependencyInfoDto
        {
            public string? package_name { get; set; }
            public bool installed { get; set; }
            public string? version { get; set; }
            public string? error { get; set; }
            public string? required_for { get; set; }
        }

        private sealed class PythonDependenciesStatusResponseDto
        {
            public bool all_required_installed { get; set; }
            public List<PythonDependencyInfoDto>? dependencies { get; set; }
        }

        private sealed class VoiceTestResponseDto
        {
            public bool success { get; set; }
            public string? message { get; set; }
            public string? transcript { get; set; }
            public string? assistant_text { get; set; }
            public string? voice_state { get; set; }
            public int? audio_duration_ms { get; set; }
            public double? audio_average_rms { get; set; }
            public double? audio_peak_rms { get; set; }
            public bool? audio_speech_detected { get; set; }
        }

        /// <summary>
        /// DTO für die Voice-Runtime-Konfiguration.
        /// </summary>
        private sealed class VoiceRuntimeConfigDto
        {
            public string? preferred_model { get; set; }
            public int request_timeout_seconds { get; set; }
            public int max_sentences { get; set; }
            public int max_chars { get; set; }
            public double tts_speaking_rate { get; set; }
            public int tts_sentence_pause_ms { get; set; }
            public string? stt_engine { get; set; }
            public string? stt_model_name { get; set; }
            public string? stt_language { get; set; }
            public int stt_threads { get; set; }
            public int stt_beam_size { get; set; }
            public int stt_max_segment_length_seconds { get; set; }
            public int audio_recording_max_seconds { get; set; }
            public int audio_silence_timeout_ms { get; set; }
            public double audio_speech_rms_threshold { get; set; }
            public double audio_silence_rms_threshold { get; set; }
            public int audio_pre_roll_ms { get; set; }
            public int audio_speech_start_timeout_ms { get; set; }
        }

        private sealed class VoiceRuntimeConfigResponseDto
        {
            public bool success { get; set; }
            public string? message { get; set; }
            public string? config_path { get; set; }
            public VoiceRuntimeConfigDto? config { get; set; }
        }

        private sealed class AvatarControlCenterState
        {
            public string StateTitle { get; set; } = "Offline";
            public string StateSubtitle { get; set; } = "-";
            public string CompactSummary { get; set; } = "-";
            public string VisualMode { get; set; } = "Standard";
            public string Activity { get; set; } = "Inaktiv";
            public string RuntimeState { get; set; } = "-";
            public string VoiceState { get; set; } = "-";
            public string RouteSummary { get; set; } = "-";
            public string LastAnswerSummary { get; set; } = "-";
            public string LastErrorSummary { get; set; } = "-";
            public string SupportSummary { get; set; } = "-";

            public string UiModeSummary { get; set; } = "-";
            public string StateSource { get; set; } = "-";
            public string AnimationSummary { get; set; } = "-";
            public string VoiceHintSummary { get; set; } = "-";
            public string OverlaySummary { get; set; } = "-";
            public string DiagnosticNote { get; set; } = "-";
            public string ExecutiveSummary { get; set; } = "-";

            public string GlyphText { get; set; } = "KI";
            public Color CoreColor { get; set; } = Colors.Gray;
            public Color PulseColor { get; set; } = Colors.Gray;
            public double PulseOpacity { get; set; } = 0.55;

            public FireDB.KIAvatar.Models.AssistantState EffectiveAssistantState { get; set; }
        }

        private sealed class AvatarSupportSnapshot
        {
            public DateTime CapturedAt { get; set; } = DateTime.Now;

            public string AvatarState { get; set; } = "-";
            public string AvatarSource { get; set; } = "-";
            public string RuntimeStatus { get; set; } = "-";
            public string AssistantReachable { get; set; } = "-";
            public string OllamaReachable { get; set; } = "-";

            public string VoiceState { get; set; } = "-";
            public string LastRoute { get; set; } = "-";
            public string LastRouteDetail { get; set; } = "-";
            public string LastTranscript { get; set; } = "-";
            public string LastAnswer { get; set; } = "-";
            public string LastError { get; set; } = "-";

            public string VisualProfile { get; set; } = "standard";
            public bool AnimationsEnabled { get; set; }
            public bool CompactMode { get; set; }
            public bool ShowStatusText { get; set; }
            public bool ShowVoiceHints { get; set; }
        }

        private sealed class FastPathRulesResponseDto
        {
            public bool success { get; set; }
            public string? message { get; set; }
            public string? config_path { get; set; }
            public FastPathRulesDocumentDto? document { get; set; }
        }

        private sealed class FastPathRulesDocumentDto
        {
            /// <summary>
            /// Defaults to 1 when a document omits "version".
            /// </summary>
            public int version { get; set; } = 1;
            public List<FastPathRuleEditorItem> rules { get; set; } = new();
        }

        public sealed class FastPathRuleEditorItem
        {
            public string id { get; set; } = string.Empty;
            public bool enabled { get; set; } = true;
            public string? display_name { get; set; }
            public string? description { get; set; }
            /// <summary>
            /// Defaults to "contains_any" for rules that omit match_mode.
            /// </summary>
            public string match_mode { get; set; } = "contains_any";
            public List<string> patterns { get; set; } = new();
            public string tool_name { get; set; } = string.Empty;
            /// <summary>
            /// Argument values deserialize as JsonElement, not CLR primitives.
            /// </summary>
            public Dictionary<string, object?> arguments { get; set; } = new();
            public string? argument_name { get; set; }

            /// <summary>
            /// Falls back to id when display_name is null, empty or whitespace. With an empty id
            /// the title is empty too.
            /// </summary>
            public string DisplayTitle =>
                !string.IsNullOrWhiteSpace(display_name)
                    ? display_name!
                    : id;

            public string DisplaySubtitle =>
                $"{tool_name} · {match_mode} · {(enabled ? "aktiv" : "inaktiv")}";

            /// <summary>
            /// Setting and reading back changes the content: blank lines are dropped, entries are
            /// trimmed and case-insensitive duplicates are removed. The first spelling is the one
            /// kept. For example, "Licht\n licht \n\nAn" becomes "Licht" and "An".
            /// </summary>
            public string PatternsText
            {
                // Joins with the platform newline, and the setter accepts \r\n, \n and \r, so the
                // text round-trips on any platform.
                get => string.Join(Environment.NewLine, patterns ?? new List<string>());
                set
                {
                    // Splitting on "\r\n" is listed before "\n" and "\r", so Windows line endings
                    // are not split twice.
                    patterns = (value ?? string.Empty)
                        .Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => x.Trim())
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }
            }
        };

        #region Voice Tuning

        /// <summary>
        /// Lädt den Voice-Runtime-Tuning-Lauf aus der konfigurierten
        /// assistant.settings.json in die Editor-Felder.
        /// Die aktuell hart eingetragenen Defaults bleiben als Fallback erhalten,
        /// damit der bisherige Werkzustand wiederhergestellt werden kann.
        /// </summary>
        private async Task LoadVoiceTuningSettingsAsync()
        {
            try
            {
                var jsonPath = await GetAssistantSettingsJsonPathAsync();
                var jsonText = await File.ReadAllTextAsync(jsonPath);
                // Valid JSON whose root is not an object (an array, a number or the literal null)
                // falls back to defaults here rather than throwing. A missing file or malformed
                // JSON throws instead and ends in the catch below.
                if (!(JsonNode.Parse(jsonText) is JsonObject root))
                {
                    ApplyVoiceTuningDefaults();
                    return;
                }

                // Missing "voice", "response" or "tts" sections turn into null through the "as"
                // casts and the null-conditional chains, so each field then takes its own default
                // instead of failing the whole load.
                var voiceNode = root["voice"] as JsonObject;
                var responseNode = voiceNode?["response"] as JsonObject;
                var ttsNode = voiceNode?["tts"] as JsonObject;

                // GetValue throws if a key holds a value of the wrong JSON type, for example a
                // number where a string is expected. That lands in the catch, which resets every
                // field to defaults, not just this one.
                EntryVoicePreferredModel.Text = responseNode?["preferred_model"]?.GetValue<string?>()
                    ?? DefaultVoicePreferredModel;

                EntryVoiceTimeoutSeconds.Text = (responseNode?["request_timeout_seconds"]?.GetValue<int?>() ?? DefaultVoiceTimeoutSeconds)
                    .ToString();

                // Unlike the other fields, this one falls back to a literal 1 rather than a named
                // default constant.
                EntryVoiceMaxSentences.Text = (responseNode?["max_sentences"]?.GetValue<int?>() ?? 1)
                    .ToString();

                EntryVoiceMaxChars.Text = (responseNode?["max_chars"]?.GetValue<int?>() ?? DefaultVoiceMaxChars)
                    .ToString();

                EntryVoiceSentencePauseMs.Text = (ttsNode?["sentence_pause_ms"]?.GetValue<int?>() ?? DefaultVoiceSentencePauseMs)
                    .ToString();

                // The stored rate is clamped into the slider's range before assignment. For
                // example, with a slider range of 0.5 to 2.0, a stored 3.0 shows as 2.00x. This
                // keeps the label in line with the value the slider actually holds.
                var loadedTtsRate = ttsNode?["rate"]?.GetValue<double?>() ?? DefaultTtsSpeakingRate;
                if (loadedTtsRate < SliderTtsSpeakingRate.Minimum)
                {
                    loadedTtsRate = SliderTtsSpeakingRate.Minimum;
                }
                else if (loadedTtsRate > SliderTtsSpeakingRate.Maximum)
                {
                    loadedTtsRate = SliderTtsSpeakingRate.Maximum;
                }

                SliderTtsSpeakingRate.Value = loadedTtsRate;
                // Format "0.00" gives two decimals, so 1.25 shows as "1.25x". The text follows the
                // current culture, so some locales show a comma decimal separator.
                LblTtsSpeakingRateValue.Text = $"{loadedTtsRate:0.00}x";
            }
            catch (Exception ex)
            {
                // Any failure, including failing to resolve the settings path, is logged and
                // replaced by defaults. Fields already written before the exception are
                // overwritten by ApplyVoiceTuningDefaults.
                WriteDiagnostics($"Voice-Tuning konnte nicht aus assistant.settings.json geladen werden: {ex.Message}");
                ApplyVoiceTuningDefaults();
            }
        }

        /// <summary>
        /// Returns "name: ?" when the package did not appear in the backend response, which is
        /// different from "Nein" (reported but not installed). The packageName argument labels the
        /// line, not dependency.package_name.
        /// </summary>
        private static string FormatPythonDependencyStatus(PythonDependencyInfoDto? dependency, string packageName)
        {
            if (dependency == null)
            {
                return $"{packageName}: ?";
            }

            return $"{packageName}: {(dependency.installed ? "Ja" : "Nein")}";
        }

        #endregion
    }
}
