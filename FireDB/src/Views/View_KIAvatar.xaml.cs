/*
 * Code-behind for the KI avatar view. It shows the state of a local assistant runtime and its
 * voice pipeline. RefreshAvatarControlCenterAsync fetches the assistant's status through the voice
 * client, and any failure there yields null. BuildAvatarControlCenterState merges that status with
 * the view's checkboxes, picker and label texts into one AvatarControlCenterState.
 * ApplyAvatarControlCenterStateToUiAsync writes it to the labels, colors and glyph, then runs the
 * pulse animation. A manual demo state set by ApplyManualAvatarStateAsync lives in fields and
 * outranks the derived state on later refreshes. Smaller helpers log to the diagnostics editor,
 * run Python through the local process service and edit JSON nodes.
 */
using System.Net.Http.Json;

using FireDB.Services.KIAvatar;
using FireDB.KIAvatar.Abstractions;
using FireDB.KIAvatar.Models;

using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Media;

using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FireDB.Views;

public partial class View_KIAvatar : ContentView
{
    // Defaults the settings fall back to when the assistant service reports no value.
    private const string DefaultOllamaModel = "llama3.2";
    /// <summary>
    /// The voice model falls back to the same name as the Ollama model, so both defaults change
    /// together.
    /// </summary>
    private const string DefaultVoicePreferredModel = DefaultOllamaModel;
    private const int DefaultVoiceTimeoutSeconds = 30;
    private const int DefaultVoiceMaxChars = 400;
    private const int DefaultVoiceSentencePauseMs = 250;
    private const double DefaultTtsSpeakingRate = 1.0;

    private readonly MainPage _mainPage;
    private AssistantContextHost? _assistantContextHost;
    // Resolved from the app's services when the view loads; each stays null when not registered.
    private FireDB.KIAvatar.Config.AssistantOptions? _assistantOptions;
    private IAssistantRuntime? _assistantRuntime;
    private IAssistantToolCatalog? _toolCatalog;
    private IAssistantContextStore? _contextStore;
    private IAssistantActionRegistry? _actionRegistry;
    private KIAvatarSettingsStore? _settingsStore;
    private KIAvatarLocalRuntimeManager? _localRuntimeManager;
    private KIAvatarLocalProcessService? _localProcessService;
    private KIAvatarRuntimeProbe? _runtimeProbe;
    private KIAvatarLocalRuntimeSettingsStore? _localRuntimeSettingsStore;
    private KIAvatarVoiceClient? _voiceClient;
    private KIAvatarFastPathClient? _fastPathClient;
    private KIAvatarAssistantHttpClient? _assistantHttp;
    private string? _ollamaExePath;
    private string? _lastRuntimeAssetsRootDir;
    private string? _lastShownVoiceKnowledgePopupKey;
    /// <summary>
    /// While true, BuildAvatarControlCenterState takes the state, title and subtitle from the demo
    /// fields below instead of deriving them from the runtime status; ApplyManualAvatarStateAsync
    /// sets it.
    /// </summary>
    private bool _avatarDemoStateActive;
    private string? _avatarDemoStateTitle;
    private string? _avatarDemoStateSubtitle;
    /// <summary>
    /// Only read when no demo state is active; a demo state always reports its own fixed source
    /// text.
    /// </summary>
    private string? _avatarStateSourceOverride;

    /// <summary>"name 1.2.3", "name: fehlt" or "name: Fehler (...)" for one Python package of the voice runtime.</summary>
    private static string BuildDependencyStatusText(PythonDependencyInfoDto? dependency, string name)
    {
        // A null entry counts as not installed; with no error text the result is "name: fehlt",
        // and with installed=false, error="x" it is "name: Fehler (x)".
        if (dependency is null || !dependency.installed)
            return string.IsNullOrWhiteSpace(dependency?.error) ? $"{name}: fehlt" : $"{name}: Fehler ({dependency.error})";
        // An installed package with a blank version still gets a status, "name: installiert",
        // rather than a trailing space.
        return string.IsNullOrWhiteSpace(dependency.version) ? $"{name}: installiert" : $"{name} {dependency.version}";
    }

    /// <summary>A setting whose running value differs from the configured one is listed and asks for a restart (AddJsonDiffString's rule).</summary>
    private static void AddDiff(string label, string? runtimeValue, string? configValue, ref bool restartRequired, List<string> diffs)
    {
        // The struct holds the same list reference as the caller, so entries added to result.diffs
        // land in the caller's list; only the bool must be copied back after the call.
        var result = new RuntimeConfigAuditResult { restartRequired = restartRequired, diffs = diffs };
        AddJsonDiffString(label, runtimeValue, configValue, ref result);
        restartRequired = result.restartRequired;
    }

    /// <summary>
    /// Mutable struct passed by ref so the diff helper can raise restartRequired and collect diff
    /// lines in one argument.
    /// </summary>
    private struct RuntimeConfigAuditResult
    {
        public bool restartRequired;
        public List<string> diffs;
    }

    private readonly List<FastPathRuleEditorItem> _fastPathRules = [];
    /// <summary>
    /// Accessing these throws InvalidOperationException when the client was never resolved;
    /// TryFetchAssistantStatusAsync catches that and returns null.
    /// </summary>
    private KIAvatarFastPathClient FastPathClient => _fastPathClient ?? throw new InvalidOperationException("KIAvatarFastPathClient ist nicht verfügbar.");
    private KIAvatarVoiceClient VoiceClient => _voiceClient ?? throw new InvalidOperationException("KIAvatarVoiceClient ist nicht verfügbar.");

    private string GetAssistantBaseUrlOrThrow()
    {
        // A null entry text becomes empty, and whitespace-only input is rejected the same way as
        // empty input.
        string assistantBaseUrl = EntryAssistantBaseUrl.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(assistantBaseUrl))
            throw new InvalidOperationException("Assistant Base URL ist leer.");
        return assistantBaseUrl;
    }

    /// <summary>
    /// Created lazily on first access and then reused for the lifetime of the view.
    /// </summary>
    private KIAvatarAssistantHttpClient AssistantHttp => _assistantHttp ??= new KIAvatarAssistantHttpClient();

    public View_KIAvatar(MainPage mainPage, AssistantContextHost? assistantContextHost = null)
    {
        // InitializeComponent must run first so the named controls exist before the Loaded handler
        // or any refresh touches them.
        InitializeComponent();
        _mainPage = mainPage;
        _assistantContextHost = assistantContextHost;
        this.Loaded += View_KIAvatar_Loaded;
    }

    private AvatarSupportSnapshot BuildAvatarSupportSnapshot(StatusResponseDto? dto = null)
    {
        // Each field prefers the live status value, then the label currently on screen, then "-".
        // For LastError the voice error wins over the general error, and both win over the runtime
        // label.
        return new AvatarSupportSnapshot
        {
            CapturedAt = DateTime.Now,
            AvatarState = LblAvatarStateTitle?.Text ?? "-",
            AvatarSource = LblAvatarStateSource?.Text ?? "-",
            RuntimeStatus = LblLocalRuntimeStatus?.Text ?? "-",
            AssistantReachable = LblLocalRuntimeAssistantReachable?.Text ?? "-",
            OllamaReachable = LblLocalRuntimeOllamaReachable?.Text ?? "-",
            VoiceState = dto?.voice_state ?? LblVoiceStateLive?.Text ?? "-",
            LastRoute = dto?.last_voice_route ?? LblVoiceRoute?.Text ?? "-",
            LastRouteDetail = dto?.last_voice_route_detail ?? LblVoiceRouteDetail?.Text ?? "-",
            LastTranscript = dto?.last_transcript ?? LblLastTranscriptLive?.Text ?? "-",
            LastAnswer = dto?.last_assistant_text ?? LblLastAssistantTextLive?.Text ?? "-",
            LastError = !string.IsNullOrWhiteSpace(dto?.last_voice_error)
                ? dto!.last_voice_error!
                : !string.IsNullOrWhiteSpace(dto?.last_error)
                    ? dto!.last_error!
                    : LblLocalRuntimeLastError?.Text ?? "-",
            VisualProfile = PickerAvatarVisualProfile.SelectedItem?.ToString() ?? "standard",
            AnimationsEnabled = ChkAvatarAnimationsEnabled.IsChecked,
            CompactMode = ChkAvatarCompactMode.IsChecked,
            ShowStatusText = ChkAvatarShowStatusText.IsChecked,
            ShowVoiceHints = ChkAvatarShowVoiceHints.IsChecked
        };
    }

    /// <summary>
    /// Produces a plain-text block, one fact per line. Transcript, answer and error are cut to 220
    /// characters so a long reply cannot flood the snapshot.
    /// </summary>
    private string FormatAvatarSupportSnapshot(AvatarSupportSnapshot s)
    {
        var lines = new List<string>
        {
            "=== KI-Avatar Support-Snapshot ===",
            $"Zeit: {s.CapturedAt:dd.MM.yyyy HH:mm:ss}",
            "",
            "[Avatar]",
            "Status: " + s.AvatarState,
            "Quelle: " + s.AvatarSource,
            "Profil: " + s.VisualProfile,
            "Animationen: " + (s.AnimationsEnabled ? "aktiv" : "deaktiviert"),
            "Kompaktmodus: " + (s.CompactMode ? "aktiv" : "deaktiviert"),
            "Status-Text: " + (s.ShowStatusText ? "sichtbar" : "ausgeblendet"),
            "Voice-Hints: " + (s.ShowVoiceHints ? "sichtbar" : "ausgeblendet"),
            "",
            "[Runtime]",
            "Runtime-Status: " + s.RuntimeStatus,
            "Assistant erreichbar: " + s.AssistantReachable,
            "Ollama erreichbar: " + s.OllamaReachable,
            "",
            "[Voice]",
            "Voice-State: " + s.VoiceState,
            "Route: " + s.LastRoute,
            "Route-Detail: " + s.LastRouteDetail,
            "Letztes Transkript: " + LimitText(s.LastTranscript, 220),
            "Letzte Antwort: " + LimitText(s.LastAnswer, 220),
            "Letzter Fehler: " + LimitText(s.LastError, 220)
        };

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Only two summary labels are updated; the method does nothing asynchronous and awaits a
    /// completed task.
    /// </summary>
    private async Task RefreshAvatarSupportSummaryAsync(StatusResponseDto? dto = null)
    {
        var snapshot = BuildAvatarSupportSnapshot(dto);
        LblAvatarExecutiveSummary.Text = $"{snapshot.AvatarState} · Runtime={snapshot.AssistantReachable} · Voice={snapshot.VoiceState} · Route={snapshot.LastRoute}";
        LblAvatarSupportSummary.Text = $"Support-Snapshot: {snapshot.CapturedAt:HH:mm:ss} · Assistant={snapshot.AssistantReachable} · Voice={snapshot.VoiceState}";

        await Task.CompletedTask;
    }

    private static string LimitText(string? text, int maxLength = 140)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "-";

        // Line breaks become spaces, so "\r\n" turns into two spaces. With maxLength 140, a
        // 150-character text returns its first 140 characters plus "...", 143 in all.
        var clean = text.Trim().Replace("\r", " ").Replace("\n", " ");
        return clean.Length <= maxLength ? clean : clean[..maxLength] + "...";
    }

    /// <summary>
    /// The order of checks matters. Any error text or status "error" wins first, so voice_state
    /// "speaking" with last_error set still yields Warning. Voice states are trimmed and lowercased
    /// before matching. Without a status, or with no rule matching, the runtime's own state is
    /// used, else Off.
    /// </summary>
    private static AssistantState DeriveAssistantStateFromRuntime(StatusResponseDto? dto, IAssistantRuntime? runtime)
    {
        if (dto is not null)
        {
            if (!string.IsNullOrWhiteSpace(dto.last_error) ||
                !string.IsNullOrWhiteSpace(dto.last_voice_error) ||
                string.Equals(dto.status, "error", StringComparison.OrdinalIgnoreCase))
            {
                return AssistantState.Warning;
            }

            var voice = dto.voice_state?.Trim().ToLowerInvariant();
            if (voice == "listening" || voice == "recording" || voice == "wakeword_listening" || voice == "waiting_for_speech")
                return AssistantState.Listening;

            if (voice == "thinking" || voice == "handling" || voice == "processing")
                return AssistantState.Thinking;

            if (voice == "speaking" || voice == "tts")
                return AssistantState.Speaking;

            // Reached only when the voice state matched nothing above; assistant_ready or status
            // "ok" both count as Ready.
            if (dto.assistant_ready || string.Equals(dto.status, "ok", StringComparison.OrdinalIgnoreCase))
                return AssistantState.Ready;
        }

        return runtime?.State ?? AssistantState.Off;
    }

    private static Microsoft.Maui.Graphics.Color GetAvatarCoreColor(AssistantState state) => state switch
    {
        AssistantState.Off => Colors.Gray,
        AssistantState.Ready => Colors.ForestGreen,
        AssistantState.Listening => Colors.DeepSkyBlue,
        AssistantState.Thinking => Colors.Goldenrod,
        AssistantState.Speaking => Colors.OrangeRed,
        AssistantState.Warning => Colors.Red,
        _ => Colors.Gray
    };

    /// <summary>
    /// Every pulse color starts with alpha byte 66 in ARGB order, so the ring is drawn translucent
    /// over the core independent of its opacity.
    /// </summary>
    private static Microsoft.Maui.Graphics.Color GetAvatarPulseColor(AssistantState state) => state switch
    {
        AssistantState.Off => Microsoft.Maui.Graphics.Color.FromArgb("#667A7A7A"),
        AssistantState.Ready => Microsoft.Maui.Graphics.Color.FromArgb("#6650C878"),
        AssistantState.Listening => Microsoft.Maui.Graphics.Color.FromArgb("#6647B8FF"),
        AssistantState.Thinking => Microsoft.Maui.Graphics.Color.FromArgb("#66FFC14D"),
        AssistantState.Speaking => Microsoft.Maui.Graphics.Color.FromArgb("#66FF8A5B"),
        AssistantState.Warning => Microsoft.Maui.Graphics.Color.FromArgb("#66FF4D4D"),
        _ => Microsoft.Maui.Graphics.Color.FromArgb("#667A7A7A")
    };

    private static string GetAvatarGlyph(AssistantState state) => state switch
    {
        AssistantState.Off => "○",
        AssistantState.Ready => "KI",
        AssistantState.Listening => "◉",
        AssistantState.Thinking => "…",
        AssistantState.Speaking => "♫",
        AssistantState.Warning => "!",
        _ => "KI"
    };

    private string BuildAvatarUiModeSummary()
    {
        var profile = PickerAvatarVisualProfile.SelectedItem?.ToString() ?? "standard";
        var compact = ChkAvatarCompactMode.IsChecked ? "kompakt" : "normal";
        var text = ChkAvatarShowStatusText.IsChecked ? "mit Status-Text" : "ohne Status-Text";
        return $"{profile} / {compact} / {text}";
    }

    private string BuildAvatarAnimationSummary(AssistantState state)
    {
        // Disabled animations override every state, including Warning.
        if (!ChkAvatarAnimationsEnabled.IsChecked)
            return "Animationen deaktiviert";

        return state switch
        {
            AssistantState.Listening => "Pulsieren aktiv (Listening)",
            AssistantState.Thinking => "Pulsieren aktiv (Thinking)",
            AssistantState.Speaking => "Pulsieren aktiv (Speaking)",
            AssistantState.Warning => "Warnzustand aktiv",
            _ => "Dezente Statusanimation aktiv"
        };
    }

    private string BuildAvatarExecutiveSummary(AssistantState state, StatusResponseDto? dto)
    {
        // Only an explicit assistant_ready true counts as reachable; a null status or false reads
        // as "unklar/offline".
        var runtimeSummary = dto?.assistant_ready == true ? "Assistant erreichbar" : "Assistant unklar/offline";
        var voiceSummary = string.IsNullOrWhiteSpace(dto?.voice_state) ? "Voice unbekannt" : $"Voice={dto!.voice_state}";
        var routeSummary = string.IsNullOrWhiteSpace(dto?.last_voice_route) ? "keine letzte Route" : $"Route={dto!.last_voice_route}";
        return $"{state} · {runtimeSummary} · {voiceSummary} · {routeSummary}";
    }

    private async Task RunAvatarPulseAnimationAsync(AssistantState state)
    {
        try
        {
            // Cancelling first stops a running scale or fade from an earlier state so two
            // animations don't fight over the ring.
            AvatarPulseRing.CancelAnimations();

            if (!ChkAvatarAnimationsEnabled.IsChecked)
            {
                // With animations off the ring is reset to fixed values. This 0.55 replaces the
                // 0.42 PulseOpacity that ApplyAvatarControlCenterStateToUiAsync has just set.
                AvatarPulseRing.Scale = 1.0;
                AvatarPulseRing.Opacity = 0.55;
                return;
            }

            var scale = state switch
            {
                AssistantState.Listening => 1.18,
                AssistantState.Thinking => 1.14,
                AssistantState.Speaking => 1.20,
                AssistantState.Warning => 1.10,
                _ => 1.06
            };

            var targetOpacity = state switch
            {
                AssistantState.Listening => 0.85,
                AssistantState.Thinking => 0.78,
                AssistantState.Speaking => 0.88,
                AssistantState.Warning => 0.82,
                _ => 0.62
            };

            // Scale and fade run one after the other, 260 ms then 180 ms. The ring keeps the
            // target scale until the next call changes it.
            await AvatarPulseRing.ScaleTo(scale, 260, Easing.SinOut);
            await AvatarPulseRing.FadeTo(targetOpacity, 180, Easing.SinOut);
        }
        catch
        {
            // ignorieren
        }
    }

    private AvatarControlCenterState BuildAvatarControlCenterState(StatusResponseDto? dto)
    {
        // A demo title is parsed back to the enum case-insensitively; ApplyManualAvatarStateAsync
        // stores state.ToString(), so it parses. Any title that doesn't parse falls back to the
        // derived state.
        var effectiveState = _avatarDemoStateActive && !string.IsNullOrWhiteSpace(_avatarDemoStateTitle)
            ? (Enum.TryParse<AssistantState>(_avatarDemoStateTitle, true, out var parsedDemoState) ? parsedDemoState : DeriveAssistantStateFromRuntime(dto, _assistantRuntime))
            : DeriveAssistantStateFromRuntime(dto, _assistantRuntime);

        var effectiveStateTitle = _avatarDemoStateActive && !string.IsNullOrWhiteSpace(_avatarDemoStateTitle)
            ? _avatarDemoStateTitle
            : effectiveState.ToString();

        // The detail is appended only when present and cut to 90 characters, e.g. "x | detail
        // text...". With no route but a detail it reads "- | detail".
        var route = string.IsNullOrWhiteSpace(dto?.last_voice_route) ? "-" : dto!.last_voice_route!;
        if (!string.IsNullOrWhiteSpace(dto?.last_voice_route_detail))
            route += " | " + LimitText(dto.last_voice_route_detail, 90);

        // The live status value wins; otherwise the label text already on screen is reused.
        var voiceState = !string.IsNullOrWhiteSpace(dto?.voice_state) ? dto!.voice_state! : LblVoiceStateLive?.Text ?? "-";
        var runtimeState = string.IsNullOrWhiteSpace(LblLocalRuntimeStatus?.Text) ? "-" : LblLocalRuntimeStatus.Text!;
        var supportState = "Support-Status aktuell nur über MainPage/Overlay ableitbar";

        // A demo subtitle wins only when it is non-blank; otherwise the text comes from the
        // effective state.
        var stateSubtitle = _avatarDemoStateActive && !string.IsNullOrWhiteSpace(_avatarDemoStateSubtitle)
            ? _avatarDemoStateSubtitle!
            : effectiveState switch
        {
            AssistantState.Off => "Die lokale Assistant-Runtime ist nicht erreichbar oder noch nicht initialisiert.",
            AssistantState.Ready => "Der Assistant ist bereit und wartet auf Eingaben bzw. Wakeword/Aktivierung.",
            AssistantState.Listening => "Der Assistant befindet sich in einer aktiven Hör- oder Aufnahmephase.",
            AssistantState.Thinking => "Anfrage wird aktuell verarbeitet, geroutet oder für Tool-/LLM-Entscheidungen vorbereitet.",
            AssistantState.Speaking => "Eine Antwort wird aktuell ausgegeben oder per TTS gesprochen.",
            AssistantState.Warning => "Es liegt ein Fehler- oder Warnzustand vor. Runtime-/Voice-Diagnose prüfen.",
            _ => "Der Avatar-Zustand konnte nicht eindeutig klassifiziert werden."
        };

        var visualMode = PickerAvatarVisualProfile.SelectedItem?.ToString() ?? "standard";
        // Any picker value outside the three known profiles, or none at all, shows as "Standard".
        var visualModeLabel = visualMode switch
        {
            "compact_overlay" => "Kompakt",
            "diagnostic" => "Diagnose",
            "control_center" => "Control Center",
            _ => "Standard"
        };

        var stateSource = _avatarDemoStateActive
            ? "Manueller Demo-/Testzustand"
            : !string.IsNullOrWhiteSpace(_avatarStateSourceOverride)
                ? _avatarStateSourceOverride!
                : "Abgeleitet aus Runtime- und Voice-Status";

        var voiceHint = ChkAvatarShowVoiceHints.IsChecked
            ? LimitText(!string.IsNullOrWhiteSpace(dto?.last_assistant_text) ? dto?.last_assistant_text : LblLastAssistantTextLive?.Text, 120)
            : "Voice-Hinweise deaktiviert";

        // A label text of "-" counts as no error, so the placeholder is never reported as an error
        // message.
        var lastError = !string.IsNullOrWhiteSpace(dto?.last_voice_error)
            ? dto!.last_voice_error!
            : !string.IsNullOrWhiteSpace(dto?.last_error)
                ? dto!.last_error!
                : !string.IsNullOrWhiteSpace(LblLocalRuntimeLastError?.Text) && LblLocalRuntimeLastError.Text != "-"
                    ? LblLocalRuntimeLastError.Text!
                    : "-";

        var diagnosticNote = string.IsNullOrWhiteSpace(EntryAvatarDiagnosticNote.Text) ? "-" : EntryAvatarDiagnosticNote.Text.Trim();

        // When the voice hints checkbox is off, the route and answer fields carry fixed
        // placeholder texts instead of live data.
        return new AvatarControlCenterState
        {
            EffectiveAssistantState = effectiveState,
            StateTitle = effectiveStateTitle,
            StateSubtitle = stateSubtitle,
            CompactSummary = $"{effectiveStateTitle} · {runtimeState} · Voice={voiceState}",
            VisualMode = visualModeLabel,
            Activity = effectiveState switch
            {
                AssistantState.Listening => "Audio aktiv",
                AssistantState.Thinking => "Verarbeitung aktiv",
                AssistantState.Speaking => "Ausgabe aktiv",
                AssistantState.Warning => "Störung erkannt",
                AssistantState.Ready => "Bereit",
                _ => "Inaktiv"
            },
            RuntimeState = runtimeState,
            VoiceState = voiceState,
            RouteSummary = ChkAvatarShowVoiceHints.IsChecked ? route : "Voice-Hinweise ausgeblendet",
            LastAnswerSummary = voiceHint,
            LastErrorSummary = LimitText(lastError, 120),
            SupportSummary = supportState,
            UiModeSummary = BuildAvatarUiModeSummary(),
            StateSource = stateSource,
            AnimationSummary = BuildAvatarAnimationSummary(effectiveState),
            VoiceHintSummary = ChkAvatarShowVoiceHints.IsChecked ? "Aktiv" : "Deaktiviert",
            OverlaySummary = "AssistantShellView ist als Overlay-/Shell-Basis vorhanden.",
            DiagnosticNote = diagnosticNote,
            ExecutiveSummary = BuildAvatarExecutiveSummary(effectiveState, dto),
            GlyphText = GetAvatarGlyph(effectiveState),
            CoreColor = GetAvatarCoreColor(effectiveState),
            PulseColor = GetAvatarPulseColor(effectiveState),
            PulseOpacity = ChkAvatarAnimationsEnabled.IsChecked ? 0.72 : 0.42
        };
    }

    private async Task ApplyAvatarControlCenterStateToUiAsync(AvatarControlCenterState state)
    {
        LblAvatarStateTitle.Text = state.StateTitle;
        // With status text hidden the subtitle is replaced by a fixed text, while the title still
        // shows.
        LblAvatarStateSubtitle.Text = ChkAvatarShowStatusText.IsChecked ? state.StateSubtitle : "Status-Text ausgeblendet";
        LblAvatarCompactSummary.Text = "Zusammenfassung: " + state.CompactSummary;
        LblAvatarVisualMode.Text = state.VisualMode;
        LblAvatarActivity.Text = state.Activity;
        LblAvatarRuntimeState.Text = state.RuntimeState;
        LblAvatarVoiceState.Text = state.VoiceState;
        LblAvatarRouteSummary.Text = state.RouteSummary;
        LblAvatarLastAnswerSummary.Text = state.LastAnswerSummary;
        LblAvatarLastErrorSummary.Text = state.LastErrorSummary;
        LblAvatarSupportSummary.Text = state.SupportSummary;
        LblAvatarUiModeSummary.Text = state.UiModeSummary;
        LblAvatarStateSource.Text = state.StateSource;
        LblAvatarAnimationSummary.Text = state.AnimationSummary;
        LblAvatarVoiceHintSummary.Text = state.VoiceHintSummary;
        LblAvatarOverlaySummary.Text = state.OverlaySummary;
        LblAvatarDiagnosticNote.Text = state.DiagnosticNote;
        LblAvatarExecutiveSummary.Text = state.ExecutiveSummary;
        LblAvatarStateGlyph.Text = state.GlyphText;
        AvatarStateCore.Color = state.CoreColor;
        AvatarPulseRing.Color = state.PulseColor;
        AvatarPulseRing.Opacity = state.PulseOpacity;

        // The pulse runs last so it starts from the colors and opacity set just above.
        await RunAvatarPulseAnimationAsync(state.EffectiveAssistantState);
    }

    private async Task RefreshAvatarControlCenterAsync(StatusResponseDto? dto = null)
    {
        try
        {
            // Status is fetched only when the caller passed none; a failed fetch leaves dto null
            // and the view falls back to label texts and runtime state.
            dto ??= await TryFetchAssistantStatusAsync();
            var state = BuildAvatarControlCenterState(dto);
            await ApplyAvatarControlCenterStateToUiAsync(state);
            // Must run after the apply step: it overwrites LblAvatarExecutiveSummary and
            // LblAvatarSupportSummary, which the apply step has just set.
            await RefreshAvatarSupportSummaryAsync(dto);
        }
        catch (Exception ex)
        {
            // Exceptions are logged to the diagnostics editor instead of being passed on, so event
            // handlers awaiting this don't fault.
            WriteDiagnostics("RefreshAvatarControlCenterAsync Fehler: " + ex.Message);
        }
    }

    private async Task<StatusResponseDto?> TryFetchAssistantStatusAsync()
    {
        try
        {
            // A missing voice client, an empty base URL and any HTTP or parse error all end in
            // null.
            return await VoiceClient.GetStatusAsync<StatusResponseDto>(GetAssistantBaseUrlOrThrow());
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The demo fields are set first so later refreshes keep the forced state. Later refreshes show
    /// state.ToString() as the title, not the title passed here, because that is what is stored.
    /// </summary>
    private async Task ApplyManualAvatarStateAsync(AssistantState state, string title, string subtitle)
    {
        _avatarDemoStateActive = true;
        _avatarDemoStateTitle = state.ToString();
        _avatarDemoStateSubtitle = subtitle;
        _avatarStateSourceOverride = "Manueller Avatar-Testzustand";

        var dto = await TryFetchAssistantStatusAsync();
        // Building from the fresh status keeps runtime, voice, route and error fields real, while
        // the state-dependent fields are overridden below; PulseOpacity still comes from the
        // checkbox.
        var forcedState = BuildAvatarControlCenterState(dto);
        forcedState.EffectiveAssistantState = state;
        forcedState.StateTitle = title;
        forcedState.StateSubtitle = subtitle;
        forcedState.StateSource = "Manueller Avatar-Testzustand";
        forcedState.CoreColor = GetAvatarCoreColor(state);
        forcedState.PulseColor = GetAvatarPulseColor(state);
        forcedState.GlyphText = GetAvatarGlyph(state);
        forcedState.Activity = state switch
        {
            AssistantState.Listening => "Audio aktiv",
            AssistantState.Thinking => "Verarbeitung aktiv",
            AssistantState.Speaking => "Ausgabe aktiv",
            AssistantState.Warning => "Störung erkannt",
            AssistantState.Ready => "Bereit",
            _ => "Inaktiv"
        };

        await ApplyAvatarControlCenterStateToUiAsync(forcedState);
    }

    private void ResetAvatarVisualSettingsToDefaults()
    {
        // Only sets the controls; nothing here rebuilds or reapplies the avatar state.
        ChkAvatarAnimationsEnabled.IsChecked = true;
        ChkAvatarCompactMode.IsChecked = false;
        ChkAvatarShowStatusText.IsChecked = true;
        ChkAvatarShowVoiceHints.IsChecked = true;
        PickerAvatarVisualProfile.SelectedItem = "standard";
        EntryAvatarDiagnosticNote.Text = string.Empty;
    }

    private static int ConvertToInt(object? value)
    {
        // Null and unparsable text give 0. A double is truncated toward zero, so 3.9 gives 3. The
        // string "4.2" gives 0 because int.TryParse accepts no decimal point.
        if (value is null) return 0;
        if (value is int i) return i;
        if (value is long l) return (int)l;
        if (value is double d) return (int)d;
        return int.TryParse(value?.ToString(), out var x) ? x : 0;
    }

    private void WriteDiagnostics(string text)
    {
        string line = $"[{DateTime.Now:HH:mm:ss}] {text}";
        // Each entry gets a time prefix and is appended on its own line; the first entry is
        // written without a leading newline.
        EditorDiagnostics.Text = string.IsNullOrWhiteSpace(EditorDiagnostics.Text)
            ? line
            : EditorDiagnostics.Text + Environment.NewLine + line;
    }

    private static string? ResolveOllamaExecutablePath()
    {
        return KIAvatarLocalProcessService.ResolveOllamaExecutablePath();
    }

    private static JsonObject EnsureObjectNode(JsonObject parent, string propertyName)
    {
        // A missing property gets a new empty object. An existing non-object value, such as a
        // string, is replaced by one. The returned node is attached to the parent, so edits to it
        // change the parent's tree.
        if (parent[propertyName] is JsonObject existing)
            return existing;

        var created = new JsonObject();
        parent[propertyName] = created;
        return created;
    }

    private async Task<string?> GetAssistantServiceRootPathAsync()
    {
        // Fails fast with a clear message when the process service is not set, rather than with a
        // null reference.
        if (_localProcessService is null)
            throw new InvalidOperationException("KIAvatarLocalProcessService ist nicht verfügbar.");

        return await _localProcessService.GetAssistantServiceRootPathAsync();
    }

    private async Task<string?> GetAssistantSettingsJsonPathAsync()
    {
        if (_localProcessService is null)
            throw new InvalidOperationException("KIAvatarLocalProcessService ist nicht verfügbar.");

        return await _localProcessService.GetAssistantSettingsJsonPathAsync();
    }

    private async Task RunAssistantPythonAsync(string arguments, string? workingDirectory = null)
    {
        if (_localProcessService is null)
            throw new InvalidOperationException("KIAvatarLocalProcessService ist nicht verfügbar.");

        var result = await _localProcessService.RunAssistantPythonAsync(arguments, workingDirectory);

        // Output is logged before the success check, so a failed run still leaves its stdout and
        // stderr in the diagnostics. Trim runs on the combined text and drops the trailing
        // newline.
        if (!string.IsNullOrWhiteSpace(result.StandardOutput))
            WriteDiagnostics(("Python stdout: " + result.StandardOutput).Trim());

        if (!string.IsNullOrWhiteSpace(result.StandardError))
            WriteDiagnostics(("Python stderr: " + result.StandardError).Trim());

        // A failed run becomes an exception that carries the exit code.
        if (!result.Success)
            throw new InvalidOperationException($"Python-Befehl fehlgeschlagen (ExitCode {result.ExitCode}).");
    }
}
