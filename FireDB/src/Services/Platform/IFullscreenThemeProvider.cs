/*
 * Theme contract for full-screen views keyed by a view key, with "fullscreen.aao" as the default.
 * It exposes default and effective token dictionaries and applies a theme synchronously or
 * asynchronously. It also loads, saves and resets per-view settings.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using FireDB.Shared.DTOs.Platform;

namespace FireDB.Services.Platform;

public interface IFullscreenThemeProvider
{
    event EventHandler? ThemeChanged;

    string ViewKey { get; }

    IReadOnlyDictionary<string, string> DefaultTokens { get; }

    IReadOnlyDictionary<string, string> EffectiveTokens { get; }

    void Apply(string viewKey = "fullscreen.aao");

    Task<FullscreenThemeDto> ApplyAsync(
        string viewKey = "fullscreen.aao",
        CancellationToken cancellationToken = default);

    Task<FullscreenThemeDto?> LoadAsync(
        string viewKey,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Saving passes the revision the caller expects alongside the tokens and the inheritsGlobal
    /// flag.
    /// </summary>
    Task<FullscreenThemeDto?> SaveAsync(
        string viewKey,
        bool inheritsGlobal,
        IReadOnlyDictionary<string, string> tokens,
        long expectedRevision,
        CancellationToken cancellationToken = default);

    Task ResetViewAsync(
        string viewKey,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the check as a bool and its explanation through message.
    /// </summary>
    bool ValidateContrast(out string message);
}
