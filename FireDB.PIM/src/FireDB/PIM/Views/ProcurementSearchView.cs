/*
 * Runs a server-side procurement search and shows the results one page at a time. Before each
 * search the entry's text is copied into the view model's Query. LoadAsync always starts at offset
 * 0 with a limit of 50, while the previous and next buttons re-run the search at the neighbouring
 * offset and call Render themselves. Tapping a result card builds a detail navigation request and
 * dispatches it on a later UI turn, showing an alert on an unexpected status or an exception. The
 * header and the search entry are built once and reused on every render.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FireDB.Client.Procurement.ViewModels;
using FireDB.PIM.Navigation;
using FireDB.Shared.Navigation;
using FireDB.Shared.Navigation.Procurement;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace FireDB.PIM.Views;

public sealed class ProcurementSearchView : ProcurementViewBase
{
    private readonly ProcurementSearchViewModel vm;
    private readonly IResourceNavigationDispatcher dispatcher;
/// <summary>
/// Kept as a field so the typed query survives re-renders and is read again by both LoadAsync and
/// the paging buttons.
/// </summary>
private readonly Entry search=new(){Placeholder="Beschaffungsakten, Bedarfe, Angebote, Bestellungen …",BackgroundColor=Colors.White};
    private readonly FireDB.PIM.Controls.InventoryManagementHeader header;

    public ProcurementSearchView(ProcurementSearchViewModel vm,IResourceNavigationDispatcher dispatcher,IPimNavigationService nav):base(nav)
    {
        this.vm=vm;this.dispatcher=dispatcher;BindingContext=vm;
        var searchButton=FireDB.PIM.Controls.InventoryVisual.HeaderAction("Suchen");searchButton.Clicked+=async(_,_)=>await ReloadAsync();
        // The Search button and the entry's Completed event both go through ReloadAsync, so
        // clicking and pressing Enter behave the same.
        header=new FireDB.PIM.Controls.InventoryManagementHeader("Beschaffungssuche","Serverseitige Suche und Deep Links",search,searchButton,RefreshButton());search.Completed+=async(_,_)=>await ReloadAsync();
    }
    /// <summary>
    /// A new load always goes back to the first page, and null entry text is searched as an empty
    /// string.
    /// </summary>
    protected override Task LoadAsync(CancellationToken ct){vm.Query=search.Text??string.Empty;return vm.SearchAsync(0,50,ct);}
    protected override void Render()
    {
        State(vm);Navigation.Workspace.SelectProcurement("search");Navigation.Workspace.SetHeader(header);
FireDB.PIM.Controls.InventoryVisual.Clear(Body);if(vm.Page is null)return;
        foreach(var result in vm.Page.Items)
        {
            var stack=new VerticalStackLayout{Spacing=2};stack.Children.Add(Text(result.Title,true));
            // A result with a null status shows a dash instead of an empty slot.
            stack.Children.Add(Text(ProcurementUi.Label(result.ResourceKind)+" · "+(result.Status??"–")));
            var card=Card(stack);var request=ProcurementNavigation.Detail(result.ResourceKind,result.ResourceId);
            card.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => QueueDeepLink(request)) });
            Body.Add(card);
        }AddPage(vm.Page.Offset,vm.Page.Limit,vm.Page.Total);
    }
void QueueDeepLink(ResourceNavigationRequest request)
{
    // Defer deliberately: MAUI Command callbacks run while the gesture recognizer
    // or card is still being torn down by the current render pass. Opening another
    // page from that stack can corrupt its visual parent graph. Dispatching after
    // the native gesture has unwound gives the page transition a clean UI turn.
    Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(1),async()=>
    {
        try
        {
            var result=await dispatcher.OpenAsync(request);
            // NoChange counts as success, so tapping a result that is already open shows no alert; the
            // PIM handler answers Opened or Activated (the window it navigated).
            if(result.Status is not ResourceNavigationStatus.Navigated and not ResourceNavigationStatus.NoChange and not ResourceNavigationStatus.Opened and not ResourceNavigationStatus.Activated)
                await Owner().DisplayAlert("Navigation",
                    $"Die Ressource konnte nicht geöffnet werden ({result.Status}).","OK");
        }
        catch(Exception ex)
        {
            // In the failure path the alert needs the view to still be attached to a window; if
            // Window or its Page is null, the exception is dropped without any message.
            var page=Window?.Page;
            if(page is not null)
                await page.DisplayAlert("Navigation",
                    "Die Ressource konnte nicht geöffnet werden: "+ex.Message,"OK");
        }
    });
}
    private void AddPage(int offset,int limit,int total)
    {
        var bar=new HorizontalStackLayout{Spacing=8};
        // The offset and limit are those of the page being rendered. From offset 30 with limit 50,
        // Math.Max sends Previous to 0 instead of -20, and at offset 0 the button is disabled.
        var previous=FireDB.PIM.Controls.InventoryVisual.Action("Zurück");previous.IsEnabled=offset>0;
        // The search runs without a cancellation token, and Render is called directly once it
        // finishes so the new page replaces the old cards.
        previous.Clicked+=async(_,_)=>{vm.Query=search.Text??"";await vm.SearchAsync(Math.Max(0,offset-limit),limit);Render();};
        // Next stays enabled while another page exists: offset 50, limit 50, total 120 gives 100 <
        // 120, so it is enabled, while at offset 100, 150 is not below 120, so it is disabled.
        var next=FireDB.PIM.Controls.InventoryVisual.Action("Weiter");next.IsEnabled=offset+limit<total;
        next.Clicked+=async(_,_)=>{vm.Query=search.Text??"";await vm.SearchAsync(offset+limit,limit);Render();};
        bar.Add(previous);bar.Add(next);Body.Add(bar);
    }
}
