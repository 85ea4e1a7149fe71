/*
 * Loads the voice runtime's speech-to-text and audio settings from a local HTTP endpoint into
 * pickers and entries, and posts the edited values back to the same endpoint. Each load fills the
 * controls from the returned config, or from built-in defaults, and records the STT engine and
 * model as a baseline. The restart hint compares the current picker selections with that baseline.
 * While code fills the controls, _isApplyingValues makes the change handler skip the hint. Saving
 * reads and clamps every field, keeps the hidden fields from the last load, and on success moves
 * the baseline to the saved engine and model.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.Globalization;

namespace FireDB.Views.Popups
{
    public partial class Popup_KIAvatarVoiceProviderSettings : Popup
    {
        private readonly string _baseUrl;
        /// <summary>
        /// Baseline engine from the last load, fallback or successful save. It stays null until a
        /// load finishes, which UpdateRestartRequiredHint reports as having no baseline yet.
        /// </summary>
        private string? _loadedSttEngine;
        private string? _loadedSttModelName;
        /// <summary>
        /// True only while ApplyDefaults or ApplyConfigToUi assigns control values, so
        /// ProviderValueChanged ignores the change events those assignments raise.
        /// </summary>
        private bool _isApplyingValues;
        /// <summary>
        /// Source of the fields the form does not show. It starts with the DTO initializer values
        /// and is replaced only when a load returns a config; a failed load or a defaults reset
        /// leaves it as it was.
        /// </summary>
        private VoiceProviderConfigDto _loadedConfig = new();

        public Popup_KIAvatarVoiceProviderSettings(string baseUrl)
        {
            InitializeComponent();

            // Null, empty or whitespace input falls back to the loopback address.
            _baseUrl = string.IsNullOrWhiteSpace(baseUrl)
                ? "http://127.0.0.1:8765"
                : baseUrl.TrimEnd('/');

            // Fetches the config whenever the Loaded event fires; LoadAsync catches its own
            // exceptions, so the async handler does not rethrow request failures.
            Loaded += async (_, _) => await LoadAsync();
        }

        private async void BtnLoad_Clicked(object sender, EventArgs e)
        {
            await LoadAsync();
        }

        private async void BtnSave_Clicked(object sender, EventArgs e)
        {
            await SaveAsync();
        }

        private void BtnDefaults_Clicked(object sender, EventArgs e)
        {
            // Only the controls change here and nothing is sent; the baseline stays, so the hint
            // shows a restart if the defaults differ from the loaded engine or model.
            ApplyDefaults();
            LblStatus.Text = "Standardwerte geladen. Zum Übernehmen bitte speichern.";
            UpdateRestartRequiredHint();
        }

        private void OnCloseClicked(object sender, EventArgs e)
        {
            // Closing runs through the dispatcher so the popup is closed on its UI thread.
            Dispatcher.Dispatch(async () => await CloseAsync());
        }

        private void ProviderValueChanged(object sender, EventArgs e)
        {
            if (_isApplyingValues)
            {
                return;
            }

            UpdateRestartRequiredHint();
        }

        private async Task LoadAsync()
        {
            try
            {
                BtnLoad.IsEnabled = false;
                LblStatus.Text = "Lade Voice-Provider-Konfiguration...";

                // A fresh client with a 15 second timeout; a timeout surfaces as an exception and
                // ends in the catch branch.
                using var http = new HttpClient
                {
                    Timeout = TimeSpan.FromSeconds(15)
                };

                var response = await http.GetFromJsonAsync<VoiceProviderConfigResponse>(_baseUrl + "/voice/runtime-config");
                // Only the presence of config decides success; the response's success and message
                // values are not checked.
                if (response?.config == null)
                {
                    ApplyDefaults();
                    // The baseline is taken from the pickers after the defaults are applied, so
                    // the hint shows no change until the user picks another engine or model.
                    _loadedSttEngine = PickerSttEngine.SelectedItem?.ToString();
                    _loadedSttModelName = PickerSttModel.SelectedItem?.ToString();
                    LblStatus.Text = "Keine gültige Konfiguration erhalten. Standardwerte geladen.";
                    UpdateRestartRequiredHint();
                    return;
                }

                ApplyConfigToUi(response.config);
                // The baseline keeps the server values even if a picker fell back to its default.
                // A value the picker cannot select therefore makes the hint report a change right
                // after loading.
                _loadedConfig = response.config;
                _loadedSttEngine = NormalizeProviderValue(response.config.stt_engine, "faster_whisper");
                _loadedSttModelName = NormalizeProviderValue(response.config.stt_model_name, "small");
                LblStatus.Text = "Konfiguration geladen: " + (response.config_path ?? "-");
                UpdateRestartRequiredHint();
            }
            catch (Exception ex)
            {
                // Network errors, timeouts and bad JSON all end here; the defaults replace the
                // controls, but _loadedConfig keeps its previous value.
                ApplyDefaults();
                _loadedSttEngine = PickerSttEngine.SelectedItem?.ToString();
                _loadedSttModelName = PickerSttModel.SelectedItem?.ToString();
                LblStatus.Text = "Konfiguration konnte nicht geladen werden: " + ex.Message;
                UpdateRestartRequiredHint();
            }
            finally
            {
                BtnLoad.IsEnabled = true;
            }
        }

        private async Task SaveAsync()
        {
            try
            {
                BtnSave.IsEnabled = false;
                LblStatus.Text = "Speichere Voice-Provider-Konfiguration...";

                // Read before the post, because a successful save moves the baseline to the sent
                // values, and comparing afterwards would always find no change.
                var restartWasRequired = IsRestartRequired();
                var payload = ReadConfigFromUi();

                using var http = new HttpClient
                {
                    Timeout = TimeSpan.FromSeconds(20)
                };

                using var response = await http.PostAsJsonAsync(_baseUrl + "/voice/runtime-config", payload);
                // The body is read before the status check so the server's error text becomes the
                // exception message shown in the status label.
                var body = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException(body);
                }

                // Only the baseline moves to the saved values; _loadedConfig is not replaced, so
                // the hidden fields keep coming from the last load.
                _loadedSttEngine = payload.stt_engine;
                _loadedSttModelName = payload.stt_model_name;
                LblStatus.Text = restartWasRequired
                    ? "Gespeichert. STT-Engine oder STT-Modell wurde geändert: Bitte lokale Runtime neu starten."
                    : "Gespeichert. Änderungen ohne STT-Providerwechsel wurden übernommen.";
                UpdateRestartRequiredHint();
            }
            catch (Exception ex)
            {
                // On failure the baseline is untouched, so the hint still reflects the unsaved
                // engine or model change.
                LblStatus.Text = "Speichern fehlgeschlagen: " + ex.Message;
            }
            finally
            {
                BtnSave.IsEnabled = true;
            }
        }

        private void ApplyDefaults()
        {
            // The finally block clears the flag even if an assignment throws, so change events are
            // not suppressed for good.
            _isApplyingValues = true;

            try
            {
                // These match the DTO initializers and the fallbacks in ReadConfigFromUi, so
                // defaults look the same on screen and in a saved payload.
                PickerSttEngine.SelectedItem = "faster_whisper";
                PickerSttModel.SelectedItem = "small";
                EntrySttLanguage.Text = "de";
                EntrySttThreads.Text = "6";
                EntrySttBeamSize.Text = "5";
                EntryMaxSegmentSeconds.Text = "30";
                EntryRecordingMaxSeconds.Text = "8";
                EntrySilenceTimeoutMs.Text = "1800";
                EntrySpeechRmsThreshold.Text = "0.005";
                EntrySilenceRmsThreshold.Text = "0.0018";
                EntryPreRollMs.Text = "300";
                EntrySpeechStartTimeoutMs.Text = "5000";
            }
            finally
            {
                _isApplyingValues = false;
            }
        }

        private void ApplyConfigToUi(VoiceProviderConfigDto config)
        {
            _isApplyingValues = true;

            try
            {
                // Whitespace-only or null values become the fallback, and others are trimmed, so "
                // small " selects "small".
                var sttEngine = NormalizeProviderValue(config.stt_engine, "faster_whisper");
                var sttModelName = NormalizeProviderValue(config.stt_model_name, "small");

                PickerSttEngine.SelectedItem = sttEngine;
                PickerSttModel.SelectedItem = sttModelName;

                // Covers a server value that the picker does not accept, which leaves SelectedItem
                // null; the picker then shows the default.
                if (PickerSttEngine.SelectedItem == null)
                {
                    PickerSttEngine.SelectedItem = "faster_whisper";
                }

                if (PickerSttModel.SelectedItem == null)
                {
                    PickerSttModel.SelectedItem = "small";
                }

                EntrySttLanguage.Text = string.IsNullOrWhiteSpace(config.stt_language) ? "de" : config.stt_language;
                // Invariant formatting writes decimals with a dot, for example 0.005 as "0.005"
                // rather than "0,005" under German culture, which ReadDouble parses back
                // unchanged.
                EntrySttThreads.Text = config.stt_threads.ToString(CultureInfo.InvariantCulture);
                EntrySttBeamSize.Text = config.stt_beam_size.ToString(CultureInfo.InvariantCulture);

                EntryMaxSegmentSeconds.Text = config.stt_max_segment_length_seconds.ToString(CultureInfo.InvariantCulture);
                EntryRecordingMaxSeconds.Text = config.audio_recording_max_seconds.ToString(CultureInfo.InvariantCulture);
                EntrySilenceTimeoutMs.Text = config.audio_silence_timeout_ms.ToString(CultureInfo.InvariantCulture);

                EntrySpeechRmsThreshold.Text = config.audio_speech_rms_threshold.ToString(CultureInfo.InvariantCulture);
                EntrySilenceRmsThreshold.Text = config.audio_silence_rms_threshold.ToString(CultureInfo.InvariantCulture);
                EntryPreRollMs.Text = config.audio_pre_roll_ms.ToString(CultureInfo.InvariantCulture);
                EntrySpeechStartTimeoutMs.Text = config.audio_speech_start_timeout_ms.ToString(CultureInfo.InvariantCulture);
            }
            finally
            {
                _isApplyingValues = false;
            }
        }

        /// <summary>
        /// Builds the POST payload. Each numeric field is parsed and clamped to its allowed range,
        /// so out-of-range input is corrected silently, e.g. threads "64" is sent as 32 and beam
        /// size "0" as 1. Text that does not parse falls back to the default before clamping.
        /// The fields the form does not show are sent back as the last load returned them.
        /// </summary>
        private VoiceProviderConfigDto ReadConfigFromUi()
        {
            return new VoiceProviderConfigDto
            {
                preferred_model = _loadedConfig.preferred_model,
                request_timeout_seconds = _loadedConfig.request_timeout_seconds,
                max_sentences = _loadedConfig.max_sentences,
                max_chars = _loadedConfig.max_chars,
                tts_speaking_rate = _loadedConfig.tts_speaking_rate,
                tts_sentence_pause_ms = _loadedConfig.tts_sentence_pause_ms,
                stt_engine = PickerSttEngine.SelectedItem?.ToString() ?? "faster_whisper",
                stt_model_name = PickerSttModel.SelectedItem?.ToString() ?? "small",
                stt_language = string.IsNullOrWhiteSpace(EntrySttLanguage.Text) ? "de" : EntrySttLanguage.Text.Trim(),
                stt_threads = ReadInt(EntrySttThreads.Text, 6, 1, 32),
                stt_beam_size = ReadInt(EntrySttBeamSize.Text, 5, 1, 10),

                stt_max_segment_length_seconds = ReadInt(EntryMaxSegmentSeconds.Text, 30, 3, 300),
                audio_recording_max_seconds = ReadInt(EntryRecordingMaxSeconds.Text, 8, 1, 60),
                audio_silence_timeout_ms = ReadInt(EntrySilenceTimeoutMs.Text, 1800, 100, 10000),

                audio_speech_rms_threshold = ReadDouble(EntrySpeechRmsThreshold.Text, 0.005, 0.0001, 1.0),
                audio_silence_rms_threshold = ReadDouble(EntrySilenceRmsThreshold.Text, 0.0018, 0.0001, 1.0),
                audio_pre_roll_ms = ReadInt(EntryPreRollMs.Text, 300, 0, 5000),
                audio_speech_start_timeout_ms = ReadInt(EntrySpeechStartTimeoutMs.Text, 5000, 100, 30000)
            };
        }

        private bool IsRestartRequired()
        {
            // Both sides are trimmed and compared case-insensitively: a baseline of "Small" with
            // "small" selected is no change, and null against null also counts as equal.
            var selectedSttEngine = PickerSttEngine.SelectedItem?.ToString()?.Trim();
            var selectedSttModel = PickerSttModel.SelectedItem?.ToString()?.Trim();

            return !string.Equals(_loadedSttEngine, selectedSttEngine, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(_loadedSttModelName, selectedSttModel, StringComparison.OrdinalIgnoreCase);
        }

        private void UpdateRestartRequiredHint()
        {
            // Both are empty before any load finishes, or when a load fell back to defaults and
            // the pickers had no selection.
            if (string.IsNullOrWhiteSpace(_loadedSttEngine) && string.IsNullOrWhiteSpace(_loadedSttModelName))
            {
                LblVoiceProviderRestartRequired.Text = "Status: Noch keine Ausgangskonfiguration geladen.";
                LblVoiceProviderRestartRequired.TextColor = Colors.White;
                return;
            }

            var restartRequired = IsRestartRequired();

            LblVoiceProviderRestartRequired.Text = restartRequired
                ? "Status: STT-Änderung erkannt. Nach dem Speichern ist ein Neustart der lokalen Runtime erforderlich."
                : "Status: Keine STT-Engine-/Modelländerung erkannt. Änderungen können direkt übernommen werden.";
            LblVoiceProviderRestartRequired.TextColor = restartRequired
                ? Colors.OrangeRed
                : Colors.LightGreen;
        }

        private static string NormalizeProviderValue(string? value, string fallback)
        {
            // For example "  small " gives "small" and "   " gives the fallback.
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }

        private static int ReadInt(string? text, int fallback, int min, int max)
        {
            // Integer style allows a leading sign, so "-3" parses and is raised to min, while
            // "6.0" fails to parse and becomes the fallback.
            if (!int.TryParse(text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            {
                value = fallback;
            }

            // The fallback is clamped as well, so an out-of-range default is still corrected.
            return Math.Clamp(value, min, max);
        }

        private static double ReadDouble(string? text, double fallback, double min, double max)
        {
            // Commas become dots so "0,005" typed in German style parses as 0.005; "1.000,5"
            // becomes "1.000.5", fails, and takes the fallback.
            var normalized = (text ?? "").Trim().Replace(",", ".");

            if (!double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            {
                value = fallback;
            }

            // For example "2" entered as an RMS threshold is sent as 1.0, and "0" as 0.0001.
            return Math.Clamp(value, min, max);
        }

        /// <summary>
        /// The property names already match the endpoint's snake_case JSON keys; the camel-case
        /// policy used by the JSON extension methods leaves names that start lowercase unchanged.
        /// </summary>
        private sealed class VoiceProviderConfigResponse
        {
            public bool success { get; set; }
            public string message { get; set; } = "";
            public string? config_path { get; set; }
            public VoiceProviderConfigDto? config { get; set; }
        }

        /// <summary>
        /// Round-trip DTO for the runtime config. Only the STT and audio fields are bound to the
        /// UI; preferred_model, request_timeout_seconds, max_sentences, max_chars and the tts_*
        /// fields are kept from the last load and saved unchanged, or as these initializer values
        /// when no config has been loaded.
        /// </summary>
        private sealed class VoiceProviderConfigDto
        {
            public string? preferred_model { get; set; }
            public string? stt_engine { get; set; }
            public string? stt_model_name { get; set; }
            public string? stt_language { get; set; }

            /// <summary>
            /// The values from 323 to 327 are what a save sends for the hidden fields when no load
            /// has returned a config.
            /// </summary>
            public int request_timeout_seconds { get; set; } = 35;
            public int max_sentences { get; set; } = 2;
            public int max_chars { get; set; } = 220;
            public double tts_speaking_rate { get; set; } = 0.92;
            public int tts_sentence_pause_ms { get; set; } = 120;
            /// <summary>
            /// These initializers, from 328 onward, repeat the defaults in ApplyDefaults and the
            /// fallbacks in ReadConfigFromUi.
            /// </summary>
            public int stt_threads { get; set; } = 6;
            public int stt_beam_size { get; set; } = 5;

            public int stt_max_segment_length_seconds { get; set; } = 30;
            public int audio_recording_max_seconds { get; set; } = 8;
            public int audio_silence_timeout_ms { get; set; } = 1800;

            /// <summary>
            /// A speech threshold above the silence threshold is the default pairing, but
            /// ReadConfigFromUi clamps each value separately and does not enforce any order between
            /// them.
            /// </summary>
            public double audio_speech_rms_threshold { get; set; } = 0.005;
            public double audio_silence_rms_threshold { get; set; } = 0.0018;
            public int audio_pre_roll_ms { get; set; } = 300;
            public int audio_speech_start_timeout_ms { get; set; } = 5000;
        }
    }
}
