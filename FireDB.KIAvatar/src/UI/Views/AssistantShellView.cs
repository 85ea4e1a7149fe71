/*
 * Shows the assistant's state as a small status badge in MAUI, with a glyph, a colored indicator,
 * status and context labels, and a pulse animation. When the view is loaded, it sets the runtime
 * to Idle and starts a 500 ms dispatcher timer. On each tick the timer calls RefreshUi, which
 * reads the runtime's state and text plus a copy of the context store's snapshot, writes the
 * labels and starts the pulse again. The public setters only change private display fields and
 * then call RefreshUi. Unloading the view stops the timer, and the next load creates a new one.
 */
using FireDB.KIAvatar.Abstractions;
using FireDB.KIAvatar.Context;
using FireDB.KIAvatar.Models;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;

namespace FireDB.KIAvatar.UI.Views;

public partial class AssistantShellView : ContentView
{
    private readonly IAssistantRuntime _assistantRuntime;
    private readonly IAssistantContextStore _contextStore;
    /// <summary>
    /// Null means no timer is running; StartRefreshTimer and StopRefreshTimer both rely on this.
    /// </summary>
    private IDispatcherTimer? _refreshTimer;

    /// <summary>
    /// Compact mode cuts the status text to 24 characters and hides the diagnostic label unless the
    /// view is expanded.
    /// </summary>
    private bool _compactMode = true;
    private bool _animationsEnabled = true;
    private bool _showContextDetails = true;
    /// <summary>
    /// Optional extra texts that RefreshUi appends to the context and diagnostic labels.
    /// </summary>
    private string? _secondaryStatusText;
    private string? _diagnosticHint;
    private DateTime _lastVisualUpdateUtc = DateTime.MinValue;
    private bool _expandedMode = false;

    public AssistantShellView(
        IAssistantRuntime assistantRuntime,
        IAssistantContextStore contextStore)
    {
        InitializeComponent();

        _assistantRuntime = assistantRuntime;
        _contextStore = contextStore;

        // Loaded and Unloaded can fire more than once when the view is detached and attached
        // again, which is why the timer start is guarded.
        Loaded += AssistantShellView_Loaded;
        Unloaded += AssistantShellView_Unloaded;
    }

    public void SetVisualOptions(bool compactMode, bool animationsEnabled, bool showContextDetails)
    {
        _compactMode = compactMode;
        _animationsEnabled = animationsEnabled;
        _showContextDetails = showContextDetails;
        RefreshUi();
    }

    public void SetSecondaryStatus(string text, string? diagnosticHint = null)
    {
        _secondaryStatusText = text;
        _diagnosticHint = diagnosticHint;
        RefreshUi();
    }

    /// <summary>
    /// async void because it is an event handler. The runtime's SetStateAsync finishes
    /// synchronously, so the Idle state is already set when RefreshUi reads it.
    /// </summary>
    private async void AssistantShellView_Loaded(object? sender, EventArgs e)
    {
        await _assistantRuntime.SetStateAsync(AssistantState.Idle, "Bereit");
        StartRefreshTimer();
        RefreshUi();
        await RunShellPulseAsync(_assistantRuntime.State);
    }

    private void AssistantShellView_Unloaded(object? sender, EventArgs e)
    {
        StopRefreshTimer();
    }

    private void StartRefreshTimer()
    {
        // Prevents a second timer, which would call RefreshUi twice per interval.
        if (_refreshTimer is not null)
        {
            return;
        }

        _refreshTimer = Dispatcher.CreateTimer();
        _refreshTimer.Interval = TimeSpan.FromMilliseconds(500);
        // Each tick also restarts the pulse animation, because RefreshUi ends by calling
        // RunShellPulseAsync.
        _refreshTimer.Tick += (_, __) => RefreshUi();
        _refreshTimer.Start();
    }

    private void StopRefreshTimer()
    {
        if (_refreshTimer is null)
        {
            return;
        }

        _refreshTimer.Stop();
        // Clearing the field lets the next Loaded create a new timer. The stopped timer is not
        // reused.
        _refreshTimer = null;
    }

    public void PublishDemoContext()
    {
        // The store clones this snapshot, so the lists built here are not kept.
        _contextStore.Publish(new ClientContextSnapshot
        {
            CurrentViewKey = "main",
            CurrentViewTitle = "Startseite",
            OpenPopups = new List<string>(),
            SelectedEntityType = null,
            SelectedEntityId = null,
            VisibleFields = new Dictionary<string, string>(),
            AllowedActions = new List<string>
            {
                "OpenView",
                "OpenPopup",
                "InvokeAction"
            },
            IsDirty = false,
            CapturedAtUtc = DateTimeOffset.UtcNow
        });

        RefreshUi();
    }

    public async Task SetStateAsync(AssistantState state, string text)
    {
        await _assistantRuntime.SetStateAsync(state, text);
        RefreshUi();
    }

    /// <summary>
    /// The final arm covers enum values not listed above.
    /// </summary>
    private static string BuildGlyph(AssistantState state) => state switch
    {
        AssistantState.Offline => "○",
        AssistantState.Idle => "KI",
        AssistantState.Listening => "◉",
        AssistantState.Thinking => "…",
        AssistantState.Speaking => "♫",
        AssistantState.Error => "!",
        _ => "KI"
    };

    private static Color BuildStateColor(AssistantState state) => state switch
    {
        AssistantState.Offline => Colors.Gray,
        AssistantState.Idle => Colors.ForestGreen,
        AssistantState.Listening => Colors.DeepSkyBlue,
        AssistantState.Thinking => Colors.Goldenrod,
        AssistantState.Speaking => Colors.OrangeRed,
        AssistantState.Error => Colors.Red,
        _ => Colors.Gray
    };

    /// <summary>
    /// Null or whitespace gives "-". Line breaks become spaces, and longer text is cut to max
    /// characters plus "...". For example, "abcdefgh" with max 4 gives "abcd...", which is max + 3
    /// characters.
    /// </summary>
    private static string LimitShellText(string? text, int max = 48)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "-";

        var clean = text.Trim().Replace("\r", " ").Replace("\n", " ");
        if (clean.Length <= max)
            return clean;

        return clean.Substring(0, max) + "...";
    }

    private async Task RunShellPulseAsync(AssistantState state)
    {
        try
        {
            // Cancels any running animations first. Timer ticks come every 500 ms, while a full
            // pulse takes up to 620 ms, so a new call cuts the previous one short instead of
            // stacking on it.
            StateIndicator.CancelAnimations();
            StatePulse.CancelAnimations();
            AvatarMiniBadge.CancelAnimations();

            // With animations off, the elements are reset to resting values so that no
            // half-finished scale or fade is left on screen.
            if (!_animationsEnabled)
            {
                StateIndicator.Scale = 1;
                StateIndicator.Opacity = 1;
                StatePulse.Scale = 1;
                StatePulse.Opacity = 0.45;
                AvatarMiniBadge.Scale = 1;
                return;
            }

            // For example, Listening grows to 1.22 and fades to 0.90. Offline and Idle fall to the
            // default arm: 1.04 and 0.58.
            var targetScale = state switch
            {
                AssistantState.Listening => 1.22,
                AssistantState.Thinking => 1.16,
                AssistantState.Speaking => 1.24,
                AssistantState.Error => 1.12,
                _ => 1.04
            };

            var targetOpacity = state switch
            {
                AssistantState.Listening => 0.90,
                AssistantState.Thinking => 0.82,
                AssistantState.Speaking => 0.94,
                AssistantState.Error => 0.88,
                _ => 0.58
            };

            // Every state uses the same leading alpha byte, so the pulse is equally translucent in
            // every color.
            StatePulse.Color = state switch
            {
                AssistantState.Offline => Color.FromArgb("#557A7A7A"),
                AssistantState.Idle => Color.FromArgb("#5550C878"),
                AssistantState.Listening => Color.FromArgb("#5547B8FF"),
                AssistantState.Thinking => Color.FromArgb("#55FFC14D"),
                AssistantState.Speaking => Color.FromArgb("#55FF8A5B"),
                AssistantState.Error => Color.FromArgb("#55FF4D4D"),
                _ => Color.FromArgb("#557A7A7A")
            };

            // Awaited one after the other: the scale takes 220 ms, then the fade takes 160 ms.
            await StatePulse.ScaleTo(targetScale, 220, Easing.SinOut);
            await StatePulse.FadeTo(targetOpacity, 160, Easing.SinOut);

            // The badge bump runs only in the three active states and returns to scale 1.0.
            if (state is AssistantState.Listening or AssistantState.Thinking or AssistantState.Speaking)
            {
                await AvatarMiniBadge.ScaleTo(1.04, 120, Easing.SinOut);
                await AvatarMiniBadge.ScaleTo(1.0, 120, Easing.SinIn);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// async void, so callers such as the timer and the setters never wait for the pulse animation.
    /// Each call reads the runtime and a fresh copy of the context, so the labels always show the
    /// latest published values.
    /// </summary>
    public async void RefreshUi()
    {
        var state = _assistantRuntime.State;
        var stateColor = BuildStateColor(state);

        StateIndicator.Color = stateColor;
        LblGlyph.Text = BuildGlyph(state);

        var primary = _assistantRuntime.StatusText;
        // Compact mode limits the status to 24 characters. The glyph is always shown in front, for
        // example "KI Bereit".
        LblStatus.Text = _compactMode
            ? $"{BuildGlyph(state)} {LimitShellText(primary, 24)}"
            : $"{BuildGlyph(state)} {primary}";

        var context = _contextStore.GetCurrent();

        var contextText =
            string.IsNullOrWhiteSpace(context.CurrentViewTitle)
            ? "Kein Kontext"
            : $"View: {context.CurrentViewTitle}";

        // Only the first open popup is named, for example "View: Startseite • Popup: X".
        if (_showContextDetails && context.OpenPopups is { Count: > 0 })
        {
            contextText += $" • Popup: {context.OpenPopups[0]}";
        }

        if (!string.IsNullOrWhiteSpace(_secondaryStatusText))
        {
            // The secondary text is limited to 60 characters when expanded or 36 otherwise, and to
            // 18 when context details are off.
            contextText += _showContextDetails
                ? $" • {LimitShellText(_secondaryStatusText, _expandedMode ? 60 : 36)}"
                : $" • {LimitShellText(_secondaryStatusText, 18)}";
        }

        LblContext.Text = contextText;

        if (!string.IsNullOrWhiteSpace(_diagnosticHint))
        {
            LblDiagnostic.Text = LimitShellText(_diagnosticHint, _expandedMode ? 84 : 42);
        }
        else
        {
            // Without a hint, the label shows the local time of this refresh, so each timer tick
            // visibly updates it.
            LblDiagnostic.Text = $"Update: {DateTime.Now:HH:mm:ss}";
        }

        // Gives the same visibility as ApplyShellSize, so a refresh never undoes what the size
        // change set.
        LblDiagnostic.IsVisible = _expandedMode || !_compactMode;
        _lastVisualUpdateUtc = DateTime.UtcNow;

        await RunShellPulseAsync(state);
    }

    public void ApplyAvatarSnapshot(AssistantState state, string primaryText, string? secondaryText = null, string? diagnosticHint = null)
    {
        _secondaryStatusText = secondaryText;
        _diagnosticHint = diagnosticHint;
        // The task is discarded. With the shown AssistantRuntime, the state is already set when
        // the call returns, so RefreshUi reads the new values.
        _ = _assistantRuntime.SetStateAsync(state, primaryText);
        RefreshUi();
    }

    public void ToggleExpandedMode()
    {
        _expandedMode = !_expandedMode;
        // The size must be applied before the refresh, because the text limits in RefreshUi depend
        // on _expandedMode.
        ApplyShellSize();
        RefreshUi();
    }

    private void RootBorder_Tapped(object? sender, TappedEventArgs e)
    {
        // Tapping the badge switches between expanded and normal size.
        ToggleExpandedMode();
    }

    public void SetExpandedMode(bool expanded)
    {
        _expandedMode = expanded;
        ApplyShellSize();
        RefreshUi();
    }

    /// <summary>
    /// Expanded is 276×166 with three context lines. Normal is 214×134 with two context lines.
    /// </summary>
    private void ApplyShellSize()
    {
        if (_expandedMode)
        {
            RootBorder.WidthRequest = 276;
            RootBorder.HeightRequest = 166;

            LblContext.MaxLines = 3;
            LblDiagnostic.IsVisible = true;
        }
        else
        {
            RootBorder.WidthRequest = 214;
            RootBorder.HeightRequest = 134;

            LblContext.MaxLines = 2;
            LblDiagnostic.IsVisible = !_compactMode;
        }
    }
}
