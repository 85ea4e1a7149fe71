/*
 * Wraps a shift-planning screen in a shared frame: a fixed navigation column on the left and a top
 * bar with search, theme settings and the signed-in user above the supplied content. Navigation
 * buttons and search both resolve to a Section. The main section calls the caller's planner
 * callback. Other sections first run that callback, then find the open planner page among the
 * application's windows and push a catalog page modally on top of it. Services are resolved
 * through ServiceHelper at click time, and permission checks run before any page opens.
 */
using FireDB.Client.Api;
using FireDB.Helpers;
using FireDB.Services;
using FireDB.Services.Platform;
using FireDB.Services.ShiftPlanning;
using Microsoft.Maui.Controls;

namespace FireDB.Views;

public static class ShiftPlanningChrome
{
    const string Navy = "#10283B";
    const string NavyDark = "#0B1F2F";
    const string Red = "#E8172F";

    /// <summary>
    /// The flag picks Management or Main as the highlighted section. Every non-main action is
    /// routed through OpenSectionAsync with the same planner callback, so those buttons first show
    /// the planner and then open their catalog over it.
    /// </summary>
    public static View Wrap(View content, bool management, Func<Task>? showPlanner = null)
        => Wrap(content, management ? Section.Management : Section.Main, new NavigationActions(showPlanner, () => OpenSectionAsync(showPlanner, Section.Management), () => OpenSectionAsync(showPlanner, Section.ShiftTypes), () => OpenSectionAsync(showPlanner, Section.Calendars), () => OpenSectionAsync(showPlanner, Section.AssignmentRoles)));

    public static View Wrap(View content, Section section, NavigationActions? actions = null)
    {
        // A null argument becomes an empty record. Every button then falls back to the defaults
        // built in Navigation, so no button is left without a handler.
        var navigationActions = actions ?? new NavigationActions();

        // The 56-unit first row matches the height TopBar requests; the content takes all
        // remaining height.
        var page = new Grid();
        page.RowDefinitions.Add(new RowDefinition(56));
        page.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        page.Add(TopBar(section, navigationActions), 0, 0);
        page.Add(content, 0, 1);

        // The 174-unit navigation column stays fixed while the page column stretches with the
        // window.
        var shell = new Grid();
        shell.ColumnDefinitions.Add(new ColumnDefinition(174));
        shell.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        shell.Add(Navigation(section, navigationActions), 0, 0);
        shell.Add(page, 1, 0);

        return shell;
    }

    /// <summary>
    /// The order of steps matters: showPlanner runs first so that FindPlannerPage can find a host.
    /// With no host, or without the manage permission, the method returns without any message.
    /// Callers in this class never pass Main. ShiftTypes, and any value not listed, reaches the
    /// default arm and opens ShiftTypeCatalogPage.
    /// </summary>
    static async Task OpenSectionAsync(Func<Task>? showPlanner, Section target)
    {
        if (showPlanner is not null) await showPlanner();
        if (FindPlannerPage() is not { } host) return;

        var client = ServiceHelper.GetRequiredService<IShiftPlanningApiClient>();
        var access = ServiceHelper.GetRequiredService<IAccessContextService>();
        if (!access.CanAccess("firedb.shiftplanning.manage")) return;
        // A vehicle client is created for each call from the named "Api" HttpClient; only the
        // management and shift-type catalogs receive it.
        var vehicles = new FahrzeugApiClient(ServiceHelper.GetRequiredService<IHttpClientFactory>().CreateClient("Api"));
        Page destination = target switch
        {
            Section.Management => new ShiftStaffingCatalogPage(client, access, vehicles),
            Section.Calendars => new ShiftCalendarCatalogPage(client, access),
            Section.AssignmentRoles => new ShiftAssignmentRoleCatalogPage(client, access),
            _ => new ShiftTypeCatalogPage(client, access, vehicles)
        };
        // The catalog is pushed modally on the planner host, not on the page whose chrome was
        // clicked.
        await host.Navigation.PushModalAsync(destination);
    }

    /// <summary>
    /// Windows are checked in order, and the first match wins. A match is a page whose content is
    /// View_ShiftPlanning, either directly or as the root page of a NavigationPage. Pages pushed
    /// above a navigation root are not inspected. Returns null when there is no current application
    /// or no window matches.
    /// </summary>
    static ContentPage? FindPlannerPage()
    {
        foreach (var window in Application.Current?.Windows ?? [])
        {
            if (window.Page is ContentPage { Content: View_ShiftPlanning } page) return page;
            if (window.Page is NavigationPage { RootPage: ContentPage { Content: View_ShiftPlanning } rooted }) return rooted;
        }
        return null;
    }

    static View TopBar(Section section, NavigationActions actions)
    {
        // Column layout, left to right: 340 search box, 140 title, a star spacer that stays empty,
        // three auto-sized icon cells, and 190 for the profile.
        var bar = new Grid { HeightRequest = 56, Padding = new Thickness(18, 0), ColumnSpacing = 14 };
        bar.ColumnDefinitions.Add(new ColumnDefinition(340));
        bar.ColumnDefinitions.Add(new ColumnDefinition(140));
        bar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        bar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        bar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        bar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        bar.ColumnDefinitions.Add(new ColumnDefinition(190));
        bar.SetDynamicResource(VisualElement.BackgroundColorProperty, "FullscreenHeaderBackground");

        var icon = TopText("⌕", 20);
        icon.SetDynamicResource(Label.TextColorProperty, "FullscreenSurfaceForeground");
        var search = new Entry
        {
            Placeholder = "Schichtplan durchsuchen ...",
            AutomationId = "ShiftPlanning_GlobalSearch",
            HeightRequest = 38,
            FontSize = 13,
            ClearButtonVisibility = ClearButtonVisibility.WhileEditing,
            ReturnType = ReturnType.Search,
            VerticalOptions = LayoutOptions.Center
        };
        search.SetDynamicResource(VisualElement.BackgroundColorProperty, "FullscreenSurfaceBackground");
        search.SetDynamicResource(Entry.TextColorProperty, "FullscreenSurfaceForeground");
        search.SetDynamicResource(Entry.PlaceholderColorProperty, "FullscreenNeutralForeground");
        // Search runs only when the user presses return. It receives the section shown in this
        // chrome, so it can skip navigating to the screen already open.
        search.Completed += async (_, _) => await SearchAsync(search.Text, section, actions);
        var searchContent = new Grid();
        searchContent.ColumnDefinitions.Add(new ColumnDefinition(34));
        searchContent.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        searchContent.Add(icon, 0, 0);
        searchContent.Add(search, 1, 0);
        var searchBox = new Border
        {
            Content = searchContent,
            Padding = new Thickness(4, 0),
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
            VerticalOptions = LayoutOptions.Center,
            HeightRequest = 40
        };
        searchBox.SetDynamicResource(VisualElement.BackgroundColorProperty, "FullscreenSurfaceBackground");
        searchBox.SetDynamicResource(Border.StrokeProperty, "ShiftCatalogBorderBrush");
        bar.Add(searchBox, 0, 0);

        bar.Add(TopText("Schichtplan", 14, strong: true), 1, 0);

        bar.Add(TopText("♧", 18), 3, 0);
        bar.Add(TopText("?", 16), 4, 0);
        bar.Add(ThemeSettingsButton(), 5, 0);

        // A blank display name or role shows a fixed German placeholder instead, so the profile
        // block never renders empty.
        var account = new Label { Text = string.IsNullOrWhiteSpace(SessionState.DisplayName) ? "Angemeldeter Benutzer" : SessionState.DisplayName, FontAttributes = FontAttributes.Bold, FontSize = 13 };
        account.SetDynamicResource(Label.TextColorProperty, "FullscreenHeaderForeground");
        var role = new Label { Text = string.IsNullOrWhiteSpace(SessionState.Role) ? "FireDB" : SessionState.Role, FontSize = 11 };
        role.SetDynamicResource(Label.TextColorProperty, "FullscreenHeaderForeground");
        var profile = new VerticalStackLayout { Spacing = 0, VerticalOptions = LayoutOptions.Center, Children = { account, role } };
        bar.Add(profile, 6, 0);

        return bar;
    }

    /// <summary>
    /// The query is trimmed and lower-cased before matching, so case and surrounding spaces do not
    /// matter.
    /// </summary>
    static async Task SearchAsync(string? text, Section section, NavigationActions actions)
    {
        var query = text?.Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(query)) return;
        // The arms are tested top to bottom and the first substring hit wins. For example,
        // "Schichtplan Kalender" becomes "schichtplan kalender" and matches the kalender arm
        // before the schichtplan arm, so it opens Calendars. "Schichttypen" matches through
        // "schichttyp".
        var target = query switch
        {
            _ when query.Contains("funktion") || query.Contains("fahrzeugprofil") || query.Contains("verwaltung") => Section.Management,
            _ when query.Contains("besetzung") || query.Contains("rolle") => Section.AssignmentRoles,
            _ when query.Contains("schichttyp") || query.Contains("schichtart") => Section.ShiftTypes,
            _ when query.Contains("kalender") => Section.Calendars,
            _ when query.Contains("haupt") || query.Contains("schichtplan") => Section.Main,
            _ => (Section?)null
        };
        if (target is null)
        {
            // The hint appears only when a planner page exists to host the alert; otherwise an
            // unmatched query does nothing.
            if (FindPlannerPage() is { } page) await page.DisplayAlert("Suche", "Kein passender Schichtplan-Bereich gefunden. Suchen Sie nach Kalender, Schichttypen, Besetzungsrollen oder Verwaltung.", "OK");
            return;
        }
        // Searching for the section already shown does nothing.
        if (target == section) return;
        // Main does not push a page. It only runs ShowPlanner, and does nothing when that callback
        // is null.
        if (target == Section.Main)
        {
            if (actions.ShowPlanner is not null) await actions.ShowPlanner();
            return;
        }
        await OpenSectionAsync(actions.ShowPlanner, target.Value);
    }

    static Button ThemeSettingsButton()
    {
        var button = new Button
        {
            Text = "⚙",
            FontSize = 16,
            BorderWidth = 0,
            Padding = 0,
            BackgroundColor = Colors.Transparent
        };
        button.SetDynamicResource(Button.TextColorProperty, "FullscreenHeaderForeground");
        button.Clicked += async (_, _) =>
        {
            // If no planner page is open, the first window's page hosts the alerts and the modal.
            var page = FindPlannerPage()
                       ?? Application.Current?.Windows.FirstOrDefault()?.Page;
            if (page is null)
                return;

            try
            {
                var access = ServiceHelper.GetRequiredService<IAccessContextService>();
                // Without the platform settings permission, the user gets a denial alert and no
                // page is built.
                if (!access.CanAccess("firedb.platform.settings.manage"))
                {
                    await page.DisplayAlert(
                        "Zugriff verweigert",
                        "Für die Farbschema-Einstellungen fehlt die Berechtigung.",
                        "OK");
                    return;
                }

                var themeProvider = ServiceHelper.GetRequiredService<IFullscreenThemeProvider>();
                var apiClient = ServiceHelper.GetRequiredService<PlatformSettingsApiClient>();
                var settingsPage = new FullscreenThemeSettingsPage(
                    themeProvider,
                    apiClient,
                    selectShiftPlanning: true);

                // The settings page is wrapped in its own NavigationPage before the modal push.
                await page.Navigation.PushModalAsync(
                    new NavigationPage(settingsPage));
            }
            catch (Exception ex)
            {
                await page.DisplayAlert(
                    "Farbschema",
                    "Die Einstellungen konnten nicht geöffnet werden. " + ex.Message,
                    "OK");
            }
        };

        return button;
    }

    static Label TopText(string value, double size, bool strong = false)
    {
        var label = new Label { Text = value, FontSize = size };
        label.FontAttributes = strong ? FontAttributes.Bold : FontAttributes.None;
        label.VerticalTextAlignment = TextAlignment.Center;
        label.HorizontalTextAlignment = TextAlignment.Center;
        label.SetDynamicResource(Label.TextColorProperty, "FullscreenHeaderForeground");
        return label;
    }

    static View Navigation(Section section, NavigationActions actions)
    {
        var logo = new Image
        {
            Source = "fire_db_blank.png",
            HeightRequest = 54,
            WidthRequest = 138,
            Aspect = Aspect.AspectFit,
            HorizontalOptions = LayoutOptions.Start
        };
        var status = new Label { Text = "●  Verbunden", FontSize = 12 };
        status.SetDynamicResource(Label.TextColorProperty, "ShiftCatalogSuccess");
        // The array order sets the order of the buttons. Each entry's Target is compared with the
        // current section to decide highlighting.
        var navigationItems = new (string Icon, string Text, Section Target, Func<Task>? Action)[]
        {
            ("▦", "Hauptseite", Section.Main, NavigationAction(Section.Main, actions.ShowPlanner)),
            ("⚙", "Verwaltung", Section.Management, NavigationAction(Section.Management, actions.ShowManagement)),
            ("▣", "Kalender", Section.Calendars, NavigationAction(Section.Calendars, actions.ShowCalendars)),
            ("▤", "Schichttypen", Section.ShiftTypes, NavigationAction(Section.ShiftTypes, actions.ShowShiftTypes)),
            ("♟", "Besetzungsrollen", Section.AssignmentRoles, NavigationAction(Section.AssignmentRoles, actions.ShowAssignmentRoles))
        };

        // A configured callback always wins. Otherwise Main falls back to ShowPlanner, which may
        // be null and leaves the button inert, and every other section opens through
        // OpenSectionAsync. The local function can be called above its declaration because C#
        // hoists local functions.
        Func<Task>? NavigationAction(Section target, Func<Task>? configured)
            => configured ?? (target == Section.Main
                ? actions.ShowPlanner
                : () => OpenSectionAsync(actions.ShowPlanner, target));
        
        var links2 = new VerticalStackLayout { Spacing = 2, Margin = new Thickness(0, 14, 0, 0) };
        foreach (var item in navigationItems)
        {
            // Exactly one button is active when the section is one of the five listed targets.
            var active = item.Target == section;
            var button = new Button
            {
                Text = item.Icon + "   " + item.Text,
                FontSize = 12,
                FontAttributes = active ? FontAttributes.Bold : FontAttributes.None,
                HorizontalOptions = LayoutOptions.Fill,
                HeightRequest = 38,
                Padding = new Thickness(10, 0),
                CornerRadius = 0,
                BorderWidth = 0
            };
            button.SetDynamicResource(
                Button.TextColorProperty,
                active
                    ? "FullscreenNavigationSelectedForeground"
                    : "FullscreenNavigationForeground");
            // Only the active button gets a themed background; the others stay transparent over
            // the panel colour.
            if (active)
            {
                button.SetDynamicResource(
                    VisualElement.BackgroundColorProperty,
                    "FullscreenNavigationSelectedBackground");
            }
            else
            {
                button.BackgroundColor = Colors.Transparent;
            }
            button.Clicked += async (_, _) =>
            {
                // Clicking the active button, or one with no action, is ignored, so the current
                // screen is never reopened on top of itself.
                if (active || item.Action is null)
                    return;

                await item.Action();
            };
            // The accessibility description is chosen by the visible label text. The default arm
            // covers "Besetzungsrollen", so renaming a label silently changes which description it
            // gets.
            button.SetValue(SemanticProperties.DescriptionProperty, item.Text switch
            {
                "Hauptseite" => "Kalender des Schichtplans öffnen",
                "Verwaltung" => "Funktionen und Fahrzeugprofile öffnen",
                "Kalender" => "Schichtkalender anlegen, bearbeiten oder deaktivieren",
                "Schichttypen" => "Schichttypen anlegen, bearbeiten oder löschen",
                _ => "Besetzungsrollen anlegen oder bearbeiten"
            });
            links2.Add(button);
        }

        var version = new Label { Text = "FireDB 2.0.0", FontSize = 11 };
        version.SetDynamicResource(Label.TextColorProperty, "FullscreenNavigationForeground");

        var bottom = new VerticalStackLayout { Spacing = 4, Children = { version, status } };
        // Three rows: the logo and footer take their natural height, and the star row gives the
        // scrolling link list the rest.
        var panel = new Grid
        {
            Padding = new Thickness(10, 12),
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            }
        };
        panel.SetDynamicResource(VisualElement.BackgroundColorProperty, "FullscreenNavigationBackground");
        panel.Add(logo, 0, 0);
        panel.Add(new ScrollView { Content = links2 }, 0, 1);
        panel.Add(bottom, 0, 2);
        return panel;
    }

    /// <summary>
    /// Each member is optional; a null member is replaced in Navigation by the default behaviour
    /// for that section.
    /// </summary>
    public sealed record NavigationActions(
        Func<Task>? ShowPlanner = null,
        Func<Task>? ShowManagement = null,
        Func<Task>? ShowShiftTypes = null,
        Func<Task>? ShowCalendars = null,
        Func<Task>? ShowAssignmentRoles = null);

    public enum Section { Main, Management, Calendars, ShiftTypes, AssignmentRoles }
}
