/*
 * Builds the procurement management dashboard. LoadAsync asks the view model to load, passing
 * true. Render then sets the workspace header, with a create-requirement action and a refresh
 * button, and clears the body. It then lays out one tappable count card per procurement resource
 * in a three-column grid, and each card opens the list for its resource. If the dashboard data is
 * null, the header is still set but the body stays empty.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FireDB.Client.Procurement.Repositories;
using FireDB.Client.Procurement.ViewModels;
using FireDB.PIM.Navigation;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace FireDB.PIM.Views;

public sealed class ProcurementDashboardView : ProcurementViewBase
{
    private readonly ProcurementDashboardViewModel vm;
    private readonly IProcurementOperationalRepository operations;
    private readonly IProcurementDocumentWorkspaceRepository documents;

    public ProcurementDashboardView(ProcurementDashboardViewModel vm,
        IProcurementClientFacade facade,
        IPimNavigationService nav) : base(nav)
    {
        // The facade's Operations and DocumentWorkspace repositories are captured once here and
        // handed to the requirement wizard on every click of the create action.
        this.vm = vm; this.operations = facade.Operations; this.documents = facade.DocumentWorkspace; BindingContext = vm;
    }
    protected override Task LoadAsync(CancellationToken ct) => vm.LoadAsync(true, ct);
    protected override void Render()
    {
        State(vm);Navigation.Workspace.SelectProcurement("dashboard");
        var create=FireDB.PIM.Controls.InventoryVisual.HeaderAction("Neuen Bedarf erfassen",true); create.Clicked+=async(_,_)=>await ProcurementOperationalWizard.CreateRequirementAsync(
         Owner(),operations,documents,Navigation);Navigation.Workspace.SetHeader(new FireDB.PIM.Controls.InventoryManagementHeader("Beschaffung",
         "Managementübersicht",null,create,RefreshButton()));
FireDB.PIM.Controls.InventoryVisual.Clear(Body);if(vm.Dashboard is null)return;
        var grid=new Grid{ColumnDefinitions=new ColumnDefinitionCollection{new ColumnDefinition(GridLength.Star),new ColumnDefinition(GridLength.Star),new ColumnDefinition(GridLength.Star)},RowSpacing=10,ColumnSpacing=10};
        var i=0;
        foreach(var item in DashboardItems(vm.Dashboard.Counts))
        {
            var stack=new VerticalStackLayout{Spacing=4};stack.Children.Add(Text(item.Label,true));
            stack.Children.Add(new Label{Text=item.Count.ToString(),FontSize=28,FontAttributes=FontAttributes.Bold});
            var card=Card(stack);card.GestureRecognizers.Add(new TapGestureRecognizer{Command=new Command(()=>Navigation.OpenProcurementList(item.Resource))});
            // Cards fill row by row, three per row: with eleven items, index 9 lands at column 0,
            // row 3 and index 10 at column 1, row 3, so the last row holds two cards.
            grid.Add(card,i%3,i/3);i++;
        }Body.Add(grid);
    }
    private static IEnumerable<(string Resource,string Label,int Count)> DashboardItems(IReadOnlyDictionary<string,int> counts)
    {
        // The fixed array decides both which cards appear and their order. A resource absent from
        // the server's counts still gets a card, showing 0 via TryGetValue, and
        // "regulatory-decisions" takes its own label instead of ProcurementUi.Label.
        foreach(var resource in new[]{"requirements","cases","procedures","solicitations","bids","evaluations","awards","orders","receipts","document-requirements","regulatory-decisions"})
            yield return (resource,resource=="regulatory-decisions"?"Regulatorische Entscheidungen":ProcurementUi.Label(resource),counts.TryGetValue(resource,out var count)?count:0);
    }
}
