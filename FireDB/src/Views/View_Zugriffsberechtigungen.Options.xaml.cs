/*
 * Defines the display models for the access-permissions view, which has other partial parts: a
 * fixed list of scope choices, member search suggestions, and rows for permissions and function
 * areas. The permission and suggestion rows derive their bindable text and colours from the DTOs
 * they wrap.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FireDB.Shared.DTOs.Platform;
using Microsoft.Maui.Controls;

namespace FireDB.Views;

public partial class View_Zugriffsberechtigungen : ContentView
{
    /// <summary>
    /// Five scope keys, each paired with the German label shown to the user.
    /// </summary>
    private static readonly IReadOnlyList<ScopeOption> ScopeOptions =
    [
        new("Global", "Gesamte Installation"),
        new("LegalEntity", "Rechtsträger"),
        new("Station", "Ortswehr"),
        new("City", "Stadt-/Gemeindeebene"),
        new("Organization", "Organisation")
    ];

    private sealed record ScopeOption(string Key, string DisplayName);
    private sealed record MemberSuggestion(QuavivelMemberLookupDto Member)
    {
        public string DisplayName => Member.DisplayName;
        /// <summary>
        /// Blank parts are dropped before joining, so an active member with no personal number and
        /// organization "X" shows "X · aktiv".
        /// </summary>
        public string SearchDetail => string.Join(" · ", new[] {
            Member.PersonalNumber is null ? null : $"Personal-Nr. {Member.PersonalNumber}",
            Member.OrganizationLabel,
            Member.IsActive ? "aktiv" : "inaktiv"
        }.Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    private sealed record PermissionOption(
        AccessTargetDto Target,
        RoleCapabilityGrantDto? Grant,
        IReadOnlyDictionary<string, string> ScopeNames)
    {
        public string DisplayName => Target.DisplayName;
        /// <summary>
        /// `??` only replaces a null description; an empty description is shown as empty.
        /// </summary>
        public string Explanation => Target.Description
            ?? $"Erlaubt der Rolle, die Tätigkeit „{Target.DisplayName}“ im angegebenen Geltungsbereich auszuführen.";
        public string ScopeText => Grant is null
            ? "Nicht festgelegt"
            : ScopeNames.GetValueOrDefault($"{Grant.ScopeType}:{Grant.ScopeReference}", $"{ScopeLabel(Grant.ScopeType)}: {Grant.ScopeReference}");
        public string StateText => Grant is null ? "Nicht vergeben" : "✓ Vergeben";
        /// <summary>
        /// Granted permissions get a green background and ungranted ones a grey one.
        /// </summary>
        public Microsoft.Maui.Graphics.Color Background => Grant is null
            ? Microsoft.Maui.Graphics.Color.FromArgb("#F2F5F7")
            : Microsoft.Maui.Graphics.Color.FromArgb("#E2F2E8");
    }

    /// <summary>
    /// Unlike PermissionOption, this record holds precomputed display values.
    /// </summary>
    private sealed record FunctionAreaOption(
        string NavigationId,
        string DisplayName,
        string TargetId,
        bool HasPermission,
        string PermissionText,
        Microsoft.Maui.Graphics.Color PermissionColor);
}
