/*
 * Builds a shift-planning screen entirely in code: the constructor creates the pickers, labels and
 * buttons, and Build arranges them into a header, a wrapping tool row and a body with the planner
 * grid and a side rail, all wrapped by ShiftPlanningChrome. Period anchor, view mode and the
 * own-plan flag live in the injected view model, reached through forwarding properties. On Loaded
 * the theme is applied, InitializeAsync runs and only then is the refresh loop attached. Unloaded
 * cancels pending work and detaches it again. BuildNavigation and NavigationLabel produce a static
 * side navigation with the plan entry highlighted.
 */
using FireDB.Client.Api;
using FireDB.Services;
using FireDB.Services.Platform;
using FireDB.Services.ShiftPlanning;
using FireDB.Shared.ShiftPlanning;
using FireDB.ViewModels;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;

namespace FireDB.Views;

public sealed partial class View_ShiftPlanning : ContentView, IDisposable
{
    private readonly IShiftPlanningApiClient api;
    private readonly IAccessContextService access;
    private readonly ShiftPlanningPlannerViewModel viewModel;
    private readonly QuavivelMemberHttpStore memberStore;
    private readonly FahrzeugApiClient vehicleApi;
    /// <summary>
    /// The calendar picker has an empty title, while the two filter pickers carry German titles and
    /// fixed widths.
    /// </summary>
    private readonly Picker calendars, statusFilter, typeFilter;
    private readonly Grid planner;
    private readonly VerticalStackLayout rail;
    private readonly Label status, range;
    private readonly Button retry, all, mine, exchanges, integrations, ownAvailability;
    private bool integrationOpen;
    private bool internalAvailabilityOpen;
    private readonly Button timeOwn, timeAdmin;
    private bool timeEvidenceOpen;
    private readonly Button internalAvailability, absences;
    /// <summary>
    /// The own-availability handler copies this counter before awaiting and shows its result only
    /// if the value is still the same afterwards.
    /// </summary>
    private int integrationAccessGeneration;
    private bool exchangeOpen, staffingOpen;
    private readonly Button weekMode, monthMode, yearMode, add;
    /// <summary>
    /// The own-availability handler passes cts's token, or an uncancellable default token when cts
    /// is null.
    /// </summary>
    private CancellationTokenSource? cts, detailCts;
    private long detailGeneration;
    private bool suppressFilterReload, suppressCalendarReload, disposed;
    /// <summary>
    /// Both lists start empty, so code reading them before the first load sees zero items rather
    /// than null.
    /// </summary>
    private IReadOnlyList<ShiftOccurrenceSummary> occurrences = [];
    private IReadOnlyList<ShiftTypeSummary> types = [];
    private readonly ShiftRefreshLoop refreshLoop;
    /// <summary>
    /// This field is initialized where it is declared, so it exists before the constructor body
    /// runs.
    /// </summary>
    private readonly CancellationTokenSource refreshLifetime = new();
    private readonly Button notificationButton;
    private readonly HashSet<Guid> promptedExchangeIds = [];
    private Window? refreshWindow;
    private string? changeCursor, accessStamp;
    private Guid? selectedDetailId;
    private bool refreshAttached, notificationOpen, windowActive, pendingPlanner, pendingDetail;

    /// <summary>
    /// These properties hold no state of their own, so assigning anchor, mode or own writes
    /// straight into the bound view model.
    /// </summary>
    private DateTimeOffset anchor { get => viewModel.Anchor; set => viewModel.Anchor = value; }
    private ShiftPlanningPeriodMode mode { get => viewModel.Mode; set => viewModel.Mode = value; }
    private bool own { get => viewModel.Own; set => viewModel.Own = value; }

    public View_ShiftPlanning(IShiftPlanningApiClient api, IAccessContextService access, ShiftPlanningPlannerViewModel viewModel)
    {
        calendars = new Picker { Title = string.Empty };
        calendars.AutomationId = "ShiftPlanning_Calendar";
        // The chained assignment sets both the requested and the minimum height to 56.
        calendars.HeightRequest = calendars.MinimumHeightRequest = 56;
        calendars.WidthRequest = 196;
        calendars.VerticalOptions = LayoutOptions.Center;
        statusFilter = new Picker { Title = "Status" }; statusFilter.AutomationId = "ShiftPlanning_StatusFilter";
        typeFilter = new Picker { Title = "Schichttyp" }; typeFilter.AutomationId = "ShiftPlanning_TypeFilter";
        statusFilter.WidthRequest = 125; typeFilter.WidthRequest = 150;
        planner = new Grid { RowSpacing = 1, ColumnSpacing = 1 };
        rail = new VerticalStackLayout { Spacing = 10, Padding = 16 };
        status = new Label { Margin = new Thickness(12, 4) };
        status.AutomationId = "ShiftPlanning_Status";
        range = new Label { FontAttributes = FontAttributes.Bold, VerticalTextAlignment = TextAlignment.Center };
        retry = Button("Erneut versuchen", "ShiftPlanning_Retry");
        all = Button("Gesamtplan", "ShiftPlanning_All");
        mine = Button("Mein Schichtplan", "ShiftPlanning_Mine");
        exchanges = Button("Meine Anfragen", "ShiftPlanning_Exchanges");
        integrations = Button("Integrationen", "ShiftPlanning_Integrations");
        ownAvailability = Button("Mein externer Zusatzstatus", "ShiftPlanning_OwnAvailability");
        timeOwn = Button("Meine Dienstzeiten", "ShiftPlanning_TimeOwn");
        timeAdmin = Button("Dienstzeiten freigeben", "ShiftPlanning_TimeAdmin");
        internalAvailability = Button("Meine Verfügbarkeit", "ShiftPlanning_InternalAvailability");
        absences = Button("Abwesenheiten / Ersatzbedarf", "ShiftPlanning_Absences");
        weekMode = Button("Woche", "ShiftPlanning_Week"); monthMode = Button("Monat", "ShiftPlanning_Month"); yearMode = Button("Jahr", "ShiftPlanning_Year"); add = Button("+ Eintrag", "ShiftPlanning_Add");
        notificationButton = Button("Hinweise", "ShiftPlanning_Notifications");
        this.api = api;
        this.access = access;
        this.viewModel = viewModel;
        memberStore = Helpers.ServiceHelper.GetRequiredService<QuavivelMemberHttpStore>();
        // vehicleApi wraps a client from the named "Api" HttpClient registration rather than an
        // injected API client.
        vehicleApi = new FahrzeugApiClient(Helpers.ServiceHelper.GetRequiredService<IHttpClientFactory>().CreateClient("Api"));
        // Binding to the injected view model lets bound controls follow the same Anchor, Mode and
        // Own values as the forwarding properties.
        BindingContext = viewModel;
        var themeProvider = Helpers.ServiceHelper.GetRequiredService<IFullscreenThemeProvider>();
        // The theme is applied synchronously here, and again on Loaded with ApplyAsync.
        themeProvider.Apply("fullscreen.shiftplanning");
        SetDynamicResource(BackgroundColorProperty, "FullscreenWindowBackground");
        planner.SetDynamicResource(BackgroundColorProperty, "FullscreenNeutralBorder");
        // Each refresh tick is marshalled onto the main thread through InvokeOnMainThreadAsync
        // before RefreshIncrementalAsync runs, and errors are handed to RefreshFailed.
        refreshLoop = new ShiftRefreshLoop(ct => MainThread.InvokeOnMainThreadAsync(() => RefreshIncrementalAsync(ct)), RefreshFailed);
        Content = Build();
        Wire();
        // The steps run in order: theme, InitializeAsync, then AttachRefresh, so incremental
        // refresh is attached only after the initial load completes; if InitializeAsync throws,
        // AttachRefresh is skipped.
        Loaded += async (_, _) =>
        {
            try { await themeProvider.ApplyAsync("fullscreen.shiftplanning"); }
            catch { themeProvider.Apply("fullscreen.shiftplanning"); }
            await InitializeAsync();
            AttachRefresh();
        };
        // Unloaded both cancels pending loads and detaches the refresh loop, the counterpart of
        // the work done on Loaded.
        Unloaded += (_, _) => { Cancel(); DetachRefresh(); };
    }

    private View Build()
    {
        var headerLeft = new Grid { ColumnSpacing = 5 };
        // Exactly ten auto-sized columns are created, matching the indices 0 to 9 used by the Add
        // calls below.
        for (var i = 0; i < 10; i++) headerLeft.ColumnDefinitions.Add(new(GridLength.Auto));
        headerLeft.Add(all, 0, 0); headerLeft.Add(mine, 1, 0); headerLeft.Add(weekMode, 2, 0); headerLeft.Add(monthMode, 3, 0); headerLeft.Add(yearMode, 4, 0);
        var previous = Button("‹", "ShiftPlanning_Previous"); var today = Button("Heute", "ShiftPlanning_Today"); var next = Button("›", "ShiftPlanning_Next");
        headerLeft.Add(previous, 5, 0); headerLeft.Add(today, 6, 0); headerLeft.Add(next, 7, 0); headerLeft.Add(range, 8, 0); headerLeft.Add(add, 9, 0);
        var title = new Label { Text = "Schichtplan", FontSize = 22, FontAttributes = FontAttributes.Bold, VerticalTextAlignment = TextAlignment.Center };
        title.SetDynamicResource(Label.TextColorProperty, "TxtPrimary");
        var header = new Grid { Padding = new Thickness(14, 7), ColumnSpacing = 10 };
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        // The fixed 196 column matches the calendar picker's WidthRequest.
        header.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(196)));
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        header.Add(title, 0, 0);
        header.Add(calendars, 1, 0);
        // The header controls sit in a horizontal ScrollView, so they can scroll sideways on
        // narrow windows instead of being clipped.
        header.Add(new ScrollView { Orientation = ScrollOrientation.Horizontal, HorizontalScrollBarVisibility = ScrollBarVisibility.Never, Content = headerLeft, VerticalOptions = LayoutOptions.Center }, 2, 0);
        var plannerBorder = new Border { Padding = 8, Content = planner, StrokeThickness = 1 };
        plannerBorder.SetDynamicResource(BackgroundColorProperty, "FullscreenSurfaceBackground");
        plannerBorder.SetDynamicResource(Border.StrokeProperty, "FullscreenSurfaceBorder");
        // The rail scrolls vertically inside a border that may shrink to zero but never grows past
        // 380.
        var railBorder = new Border { Content = new ScrollView { Content = rail }, StrokeThickness = 1, MinimumWidthRequest = 0, MaximumWidthRequest = 380 };
        railBorder.SetDynamicResource(BackgroundColorProperty, "FullscreenSurfaceBackground");
        railBorder.SetDynamicResource(Border.StrokeProperty, "FullscreenSurfaceBorder");
        var body = new Grid { ColumnSpacing = 10, Padding = new Thickness(12, 0, 12, 12) };
        body.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
        // The rail column starts at 340 and is later switched between 280 and 340 by the
        // SizeChanged handler.
        body.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(340)));
        body.Add(plannerBorder, 0, 0);
        body.Add(railBorder, 1, 0);
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        root.SetDynamicResource(BackgroundColorProperty, "FullscreenWindowBackground");
        header.SetDynamicResource(BackgroundColorProperty, "FullscreenSurfaceBackground");
        // Wrapping lets the status label and the tool buttons flow onto extra lines when the
        // window is too narrow for one row.
        var toolRow = new FlexLayout { Wrap = FlexWrap.Wrap };
        toolRow.Children.Add(status); toolRow.Children.Add(retry); toolRow.Children.Add(exchanges); toolRow.Children.Add(integrations); toolRow.Children.Add(ownAvailability); toolRow.Children.Add(internalAvailability); toolRow.Children.Add(absences); toolRow.Children.Add(timeOwn); toolRow.Children.Add(timeAdmin); toolRow.Children.Add(notificationButton);
        // The boolean picks the variant: true opens the user's own time records, false the
        // approval view; the availability buttons use the same pattern.
        timeOwn.Clicked += async (_, _) => await OpenTimeEvidenceAsync(true);
        timeAdmin.Clicked += async (_, _) => await OpenTimeEvidenceAsync(false);
        internalAvailability.Clicked += async (_, _) => await OpenInternalAvailabilityAsync(true, null);
        absences.Clicked += async (_, _) => await OpenInternalAvailabilityAsync(false, null);
        integrations.Clicked += async (_, _) => await OpenIntegrationAsync();
        ownAvailability.Clicked += async (_, _) =>
        {
            // Permission and disposal are checked before the request, and both are checked again
            // after it, since either can change while awaiting.
            if (disposed || !access.CanAccess("firedb.shiftplanning.own.read")) return;
            var accessGeneration = integrationAccessGeneration;
            try
            {
                // The call passes an empty id array and true, and the handler shows only the first
                // returned entry's Hint, or a fixed message when the list is empty.
                var ownStatuses = await api.GetAvailabilityAsync(Array.Empty<Guid>(), true, cts?.Token ?? default);
                if (!disposed && accessGeneration == integrationAccessGeneration && access.CanAccess("firedb.shiftplanning.own.read")) await Alert("Externer Zusatzstatus", ownStatuses.Count == 0 ? "Keine aktive externe Quelle mit Mapping vorhanden. FireDB bleibt die führende Datenquelle." : ownStatuses[0].Hint);
            }
            catch (OperationCanceledException) { }
            catch { if (!disposed) await Alert("Externer Zusatzstatus", "Der optionale Status konnte nicht geladen werden."); }
        };
        // This button always opens the exchange dialog in "replacement" mode with no preselected
        // occurrence.
        exchanges.Clicked += async (_, _) => await OpenExchangeAsync(null, "replacement", null, null);
        toolRow.SetDynamicResource(BackgroundColorProperty, "FullscreenSurfaceBackground");
        root.Add(header, 0, 0); root.Add(toolRow, 0, 1); root.Add(body, 0, 2);
        // The chrome wrapper receives the staffing-catalog and shift-type openers as callbacks,
        // with null for the other three slots.
        var chrome = ShiftPlanningChrome.Wrap(root, ShiftPlanningChrome.Section.Main, new(null, OpenStaffingCatalogAsync, OpenShiftTypesAsync, null, null));
        // The rail narrows below 1300 units of width: at Width 1280 it becomes 280, at 1400 it
        // stays 340.
        SizeChanged += (_, _) => body.ColumnDefinitions[1].Width = Width < 1300 ? 280 : 340;
        // Move shifts the anchor by one period in the given direction before LoadAsync reloads for
        // the new range.
        previous.Clicked += async (_, _) => { Move(-1); await LoadAsync(); };
        // Heute resets the anchor to the current local time and keeps the current mode.
        today.Clicked += async (_, _) => { anchor = DateTimeOffset.Now; await LoadAsync(); };
        next.Clicked += async (_, _) => { Move(1); await LoadAsync(); };
        return chrome;
    }

    private View BuildNavigation()
    {
        // Logo, entry list and footer go into three rows, with only the middle star row scrolling.
        var logo = new Image { Source = "fire_db_blank.png", HeightRequest = 54, WidthRequest = 132, Aspect = Aspect.AspectFit, HorizontalOptions = LayoutOptions.Start };
        var items = new VerticalStackLayout { Spacing = 3, Margin = new Thickness(0, 18, 0, 0) };
        // These seven entries are rendered unselected; only the Schichtplan entry added next is
        // highlighted.
        foreach (var value in new[] { "⌂  Dashboard", "◉  Einsatz", "♙  Mitglieder", "▣  Fahrzeuge", "◈  Ausrüstung", "♜  Atemschutz", "▤  Dokumente" })
            items.Add(NavigationLabel(value, false));
        items.Add(NavigationLabel("▦  Schichtplan", true));
        items.Add(NavigationLabel("⚙  Einstellungen", false));
        var footer = new VerticalStackLayout { Spacing = 2 };
        footer.Children.Add(NavigationLabel("FireDB", false));
        // The footer labels are fixed text and do not reflect any actual connection state.
        footer.Children.Add(NavigationLabel("● Verbunden", false));
        var layout = new Grid { Padding = new Thickness(12, 15) };
        layout.RowDefinitions.Add(new(GridLength.Auto));
        layout.RowDefinitions.Add(new(GridLength.Star));
        layout.RowDefinitions.Add(new(GridLength.Auto));
        layout.SetDynamicResource(BackgroundColorProperty, "FullscreenNavigationBackground");
        layout.Add(logo, 0, 0);
        layout.Add(new ScrollView { Content = items }, 0, 1);
        layout.Add(footer, 0, 2);
        return layout;
    }

    /// <summary>
    /// Unselected entries are returned as a bare label, while the selected one is wrapped in a
    /// borderless Border whose background comes from the TagesleuchtRot resource.
    /// </summary>
    private static View NavigationLabel(string value, bool selected)
    {
        var label = new Label { Text = value, FontSize = 12, Padding = new Thickness(10, 9), VerticalTextAlignment = TextAlignment.Center };
        label.SetDynamicResource(Label.TextColorProperty, "FullscreenNavigationForeground");
        if (!selected) return label;
        var border = new Border { Content = label, StrokeThickness = 0, Padding = 0 };
        border.SetDynamicResource(BackgroundColorProperty, "TagesleuchtRot");
        return border;
    }
}
