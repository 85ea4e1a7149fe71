/*
 * Builds a personal procurement and inventory dashboard. LoadAsync fetches the inventory
 * view-model data and the personal procurement dashboard at the same time, and keeps the dashboard
 * in a field. Render is called by the base class after a load that is still current. It rebuilds
 * Body from that field and the view model's counts. Its buttons either go through the navigation
 * service or start the requirement wizard. The wizard gets the operational and document
 * repositories and an owner page that is resolved when the button is clicked.
 */
using FireDB.PIM.Controls;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using MC = Microsoft.Maui.Controls;
using SC = Microsoft.Maui.Controls.Shapes;
using FireDB.Client.Inventory.ViewModels;
using FireDB.Client.Procurement.Repositories;
using FireDB.PIM.Navigation;

namespace FireDB.PIM.Views;

public sealed class InventoryDashboardView : InventoryViewBase<InventoryDashboardViewModel>
{
    private readonly IProcurementDashboardRepository procurement;
    private readonly IProcurementOperationalRepository operations;
    private readonly IProcurementDocumentWorkspaceRepository documents;
    /// <summary>
    /// Stays null until a LoadAsync completes; Render treats null as no tasks and no cases, so the
    /// header shows a count of 0 and both empty states appear.
    /// </summary>
    private FireDB.Shared.DTOs.Procurement.PimPersonalDashboardDto? personal;
    public InventoryDashboardView(InventoryDashboardViewModel vm,IProcurementClientFacade facade,IPimNavigationService nav):base(vm,nav,"Dashboard")
    {
        procurement=facade.Dashboard; operations=facade.Operations; documents=facade.DocumentWorkspace;
    }
    protected override async Task LoadAsync(CancellationToken ct)
    {
        // Both calls start before either is awaited, so they run concurrently; if the view-model
        // load throws, personal keeps its previous value.
        var task=ViewModel.LoadAsync(ct); var dashboard=procurement.GetPersonalAsync(ct); await task; personal=await dashboard;
    }
    protected override void Render()
    {
        Workspace.EnsureNavigationStructure(ViewModel.Categories); Workspace.ShowModuleNavigation();
        Workspace.SetHeader(new InventoryManagementHeader("Dashboard", "Meine Aufgaben und laufenden Beschaffungsvorgänge", null, RefreshAction("Aktualisieren")));
        // Clearing first makes each Render after a reload replace the sections instead of
        // appending a second copy.
        InventoryVisual.Clear(Body);
        var quick=new InventorySection("Schnellaktionen","Häufige fachliche Einstiege.");
        var createRequirement=InventoryVisual.Action("Neuen Bedarf erfassen",true,false);
        // The owner page is resolved only on click; OwnerPage throws if neither window has a page
        // at that moment.
        createRequirement.Clicked+=async(_,_)=>await ProcurementOperationalWizard.CreateRequirementAsync(OwnerPage(),operations,documents,Navigation);
        quick.Actions.Add(createRequirement); Body.Add(quick);
        var grid=new MC.Grid{ColumnDefinitions={new MC.ColumnDefinition(GridLength.Star),new MC.ColumnDefinition(GridLength.Star)},ColumnSpacing=12};
        // The title count comes from OpenCount, not from the cards, which are capped at eight; for
        // example, 12 open tasks show "(12)" above 8 cards.
        var tasks=new InventorySection($"Meine Aufgaben ({personal?.Tasks.OpenCount??0})","Dieselbe serverautoritativ gefilterte Projektion wie die Glocke.");
        foreach(var task in personal?.Tasks.Items.Take(8)??Array.Empty<FireDB.Shared.DTOs.Platform.UserTaskDto>())
        { var b=InventoryVisual.Action(task.Title,false,false); b.Clicked+=(_,_)=>{ if(Guid.TryParse(task.ResourceId,out var id))Navigation.OpenProcurementDetail(task.ResourceKind,id,task.ActionKey);};
            tasks.Fields.Add(Card(new MC.VerticalStackLayout{Spacing=3,Children={b,Text(task.Summary,false),Text(task.RequiredRoleDisplayName??"",false)}})); }
        if(tasks.Fields.Count==0)tasks.Fields.Add(new InventoryEmptyState("Keine offenen Aufgaben","Aktuell sind keine persönlichen Aufgaben offen."));
        var cases=new InventorySection("Vorgänge mit meiner Beteiligung","Aktive Vorgänge mit konkreter fachlicher Beziehung.");
        foreach(var item in personal?.InvolvedCases??Array.Empty<FireDB.Shared.DTOs.Procurement.PimInvolvedCaseDto>())
        { var title=InventoryVisual.Action(item.CaseNumber+" · "+item.Title,false,false);title.Clicked+=(_,_)=>Navigation.OpenProcurementDetail("cases",item.CaseId,null);
            cases.Fields.Add(Card(new MC.VerticalStackLayout{Spacing=3,Children={title,Text(ProcurementUi.DisplayValue(item.Status)+" · "+item.CurrentStep,false),Text(string.Join(", ",item.InvolvementReasons),false)}}));}
        if(cases.Fields.Count==0)cases.Fields.Add(new InventoryEmptyState("Keine laufenden Vorgänge","Aktuell gibt es keine laufenden Beschaffungsvorgänge mit Ihrer Beteiligung."));
        // tasks lands in column 0, row 0 by default and cases in column 1, so the two sections sit
        // side by side at equal Star widths.
        grid.Add(tasks); grid.Add(cases,1,0); Body.Add(grid);
        var modules=new InventorySection("Modulbestand","Kompakter Überblick über Inventardaten.");
        modules.Fields.Add(new InventoryFieldDisplay("Artikel",ViewModel.ArticleCount.ToString()));modules.Fields.Add(new InventoryFieldDisplay("Assets",ViewModel.AssetCount.ToString()));modules.Fields.Add(new InventoryFieldDisplay("Bestandspositionen",ViewModel.StockPositionCount.ToString()));Body.Add(modules);
        // Each label is paired with a navigation method group, and each button's handler invokes
        // its own pair's action.
        var inventory=new InventorySection("Inventar","Einzelassets, mengenbasierter Bestand, Standorte und Suche.");foreach((string label,Action action) in new (string,Action)[]{("Assets öffnen",Navigation.OpenAssets),("Bestand öffnen",Navigation.OpenStock),("Standorte öffnen",Navigation.OpenLocations),("Suche / Scan",Navigation.OpenSearch)})
        {var b=InventoryVisual.Action(label,false,false);b.Clicked+=(_,_)=>action();inventory.Actions.Add(b);}Body.Add(inventory);
        var catalog=new InventorySection("Artikel","Katalog- und Produkttypen als Grundlage für Assets, Bestand und künftige Bestellpositionen.");
        var catalogButton=InventoryVisual.Action("Artikelverwaltung öffnen",true,false);catalogButton.Clicked+=(_,_)=>Navigation.OpenArticles();catalog.Actions.Add(catalogButton);Body.Add(catalog);
    }
    /// <summary>
    /// The workspace window's page is tried before this view's own window, and an exception is
    /// thrown when both are missing.
    /// </summary>
    private MC.Page OwnerPage() => Workspace.Window?.Page ?? Window?.Page ?? throw new InvalidOperationException("PIM-Fenster nicht verfügbar.");
}
