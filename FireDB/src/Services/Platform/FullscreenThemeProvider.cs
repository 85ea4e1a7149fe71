/*
 * Keeps a per-view cache of merged token sets, filled only by ApplyAsync and SaveAsync. Apply
 * copies one of these sets, or the defaults, into the application resources as parsed colours and
 * then raises ThemeChanged. LoadAsync and ResetViewAsync only call the server and change nothing
 * shown, so after a reset a later ApplyAsync brings the new tokens in. ValidateContrast checks the
 * tokens in effect, with the prefix stripped.
 */
using FireDB.Client.Api;
using FireDB.Shared.DTOs.Platform;

namespace FireDB.Services.Platform;

/// <summary>
/// Colour scheme of the fullscreen windows (AAO, shift planning): reads the server's effective
/// tokens for a view and puts them into the application resources as "Fullscreen" + token, which
/// the windows bind through DynamicResource. Tokens the server lacks keep their defaults.
/// </summary>
public sealed class FullscreenThemeProvider : IFullscreenThemeProvider
{
    private const string Prefix = "Fullscreen";

    /// <summary>
    /// These keys already carry the prefix, so they match the resource keys the windows bind. Merge
    /// copies this table first, so every merged set holds all of these keys.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Defaults = new Dictionary<string, string>
    {
        [Prefix + "WindowBackground"] = "#F4F7FB",
        [Prefix + "NavigationBackground"] = "#062A49",
        [Prefix + "NavigationForeground"] = "#FFFFFF",
        [Prefix + "NavigationSelectedBackground"] = "#0867BE",
        [Prefix + "NavigationSelectedForeground"] = "#FFFFFF",
        [Prefix + "HeaderBackground"] = "#0867BE",
        [Prefix + "HeaderForeground"] = "#FFFFFF",
        [Prefix + "SurfaceBackground"] = "#FFFFFF",
        [Prefix + "SurfaceForeground"] = "#062A49",
        [Prefix + "SurfaceBorder"] = "#68788A",
        [Prefix + "NeutralBackground"] = "#F4F7FB",
        [Prefix + "NeutralForeground"] = "#062A49",
        [Prefix + "NeutralBorder"] = "#68788A",
        [Prefix + "NeutralAlternateBackground"] = "#FFFFFF",
        [Prefix + "PrimaryAccent"] = "#0867BE",
        [Prefix + "PrimaryAccentForeground"] = "#FFFFFF",
        [Prefix + "PrimaryAccentSoft"] = "#F4F7FB",
        [Prefix + "SecondaryActionBackground"] = "#FFFFFF",
        [Prefix + "SecondaryActionForeground"] = "#062A49",
        [Prefix + "SecondaryActionBorder"] = "#68788A",
        [Prefix + "StatusSuccess"] = "#16875D",
        [Prefix + "StatusWarning"] = "#C87900",
        [Prefix + "StatusCritical"] = "#D9363E",
        [Prefix + "StatusInfo"] = "#1479C9",
        [Prefix + "StatusNeutral"] = "#68788A",
    };

    private readonly PlatformSettingsApiClient _api;
    /// <summary>
    /// Merged token sets by view key, compared without regard to case. It holds only the views
    /// loaded through ApplyAsync or SaveAsync.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyDictionary<string, string>> _loaded = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The set last written to the resources. It starts as the defaults, so EffectiveTokens and
    /// ValidateContrast work before any apply.
    /// </summary>
    private IReadOnlyDictionary<string, string> _effective = Defaults;

    public FullscreenThemeProvider(PlatformSettingsApiClient api)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
    }

    public event EventHandler? ThemeChanged;

    public string ViewKey { get; private set; } = "fullscreen.aao";

    public IReadOnlyDictionary<string, string> DefaultTokens => Defaults;

    public IReadOnlyDictionary<string, string> EffectiveTokens => _effective;

    /// <summary>
    /// Applies what was last loaded for the view, or the defaults; no server call.
    /// </summary>
    public void Apply(string viewKey = "fullscreen.aao")
    {
        ViewKey = viewKey;
        // A view not yet loaded falls back to the defaults, not to the tokens of the view shown
        // before.
        _effective = _loaded.TryGetValue(viewKey, out var tokens) ? tokens : Defaults;
        // Without a running application no resource is written, but ViewKey and the effective set
        // still change and ThemeChanged is still raised.
        var resources = Application.Current?.Resources;
        if (resources is not null)
            foreach (var (key, value) in _effective)
                if (Color.TryParse(value, out var color))
                    resources[key] = color;
        ThemeChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task<FullscreenThemeDto> ApplyAsync(string viewKey = "fullscreen.aao", CancellationToken cancellationToken = default)
    {
        var theme = await _api.GetFullscreenThemeAsync(viewKey, cancellationToken);
        // Replaces any earlier entry for this view, so each call starts from the defaults plus the
        // server's current tokens.
        _loaded[viewKey] = Merge(theme.EffectiveTokens);
        Apply(viewKey);
        return theme;
    }

    /// <summary>
    /// A null view key reads the global scheme.
    /// </summary>
    public async Task<FullscreenThemeDto?> LoadAsync(string viewKey, CancellationToken cancellationToken = default)
        => await _api.GetFullscreenThemeAsync(viewKey, cancellationToken);

    /// <summary>
    /// Saves and, when the saved view is the one shown, applies the result at once.
    /// </summary>
    public async Task<FullscreenThemeDto?> SaveAsync(string viewKey, bool inheritsGlobal, IReadOnlyDictionary<string, string> tokens,
        long expectedRevision, CancellationToken cancellationToken = default)
    {
        var saved = await _api.SaveFullscreenThemeAsync(viewKey, inheritsGlobal, tokens, expectedRevision, cancellationToken);
        // A null view key saves the global scheme and is then treated as a change to the view
        // shown, whose entry is replaced by the returned tokens.
        if (saved is not null && (viewKey is null || string.Equals(viewKey, ViewKey, StringComparison.OrdinalIgnoreCase)))
        {
            // Stored under ViewKey rather than viewKey: they name the same view up to case, or,
            // for a global save, the key is the view shown.
            _loaded[ViewKey] = Merge(saved.EffectiveTokens);
            Apply(ViewKey);
        }
        return saved;
    }

    public Task ResetViewAsync(string viewKey, CancellationToken cancellationToken = default)
        => _api.ResetFullscreenThemeAsync(viewKey, cancellationToken);

    public bool ValidateContrast(out string message)
        => FireDB.Views.ThemeContrastValidator.Validate(
            _effective.ToDictionary(x => x.Key.StartsWith(Prefix, StringComparison.Ordinal) ? x.Key[Prefix.Length..] : x.Key, x => x.Value),
            out message);

    /// <summary>
    /// Server tokens come without the prefix ("NavigationBackground"); they override the defaults.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Merge(IReadOnlyDictionary<string, string>? tokens)
    {
        var merged = new Dictionary<string, string>(Defaults);
        foreach (var (key, value) in tokens ?? new Dictionary<string, string>())
            if (!string.IsNullOrWhiteSpace(value))
                merged[key.StartsWith(Prefix, StringComparison.Ordinal) ? key : Prefix + key] = value;
        return merged;
    }
}
