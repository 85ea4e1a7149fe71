/*
 * Lists the procurement resources of one kind, fixed by the resource kind string given to the
 * constructor. That string drives the header actions, the filters, the table columns and the
 * create flows. LoadAsync builds a query from the search text, the requirement filters and the
 * current offset, loads it through the list view model, and for some kinds also fetches the
 * Germany regulatory bootstrap. Render then clears Body and hands off to one renderer per kind.
 * Every pager, search and filter handler changes the shared offset and then calls ReloadAsync, and
 * every create flow also ends by calling ReloadAsync.
 */
using System.Text.Json;
using FireDB.Client.Api;
using FireDB.Client.Procurement.Repositories;
using FireDB.PIM.Controls;
using FireDB.PIM.Navigation;
using FireDB.Shared.DTOs.Platform;
using FireDB.Shared.DTOs.Procurement;
using Microsoft.Maui.Controls;

namespace FireDB.PIM.Views;

public sealed class ProcurementResourceListView : ProcurementViewBase
{
    /// <summary>
    /// Compared against literal kind strings throughout. A kind matching none of the special cases
    /// falls through to the generic numbered table in Render.
    /// </summary>
    private readonly string kind;
    private readonly FireDB.Client.Procurement.ViewModels.ProcurementListViewModel vm;
    private readonly IRegulatoryAdminRepository regulatoryAdmin;
    private readonly IProcurementOperationalRepository operations;
    private readonly IProcurementResourceRepository regulatorySources;
    private readonly IProcurementDocumentWorkspaceRepository documentWorkspace;
    private readonly AccessControlApiClient accessControl;
    /// <summary>
    /// Its Text is passed as the search term of each query, so a search only takes effect once a
    /// reload runs.
    /// </summary>
    private readonly Entry search = new() { BackgroundColor = Colors.White };
    private readonly InventoryManagementHeader header;
    /// <summary>
    /// A single picker reused across renders. RenderGermanyBootstrap replaces its items and
    /// selection each time it draws the card.
    /// </summary>
    private readonly Picker statePicker = new() { Title = "Bundesland auswählen", BackgroundColor = Colors.White };
    /// <summary>
    /// Its fixed items are read by position in LoadAsync: index 0 and -1 mean no status filter, and
    /// indices 1 to 4 map to the status keys.
    /// </summary>
    private readonly Picker requirementStatus = new() { Title = "Alle Status", BackgroundColor = Colors.White };
    /// <summary>
    /// Index 0 is the "all" entry. Index n selects the catalog entry at position n-1, so the item
    /// order must match operationalCatalog.LegalEntities.
    /// </summary>
    private readonly Picker requirementEntity = new() { Title = "Alle Rechtsträger", BackgroundColor = Colors.White };
    /// <summary>
    /// Same layout as the legal-entity picker, backed by operationalCatalog.Stations.
    /// </summary>
    private readonly Picker requirementStation = new() { Title = "Alle Ortswehren", BackgroundColor = Colors.White };
    /// <summary>
    /// Fetched lazily on the first requirements load and never refreshed here. The picker indices
    /// depend on its list order staying the same.
    /// </summary>
    private ProcurementOperationalCatalogDto? operationalCatalog;
    /// <summary>
    /// Refreshed on each load for jurisdictions and regulatory, and replaced by the server response
    /// after a state selection is saved.
    /// </summary>
    private GermanyRegulatoryBootstrapDto? bootstrap;
    /// <summary>
    /// Set while LoadAsync swaps the picker items. This keeps the SelectedIndexChanged handlers
    /// from resetting offset and starting a nested reload in the middle of a load.
    /// </summary>
    private bool initializingRequirementFilters;
    /// <summary>
    /// Zero-based index of the first item on the current page. Every pager moves it in steps of 50,
    /// matching the page size sent in the query.
    /// </summary>
    private int offset;

    /// <summary>
    /// Only the requirements kind gets its own loading text. Every other kind uses the base text.
    /// </summary>
    protected override string LoadingText => kind == "requirements" ? "Bedarfe werden geladen …" : base.LoadingText;

    /// <summary>
    /// Builds the header and wires all handlers once. Render installs the same header object again
    /// on every pass.
    /// </summary>
    public ProcurementResourceListView(IProcurementClientFacade facade, AccessControlApiClient accessControl, IPimNavigationService nav, string resourceKind)
        : base(nav)
    {
        kind = resourceKind;
        vm = ProcurementUi.ListVm(facade, kind);
        regulatoryAdmin = facade.RegulatoryAdmin;
        operations = facade.Operations;
        regulatorySources = facade.RegulatorySources;
        documentWorkspace = facade.DocumentWorkspace;
        this.accessControl = accessControl;
        BindingContext = vm;
        search.Placeholder = ProcurementUi.Label(kind) + " durchsuchen";
        var searchButton = InventoryVisual.HeaderAction("Suchen", false);
        // A new search starts again at the first page. Otherwise an offset left from earlier
        // paging could point past the end of the smaller result set.
        searchButton.Clicked += async (_, _) => { offset = 0; await ReloadAsync(); };
        var actions = new List<Button> { searchButton };
        // Only these three operational kinds get a create button, and each opens its own wizard.
        if (kind is "requirements" or "cases" or "orders")
        {
            var title = kind switch { "requirements" => "Neuen Bedarf erfassen", "cases" => "Neuen Beschaffungsvorgang anlegen", _ => "Neue Bestellung" };
            var create = InventoryVisual.HeaderAction(title, true);
            create.Clicked += async (_, _) =>
            {
                // The list reloads after the wizard returns, whether or not anything was saved.
                if (kind == "requirements")
                    await ProcurementOperationalWizard.CreateRequirementAsync(Owner(), operations, documentWorkspace, Navigation);
                else if (kind == "cases")
                    await ProcurementOperationalWizard.CreateCaseAsync(Owner(), operations, Navigation);
                else
                    await ProcurementOperationalWizard.CreateOrderAsync(Owner(), operations, Navigation);
                await ReloadAsync();
            };
            actions.Add(create);
        }
        // The regulatory kinds share one create entry point, which branches on the kind itself.
        if (kind is "jurisdictions" or "regulatory" or "regulatory-rules" or "regulatory-sources")
        {
            // "regulatory" is the one listed kind not matched by name, so it gets the default
            // title through the discard arm.
            var title = kind switch { "regulatory-rules" => "Neue Regel hinzufügen", "regulatory-sources" => "Neue Quelle hinzufügen", "jurisdictions" => "Geltungsbereich hinzufügen", _ => "Neues Regelwerk" };
            var create = InventoryVisual.HeaderAction(title, true);
            create.Clicked += async (_, _) => await CreateRegulatoryAsync();
            actions.Add(create);
        }
        actions.Add(RefreshButton());
        header = new InventoryManagementHeader(ProcurementUi.Label(kind), "Beschaffung", search, actions.ToArray());
        search.Completed += async (_, _) => { offset = 0; await ReloadAsync(); };
        // The filter pickers are styled and wired only for requirements. Other kinds never show
        // them.
        if (kind == "requirements")
        {
            var filterStyle = InventoryVisual.Resource<Style>("PimFieldPicker");
            requirementStatus.Style = filterStyle;
            requirementEntity.Style = filterStyle;
            requirementStation.Style = filterStyle;
            requirementStatus.ItemsSource = new[] { "Alle Status", "Entwurf", "Zur Freigabe eingereicht", "Freigegeben", "Abgelehnt" };
            requirementStatus.SelectedIndex = 0;
            // The entity and station pickers have no items yet at this point. LoadAsync fills them
            // once the catalog has arrived.
            requirementEntity.SelectedIndex = 0;
            requirementStation.SelectedIndex = 0;
            // Every filter change returns to the first page. The guard skips changes caused by
            // LoadAsync replacing the items.
            requirementStatus.SelectedIndexChanged += async (_, _) => { if (initializingRequirementFilters) return; offset = 0; await ReloadAsync(); };
            requirementEntity.SelectedIndexChanged += async (_, _) => { if (initializingRequirementFilters) return; offset = 0; await ReloadAsync(); };
            requirementStation.SelectedIndexChanged += async (_, _) => { if (initializingRequirementFilters) return; offset = 0; await ReloadAsync(); };
        }
    }

    protected override async Task LoadAsync(CancellationToken ct)
    {
        // The catalog is fetched only once per view instance. Later reloads reuse the cached lists
        // and the current picker selections.
        if (kind == "requirements" && operationalCatalog is null)
        {
            operationalCatalog = await operations.CatalogAsync(ct);
            initializingRequirementFilters = true;
            try
            {
                // The "all" entry is prepended so that picker index i lines up with
                // LegalEntities[i-1].
                requirementEntity.ItemsSource = new[] { "Alle Rechtsträger" }.Concat(operationalCatalog.LegalEntities.Select(x => x.Name)).ToList();
                requirementStation.ItemsSource = new[] { "Alle Ortswehren" }.Concat(operationalCatalog.Stations.Select(x => x.Name)).ToList();
                // If the selection is -1 after the items are replaced, it is set to 0, the "all"
                // entry. A non-negative index is kept as it is.
                requirementEntity.SelectedIndex = System.Math.Max(0, requirementEntity.SelectedIndex);
                requirementStation.SelectedIndex = System.Math.Max(0, requirementStation.SelectedIndex);
            }
            finally { initializingRequirementFilters = false; }
        }
        // Example: status index 2 gives "Submitted". Index 0, or -1 with nothing selected, gives
        // null, so the query has no status filter.
        var requirementStatusFilter = kind == "requirements" ? requirementStatus.SelectedIndex switch { 1 => "Draft", 2 => "Submitted", 3 => "Approved", 4 => "Rejected", _ => null } : null;
        // Example: entity index 3 gives LegalEntities[2].Id. The null-forgiving operator depends
        // on the catalog having been loaded above whenever the kind is requirements.
        var requirementEntityId = kind == "requirements" && requirementEntity.SelectedIndex > 0 ? operationalCatalog!.LegalEntities[requirementEntity.SelectedIndex - 1].Id : (Guid?)null;
        var requirementStationId = kind == "requirements" && requirementStation.SelectedIndex > 0 ? operationalCatalog!.Stations[requirementStation.SelectedIndex - 1].Id : (int?)null;
        // Sorts by created_at descending and requests 50 items starting at offset. The station id
        // goes in the last position of the query.
        await vm.LoadAsync(new FireDB.Shared.DTOs.Procurement.ProcurementQuery(search.Text, requirementStatusFilter, requirementEntityId, null, null, null, null, "created_at", "desc", offset, 50, requirementStationId), true, ct);
        // The bootstrap is fetched after the list and again on every load, so the regulatory card
        // reflects the server state after each reload.
        if (kind is "jurisdictions" or "regulatory")
            bootstrap = await regulatoryAdmin.GermanyBootstrapAsync(ct);
    }

    /// <summary>
    /// Installs the workspace header and selection, then builds the body for the current kind.
    /// Kinds with a dedicated renderer return early, and everything else gets the generic table.
    /// </summary>
    protected override void Render()
    {
        State(vm);
        Navigation.Workspace.SelectProcurement(kind);
        Navigation.Workspace.SetHeader(header);
        InventoryVisual.Clear(Body);
        // For these two kinds the bootstrap card is drawn first. Render then continues with no
        // return, so the generic table follows below the card.
        if (kind is "jurisdictions" or "regulatory")
            RenderGermanyBootstrap();
        if (kind == "requirements")
        {
            RenderRequirements();
            return;
        }
        if (kind == "cases")
        {
            RenderCases();
            return;
        }
        if (kind == "specifications")
        {
            RenderSpecifications();
            return;
        }
        if (kind == "document-requirements")
        {
            RenderDocumentRequirements();
            return;
        }
        if (kind == "regulatory-rules")
        {
            RenderRegulatoryRules();
            return;
        }
        // All renderers further down need a loaded page. Without one, only the header and any
        // bootstrap card remain.
        if (vm.Page is null) return;
        if (kind is "solicitations" or "tenders" or "bids")
        {
            RenderSolicitationOrBidList();
            return;
        }
        // The legal-entity column shows only whether an entity is assigned ("Zugeordnet"), not its
        // name.
        var table = new InventoryDataTable(
            ["Nummer", "Bezeichnung", "Status", "Rechtsträger", "Aktualisiert"],
            [new GridLength(150), new GridLength(1, GridUnitType.Star), new GridLength(135), new GridLength(190), new GridLength(145)]);
        // Each row opens the detail view for the same kind and the item's ResourceId.
        foreach (var item in vm.Page.Items)
            table.AddRow([item.Number ?? "–", item.Title, ProcurementUi.DisplayValue(item.Status), item.LegalEntityId is null ? "–" : "Zugeordnet", item.UpdatedAt?.LocalDateTime.ToString("g") ?? "–"], () =>
                Navigation.OpenProcurementDetail(kind, item.ResourceId));
        Body.Add(table);
        var pager = new HorizontalStackLayout { Spacing = 8 };
        var previous = InventoryVisual.Action("Zurück", false, false);
        previous.IsEnabled = offset > 0;
        // The offset is clamped at zero so that going back from a short offset cannot become
        // negative.
        previous.Clicked += async (_, _) => { offset = Math.Max(0, offset - 50); await ReloadAsync(); };
        var next = InventoryVisual.Action("Weiter", false, false);
        // Example: with offset 100, 20 items and a total of 120, 120 < 120 is false, so "Weiter"
        // is disabled. With offset 50, 50 items and a total of 120, it stays enabled.
        next.IsEnabled = offset + vm.Page.Items.Count < vm.Page.Total;
        next.Clicked += async (_, _) => { offset += 50; await ReloadAsync(); };
        pager.Add(previous);
        pager.Add(next);
        // Example: offset 100, 20 items and a total of 120 show "101–120 von 120". A total of 0
        // shows "0–0 von 0".
        pager.Add(Text($"{(vm.Page.Total == 0 ? 0 : offset + 1)}–{offset + vm.Page.Items.Count} von {vm.Page.Total}"));
        Body.Add(pager);
    }

    private void RenderSolicitationOrBidList()
    {
        if (vm.Page is null)
            return;
        // Solicitations and tenders get case-oriented columns. Bids get participant and
        // solicitation columns instead.
        var general = kind is "solicitations" or "tenders";
        var table = general
            ? new InventoryDataTable(
                ["Nummer", "Bezeichnung", "Vorgang", "Status", "Rechtsträger", "Aktualisiert"],
                [new GridLength(150), new GridLength(1, GridUnitType.Star), new GridLength(150), new GridLength(120), new GridLength(190), new GridLength(145)])
            : new InventoryDataTable(
                ["Nummer", "Anbieter", "Anfrage", "Vorgang", "Status", "Aktualisiert"],
                [new GridLength(150), new GridLength(1, GridUnitType.Star), new GridLength(150), new GridLength(150), new GridLength(110), new GridLength(145)]);
        foreach (var item in vm.Page.Items)
        {
            // Hides the static Field inside this loop. Unlike that helper, it does not treat a
            // JSON null as missing and passes it to ProcurementUi.Value.
            string Field(string key) => item.Fields.TryGetValue(key, out var value) ? ProcurementUi.Value(value) : "–";
            var cells = general
                ? new[] { item.Number ?? "–", item.Title, Field("case_number"), ProcurementUi.DisplayValue(item.Status), Field("legal_entity_display_name"), item.UpdatedAt?.LocalDateTime.ToString("g") ?? "–" }
                : new[] { item.Number ?? "–", Field("participant_display_name"), Field("solicitation_number"), Field("case_number"), ProcurementUi.DisplayValue(item.Status), item.UpdatedAt?.LocalDateTime.ToString("g") ?? "–" };
            table.AddRow(cells, () => Navigation.OpenProcurementDetail(kind, item.ResourceId));
        }
        Body.Add(table);
        var pager = new HorizontalStackLayout { Spacing = 8 };
        var previous = InventoryVisual.Action("Zurück", false, false);
        previous.IsEnabled = offset > 0;
        previous.Clicked += async (_, _) => { offset = Math.Max(0, offset - 50); await ReloadAsync(); };
        var next = InventoryVisual.Action("Weiter", false, false);
        next.IsEnabled = offset + vm.Page.Items.Count < vm.Page.Total;
        next.Clicked += async (_, _) => { offset += 50; await ReloadAsync(); };
        pager.Add(previous);
        pager.Add(next);
        pager.Add(Text($"{(vm.Page.Total == 0 ? 0 : offset + 1)}–{offset + vm.Page.Items.Count} von {vm.Page.Total}"));
        Body.Add(pager);
    }

    /// <summary>
    /// The filter card is added before the page check, so the filters stay visible even when no
    /// page has loaded.
    /// </summary>
    private void RenderRequirements()
    {
        var filters = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 8 };
        filters.Add(requirementStatus, 0, 0);
        filters.Add(requirementEntity, 1, 0);
        filters.Add(requirementStation, 2, 0);
        Body.Add(Card(filters));
        if (vm.Page is null)
            return;
        // An empty result shows a prompt together with a create button that runs the requirement
        // wizard and then reloads.
        if (vm.Page.Items.Count == 0)
        {
            var create = InventoryVisual.Action("Ersten Bedarf erfassen", true, false);
            create.Clicked += async (_, _) => { await ProcurementOperationalWizard.CreateRequirementAsync(Owner(), operations, documentWorkspace, Navigation); await ReloadAsync(); };
            Body.Add(new InventoryEmptyState("Es wurden noch keine Bedarfe erfasst.", "Passen Sie Suche oder Filter an oder erfassen Sie den ersten Bedarf."));
            Body.Add(create);
            return;
        }
        var table = InventoryDataTable.Compact(
            ["Bedarfsnummer", "Bezeichnung", "Rechtsträger", "Ortswehr", "Geschätzter Wert", "Status", "Nächster Schritt", "Aktualisiert"],
            [new GridLength(150), new GridLength(176), new GridLength(165), new GridLength(125), new GridLength(112), new GridLength(145), new GridLength(1, GridUnitType.Star), new GridLength(125)]);
        foreach (var item in vm.Page.Items)
        {
            // Local helper like the one in RenderSolicitationOrBidList: it treats only a missing
            // key as absent.
            string Field(string key) => item.Fields.TryGetValue(key, out var value) ? ProcurementUi.Value(value) : "–";
            // Example: a gross value of 1234.5 becomes "1,234.50 €" or "1.234,50 €", depending on
            // the current culture's N2 formatting. A missing or unparseable value shows "–".
            var value = item.Fields.TryGetValue("estimated_gross_value", out var gross) && TryDecimal(gross, out var parsed) ? $"{parsed:N2} €" : "–";
            // Only the keys "submit" and "start_case" get a label. Any other next action, or a
            // missing one, shows "–".
            var action = Field("next_action") switch { "submit" => "Zur Freigabe einreichen", "start_case" => "Beschaffungsvorgang starten", _ => "–" };
            table.AddRow(
                [item.Number ?? "–",
                    string.IsNullOrWhiteSpace(item.Title) ? "Ohne Bezeichnung" : item.Title,
                    Field("legal_entity_display_name"), Field("station_display_name"), value,
                    ProcurementUi.DisplayValue(item.Status), action, item.UpdatedAt?.LocalDateTime.ToString("g") ?? "–"],
                () => Navigation.OpenProcurementDetail(kind, item.ResourceId));
        }
        Body.Add(table);
        // The null-tolerant shared pager, also used by the cases and specifications views.
        AddRequirementPager();
    }

    private void RenderCases()
    {
        // Without a page nothing is drawn. With an empty page only the empty state is shown, and
        // no pager.
        if (vm.Page is null)
            return;
        if (vm.Page.Items.Count == 0)
        {
            Body.Add(new InventoryEmptyState("Noch keine Beschaffungsvorgänge", "Starten Sie einen Vorgang aus einem freigegebenen Bedarf oder legen Sie einen eigenständigen Vorgang an."));
            return;
        }
        var table = InventoryDataTable.Compact(
            ["Vorgangsnummer", "Weg", "Bezeichnung", "Rechtsträger", "Bedarfe", "Aktueller Schritt", "Status", "Aktualisiert"],
            [new GridLength(155), new GridLength(58), new GridLength(1, GridUnitType.Star), new GridLength(190), new GridLength(68), new GridLength(180), new GridLength(135), new GridLength(125)]);
        foreach (var item in vm.Page.Items)
        {
            // Maps the path family to an icon file and a label. A missing or unknown value gives
            // an empty file name, which PathCell treats as "no icon".
            var path = Field(item, "procurement_path_family", string.Empty) switch
            {
                "Direct" => ("pim_beschaffungsweg_direkt.png", "Direktbeschaffung"),
                "Rfq" => ("pim_beschaffungsweg_anfrage.png", "Angebotsanfrage / Angebotsvergleich"),
                "Formal" => ("pim_beschaffungsweg_formal.png", "Formales Vergabeverfahren"),
                _ => (string.Empty, "Beschaffungsweg noch nicht festgelegt"),
            };
            // Without an icon it shows "–" with the label as tooltip and semantic description.
            // Otherwise it shows the image with the same description.
            View PathCell()
            {
                if (string.IsNullOrEmpty(path.Item1))
                    return Cell("–", path.Item2);
                var image = new Image { Source = path.Item1, WidthRequest = 34, HeightRequest = 34, Aspect = Aspect.AspectFit, HorizontalOptions = LayoutOptions.Center };
                SemanticProperties.SetDescription(image, path.Item2);
                ToolTipProperties.SetText(image, path.Item2);
                return image;
            }
            table.AddRow(
                [Cell(item.Number ?? "–", bold: true),
                    PathCell(),
                    Cell(item.Title),
                    Cell(Field(item, "legal_entity_display_name")),
                    Cell(Field(item, "requirement_count", "0")), Cell(Field(item, "current_step", "Vorgang vorbereiten")), Cell(Field(item, "display_status", ProcurementUi.DisplayValue(item.Status))),
                    Cell(item.UpdatedAt?.LocalDateTime.ToString("g") ?? "–")],
                () => Navigation.OpenProcurementDetail(kind, item.ResourceId));
        }
        Body.Add(table);
        AddRequirementPager();
    }

    private void RenderSpecifications()
    {
        if (vm.Page is null)
            return;
        if (vm.Page.Items.Count == 0)
        {
            Body.Add(new InventoryEmptyState("Keine Spezifikationen", "Es wurden keine Spezifikationen gefunden."));
            return;
        }
        var table = InventoryDataTable.Compact(
            ["Bezeichnung", "Beschaffungsvorgang", "Version", "Status", "Verfasst von", "Aktualisiert"],
            [new GridLength(1, GridUnitType.Star), new GridLength(250), new GridLength(80), new GridLength(120), new GridLength(180), new GridLength(135)]);
        foreach (var item in vm.Page.Items)
            table.AddRow(
                [item.Title,
                    Field(item, "case_number") + " · " + Field(item, "case_title"),
                    Field(item, "current_version"),
                    ProcurementUi.DisplayValue(item.Status),
                    Field(item, "creator_display_name"),
                    item.UpdatedAt?.LocalDateTime.ToString("g") ?? "–"],
                () => Navigation.OpenProcurementDetail(kind, item.ResourceId));
        Body.Add(table);
        AddRequirementPager();
    }

    /// <summary>
    /// A JSON number is read directly. A string is parsed first with the invariant culture and only
    /// then with the current culture, so "1234.50" succeeds in the first attempt.
    /// </summary>
    private static bool TryDecimal(JsonElement value, out decimal result)
    {
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out result)) return true;
        if (value.ValueKind == JsonValueKind.String)
        {
            if (decimal.TryParse(value.GetString(), System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out result)
                || decimal.TryParse(value.GetString(), System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.CurrentCulture, out result))
                return true;
        }
        // The out parameter must be assigned on every path. Any other value kind, or a failed
        // parse, yields 0 and false.
        result = 0;
        return false;
    }

    /// <summary>
    /// Unlike the other pagers, this one tolerates a null page: "Weiter" is disabled, and the
    /// counts fall back to 0.
    /// </summary>
    private void AddRequirementPager()
    {
        var pager = new HorizontalStackLayout { Spacing = 8 };
        var previous = InventoryVisual.Action("Zurück", false, false);
        previous.IsEnabled = offset > 0;
        previous.Clicked += async (_, _) => { offset = Math.Max(0, offset - 50); await ReloadAsync(); };
        var next = InventoryVisual.Action("Weiter", false, false);
        next.IsEnabled = vm.Page is not null && offset + vm.Page.Items.Count < vm.Page.Total;
        next.Clicked += async (_, _) => { offset += 50; await ReloadAsync(); };
        pager.Add(previous);
        pager.Add(next);
        pager.Add(Text($"{(vm.Page?.Total == 0 ? 0 : offset + 1)}–{offset + (vm.Page?.Items.Count ?? 0)} von {vm.Page?.Total ?? 0}"));
        Body.Add(pager);
    }


    /// <summary>
    /// Rule rows fall back to "Regel" for the rule type and "Gesamte Installation" for the scope
    /// when those fields are missing or null.
    /// </summary>
    private void RenderRegulatoryRules()
    {
        if (vm.Page is null)
            return;
        var table = new InventoryDataTable(
            ["Bezeichnung", "Regelart", "Geltungsbereich", "Status", "Gültig ab", "Version erstellt"],
            [new GridLength(1, GridUnitType.Star), new GridLength(185), new GridLength(210), new GridLength(120), new GridLength(145), new GridLength(145)]);
        foreach (var item in vm.Page.Items)
            table.AddRow([item.Title, ProcurementUi.DisplayValue(Field(item, "rule_type_key", "Regel")), Field(item, "scope_display_name", "Gesamte Installation"), ProcurementUi.DisplayValue(item.Status), Field(item, "effective_from", "–"), Field(item, "version_created_at", "–")],
                () => Navigation.OpenProcurementDetail(kind, item.ResourceId));
        Body.Add(table);
        var pager = new HorizontalStackLayout { Spacing = 8 };
        var previous = InventoryVisual.Action("Zurück", false, false);
        previous.IsEnabled = offset > 0;
        previous.Clicked += async (_, _) => { offset = Math.Max(0, offset - 50); await ReloadAsync(); };
        var next = InventoryVisual.Action("Weiter", false, false);
        next.IsEnabled = offset + vm.Page.Items.Count < vm.Page.Total;
        next.Clicked += async (_, _) => { offset += 50; await ReloadAsync(); };
        pager.Add(previous);
        pager.Add(next);
        pager.Add(Text($"{(vm.Page.Total == 0 ? 0 : offset + 1)}–{offset + vm.Page.Items.Count} von {vm.Page.Total}"));
        Body.Add(pager);
    }

    private void RenderGermanyBootstrap()
    {
        // Nothing is drawn until a bootstrap has been loaded for this view.
        if (bootstrap is null) return;
        statePicker.ItemsSource = bootstrap.States.Select(x => x.DisplayName).ToList();
        // FindIndex returns -1 when no state matches SelectedStateKey, which leaves the picker
        // with no selection.
        statePicker.SelectedIndex = bootstrap.States.ToList().FindIndex(x => x.StableKey == bootstrap.SelectedStateKey);
        var save = InventoryVisual.Action("Auswahl speichern", true, false);
        save.Clicked += async (_, _) =>
        {
            // A click with no valid selection is ignored. The index also has to fall within
            // bootstrap.States, which the items were built from.
            if (statePicker.SelectedIndex < 0 || statePicker.SelectedIndex >= bootstrap.States.Count) return;
            try
            {
                // Sends the chosen state's stable key together with the bootstrap revision loaded
                // earlier, and a new Guid on each call. A BusinessRuleViolation from this call is
                // shown as a concurrent-change message.
                var refreshed = await regulatoryAdmin.SelectGermanyStateAsync(new GermanyRegulatorySelectionDto(
                    bootstrap.States[statePicker.SelectedIndex].StableKey, bootstrap.Revision), Guid.NewGuid());
                // The returned bootstrap is kept before the reload, so the card uses it even if
                // the reload fails.
                bootstrap = refreshed;
                await Owner().DisplayAlert("Gespeichert", "Die Auswahl wurde gespeichert.", "OK");
                await ReloadAsync();
            }
            catch (FireDB.Client.Procurement.Errors.ProcurementClientException ex)
                when (ex.Error.Kind == FireDB.Client.Procurement.Errors.ProcurementClientErrorKind.BusinessRuleViolation)
            {
                await Owner().DisplayAlert("Zwischenzeitliche Änderung", "Die Einstellungen wurden zwischenzeitlich von einer anderen Person geändert. Bitte aktualisieren und erneut prüfen.", "OK");
            }
            catch (Exception)
            {
                await Owner().DisplayAlert("Speichern nicht möglich", "Die Auswahl konnte nicht gespeichert werden. Bitte aktualisieren und erneut versuchen.", "OK");
            }
        };
        // Example: composition entries with the display names A and B give "A → B". An empty
        // composition shows the fixed hint that a state must be chosen.
        var chain = bootstrap.Composition.Count == 0 ? "EU/Bund; Bundeslandauswahl erforderlich" : string.Join(" → ", bootstrap.Composition.Select(x => x.DisplayName));
        var selected = bootstrap.States.FirstOrDefault(x => x.StableKey == bootstrap.SelectedStateKey);
        var card = new VerticalStackLayout { Spacing = 8 };
        card.Children.Add(Text("Regelwerk der Installation", true));
        card.Children.Add(Text("Bundesland"));
        card.Children.Add(statePicker);
        card.Children.Add(save);
        card.Children.Add(Text("Zusammensetzung des Regelwerks: " + chain));
        // Without a matching selected state, the card tells the user to pick one and notes that
        // nothing is published automatically.
        card.Children.Add(Text(selected?.CoverageMessage ?? "Bitte wählen Sie das Bundesland ausdrücklich aus. Das Regelwerk wird dadurch nicht automatisch veröffentlicht."));
        Body.Add(Card(card));
    }

    private void RenderDocumentRequirements()
    {
        if (vm.Page is null) return;
        var table = new InventoryDataTable(
            ["Zieltyp", "Mindeststatus", "Prüfung", "Freigabe", "Dokument", "Status"],
            [new GridLength(180), new GridLength(150), new GridLength(135), new GridLength(135), new GridLength(190), new GridLength(110)]);
        // The status column shows the raw Status string, or "–" when it is null.
        foreach (var item in vm.Page.Items)
            table.AddRow([Field(item, "target_type", item.Title), Field(item, "required_minimum_state", "–"), Field(item, "review_state", "–"), Field(item, "approval_state", "–"), Field(item, "accepted_document_id", "Nicht zugeordnet"), item.Status ?? "–"],
                () => Navigation.OpenProcurementDetail(kind, item.ResourceId));
        Body.Add(table);
        var pager = new HorizontalStackLayout { Spacing = 8 };
        var previous = InventoryVisual.Action("Zurück", false, false);
        previous.IsEnabled = offset > 0;
        previous.Clicked += async (_, _) => { offset = Math.Max(0, offset - 50); await ReloadAsync(); };
        var next = InventoryVisual.Action("Weiter", false, false);
        next.IsEnabled = offset + vm.Page.Items.Count < vm.Page.Total;
        next.Clicked += async (_, _) => { offset += 50; await ReloadAsync(); };
        pager.Add(previous); pager.Add(next);
        pager.Add(Text($"{(vm.Page.Total == 0 ? 0 : offset + 1)}–{offset + vm.Page.Items.Count} von {vm.Page.Total}"));
        Body.Add(pager);
    }

    /// <summary>
    /// Treats a missing key and a JSON value of Undefined or Null alike and returns the fallback,
    /// "–" unless another is given.
    /// </summary>
    private static string Field(FireDB.Shared.DTOs.Procurement.ProcurementResourceDto item, string key, string fallback = "–")
        => item.Fields.TryGetValue(key, out var value) && value.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null) ? ProcurementUi.Value(value) : fallback;

    /// <summary>
    /// Asks for an internal key and a title, then builds a kind-specific create request. Cancelling
    /// or entering blank text in either prompt ends the flow without saving. Rules take the guided
    /// builder path instead.
    /// </summary>
    private async Task CreateRegulatoryAsync()
    {
        var owner = Owner();
        var key = await owner.DisplayPromptAsync("Neuer Entwurf", "Interne Kennung:", "Weiter", "Abbrechen");
        if (string.IsNullOrWhiteSpace(key)) return;
        var title = await owner.DisplayPromptAsync("Neuer Entwurf", "Bezeichnung:", "Weiter", "Abbrechen");
        if (string.IsNullOrWhiteSpace(title)) return;
        object request;
        if (kind == "jurisdictions")
            request = new JurisdictionCreateDto(key, title, "Organization", "DE", null, null, new Dictionary<string, object?> { ["createdVia"] = "PIM" });
        else if (kind == "regulatory-sources")
        {
            // Cancelling these three prompts yields an empty string rather than ending the flow,
            // so a source can be saved with blank reference, publisher or version.
            var uri = await owner.DisplayPromptAsync("Quelle & Nachweis", "Offizielle Fundstelle oder Aktenzeichen:") ?? string.Empty;
            var publisher = await owner.DisplayPromptAsync("Quelle & Nachweis", "Herausgeber:") ?? string.Empty;
            var version = await owner.DisplayPromptAsync("Quelle & Nachweis", "Fassung / Stand:") ?? string.Empty;
            // SHA-256 over the UTF-8 text "key|uri|version", written as 64 lowercase hex
            // characters. For example, key "K", uri "U" and version "V" hash the string "K|U|V".
            var digest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{key}|{uri}|{version}"))).ToLowerInvariant();
            request = new RegulatorySourceCreateDto(key, "Other", uri, title, publisher, null,
                new Dictionary<string, object?>(), null, null, null, version, digest, "Fachlich erfasste Quelle; zugehörige Nachweise werden unveränderlich und versioniert gespeichert.");
        }
        else if (kind == "regulatory")
            request = new { stableKey = key, legalTitle = title, authorityText = "PIM administration draft", effectiveFrom = DateTimeOffset.UtcNow, effectiveTo = (DateTimeOffset?)null, signatoryRoleMetadata = new Dictionary<string, object?>(), localCompositionOrder = new[] { "LocalPolicy", "State", "Federal", "EU" }, applicabilityRules = Array.Empty<string>(), applicabilityMetadata = new Dictionary<string, object?>(), scopeMetadata = Array.Empty<object>(), changedVersionReferences = Array.Empty<string>(), reviewCadence = new { enabled = true, intervalMonths = 1 }, scopeRules = Array.Empty<object>() };
        else
        {
            await CreateGuidedRuleAsync(owner, key, title);
            return;
        }
        try
        {
            // A new Guid is generated for each save attempt. For sources, the evidence upload is
            // offered only when the response has a source_id that parses as a Guid.
            var created = await regulatoryAdmin.CreateAsync(kind, request, Guid.NewGuid());
            if (kind == "regulatory-sources" && created.TryGetProperty("source_id", out var sourceIdElement)
                && Guid.TryParse(sourceIdElement.GetString(), out var sourceId))
                await OfferSourceEvidenceUploadAsync(owner, sourceId, title);
            // The confirmation and reload run after the optional upload, inside the same try
            // block.
            await owner.DisplayAlert("Gespeichert", kind == "regulatory-sources" ? "Die Quelle wurde gespeichert." : "Der Entwurf wurde gespeichert.", "OK");
            await ReloadAsync();
        }
        catch (FireDB.Client.Procurement.Errors.ProcurementClientException ex)
            when (ex.Error.Kind == FireDB.Client.Procurement.Errors.ProcurementClientErrorKind.BusinessRuleViolation)
        {
            await owner.DisplayAlert("Zwischenzeitliche Änderung", "Die Einstellungen wurden zwischenzeitlich von einer anderen Person geändert. Bitte aktualisieren und erneut prüfen.", "OK");
        }
        catch (Exception)
        {
            await owner.DisplayAlert("Speichern nicht möglich", "Die Eingaben konnten nicht gespeichert werden. Bitte prüfen Sie die Pflichtfelder und versuchen Sie es erneut.", "OK");
        }
    }

    private async Task OfferSourceEvidenceUploadAsync(Microsoft.Maui.Controls.Page owner, Guid sourceId, string title)
    {
        // Choosing "Später" skips the upload. The source itself has already been created at this
        // point.
        if (!await owner.DisplayAlert("Quelldokument", "Möchten Sie jetzt einen zugehörigen Nachweis hochladen?", "Datei hochladen", "Später"))
            return;
        var legalEntities = await accessControl.GetRoleAssignmentScopesAsync("LegalEntity");
        // Cancelling, or any label with no matching DisplayName, leaves legalEntity null. A
        // ScopeReference that is not a Guid also ends the upload.
        var legalEntityLabel = await owner.DisplayActionSheet("Rechtsträger für den Dokumentzugriff", "Abbrechen", null, legalEntities.Select(x => x.DisplayName).ToArray());
        var legalEntity = legalEntities.FirstOrDefault(x => x.DisplayName == legalEntityLabel);
        if (legalEntity is null || !Guid.TryParse(legalEntity.ScopeReference, out var legalEntityId))
            return;
        var picked = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = "Quelldokument auswählen" });
        if (picked is null) return;
        await using var stream = await picked.OpenReadAsync();
        // 25 MB is 26,214,400 bytes. The check runs on the stream length before anything is copied
        // into memory.
        if (stream.Length > 25L * 1024 * 1024)
        {
            await owner.DisplayAlert("Datei zu groß", "Maximal 25 MB sind zulässig.", "OK");
            return;
        }
        // The whole file is buffered and sent as a single byte array.
        using var memory = new MemoryStream();
        await stream.CopyToAsync(memory);
        // The picker's content type is used when present. Otherwise the lowercased extension
        // decides, so ".PDF" maps to application/pdf, and unknown extensions become
        // application/octet-stream.
        var contentType = picked.ContentType ?? System.IO.Path.GetExtension(picked.FileName).ToLowerInvariant() switch
        {
            ".pdf" => "application/pdf", ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg", ".txt" => "text/plain", ".csv" => "text/csv", ".xml" => "application/xml",
            _ => "application/octet-stream"
        };
        // The evidence is tied to the new source id and the chosen legal entity, with the
        // classification "Internal".
        await documentWorkspace.UploadAsync(new FireDB.Shared.DTOs.Procurement.ProcurementDocumentUploadDto(
            title, "Nachweis zur regulatorischen Quelle", "RegulatorySourceEvidence", "RegulatorySource", sourceId,
            legalEntityId, picked.FileName, contentType, memory.ToArray(), null, null, null, "Internal", null), Guid.NewGuid());
        await owner.DisplayAlert("Nachweis gespeichert", "Die Datei wurde geprüft und als unveränderliche Version gespeichert.", "OK");
    }

    /// <summary>
    /// Walks the user through a fixed series of dialogs: rule type, authority, scope, one step per
    /// field, source and description. It then shows a server preview and saves only after
    /// confirmation. Any cancel returns without saving, and every exception in the flow ends in one
    /// of the two alerts below.
    /// </summary>
    private async Task CreateGuidedRuleAsync(Microsoft.Maui.Controls.Page owner, string key, string title)
    {
        try
        {
        var catalog = await regulatoryAdmin.RuleBuilderCatalogAsync();
        await Help(owner, "Regelart", "Wählen Sie aus, welche Vorgabe FireDB mit dieser Regel steuern soll. Eine Regel kann zum Beispiel eine Freigabe verlangen, ein Dokument vorschreiben oder eine Mindestanzahl von Angeboten festlegen.");
        var labels = catalog.RuleTypes.Select(x => x.Name).ToArray();
        var selected = await owner.DisplayActionSheet("Welche Art von Regel möchten Sie anlegen?", "Abbrechen", null, labels);
        // The sheet result is matched back by Name. Cancel or dismissal gives no match and ends
        // the flow.
        var type = catalog.RuleTypes.FirstOrDefault(x => x.Name == selected);
        if (type is null) return;
        var authorityLabels = type.SupportedAuthorities.Select(ProcurementUi.DisplayValue).ToArray();
        var authoritySelection = await owner.DisplayActionSheet("Art der Grundlage", "Abbrechen", null, authorityLabels);
        // The labels were built in the same order as SupportedAuthorities, so the label's position
        // identifies the authority.
        var authorityIndex = Array.IndexOf(authorityLabels, authoritySelection);
        if (authorityIndex < 0) return;
        var authority = type.SupportedAuthorities[authorityIndex];
        await Help(owner, "Geltungsbereich", "Der Geltungsbereich legt fest, für welche Organisation oder Verwaltungsebene die Regel gilt, zum Beispiel eine Ortswehr, eine Kommune oder einen Rechtsträger.");
        // Only Global, LegalEntity and Station are offered, without duplicates. If the type allows
        // none of them, Global becomes the single choice.
        var supportedScopes = type.AllowedScopeDimensions.Where(x => x is "Global" or "LegalEntity" or "Station").Distinct().ToArray();
        if (supportedScopes.Length == 0) supportedScopes = ["Global"];
        var scopeLabels = supportedScopes.Select(ProcurementUi.DisplayValue).ToArray();
        var scopeLabel = await owner.DisplayActionSheet("Geltungsbereich", "Abbrechen", null, scopeLabels);
        var scopeIndex = Array.IndexOf(scopeLabels, scopeLabel);
        if (scopeIndex < 0) return;
        var scopeType = supportedScopes[scopeIndex];
        // "*" with the display "Global" is kept when the scope is global. Otherwise the chosen
        // organisation replaces both.
        var scopeReference = "*";
        var scopeDisplay = "Global";
        if (scopeType != "Global")
        {
            var scopes = await accessControl.GetRoleAssignmentScopesAsync(scopeType);
            var chosenLabel = await owner.DisplayActionSheet("Organisation auswählen", "Abbrechen", null, scopes.Select(x => x.DisplayName).ToArray());
            var chosen = scopes.FirstOrDefault(x => x.DisplayName == chosenLabel);
            if (chosen is null) return;
            scopeReference = chosen.ScopeReference;
            scopeDisplay = chosen.DisplayName;
        }
        var values = new Dictionary<string, object>();
        foreach (var field in type.Fields)
        {
            await Help(owner, field.Label, FieldHelp(field.Key));
            object? value;
            // Currency fields are not asked for. They are always set to "EUR", and the user only
            // sees a notice.
            if (field.FieldType == "currency")
            {
                value = "EUR";
                await owner.DisplayAlert("Währung", "€ – Euro ist typisiert vorausgewählt.", "Weiter");
            }
            else if (field.FieldType == "choice")
            {
                var options = field.Options ?? [];
                var optionLabels = options.Select(ProcurementUi.DisplayValue).ToArray();
                var optionLabel = await owner.DisplayActionSheet(field.Label, "Abbrechen", null, optionLabels);
                var optionIndex = Array.IndexOf(optionLabels, optionLabel);
                // A cancelled choice gives null, which fails a required field below or is left out
                // for an optional one.
                value = optionIndex < 0 ? null : options[optionIndex];
            }
            else if (field.FieldType == "role")
            {
                var roles = catalog.Roles.Where(x => x.Active).ToArray();
                var roleLabel = await owner.DisplayActionSheet(field.Label, "Abbrechen", null, roles.Select(x => x.PickerLabel).ToArray());
                // Only active roles are offered. The stored value is the RoleId of the first role
                // whose PickerLabel matches, or null.
                value = roles.FirstOrDefault(x => x.PickerLabel == roleLabel)?.RoleId;
            }
            else if (field.FieldType == "boolean")
            {
                // "Ja" gives true and "Nein" gives false, so a boolean field always has a value.
                value = await owner.DisplayAlert(field.Label, "Bitte auswählen.", "Ja", "Nein");
            }
            else
            {
                var input = await owner.DisplayPromptAsync(type.Name, field.Label, "Weiter", "Abbrechen", keyboard: field.FieldType is "money" or "integer" ? Keyboard.Numeric : Keyboard.Default);
                // Integer and money input is converted when it parses; money uses the current
                // culture. Example: "12" for an integer field gives 12, while "abc" stays the
                // string "abc".
                value = field.FieldType == "integer" && int.TryParse(input, out var i) ? i
                    : field.FieldType == "money" && decimal.TryParse(input, out var money) ? money
                    : input;
            }
            // One missing required field ends the whole builder, and any values entered so far are
            // discarded.
            if (field.Required && (value is null || value is string text && string.IsNullOrWhiteSpace(text)))
            { await owner.DisplayAlert("Eingabe fehlt", "'" + field.Label + "' ist erforderlich.", "OK"); return; }
            // Null values and any value whose text is exactly "Abbrechen" are left out, so skipped
            // optional fields are absent from the request.
            if (value is not null && value.ToString() != "Abbrechen")
                values[field.Key] = value;
        }
        // Example: comparison "gte" with amount 500 shows "Diese Regel gilt ab einschließlich 500
        // €." The hint appears only when both values were entered.
        if (type.Key == "ValueBasedApproval" && values.TryGetValue("amount", out var amountValue)
            && values.TryGetValue("comparison", out var comparisonValue))
            await owner.DisplayAlert("So wird der Wert geprüft", ComparisonExample(comparisonValue?.ToString(), amountValue), "Weiter");
        await Help(owner, "Quelle & Nachweis", "Hinterlegen Sie die Rechtsgrundlage, Dienstanweisung oder andere fachliche Vorgabe, auf der diese Regel beruht.");
        // Offers at most the 100 most recently created sources.
        var sourcePage = await regulatorySources.ListAsync(new FireDB.Shared.DTOs.Procurement.ProcurementQuery(null, null, null, null, null, null, null, "created_at", "desc", 0, 100, null));
        var sourceOptions = sourcePage.Items.Select(x => x.Title + " · " + x.Number).ToArray();
        // With no sources the sheet is skipped, so the label is null, the index is -1 and no
        // source is attached.
        var sourceLabel = sourceOptions.Length == 0 ? null : await owner.DisplayActionSheet("Quelle auswählen", "Ohne Quelle fortfahren", null, sourceOptions);
        var sourceIndex = Array.IndexOf(sourceOptions, sourceLabel);
        // The chosen source is referenced by its Number, and the title is used only in the
        // confirmation text.
        var source = sourceIndex >= 0 ? sourcePage.Items[sourceIndex].Number : null;
        var description = await owner.DisplayPromptAsync("Beschreibung", "Fachliche Beschreibung (optional):");
        // Scope mode and reference go in a dictionary. The rule becomes effective now in UTC and
        // carries either no source or exactly one.
        var request = new GuidedRegulatoryRuleDto(type.Key, key, title, description, authority,
            new Dictionary<string, object> { ["scopeMode"] = scopeType, ["scopeReference"] = scopeReference }, DateTimeOffset.UtcNow, null,
            string.IsNullOrWhiteSpace(source) ? [] : [source], values);
        // The server builds the preview summary. Nothing is stored unless the user presses
        // "Speichern".
        var preview = await regulatoryAdmin.PreviewRuleAsync(request);
        if (!await owner.DisplayAlert("Regel prüfen", $"{preview.Summary}\n\nRegelart: {type.Name}\nGeltungsbereich: {scopeDisplay}\nQuelle: {(sourceIndex >= 0 ? sourcePage.Items[sourceIndex].Title : "Keine Quelle zugeordnet")}", "Speichern", "Abbrechen"))
            return;
        await regulatoryAdmin.CreateGuidedRuleAsync(request, Guid.NewGuid());
        await owner.DisplayAlert("Gespeichert", "Die Regel wurde gespeichert.", "OK");
        await ReloadAsync();
        }
        catch (FireDB.Client.Procurement.Errors.ProcurementClientException ex)
            when (ex.Error.Kind == FireDB.Client.Procurement.Errors.ProcurementClientErrorKind.BusinessRuleViolation)
        {
            await owner.DisplayAlert("Zwischenzeitliche Änderung", "Die Regel wurde zwischenzeitlich von einer anderen Person geändert. Bitte aktualisieren und erneut prüfen.", "OK");
        }
        catch (Exception)
        {
            await owner.DisplayAlert("Regel konnte nicht gespeichert werden", "Bitte prüfen Sie die Eingaben und versuchen Sie es erneut.", "OK");
        }
    }

    /// <summary>
    /// Every help dialog has a single "Weiter" button, so it only pauses the flow and never cancels
    /// it.
    /// </summary>
    private static Task Help(Microsoft.Maui.Controls.Page owner, string title, string message) => owner.DisplayAlert("Was wird hier festgelegt? · " + title, message, "Weiter");

    /// <summary>
    /// Keys that share a meaning share a text, for example all four role keys. Unknown keys get the
    /// generic text.
    /// </summary>
    private static string FieldHelp(string key) => key switch
    {
        "targetType" => "Hier legen Sie fest, auf welchen Teil des Beschaffungsvorgangs die Regel angewendet wird, zum Beispiel auf eine Bestellung oder einen Beschaffungsvorgang.",
        "comparison" => "Der Vergleich bestimmt, ab welchem Wert die Regel greift. Beispiel: Bei „größer als 500 €“ gilt die Regel erst bei einem Wert über 500,00 €.",
        "amount" or "minimumAmount" or "maximumAmount" => "Bedingungen bestimmen, wann die Regel angewendet wird. Geben Sie hier den fachlich maßgeblichen Grenzwert ein.",
        "valueBasis" => "Legen Sie fest, ob bei einer Wertgrenze der Brutto- oder Nettowert maßgeblich ist.",
        "roleId" or "requiredRoleId" or "approvalRoleId" or "reviewRoleId" => "Wählen Sie die Rolle aus, die diese Aufgabe übernehmen soll. FireDB berücksichtigt Rollenzuweisung und Geltungsbereich; zusätzlich muss die erforderliche Berechtigung vorhanden sein.",
        "currency" => "Wählen Sie die Währung aus. Für diese Installation ist € – Euro (EUR) vorausgewählt und typisiert.",
        _ => "Legen Sie den fachlichen Wert für diesen Bestandteil der Regel fest. Die technische Regel wird anschließend sicher durch den Server erzeugt.",
    };

    /// <summary>
    /// The amount is inserted with its default formatting. An unknown or null comparison gives the
    /// generic sentence.
    /// </summary>
    private static string ComparisonExample(string? comparison, object amount) => comparison switch
    {
        "gt" => $"Diese Regel gilt bei einem Wert über {amount} €.",
        "gte" => $"Diese Regel gilt ab einschließlich {amount} €.",
        "lt" => $"Diese Regel gilt bei einem Wert unter {amount} €.",
        "lte" => $"Diese Regel gilt bis einschließlich {amount} €.",
        "equals" => $"Diese Regel gilt genau bei {amount} €.",
        _ => "Die Regel gilt entsprechend dem gewählten Vergleich.",
    };

    /// <summary>
    /// A truncating single-line label for compact tables. When a description is given, it becomes
    /// both the semantic description and the tooltip.
    /// </summary>
    internal static Label Cell(string value, string? description = null, bool bold = false)
    {
        var label = new Label
        {
            Text = value,
            FontSize = 11,
            FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None,
            LineBreakMode = LineBreakMode.TailTruncation,
            VerticalTextAlignment = TextAlignment.Center,
        };
        label.TextColor = InventoryVisual.Color("PimTextPrimary", "#111827");
        if (!string.IsNullOrWhiteSpace(description))
        {
            SemanticProperties.SetDescription(label, description);
            ToolTipProperties.SetText(label, description);
        }
        return label;
    }
}
