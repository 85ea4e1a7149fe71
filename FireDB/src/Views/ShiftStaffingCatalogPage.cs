using FireDB.Client.Api;
using FireDB.Services;
using FireDB.Services.ShiftPlanning;
using FireDB.Shared.DTOs.Fahrzeug;
using FireDB.Shared.ShiftPlanning;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Graphics;

namespace FireDB.Views;

/// <summary>
/// Editierbare Darstellung der Besetzungsverwaltung. Positionen und
/// Fahrzeugprofile werden global gepflegt; Fahrzeugliste und Fahrzeugbilder
/// kommen aus dem bestehenden Fahrzeug-API.
/// </summary>
public sealed class ShiftStaffingCatalogPage : ContentPage
{
    private enum PositionFilter { All, Active, Inactive }
    private enum EditKind { None, Position, Profile }
    private sealed class PositionDraft
    {
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string SortOrder { get; set; } = "0";
        public bool Active { get; set; } = true;
    }
    private sealed class RequirementDraft
    {
        public Guid PositionId { get; init; }
        public string Count { get; set; } = "1";
        public string SortOrder { get; set; } = "0";
        public bool InstructionRequired { get; set; }
    }
    private sealed class ProfileDraft
    {
        public Guid? VehicleId { get; set; }
        public string Name { get; set; } = "";
        public bool Active { get; set; } = true;
        public List<RequirementDraft> Requirements { get; set; } = [];
    }
    private sealed record QualificationChoice(string Name, Guid? QualificationId, Guid? FunctionId, string? Capability);

    private readonly IShiftPlanningApiClient api; private readonly IAccessContextService access;
    private readonly FahrzeugApiClient vehiclesApi;
    private readonly CancellationTokenSource lifetime = new();
    private readonly Dictionary<Guid, byte[]?> imageCache = [];
    private readonly List<CancellationTokenSource> imageRequests = [];
    private IReadOnlyList<ShiftPositionSummary> positions = [];
    private IReadOnlyList<ShiftVehicleProfileSummary> profiles = [];
    private List<FahrzeugSummaryDto> vehicles = [];
    private ShiftPositionSummary? selectedPosition; private ShiftVehicleProfileSummary? selectedProfile;
    private PositionDraft positionDraft = new(); private ProfileDraft profileDraft = new();
    private PositionFilter positionFilter = PositionFilter.All; private string positionSearch = "";
    private bool creatingPosition; private bool creatingProfile; private bool loaded; private bool closing; private bool accessRevoked; private bool busy;
    private bool keyboardInstalled; private bool editingQualifications;
    private bool positionDirty; private bool profileDirty;
    private bool dirty => positionDirty || profileDirty;
    private int renderGeneration; private int layoutBucket = -1;
    private Grid? stickyBar; private Label? stickyStatus; private Button? stickySave;
    private Func<Task>? savePositionAction;
    private Func<Task>? saveProfileAction;

    public ShiftStaffingCatalogPage(IShiftPlanningApiClient api, IAccessContextService access, FahrzeugApiClient vehiclesApi)
    {
        this.api = api; this.access = access; this.vehiclesApi = vehiclesApi;
        Title = "Positionen und Fahrzeugprofile";
        SetDynamicResource(BackgroundColorProperty, "ShiftCatalogWorkspace");
        access.Changed += AccessChanged;
        // Loaded can fire again after a modal returns; the flag keeps data from reloading over
        // drafts.
        Loaded += async (_, _) => { if (!loaded) await LoadInitialAsync(); };
        // Re-render only when the bucket changes, not on every pixel of resizing. Before the first
        // load nothing is rendered, so the bucket is left alone.
        SizeChanged += (_, _) => { var c = CurrentLayoutBucket(); if (loaded && c != layoutBucket) { layoutBucket = c; if (!editingQualifications) RenderWorkspace(); } };
        ShowLoading();
    }

    // ---------- Chrome & Layout ----------
    private static void Dynamic(Element target, BindableProperty property, string key) => target.SetDynamicResource(property, key);
    private static Label TextLabel(string text, double size = 13, bool strong = false, string color = "ShiftCatalogText")
    { var l = new Label { Text = text, FontSize = size, FontAttributes = strong ? FontAttributes.Bold : FontAttributes.None, VerticalTextAlignment = TextAlignment.Center }; Dynamic(l, Label.TextColorProperty, color); return l; }
    private static void Describe(BindableObject element, string description) => SemanticProperties.SetDescription(element, description);
    private Button Action(string text, string id, Func<Task> action, string tone = "secondary", double minimumWidth = 0)
    {
        var b = new Button { Text = text, AutomationId = id, HeightRequest = 40, MinimumHeightRequest = 40, MinimumWidthRequest = minimumWidth, Padding = new Thickness(14, 6), CornerRadius = 8, BorderWidth = 1, FontSize = 13, FontAttributes = FontAttributes.Bold };
        if (tone == "primary") { Dynamic(b, BackgroundColorProperty, "ShiftCatalogPrimary"); Dynamic(b, Button.TextColorProperty, "White"); Dynamic(b, Button.BorderColorProperty, "ShiftCatalogPrimary"); }
        else if (tone == "danger") { Dynamic(b, BackgroundColorProperty, "ShiftCatalogSelection"); Dynamic(b, Button.TextColorProperty, "ShiftCatalogPrimary"); Dynamic(b, Button.BorderColorProperty, "ShiftCatalogPrimary"); }
        else { Dynamic(b, BackgroundColorProperty, "ShiftCatalogCard"); Dynamic(b, Button.TextColorProperty, "ShiftCatalogText"); Dynamic(b, Button.BorderColorProperty, "ShiftCatalogBorder"); }
        Describe(b, text);
        b.Clicked += async (_, _) => await Run(action);
        return b;
    }
    private Entry Field(VerticalStackLayout form, string label, string id, string value, Action<string> update, bool numeric = false)
    {
        form.Add(TextLabel(label, 12, true)); var e = new Entry { Text = value, AutomationId = id, Keyboard = numeric ? Keyboard.Numeric : Keyboard.Default, HeightRequest = 40, MinimumHeightRequest = 40, ClearButtonVisibility = numeric ? ClearButtonVisibility.Never : ClearButtonVisibility.WhileEditing };
        Dynamic(e, BackgroundColorProperty, "ShiftCatalogInput"); Dynamic(e, Entry.TextColorProperty, "ShiftCatalogText");
        Describe(e, label);
        e.TextChanged += (_, args) => { update(args.NewTextValue ?? ""); MarkDirty(id.StartsWith("StaffingCatalog_Profile", StringComparison.Ordinal) ? EditKind.Profile : EditKind.Position); }; form.Add(e); return e;
    }
    private Editor DescriptionField(VerticalStackLayout form, string label, string id, string value, Action<string> update)
    { form.Add(TextLabel(label, 12, true)); var e = new Editor { Text = value, AutomationId = id, MinimumHeightRequest = 82, AutoSize = EditorAutoSizeOption.TextChanges }; Dynamic(e, BackgroundColorProperty, "ShiftCatalogInput"); Dynamic(e, Editor.TextColorProperty, "ShiftCatalogText"); Describe(e, label); e.TextChanged += (_, args) => { update(args.NewTextValue ?? ""); MarkDirty(EditKind.Position); }; form.Add(e); return e; }
    private Switch Active(VerticalStackLayout form, bool active, string id, EditKind kind, Action<bool> update)
    { var sw = new Switch { IsToggled = active, AutomationId = id }; Dynamic(sw, Switch.OnColorProperty, "ShiftCatalogPrimary"); Describe(sw, active ? "Status aktiv" : "Status inaktiv"); var status = TextLabel(active ? "Aktiv" : "Inaktiv", 13, true); sw.Toggled += (_, args) => { update(args.Value); status.Text = args.Value ? "Aktiv" : "Inaktiv"; Describe(sw, args.Value ? "Status aktiv" : "Status inaktiv"); MarkDirty(kind); }; form.Add(TextLabel("Status", 12, true)); form.Add(new HorizontalStackLayout { Spacing = 10, Children = { sw, status } }); return sw; }
    private Border Card(View content, bool selected = false, Thickness? padding = null)
    { var card = new Border { Padding = padding ?? new Thickness(16), StrokeThickness = selected ? 2 : 1, StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 11 }, Content = content }; Dynamic(card, BackgroundColorProperty, selected ? "ShiftCatalogSelection" : "ShiftCatalogCard"); Dynamic(card, Border.StrokeProperty, selected ? "ShiftCatalogPrimaryBrush" : "ShiftCatalogBorderBrush"); return card; }
    private Label Badge(string text, bool active) { var l = TextLabel(text, 11, true, active ? "ShiftCatalogSuccess" : "ShiftCatalogTextSecondary"); l.Padding = new Thickness(9, 4); Dynamic(l, BackgroundColorProperty, active ? "ShiftCatalogSuccessSurface" : "ShiftCatalogMutedSurface"); return l; }
    private Border Info(string text) { var frame = new Border { Content = TextLabel("ⓘ  " + text, 12, false, "ShiftCatalogInfo"), Padding = 12, StrokeThickness = 1, StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 } }; Dynamic(frame, BackgroundColorProperty, "ShiftCatalogInfoSurface"); Dynamic(frame, Border.StrokeProperty, "ShiftCatalogBorderBrush"); return frame; }

    /// <summary>
    /// Width 0 means the page is not measured yet; it is treated as wide (bucket 2). Otherwise 174
    /// is subtracted before comparing, e.g. width 1150 gives 976, which is bucket 1; width 1000
    /// gives 826, which is bucket 0.
    /// </summary>
    private int CurrentLayoutBucket() { var compact = Width > 0 ? Width - 174 : 1220; return compact >= 1220 ? 2 : compact >= 930 ? 1 : 0; }
    private void ShowLoading()
    {
        Content = WrapChrome(new Grid { Padding = new Thickness(24), Children = { new VerticalStackLayout { Spacing = 12, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center, Children = { new ActivityIndicator { IsRunning = true, AutomationId = "StaffingCatalog_Loading" }, TextLabel("Positionen und Fahrzeugprofile werden geladen …", 14, true) } } } }, true, Close);
    }
    private void ShowError(string message)
    {
        Content = WrapChrome(new Grid { Padding = new Thickness(24), Children = { Card(new VerticalStackLayout { Spacing = 12, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center, Children = { TextLabel("Die Besetzungsverwaltung konnte nicht geladen werden.", 18, true), TextLabel(message, 13, false, "ShiftCatalogTextSecondary"), Action("Erneut versuchen", "StaffingCatalog_Retry", () => { busy = false; return LoadInitialAsync(); }, "primary", 148) } }) } }, true, Close);
    }

    private async Task LoadInitialAsync()
    {
        // busy also guards the initial load, so Run and the retry button cannot start it twice.
        // The retry button clears busy first because the error screen is reached with it still set
        // during the catch.
        if (busy || lifetime.IsCancellationRequested) return; busy = true;
        // loaded is set only after the data arrives, so RenderWorkspace and the size handler do
        // nothing while the loading or error view is showing.
        try { ShowLoading(); await ReloadDataAsync(); loaded = true; layoutBucket = CurrentLayoutBucket(); RenderWorkspace(); }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { /* geschlossen */ }
        catch (Exception error) { ShowError(Friendly(error)); }
        finally { busy = false; }
    }
    private async Task ReloadDataAsync()
    {
        var positionTask = api.GetPositionsAsync(lifetime.Token);
        var profileTask = api.GetVehicleProfilesAsync(lifetime.Token);
        var vehicleTask = vehiclesApi.GetFahrzeugeAsync(lifetime.Token);
        // The three requests run in parallel. If any one fails, the awaited exception propagates
        // and none of the fields below are assigned, so the old lists stay in place.
        await Task.WhenAll(positionTask, profileTask, vehicleTask);
        // WhenAll may complete just as the page closes; checking here keeps a closed page from
        // writing state.
        lifetime.Token.ThrowIfCancellationRequested();
        positions = (await positionTask).OrderBy(x => x.SortOrder).ThenBy(x => x.DisplayName).ToArray();
        profiles = (await profileTask).OrderBy(x => x.Name).ToArray();
        // Vehicles without a parseable Guid are dropped here, because profiles, the picker and the
        // image cache all key by Guid.
        vehicles = (await vehicleTask).Where(v => Guid.TryParse(v.FahrzeugId, out _)).OrderBy(v => v.Kennung).ToList();
        // Keep the previous selection by id across reloads. If it was deleted on the server, fall
        // back to the first entry, or null when the list is empty.
        selectedPosition = selectedPosition is null ? positions.FirstOrDefault() : positions.FirstOrDefault(x => x.PositionId == selectedPosition.PositionId) ?? positions.FirstOrDefault();
        selectedProfile = selectedProfile is null ? profiles.FirstOrDefault() : profiles.FirstOrDefault(x => x.ProfileId == selectedProfile.ProfileId) ?? profiles.FirstOrDefault();
        // An empty list opens the editor directly in create mode, because there is nothing to
        // select.
        creatingPosition = positions.Count == 0; creatingProfile = profiles.Count == 0;
        // Reloading rebuilds both drafts from server state, so every unsaved edit is dropped.
        // Callers must ask first.
        ResetPositionDraft(); ResetProfileDraft(); positionDirty = false; profileDirty = false;
    }
    /// <summary>
    /// Single entry point for every button action. It refuses while another action runs, after the
    /// manage right is lost, or after closing. It also disables the whole page so no second click
    /// can overlap.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        if (busy || !access.CanAccess("firedb.shiftplanning.manage") || lifetime.IsCancellationRequested) return;
        busy = true; IsEnabled = false; UpdateSticky();
        try
        {
            // The nested try lets the outer finally run after the alert dialogs too, so busy and
            // IsEnabled are only restored once the user answers.
            try { await action(); }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { /* geschlossen */ }
            catch (ShiftPlanningApiException error) when (error.StatusCode == System.Net.HttpStatusCode.Conflict && error.ReasonCode != "shiftplanning_integrity_conflict")
            {
                if (await DisplayAlert("Zwischenzeitliche Änderung", "Der Serverstand wurde inzwischen geändert. Ihr Entwurf bleibt erhalten. Möchten Sie den aktuellen Stand neu laden?", "Neu laden", "Weiter bearbeiten")) await ReloadAndRenderAsync();
            }
            catch (Exception error) { await DisplayAlert("Besetzungsverwaltung", Friendly(error), "OK"); }
        }
        finally { busy = false; IsEnabled = access.CanAccess("firedb.shiftplanning.manage"); UpdateSticky(); }
    }
    /// <summary>
    /// Only ShiftPlanningApiException carries a reason code. Every other exception, including HTTP
    /// and deserialisation failures, is reported as a connection problem.
    /// </summary>
    private static string Friendly(Exception error) => error is ShiftPlanningApiException domain ? domain.ReasonCode switch
    {
        "shiftplanning_integrity_conflict" => "Der Eintrag wird bereits verwendet und kann deshalb nicht gelöscht werden.",
        "shiftplanning_version_required" => "Der aktuelle Versionsstand fehlt. Laden Sie die Seite neu und versuchen Sie es erneut.",
        "shiftplanning_not_found" => "Der Eintrag ist nicht mehr verfügbar oder für Sie nicht sichtbar.",
        _ => "Der Vorgang konnte nicht abgeschlossen werden. Bitte prüfen Sie die Eingaben und versuchen Sie es erneut."
    } : "Die Verbindung konnte nicht hergestellt werden. Bitte prüfen Sie die Verbindung und versuchen Sie es erneut.";
    private async Task ReloadAndRenderAsync() { await ReloadDataAsync(); RenderWorkspace(); }

    // ---------- Responsive Besetzungsverwaltung ----------
    private void RenderWorkspace()
    {
        if (!loaded || lifetime.IsCancellationRequested) return;
        // Each render gets a new generation and cancels earlier image loads, so late results
        // cannot write into controls that are no longer shown. The save delegates are cleared so
        // that only the editors built below register them again.
        editingQualifications = false; CancelImageRequests(); renderGeneration++; savePositionAction = null; saveProfileAction = null; var compact = layoutBucket == 0;
        var content = new VerticalStackLayout { Spacing = 24, Padding = compact ? new Thickness(16) : new Thickness(24) };
        var back = Action("←  Kalender", "StaffingCatalog_BackToCalendar", Close, minimumWidth: 0);
        Describe(back, "Zurück zur Kalenderseite des Schichtplans");
        content.Add(new HorizontalStackLayout { Spacing = 12, VerticalOptions = LayoutOptions.Center, Children = { back, TextLabel("Schichtplan   /   Verwaltung", 12, false, "ShiftCatalogTextSecondary") } });
        var header = new Grid { ColumnDefinitions = compact ? new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star)) : new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto)), RowDefinitions = compact ? new RowDefinitionCollection(new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto)) : new RowDefinitionCollection(new RowDefinition(GridLength.Auto)), ColumnSpacing = 16, RowSpacing = 12 };
        header.Add(new VerticalStackLayout { Spacing = 3, Children = { TextLabel("Positionen und Fahrzeugprofile", 26, true), TextLabel("Globale Funktionen definieren und wiederverwendbare Fahrzeugbesetzungen konfigurieren.", 14, false, "ShiftCatalogTextSecondary") } }, 0, 0);
        // null! combined with create=true means no position is selected. SwitchPositionAsync
        // ignores the selection while creatingPosition is set.
        var createPosition = Action("＋  Neue Position", "StaffingCatalog_CreatePosition", () => SwitchPositionAsync(null!, true), "primary", 148);
        if (compact) header.Add(createPosition, 0, 1); else header.Add(createPosition, 1, 0);
        content.Add(header);
        var columns = compact ? new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star)) : new ColumnDefinitionCollection(new ColumnDefinition(new GridLength(0.41, GridUnitType.Star)), new ColumnDefinition(new GridLength(0.59, GridUnitType.Star)));
        var rows = compact ? new RowDefinitionCollection(new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto)) : new RowDefinitionCollection(new RowDefinition(GridLength.Auto));
        var tableAndEditor = new Grid { ColumnDefinitions = columns, RowDefinitions = rows, ColumnSpacing = 24, RowSpacing = 24 };
        tableAndEditor.Add(PositionList(), 0, 0);
        if (compact) tableAndEditor.Add(PositionEditor(), 0, 1); else tableAndEditor.Add(PositionEditor(), 1, 0);
        content.Add(tableAndEditor);
        var vehicleHeader = new Grid { ColumnDefinitions = compact ? new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star)) : new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto)), RowDefinitions = compact ? new RowDefinitionCollection(new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto)) : new RowDefinitionCollection(new RowDefinition(GridLength.Auto)), RowSpacing = 10 };
        vehicleHeader.Add(TextLabel("Fahrzeugprofile", 21, true), 0, 0);
        var createProfile = Action("＋  Neues Fahrzeugprofil", "StaffingCatalog_CreateProfile", () => SwitchProfileAsync(null!, true), "primary", 180);
        if (compact) vehicleHeader.Add(createProfile, 0, 1); else vehicleHeader.Add(createProfile, 1, 0);
        content.Add(vehicleHeader);
        content.Add(ProfileCards());
        content.Add(ProfileEditor());
        // The sticky bar only covers the profile draft. UpdateSticky shows it based on
        // profileDirty alone.
        stickyStatus = TextLabel("●  Ungespeicherte Änderungen", 13, true, "ShiftCatalogWarning");
        stickySave = Action("Fahrzeugprofil speichern", "StaffingCatalog_StickySaveProfile", SaveProfileAsync, "primary", 188);
        stickyBar = new Grid { Padding = compact ? new Thickness(16, 10) : new Thickness(24, 10), ColumnSpacing = 12, RowSpacing = 8, ColumnDefinitions = compact ? new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star)) : new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto)), RowDefinitions = compact ? new RowDefinitionCollection(new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto)) : new RowDefinitionCollection(new RowDefinition(GridLength.Auto)) };
        Dynamic(stickyBar, BackgroundColorProperty, "ShiftCatalogCard");
        stickyBar.Add(stickyStatus, 0, 0);
        var discardProfile = Action("Abbrechen", "StaffingCatalog_StickyDiscardProfile", DiscardProfileAsync, "secondary", 120);
        if (compact) { stickyBar.Add(new HorizontalStackLayout { Spacing = 8, HorizontalOptions = LayoutOptions.End, Children = { discardProfile, stickySave } }, 0, 1); }
        else { stickyBar.Add(discardProfile, 1, 0); stickyBar.Add(stickySave, 2, 0); }
        var host = new Grid { RowDefinitions = { new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) } };
        Dynamic(host, BackgroundColorProperty, "ShiftCatalogWorkspace");
        host.Add(new ScrollView { Content = content, HorizontalScrollBarVisibility = ScrollBarVisibility.Never, VerticalScrollBarVisibility = ScrollBarVisibility.Default }, 0, 0);
        host.Add(stickyBar, 0, 1);
        Content = WrapChrome(host, true, Close);

        // The sticky bar is rebuilt on every render, so its visibility and state have to be
        // reapplied here.
        UpdateSticky();
    }
private View PositionList()
    {
        var held = new VerticalStackLayout { Spacing = 12 };
        var header = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
        header.Add(TextLabel("Globale Positionen", 18, true), 0, 0); header.Add(Badge($"{positions.Count} Positionen", true), 1, 0);
        held.Add(header);
        var search = new SearchBar { Placeholder = "Position suchen …", Text = positionSearch, AutomationId = "StaffingCatalog_Search", HeightRequest = 40, MinimumHeightRequest = 40 };
        Dynamic(search, BackgroundColorProperty, "ShiftCatalogInput"); Describe(search, "Globale Positionen durchsuchen");
        var rowsHost = new VerticalStackLayout { Spacing = 4 };
        // Typing only rebuilds the row list, not the whole workspace. This keeps the SearchBar,
        // and with it focus and the caret, alive.
        search.TextChanged += (_, args) => { positionSearch = args.NewTextValue ?? ""; RenderPositionRows(rowsHost); };
        held.Add(search);
        var filters = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) } };
        filters.Add(FilterButton("Alle", PositionFilter.All), 0, 0); filters.Add(FilterButton("Aktiv", PositionFilter.Active), 1, 0); filters.Add(FilterButton("Inaktiv", PositionFilter.Inactive), 2, 0);
        held.Add(filters);
        held.Add(rowsHost);
        RenderPositionRows(rowsHost);
        held.Add(Action("＋  Position hinzufügen", "StaffingCatalog_AddPosition", () => SwitchPositionAsync(null!, true), "secondary"));
        return Card(held);
    }
    private Button FilterButton(string text, PositionFilter filter)
    {
        var active = positionFilter == filter;
        var button = new Button { Text = text, AutomationId = $"StaffingCatalog_Filter_{filter}", HeightRequest = 40, MinimumHeightRequest = 40, CornerRadius = 6, BorderWidth = 1, FontSize = 12, FontAttributes = active ? FontAttributes.Bold : FontAttributes.None };
        Dynamic(button, BackgroundColorProperty, active ? "ShiftCatalogPrimary" : "ShiftCatalogCard");
        Dynamic(button, Button.TextColorProperty, active ? "White" : "ShiftCatalogText");
        Dynamic(button, Button.BorderColorProperty, active ? "ShiftCatalogPrimary" : "ShiftCatalogBorder");
        Describe(button, "Positionen filtern: " + text);
        // Filters re-render everything because the button styles depend on positionFilter. The
        // search text survives because it lives in positionSearch.
        button.Clicked += (_, _) => { positionFilter = filter; RenderWorkspace(); }; return button;
    }
    private void RenderPositionRows(VerticalStackLayout host)
    {
        host.Clear();
        // Filter and search are combined with AND. Search is case-insensitive in the current
        // culture over name, code and optional description; whitespace-only search matches all.
        var visible = positions.Where(p => (positionFilter == PositionFilter.All || (positionFilter == PositionFilter.Active && p.IsActive) || (positionFilter == PositionFilter.Inactive && !p.IsActive)) && (string.IsNullOrWhiteSpace(positionSearch) || p.DisplayName.Contains(positionSearch, StringComparison.CurrentCultureIgnoreCase) || p.Code.Contains(positionSearch, StringComparison.CurrentCultureIgnoreCase) || (p.Description?.Contains(positionSearch, StringComparison.CurrentCultureIgnoreCase) ?? false))).OrderBy(p => p.SortOrder).ThenBy(p => p.DisplayName).ToArray();
        if (visible.Length == 0) host.Add(TextLabel(positions.Count == 0 ? "Noch keine globalen Positionen angelegt." : "Keine Position entspricht Suche und Filter.", 13, false, "ShiftCatalogTextSecondary"));
        foreach (var position in visible)
        {
            // In create mode no row is highlighted, even though selectedPosition still holds the
            // previous entry.
            var selected = selectedPosition?.PositionId == position.PositionId && !creatingPosition;
            var left = new BoxView { IsVisible = selected }; Dynamic(left, BoxView.ColorProperty, "ShiftCatalogPrimary");
            var row = new Grid { MinimumHeightRequest = 62, ColumnDefinitions = { new ColumnDefinition(new GridLength(4)), new ColumnDefinition(new GridLength(42)), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(new GridLength(26)) } };
            row.Add(left, 0, 0); row.Add(TextLabel("♟", 23), 1, 0);
            row.Add(new VerticalStackLayout { Spacing = 1, VerticalOptions = LayoutOptions.Center, Children = { TextLabel(position.DisplayName, 13, true), TextLabel(string.IsNullOrWhiteSpace(position.Description) ? position.Code : position.Description, 11, false, "ShiftCatalogTextSecondary") } }, 2, 0);
            row.Add(Badge(position.IsActive ? "●  Aktiv" : "○  Inaktiv", position.IsActive), 3, 0); row.Add(TextLabel("›", 22, false, "ShiftCatalogTextSecondary"), 4, 0);
            var surface = new Border { Content = row, Padding = new Thickness(8, 0), StrokeThickness = 1, StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 } };
            Dynamic(surface, BackgroundColorProperty, selected ? "ShiftCatalogSelection" : "ShiftCatalogCard"); Dynamic(surface, Border.StrokeProperty, "ShiftCatalogBorderBrush");
            var button = new Button { AutomationId = $"StaffingCatalog_Position_{position.PositionId}", BackgroundColor = Colors.Transparent, BorderWidth = 0 };
            Describe(button, position.DisplayName + ", " + (position.IsActive ? "aktiv" : "inaktiv") + ", zur Bearbeitung öffnen");
            button.Clicked += async (_, _) => await SwitchPositionAsync(position, false);
            // A transparent button laid over the row surface makes the whole row clickable while
            // the visual content stays plain.
            var cell = new Grid { Children = { surface, button } }; host.Add(cell);
        }
    }
    private View PositionEditor()
    {
        var form = new VerticalStackLayout { Spacing = 10 }; form.Add(TextLabel(creatingPosition ? "Neue Position" : "Position bearbeiten", 18, true)); Field(form, "Bezeichnung *", "StaffingCatalog_Name", positionDraft.Name, value => positionDraft.Name = value); DescriptionField(form, "Beschreibung", "StaffingCatalog_Description", positionDraft.Description, value => positionDraft.Description = value); Field(form, "Technischer Code *", "StaffingCatalog_Code", positionDraft.Code, value => positionDraft.Code = value); Field(form, "Sortierreihenfolge", "StaffingCatalog_Order", positionDraft.SortOrder, value => positionDraft.SortOrder = value, true); Active(form, positionDraft.Active, "StaffingCatalog_PositionActive", EditKind.Position, value => positionDraft.Active = value); form.Add(TextLabel("Positionen stehen global für Fahrzeugprofile und Schichten zur Verfügung.", 12, false, "ShiftCatalogTextSecondary")); form.Add(Info("Die Qualifikations- und Einweisungsanforderungen werden separat gepflegt."));
        var actions = new FlexLayout { Direction = FlexDirection.Column, Wrap = FlexWrap.Wrap, JustifyContent = FlexJustify.SpaceBetween, AlignItems = FlexAlignItems.Start };
        if (selectedPosition is not null && !creatingPosition) { actions.Add(Action("Qualifikationen", "StaffingCatalog_Qualifications", EditQualificationsAsync)); actions.Add(Action("Position löschen", "StaffingCatalog_DeletePosition", DeletePositionAsync, "danger")); }
        // The keyboard save uses savePositionAction. The qualification view sets it to its own
        // SaveAll.
        actions.Add(Action("Verwerfen", "StaffingCatalog_DiscardPosition", DiscardPositionAsync)); savePositionAction = SavePositionAsync; actions.Add(Action("Änderungen speichern", "StaffingCatalog_SavePosition", SavePositionAsync, "primary", 168));
        form.Add(actions);
        return Card(form);
    }
    private async Task EditQualificationsAsync()
    {
        if (selectedPosition is null) return;
        // The qualification view replaces the workspace, so an unsaved position draft would be
        // lost without asking. The flag is then reset for the requirement draft.
        if (positionDirty && !await DisplayAlert("Ungespeicherte Position", "Änderungen verwerfen und Anforderungen öffnen?", "Öffnen", "Weiter bearbeiten")) return;
        positionDirty = false;
        await EditQualifications(selectedPosition);
    }
    private async Task EditQualifications(ShiftPositionSummary position)
    {
        // The two requests are sequential. The returned Version is kept in state and is sent with
        // the save, for optimistic concurrency.
        var state = await api.GetQualificationRequirementsAsync(position.PositionId, lifetime.Token);
        var catalog = await api.GetQualificationCatalogAsync(lifetime.Token);
        lifetime.Token.ThrowIfCancellationRequested();
        // One flat list covers three kinds. Each choice sets exactly one of qualification id,
        // function id or capability code; the picker matches rows on all three.
        var choices = catalog.Qualifications.Select(q => new QualificationChoice("Qualifikation: " + q.DisplayName, q.Id, null, null))
            .Concat(catalog.Functions.Select(f => new QualificationChoice("Funktion: " + f.DisplayName, null, f.Id, null)))
            .Concat(catalog.Capabilities.Select(c => new QualificationChoice("Fähigkeit: " + c.DisplayName, null, null, c.Code))).ToList();
        // All edits go into this local copy. Nothing reaches the server until SaveAll runs.
        var draft = state.Requirements.ToList();
        // Rebuild recreates the whole view from draft after each structural change, such as
        // removing or adding a row. Plain edits to pickers and switches update draft in place
        // without rebuilding.
        void Rebuild()
        {
            var page = new VerticalStackLayout();
            page.Add(Action("Zur Übersicht", "Qualification_Back", async () => { if (!await ConfirmDiscardAsync(EditKind.Position)) return; positionDirty = false; RenderWorkspace(); }, minimumWidth: 0));
            page.Add(new Label { Text = $"Anforderungen: {position.DisplayName}", FontSize = 20 });
            page.Add(new Label { Text = "Jede aktive Gruppe ist erforderlich. Innerhalb einer Gruppe genügt eine Alternative. Fehlende Nachweise führen zu einem Hinweis und verhindern keine Zuweisung." });
            // Groups are ordered by their lowest member SortOrder. Numbering follows that order,
            // so it can change after rows are added or removed.
            var groups = draft.GroupBy(r => r.GroupId).OrderBy(g => g.Min(r => r.SortOrder)).ToList();
            int groupNumber = 0;
            foreach (var group in groups)
            {
                page.Add(new Label { Text = $"Erforderliche Gruppe {++groupNumber}", FontAttributes = FontAttributes.Bold });
                foreach (var row in group.OrderBy(r => r.SortOrder))
                {
                    // Each picker gets its own copy of the list, so a stale entry added for one
                    // row does not show up in the others.
                    var local = choices.ToList();
                    var current = local.FindIndex(c => c.QualificationId == row.QualificationId && c.FunctionId == row.FunctionId && c.Capability == row.Capability);
                    // A requirement that points at a catalog entry no longer offered is kept as a
                    // placeholder choice. The picker can then show it without silently changing it
                    // to another entry.
                    if (current < 0) { local.Add(new("Bisheriger, nicht mehr aktiver Katalogeintrag", row.QualificationId, row.FunctionId, row.Capability)); current = local.Count - 1; }
                    var picker = new Picker { Title = "Eine passende Alternative genügt", AutomationId = $"Qualification_Alternative_{row.RequirementId}", ItemsSource = local.Select(c => c.Name).ToList(), SelectedIndex = current, IsEnabled = position.IsActive };
                    SemanticProperties.SetDescription(picker, $"Alternative in Gruppe {groupNumber}");
                    picker.SelectedIndexChanged += (_, _) =>
                    {
                        // SelectedIndex is -1 while the picker has no selection, so there is
                        // nothing to apply.
                        if (picker.SelectedIndex < 0) return;
                        var c = local[picker.SelectedIndex];
                        // Look the row up by RequirementId rather than by captured index, because
                        // removals shift the positions in the list.
                        var i = draft.FindIndex(r => r.RequirementId == row.RequirementId);
                        draft[i] = draft[i] with { QualificationId = c.QualificationId, FunctionId = c.FunctionId, Capability = c.Capability };
                        MarkDirty(EditKind.Position);
                    };
                    page.Add(picker);
                    var active = new Switch { IsToggled = row.IsActive, AutomationId = $"Qualification_Active_{row.RequirementId}", IsEnabled = position.IsActive };
                    SemanticProperties.SetDescription(active, "Alternative aktiv");
                    active.Toggled += (_, _) => { var i = draft.FindIndex(r => r.RequirementId == row.RequirementId); draft[i] = draft[i] with { IsActive = active.IsToggled }; MarkDirty(EditKind.Position); };
                    page.Add(active);
                    page.Add(Action("Alternative entfernen", $"Qualification_Remove_{row.RequirementId}", () => { draft.RemoveAll(r => r.RequirementId == row.RequirementId); MarkDirty(EditKind.Position); Rebuild(); return Task.CompletedTask; }, minimumWidth: 0));
                }
                var gid = group.Key;
                page.Add(Action("Weitere Alternative", $"Qualification_AddAlternative_{gid}", () => AddQualificationAlternative(gid), minimumWidth: 0));
            }
            if (groups.Count == 0) page.Add(new Label { Text = "Keine Qualifikationsanforderung konfiguriert." });
            page.Add(Action("Weitere erforderliche Gruppe", "Qualification_AddGroup", () => AddQualificationAlternative(Guid.NewGuid()), minimumWidth: 0));
            // After saving, state takes the server's answer, so the next save sends the new
            // version.
            async Task SaveAll() { state = await api.PutQualificationRequirementsAsync(position.PositionId, new ShiftQualificationRequirementsWrite(draft), state.Version, lifetime.Token); lifetime.Token.ThrowIfCancellationRequested(); positionDirty = false; RenderWorkspace(); }
            savePositionAction = SaveAll;
            var save = Action("Anforderungen speichern", "Qualification_Save", SaveAll, minimumWidth: 0);
            // For an inactive position the requirements are shown read-only: the pickers,
            // switches, add buttons and this save are all disabled.
            save.IsEnabled = position.IsActive;
            page.Add(save);
            Task AddQualificationAlternative(Guid group)
            {
                if (!position.IsActive || choices.Count == 0) return Task.CompletedTask;
                // A new alternative starts with the first catalog choice. draft.Count as sort
                // order places it after the existing rows, e.g. 3 rows give order 3.
                var first = choices[0]; draft.Add(new ShiftQualificationRequirement(Guid.NewGuid(), group, first.QualificationId, first.FunctionId, first.Capability, draft.Count, true));
                MarkDirty(EditKind.Position); Rebuild(); return Task.CompletedTask;
            }
            Show(page);
        }
        positionDirty = false; editingQualifications = true; Rebuild();
    }
    private async Task DeletePositionAsync()
    {
        if (selectedPosition is null || creatingPosition) return; if (!await DisplayAlert("Position löschen", "„" + selectedPosition.DisplayName + "“ endgültig löschen?", "Löschen", "Abbrechen")) return;
        var deletedId = selectedPosition.PositionId;
        await api.DeletePositionAsync(deletedId, selectedPosition.Version, lifetime.Token); lifetime.Token.ThrowIfCancellationRequested();
        // The list is updated locally instead of reloaded. Selection moves to the first remaining
        // entry, and create mode starts if none remain.
        positions = positions.Where(x => x.PositionId != deletedId).ToArray(); selectedPosition = positions.FirstOrDefault(); creatingPosition = positions.Count == 0; ResetPositionDraft(); positionDirty = false; RenderWorkspace();
    }
    private async Task SavePositionAsync()
    {
        // The sort order must parse as an int that is zero or more. "", "-1" and "1.5" are all
        // rejected before any request is sent.
        if (string.IsNullOrWhiteSpace(positionDraft.Code) || string.IsNullOrWhiteSpace(positionDraft.Name) || !int.TryParse(positionDraft.SortOrder, out var order) || order < 0) { await DisplayAlert("Position", "Bezeichnung, technischer Code und eine nichtnegative Sortierreihenfolge sind erforderlich.", "OK"); return; }
        var write = new ShiftPositionWrite(positionDraft.Code.Trim(), positionDraft.Name.Trim(), string.IsNullOrWhiteSpace(positionDraft.Description) ? null : positionDraft.Description.Trim(), order, positionDraft.Active);
        // A new or unselected position is created; otherwise the update sends the known version,
        // so a stale edit comes back as a conflict.
        var saved = selectedPosition is null || creatingPosition ? await api.CreatePositionAsync(write, lifetime.Token) : await api.UpdatePositionAsync(selectedPosition.PositionId, write, selectedPosition.Version, lifetime.Token);
        // The saved entry replaces any earlier copy by id and the list is sorted again the same
        // way as in ReloadDataAsync.
        lifetime.Token.ThrowIfCancellationRequested(); selectedPosition = saved; creatingPosition = false; positions = positions.Where(x => x.PositionId != selectedPosition.PositionId).Append(selectedPosition).OrderBy(x => x.SortOrder).ThenBy(x => x.DisplayName).ToArray(); positionDirty = false; ResetPositionDraft(); RenderWorkspace();
    }
    private View ProfileCards()
    {
        // The number of card columns follows the layout bucket: 3, 2 or 1.
        var columnCount = layoutBucket == 2 ? 3 : layoutBucket == 1 ? 2 : 1;
        var grid = new Grid { ColumnSpacing = 12, RowSpacing = 12 };
        for (var i = 0; i < columnCount; i++) grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        if (profiles.Count == 0)
        {
            grid.ColumnDefinitions.Clear();
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            grid.Add(Card(new VerticalStackLayout { Spacing = 8, Children = { TextLabel("Noch keine Fahrzeugprofile angelegt.", 14, true), TextLabel("Legen Sie ein Profil an und ordnen Sie anschließend Positionen aus dem globalen Katalog zu.", 12, false, "ShiftCatalogTextSecondary") } }), 0, 0);
            return grid;
        }

        var index = 0;
        foreach (var profile in profiles)
        {
            // A new auto row starts every columnCount cards. For example, 3 columns put card 4
            // (index 3) at column 0, row 1.
            if (index % columnCount == 0) grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var vehicle = Vehicle(profile.VehicleId);
            var selected = selectedProfile?.ProfileId == profile.ProfileId && !creatingProfile;
            var imageHeight = layoutBucket == 0 ? 112 : 138;
            var body = new Grid { ColumnDefinitions = { new ColumnDefinition(new GridLength(imageHeight)), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 12 };
            body.Add(VehicleImage(vehicle, profile.ProfileId), 0, 0);
            // The position count is the sum of the required counts, not the number of requirement
            // rows. For example, counts 2 and 3 show "5 Positionen".
            body.Add(new VerticalStackLayout { Spacing = 4, Children = { TextLabel(profile.Name, 15, true), TextLabel(vehicle?.Kennung ?? "Kein Fahrzeug zugeordnet", 12, false, "ShiftCatalogTextSecondary"), TextLabel($"♟  {profile.Requirements.Sum(x => x.RequiredCount)} Positionen", 11), TextLabel("▣  1 Fahrzeug", 11), Badge(profile.IsActive ? "●  Aktiv" : "○  Inaktiv", profile.IsActive) } }, 1, 0);
            var content = new Grid();
            content.Add(body);
            var card = new Button { AutomationId = $"StaffingCatalog_Profile_{profile.ProfileId}", BackgroundColor = Colors.Transparent, BorderWidth = 0 };
            Describe(card, $"{profile.Name}, {profile.Requirements.Sum(x => x.RequiredCount)} Positionen, {(profile.IsActive ? "aktiv" : "inaktiv")}, zur Bearbeitung öffnen");
            card.Clicked += async (_, _) => await SwitchProfileAsync(profile, false);
            content.Add(card);
            grid.Add(Card(content, selected), index % columnCount, index / columnCount);
            index++;
        }
        return grid;
    }
    private View VehicleImage(FahrzeugSummaryDto? vehicle, Guid profileId)
    {
        var image = new Image { HeightRequest = 86, Aspect = Aspect.AspectFit, IsVisible = false };
        var state = TextLabel(vehicle is null ? "Kein Fahrzeug" : "Bild wird geladen …", 11, false, "ShiftCatalogTextSecondary"); state.HorizontalTextAlignment = TextAlignment.Center; state.VerticalTextAlignment = TextAlignment.Center;
        var host = new Grid { HeightRequest = 92, AutomationId = $"StaffingCatalog_ProfileImage_{profileId}" };
        Describe(host, vehicle is null ? "Profil ohne zugeordnetes Fahrzeug" : "Fahrzeugbild " + vehicle.Kennung);
        host.Add(state);
        host.Add(image);
        // The image loads fire-and-forget, stamped with the current generation, so RenderWorkspace
        // can make the result stale.
        if (vehicle is not null) _ = LoadImageAsync(vehicle, image, state, renderGeneration);
        return host;
    }
    private async Task LoadImageAsync(FahrzeugSummaryDto vehicle, Image image, Label state, int generation)
    {
        if (!Guid.TryParse(vehicle.FahrzeugId, out var vehicleId)) return;
        // A linked source, so closing the page cancels it as well as CancelImageRequests.
        using var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        imageRequests.Add(request);
        try
        {
            if (!imageCache.TryGetValue(vehicleId, out var bytes))
            {
                bytes = await vehiclesApi.GetFahrzeugBildAsync(vehicle, request.Token);
                // An empty response is stored as null, so the vehicle is not requested again
                // during this page's life, and it shows "Kein Fahrzeugbild".
                imageCache[vehicleId] = bytes is { Length: > 0 } ? bytes : null;
            }
            // The cache is filled even when the result arrives too late for these controls. Only
            // the UI update is skipped.
            if (request.IsCancellationRequested || generation != renderGeneration) return;
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // The factory creates a new stream each time, because the image source can read
                // the bytes more than once.
                if (bytes is { Length: > 0 }) { image.Source = ImageSource.FromStream(() => new MemoryStream(bytes)); image.IsVisible = true; state.IsVisible = false; }
                else state.Text = "Kein Fahrzeugbild";
            });
        }
        catch (OperationCanceledException) { /* Seite wird geschlossen */ }
        catch
        {
            // Errors are shown only if these controls still belong to the current render.
            if (generation == renderGeneration && !lifetime.IsCancellationRequested)
                await MainThread.InvokeOnMainThreadAsync(() => state.Text = "Bild konnte nicht geladen werden");
        }
        finally { imageRequests.Remove(request); }
    }
    private View ProfileEditor()
    {
        // With profiles present but none selected and no create mode, a hint is shown instead of
        // an empty form.
        if (selectedProfile is null && !creatingProfile && profiles.Count > 0) return Card(TextLabel("Wählen Sie ein Fahrzeugprofil zur Bearbeitung aus.", 13, false, "ShiftCatalogTextSecondary"));
        var form = new VerticalStackLayout { Spacing = 14 };
        form.Add(TextLabel(creatingProfile ? "Neues Fahrzeugprofil" : "Profil: " + selectedProfile?.Name, 18, true));
        var content = new Grid { ColumnDefinitions = layoutBucket == 2 ? new ColumnDefinitionCollection(new ColumnDefinition(new GridLength(0.36, GridUnitType.Star)), new ColumnDefinition(new GridLength(0.64, GridUnitType.Star))) : new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star)), RowDefinitions = layoutBucket == 2 ? new RowDefinitionCollection(new RowDefinition(GridLength.Auto)) : new RowDefinitionCollection(new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto)), ColumnSpacing = 24, RowSpacing = 20 };
        var left = new VerticalStackLayout { Spacing = 10 }; left.Add(TextLabel("Profilinformationen", 14, true)); Field(left, "Name *", "StaffingCatalog_ProfileName", profileDraft.Name, value => profileDraft.Name = value); left.Add(TextLabel("Fahrzeug *", 12, true));
        // The vehicle can only be chosen when creating. If the draft's vehicle is not in the list,
        // SelectedIndex is -1 and the picker shows empty.
        var picker = new Picker { Title = "Fahrzeug wählen", AutomationId = "StaffingCatalog_Vehicle", ItemsSource = vehicles.Select(VehicleLabel).ToList(), SelectedIndex = vehicles.FindIndex(v => Guid.TryParse(v.FahrzeugId, out var id) && id == profileDraft.VehicleId), IsEnabled = creatingProfile, HeightRequest = 40, MinimumHeightRequest = 40 };
        Dynamic(picker, BackgroundColorProperty, "ShiftCatalogInput"); Dynamic(picker, Picker.TextColorProperty, "ShiftCatalogText"); Describe(picker, "Fahrzeug für das Profil auswählen"); picker.SelectedIndexChanged += (_, _) => { profileDraft.VehicleId = picker.SelectedIndex >= 0 && Guid.TryParse(vehicles[picker.SelectedIndex].FahrzeugId, out var id) ? id : null; MarkDirty(EditKind.Profile); }; left.Add(picker);
        if (!creatingProfile) left.Add(TextLabel("Das Fahrzeug eines bestehenden Profils bleibt zur Wahrung vorhandener Schichtreferenzen unverändert.", 11, false, "ShiftCatalogTextSecondary"));
        Active(left, profileDraft.Active, "StaffingCatalog_ProfileActive", EditKind.Profile, value => profileDraft.Active = value);
        content.Add(left, 0, 0);
        if (layoutBucket == 2) content.Add(BuildRequirements(), 1, 0); else content.Add(BuildRequirements(), 0, 1);
        form.Add(content);
        var actions = new FlexLayout { Direction = FlexDirection.Column, Wrap = FlexWrap.Wrap, JustifyContent = FlexJustify.SpaceBetween, AlignItems = FlexAlignItems.Start };
        if (selectedProfile is not null && !creatingProfile) actions.Add(Action("Fahrzeugprofil löschen", "StaffingCatalog_DeleteProfile", DeleteProfileAsync, "danger"));
        actions.Add(Action("Abbrechen", "StaffingCatalog_DiscardProfile", DiscardProfileAsync)); saveProfileAction = SaveProfileAsync; actions.Add(Action("Fahrzeugprofil speichern", "StaffingCatalog_SaveProfile", SaveProfileAsync, "primary", 188));
        form.Add(actions);
        return Card(form, true);
    }
    private View BuildRequirements()
    {
        var held = new VerticalStackLayout { Spacing = 8 }; held.Add(TextLabel("Positionsanforderungen", 14, true));
        if (profileDraft.Requirements.Count == 0) held.Add(TextLabel("Noch keine Positionen zugeordnet.", 12, false, "ShiftCatalogTextSecondary"));
        // Rows with an unparseable order sort last, because ParseOrder returns int.MaxValue.
        foreach (var requirement in profileDraft.Requirements.OrderBy(x => ParseOrder(x.SortOrder)).ThenBy(x => PositionName(x.PositionId)))
        {
            var inner = layoutBucket == 0;
            var row = new Grid { Padding = new Thickness(8), ColumnSpacing = 8, RowSpacing = 6, ColumnDefinitions = inner ? new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(new GridLength(48))) : new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(new GridLength(72)), new ColumnDefinition(new GridLength(72)), new ColumnDefinition(new GridLength(140)), new ColumnDefinition(new GridLength(48))), RowDefinitions = inner ? new RowDefinitionCollection(new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto)) : new RowDefinitionCollection(new RowDefinition(GridLength.Auto)) };
            Dynamic(row, BackgroundColorProperty, "ShiftCatalogMutedSurface");
            row.Add(TextLabel(PositionName(requirement.PositionId), 12, true), 0, 0);
            var count = new Entry { Text = requirement.Count, Keyboard = Keyboard.Numeric, AutomationId = $"StaffingCatalog_Count_{requirement.PositionId}", HeightRequest = 40 };
            Describe(count, "Anzahl für " + PositionName(requirement.PositionId));
            count.TextChanged += (_, args) => { requirement.Count = args.NewTextValue ?? ""; MarkDirty(EditKind.Profile); };
            var order = new Entry { Text = requirement.SortOrder, Keyboard = Keyboard.Numeric, AutomationId = $"StaffingCatalog_Order_{requirement.PositionId}", HeightRequest = 40 };
            Describe(order, "Reihenfolge für " + PositionName(requirement.PositionId));
            order.TextChanged += (_, args) => { requirement.SortOrder = args.NewTextValue ?? ""; MarkDirty(EditKind.Profile); };
            var instructionToggle = new Switch { IsToggled = requirement.InstructionRequired, AutomationId = $"StaffingCatalog_Instruction_{requirement.PositionId}" };
            Dynamic(instructionToggle, Switch.OnColorProperty, "ShiftCatalogPrimary");
            var instructionLabel = TextLabel(requirement.InstructionRequired ? "Einweisung erforderlich" : "Keine Einweisung", 11, false, "ShiftCatalogText");
            Describe(instructionToggle, "Fahrzeugeinweisung für " + PositionName(requirement.PositionId));
            instructionToggle.Toggled += (_, args) =>
            {
                requirement.InstructionRequired = args.Value;
                instructionLabel.Text = args.Value ? "Einweisung erforderlich" : "Keine Einweisung";
                MarkDirty(EditKind.Profile);
            };
            var instruction = new HorizontalStackLayout { Spacing = 6, Children = { instructionToggle, instructionLabel } };
            // Removing a requirement changes the row list, so the whole workspace renders again.
            var remove = Action("×", $"StaffingCatalog_RemoveRequirement_{requirement.PositionId}", () => { profileDraft.Requirements.Remove(requirement); MarkDirty(EditKind.Profile); RenderWorkspace(); return Task.CompletedTask; }, "danger");
            remove.MinimumWidthRequest = 40; remove.WidthRequest = 40;
            Describe(remove, "Position " + PositionName(requirement.PositionId) + " entfernen");
            if (inner)
            {
                row.Add(remove, 1, 0);
                var inputs = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 8 };
                inputs.Add(new VerticalStackLayout { Spacing = 2, Children = { TextLabel("Anzahl", 10, true), count } }, 0, 0);
                inputs.Add(new VerticalStackLayout { Spacing = 2, Children = { TextLabel("Reihenfolge", 10, true), order } }, 1, 0);
                row.Add(inputs, 0, 1); Grid.SetColumnSpan(inputs, 2);
                row.Add(instruction, 0, 2); Grid.SetColumnSpan(instruction, 2);
            }
            else { row.Add(count, 1, 0); row.Add(order, 2, 0); row.Add(instruction, 3, 0); row.Add(remove, 4, 0); }
            held.Add(row);
        }
        held.Add(Action("＋  Position hinzufügen", "StaffingCatalog_AddRequirement", AddRequirementAsync, "secondary"));
        return held;
    }
    private async Task AddRequirementAsync()
    {
        // Only active positions not already in the draft are offered, so a position appears at
        // most once per profile.
        var available = positions.Where(p => p.IsActive && profileDraft.Requirements.All(r => r.PositionId != p.PositionId)).OrderBy(p => p.SortOrder).ThenBy(p => p.DisplayName).ToArray();
        if (available.Length == 0) { await DisplayAlert("Position hinzufügen", "Alle aktiven Positionen sind bereits im Profil enthalten.", "OK"); return; }
        var labels = available.Select(p => p.DisplayName + " (" + p.Code + ")").ToArray();
        var selected = await DisplayActionSheet("Position hinzufügen", "Abbrechen", null, labels);
        // Cancel, or closing the sheet, returns a value not in labels, so index is -1.
        var index = Array.IndexOf(labels, selected);
        if (index < 0) return;
        var position = available[index];
        // The new requirement takes the position's global sort order as its starting order.
        profileDraft.Requirements.Add(new RequirementDraft { PositionId = position.PositionId, Count = "1", SortOrder = position.SortOrder.ToString() });
        MarkDirty(EditKind.Profile); RenderWorkspace();
    }
    private async Task DeleteProfileAsync()
    {
        if (selectedProfile is null || creatingProfile) return; if (!await DisplayAlert("Fahrzeugprofil löschen", "„" + selectedProfile.Name + "“ endgültig löschen?", "Löschen", "Abbrechen")) return;
        var deletedId = selectedProfile.ProfileId;
        await api.DeleteVehicleProfileAsync(deletedId, selectedProfile.Version, lifetime.Token); lifetime.Token.ThrowIfCancellationRequested();
        profiles = profiles.Where(x => x.ProfileId != deletedId).ToArray(); selectedProfile = profiles.FirstOrDefault(); creatingProfile = profiles.Count == 0; ResetProfileDraft(); profileDirty = false; RenderWorkspace();
    }
    private async Task SaveProfileAsync()
    {
        if (string.IsNullOrWhiteSpace(profileDraft.Name) || profileDraft.VehicleId is null) { await DisplayAlert("Fahrzeugprofil", "Name und Fahrzeug sind erforderlich.", "OK"); return; }
        var requirements = new List<ShiftProfileRequirement>();
        foreach (var row in profileDraft.Requirements)
        {
            // Each count must be 1 to 200 and each order zero or more. The first bad row stops the
            // save before any request.
            if (!int.TryParse(row.Count, out var count) || count is < 1 or > 200 || !int.TryParse(row.SortOrder, out var sort) || sort < 0)
            { await DisplayAlert("Fahrzeugprofil", "Jede Position benötigt eine Anzahl zwischen 1 und 200 sowie eine nichtnegative Reihenfolge.", "OK"); return; }
            requirements.Add(new ShiftProfileRequirement(row.PositionId, count, sort, row.InstructionRequired));
        }
        // The total is checked as well. For example, counts 150 and 60 pass each on their own but
        // sum to 210 and are rejected.
        if (requirements.Sum(x => x.RequiredCount) > 200) { await DisplayAlert("Fahrzeugprofil", "Ein Fahrzeugprofil darf insgesamt höchstens 200 Plätze enthalten.", "OK"); return; }
        var write = new ShiftVehicleProfileWrite(profileDraft.VehicleId.Value, profileDraft.Name.Trim(), profileDraft.Active, requirements);
        var saved = selectedProfile is null || creatingProfile ? await api.CreateVehicleProfileAsync(write, lifetime.Token) : await api.UpdateVehicleProfileAsync(selectedProfile.ProfileId, write, selectedProfile.Version, lifetime.Token);
        lifetime.Token.ThrowIfCancellationRequested(); selectedProfile = saved; creatingProfile = false; profiles = profiles.Where(x => x.ProfileId != selectedProfile.ProfileId).Append(selectedProfile).OrderBy(x => x.Name).ToArray(); profileDirty = false; ResetProfileDraft(); RenderWorkspace();
    }

    // ---------- Auswahl, Entwürfe und Aufräumen ----------
    private async Task SwitchPositionAsync(ShiftPositionSummary position, bool create)
    { if (!await ConfirmDiscardAsync(EditKind.Position)) return; selectedPosition = position; creatingPosition = create; ResetPositionDraft(); positionDirty = false; RenderWorkspace(); }
    private async Task SwitchProfileAsync(ShiftVehicleProfileSummary profile, bool create)
    { if (!await ConfirmDiscardAsync(EditKind.Profile)) return; selectedProfile = profile; creatingProfile = create; ResetProfileDraft(); profileDirty = false; RenderWorkspace(); }
    /// <summary>
    /// Asks only when the given draft is dirty. EditKind.None checks both drafts; answering "Weiter
    /// bearbeiten" returns false.
    /// </summary>
    private async Task<bool> ConfirmDiscardAsync(EditKind kind = EditKind.None) => !(kind == EditKind.Position ? positionDirty : kind == EditKind.Profile ? profileDirty : dirty) || await DisplayAlert("Ungespeicherte Änderungen", "Möchten Sie die Änderungen verwerfen?", "Verwerfen", "Weiter bearbeiten");
    private async Task DiscardPositionAsync() { if (!await ConfirmDiscardAsync(EditKind.Position)) return; positionDirty = false; ResetPositionDraft(); RenderWorkspace(); }
    private async Task DiscardProfileAsync() { if (!await ConfirmDiscardAsync(EditKind.Profile)) return; profileDirty = false; ResetProfileDraft(); RenderWorkspace(); }
    /// <summary>
    /// Discarding everything reloads from the server instead of only resetting drafts.
    /// </summary>
    private async Task DiscardAllAsync() { if (await ConfirmDiscardAsync()) await ReloadAndRenderAsync(); }
    private void ResetPositionDraft() => positionDraft = selectedPosition is not null && !creatingPosition ? new PositionDraft { Code = selectedPosition.Code, Name = selectedPosition.DisplayName, Description = selectedPosition.Description ?? "", SortOrder = selectedPosition.SortOrder.ToString(), Active = selectedPosition.IsActive } : new PositionDraft();
    private void ResetProfileDraft() => profileDraft = selectedProfile is not null && !creatingProfile ? new ProfileDraft { Name = selectedProfile.Name, VehicleId = selectedProfile.VehicleId, Active = selectedProfile.IsActive, Requirements = selectedProfile.Requirements.Select(r => new RequirementDraft { PositionId = r.PositionId, Count = r.RequiredCount.ToString(), SortOrder = r.SortOrder.ToString(), InstructionRequired = r.VehicleInstructionRequired }).ToList() } : new ProfileDraft();
    private void MarkDirty(EditKind kind)
    { if (kind == EditKind.Position) positionDirty = true; if (kind == EditKind.Profile) profileDirty = true; UpdateSticky(); }
    private void UpdateSticky()
    {
        if (stickyBar is null) return;
        stickyBar.IsVisible = profileDirty;
        if (stickyStatus is not null) stickyStatus.Text = busy ? "●  Änderung wird gespeichert …" : "●  Ungespeicherte Änderungen";
        if (stickySave is not null) stickySave.IsEnabled = !busy && profileDirty;
    }
    private string PositionName(Guid id) => positions.FirstOrDefault(x => x.PositionId == id)?.DisplayName ?? "Nicht mehr verfügbare Position";
    private FahrzeugSummaryDto? Vehicle(Guid id) => vehicles.FirstOrDefault(v => Guid.TryParse(v.FahrzeugId, out var parsed) && parsed == id);
    private static string VehicleLabel(FahrzeugSummaryDto vehicle) => string.IsNullOrWhiteSpace(vehicle.Klarname) ? vehicle.Kennung : vehicle.Kennung + " · " + vehicle.Klarname;
    /// <summary>
    /// Unparseable input maps to int.MaxValue so such rows sort last instead of throwing.
    /// </summary>
    private static int ParseOrder(string value) => int.TryParse(value, out var result) ? result : int.MaxValue;
    /// <summary>
    /// Works on a snapshot because each finished load removes itself from the list in its finally
    /// block.
    /// </summary>
    private void CancelImageRequests() { foreach (var request in imageRequests.ToArray()) request.Cancel(); imageRequests.Clear(); }

    // ---------- Workspace-Navigation und Tastatur ----------
    private View WrapChrome(View content, bool _, Func<Task> __) => ShiftPlanningChrome.Wrap(content, ShiftPlanningChrome.Section.Management, new ShiftPlanningChrome.NavigationActions(Close, null, OpenShiftTypesAsync, null, null));
    private async Task OpenShiftTypesAsync()
    {
        // The shift type page opens modally on top of this one. The drafts are marked clean, but
        // they are not reset.
        if (!await ConfirmDiscardAsync()) return;
        positionDirty = false; profileDirty = false;
        await Navigation.PushModalAsync(new ShiftTypeCatalogPage(api, access, vehiclesApi));
    }
    private void Show(View body) => Content = WrapChrome(new ScrollView { Content = body }, true, Close);
    private Task ShowList() => ReloadAndRenderAsync();
    private Task CancelEdit() => DiscardAllAsync();
    private async Task Close()
    {
        if (closing) return; closing = true;
        // If the user keeps editing, closing is allowed again, unless access was revoked in the
        // meantime.
        if (!await ConfirmDiscardAsync()) { if (!accessRevoked) closing = false; return; }
        // After a revocation the forced close owns teardown, so nothing more happens here.
        if (accessRevoked) return;
        // Unsubscribe, so the access service no longer keeps the closed page alive.
        CancelImageRequests(); lifetime.Cancel(); access.Changed -= AccessChanged;
        if (Navigation.ModalStack.Contains(this)) await Navigation.PopModalAsync();
    }
    private async void AccessChanged(object? sender, EventArgs e)
    {
        accessRevoked = true;
        // Access events can arrive on any thread; the teardown touches UI and has to run on the
        // main thread.
        await MainThread.InvokeOnMainThreadAsync(() => ForceCloseForAccessChangeAsync());
    }
    private async Task ForceCloseForAccessChangeAsync()
    {
        // Runs at most once. The cancelled lifetime marks a page that is already torn down.
        if (lifetime.IsCancellationRequested) return;
        closing = true;
        // All drafts and loaded data are dropped without asking, so none of it stays on screen
        // once access is gone.
        positionDirty = false; profileDirty = false;
        positions = Array.Empty<ShiftPositionSummary>(); profiles = Array.Empty<ShiftVehicleProfileSummary>();
        vehicles = []; selectedPosition = null; selectedProfile = null;
        positionDraft = new PositionDraft(); profileDraft = new ProfileDraft();
        CancelImageRequests(); lifetime.Cancel(); access.Changed -= AccessChanged;
        Content = new Grid();
        if (Navigation.ModalStack.Contains(this)) await Navigation.PopModalAsync();
    }
    /// <summary>
    /// Returning true stops the default back navigation; Close decides after the discard prompt.
    /// </summary>
    protected override bool OnBackButtonPressed() { _ = Close(); return true; }
    protected override void OnHandlerChanged()
    {
        base.OnHandlerChanged();
#if WINDOWS
        // The accelerators are added once, and only on WinUI, where the handler's native view is a
        // UIElement.
        if (keyboardInstalled || Handler?.PlatformView is not Microsoft.UI.Xaml.UIElement element) return;
        keyboardInstalled = true;
        var escape = new Microsoft.UI.Xaml.Input.KeyboardAccelerator { Key = Windows.System.VirtualKey.Escape };
        escape.Invoked += (_, e) => { e.Handled = true; _ = Close(); };
        element.KeyboardAccelerators.Add(escape);
        var save = new Microsoft.UI.Xaml.Input.KeyboardAccelerator { Key = Windows.System.VirtualKey.S, Modifiers = Windows.System.VirtualKeyModifiers.Control };
        save.Invoked += (_, e) =>
        {
            e.Handled = true;
            // Ctrl+S does nothing while busy or when nothing has changed.
            if (busy || !dirty) return;
            // One shortcut cannot pick between two drafts, so the user is asked to save each one
            // with its own button.
            if (positionDirty && profileDirty)
            {
                _ = DisplayAlert("Mehrere Entwürfe", "Speichern Sie Position und Fahrzeugprofil nacheinander über die jeweiligen Schaltflächen.", "OK");
                return;
            }
            // The registered delegates are preferred, so in the qualification view Ctrl+S runs
            // that view's SaveAll.
            _ = Run(profileDirty ? (saveProfileAction ?? SaveProfileAsync) : (savePositionAction ?? SavePositionAsync));
        };
        element.KeyboardAccelerators.Add(save);
#endif
    }
    protected override void OnDisappearing()
    {
        // Cleanup happens only when closing; a page hidden under a modal keeps its requests and
        // subscription.
        if (closing) { CancelImageRequests(); access.Changed -= AccessChanged; }
        base.OnDisappearing();
    }
}
