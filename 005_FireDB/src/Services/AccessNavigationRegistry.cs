using FireDB.Shared.Constants;

namespace FireDB.Services;

/// <summary>
/// The access target a view needs before MainPage.PushView shows it: the target of the admin
/// tile (View_Admin.OpenFunctionAreaTarget) that alone opens the view. Views that role pages
/// (Ortsbrandmeister, Gerätewart, Einsatzleiter) or the main page also open are not listed, nor
/// need any. Keyed by the view's class name.
/// </summary>
public static class AccessNavigationRegistry
{
    private static readonly Dictionary<string, string> Targets = new(StringComparer.Ordinal)
    {
        ["View_Admin"] = AccessTargets.Admin,
        ["View_Zugriffsberechtigungen"] = AccessTargets.AdminAccess,
        ["View_Reset"] = AccessTargets.DatabaseReset,
        ["View_KoAtEx_perEinsatz"] = "firedb.view.admin.koatex",
        ["View_Ortswehren"] = "firedb.view.admin.stations",
        ["View_ZuFzgZuweisen"] = "firedb.view.admin.pa_vehicle_assignment",
        ["View_SchutzkleidungOrga"] = "firedb.view.admin.protective_clothing",
        ["View_DienstkleidungOrga"] = "firedb.view.admin.service_clothing",
        ["View_AusruestungZuweisung"] = "firedb.view.admin.clothing_assignment",
        ["View_FunkmelderOrga"] = "firedb.view.admin.radio_pagers",
        ["View_WehrInfo"] = "firedb.view.admin.station_info",
        ["View_DokumenteOrga"] = "firedb.view.admin.documents",
        ["View_MitgliedGruppe"] = "firedb.view.admin.member_groups",
        ["View_AbteilungInfo"] = "firedb.view.admin.department_info",
        ["View_Beladung"] = "firedb.view.admin.loading",
        ["View_Verbrauch"] = "firedb.view.admin.consumption",
        ["View_MitgliederKarte"] = "firedb.view.admin.member_map",
        ["View_Getraenkewart2"] = "firedb.view.admin.beverages",
        ["View_FirstGlimpse_Media"] = "firedb.view.admin.incident_media",
        ["View_Presse"] = "firedb.view.admin.press_reports",
        ["View_GebaeudeplaeneOrga"] = "firedb.view.admin.building_plans",
        ["View_TaktikZeichen"] = "firedb.view.admin.tactical_symbols",
        ["View_TelefonSchnittstelle"] = "firedb.view.admin.telephony",
        ["View_RoteSeiten"] = "firedb.view.admin.red_pages",
        ["View_MaterialVerleih"] = "firedb.view.admin.material_rental",
        ["View_EinsatzDokumentation"] = "firedb.view.admin.incident_documentation",
    };

    /// <summary>The target id the view type needs, or null when it needs none.</summary>
    public static string? GetTarget(Type viewType)
        => Targets.TryGetValue(viewType.Name, out var target) ? target : null;
}
