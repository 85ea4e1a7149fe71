/*
 * Base for inventory views. It puts a state label above a Body stack inside a scroll view and runs
 * a cancellable load-then-render cycle. ReloadAsync cancels any earlier load and awaits the
 * subclass LoadAsync with a fresh token. It calls UpdateState and Render only while that load is
 * the newest, uncancelled one and the view is still loaded. Separately, every view-model property
 * change posts UpdateState to the main thread. Static helpers build the labels, cards and timeline
 * entries that subclasses place in Body.
 */
using FireDB.PIM.Controls;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using MC = Microsoft.Maui.Controls;
using SC = Microsoft.Maui.Controls.Shapes;
using FireDB.Client.Inventory.ViewModels;
using FireDB.PIM.Navigation;

namespace FireDB.PIM.Views;

public abstract class InventoryViewBase<TViewModel> : MC.ContentView,
    InventoryViewLifecycle
    where TViewModel : InventoryViewModelBase
{
    protected readonly TViewModel ViewModel;
    protected readonly IPimNavigationService Navigation;
    protected readonly MC.VerticalStackLayout Body=new(){Spacing=10};
    protected readonly MC.Label StateLabel=new(){FontSize=13};
    protected readonly FireDB.PIM.Workspace.InventoryWorkspaceLayout Workspace;
    /// <summary>
    /// Marks the newest load; it is replaced by each reload and set to null on unload or explicit
    /// cancellation.
    /// </summary>
    private System.Threading.CancellationTokenSource? loadCts;

    protected abstract Task LoadAsync(CancellationToken ct);
    protected abstract void Render();

    protected InventoryViewBase(TViewModel viewModel,IPimNavigationService navigation,string title)
    {
        ViewModel=viewModel; Navigation=navigation; BindingContext=viewModel; StateLabel.TextColor=InventoryVisual.Color("PimTextHint","#374151");
        var refreshButton = InventoryVisual.Action("Aktualisieren", false, false);
        refreshButton.Clicked += async (_, _) => await ReloadAsync();
        Content=new MC.ScrollView{Content=new MC.VerticalStackLayout{Spacing=12,Children={StateLabel,Body}},VerticalScrollBarVisibility=ScrollBarVisibility.Always};
        // This header is set once here; a subclass's Render can set its own header again, as the
        // dashboard does.
        Workspace=navigation.Workspace; Workspace.SetHeader(new InventoryManagementHeader(title, "ZenraNor Procurement & Inventory Management", null,refreshButton));
        // UI controls must be updated on the main thread, so the label refresh is posted there
        // whatever thread raised the change.
        viewModel.PropertyChanged+=(_,_)=>Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(UpdateState);
        // Cancelling on unload means a load that finishes afterwards sees cancellation or IsLoaded
        // false and skips Render.
        Unloaded+=(_,_)=>{ loadCts?.Cancel(); loadCts?.Dispose(); loadCts=null; };
        MC.SemanticProperties.SetDescription(refreshButton,title+" neu laden");
    }
    protected async Task ReloadAsync()
    {
        // The earlier call holds its own source; after this cancel, it returns at the catch or at
        // the check below without rendering.
        loadCts?.Cancel();
        loadCts?.Dispose();
        var currentLoad = new System.Threading.CancellationTokenSource();
        loadCts = currentLoad;
        try
        {
            await LoadAsync(currentLoad.Token);
        }
        catch (OperationCanceledException) when (currentLoad.IsCancellationRequested)
        {
            return;
        }

        // If refresh is clicked twice and the first load finishes last, loadCts no longer refers
        // to its source, so only the second load renders.
        if (!ReferenceEquals(loadCts, currentLoad) ||
            currentLoad.IsCancellationRequested ||
            !IsLoaded)
        {
            return;
        }

        UpdateState();
        Render();
    }
    Task InventoryViewLifecycle.RefreshAsync() => ReloadAsync();
    /// <summary>
    /// Has the same effect as unloading: any running load is cancelled and can no longer render.
    /// </summary>
    void InventoryViewLifecycle.CancelPendingOperations()
    {
        loadCts?.Cancel();
        loadCts?.Dispose();
        loadCts = null;
    }
    /// <summary>
    /// Subclasses override this to show "Keine Einträge vorhanden." when the view model is neither
    /// busy nor in error.
    /// </summary>
    protected virtual bool IsEmpty()=>false;
    private void UpdateState()
    {
        // Busy wins over error, error over empty; when none applies, the text is empty and the
        // next line hides the label.
        StateLabel.Text=ViewModel.IsBusy?"Daten werden geladen …":ViewModel.Error is not null?ViewModel.Error.Message+" ("+ViewModel.Error.Code+")":IsEmpty()?"Keine Einträge vorhanden.":string.Empty;
        StateLabel.IsVisible=!string.IsNullOrEmpty(StateLabel.Text);
    }
    protected static MC.Label Text(string value,bool heading=false)=>new(){Text=value,FontSize=heading?16:13,FontAttributes=heading?MC.FontAttributes.Bold:MC.FontAttributes.None,TextColor=InventoryVisual.Color(heading?"PimTextPrimary":"PimTextHint",heading?"#111827":"#374151")};
    protected static MC.Border Card(MC.View content)=>new(){Content=content,Padding=12,Margin=new Thickness(0,3),BackgroundColor=InventoryVisual.Color("PimInputBackground","#FFFFFF"),Stroke=InventoryVisual.Color("PimBorderLight","#E5E7EB"),StrokeShape=new SC.RoundRectangle{CornerRadius=8}};
    protected void ShowCategoryTree(string section,IReadOnlyList<FireDB.Shared.DTOs.Inventory.InventoryCategoryTreeNodeDto> categories,Guid? selectedCategory,Action<Guid?> selectCategory)=>Workspace.ShowCategoryTree(section,categories,selectedCategory,selectCategory);
    protected MC.Button RefreshAction(string title="Aktualisieren"){var b=InventoryVisual.HeaderAction(title,false);b.Clicked+=async(_,_)=>await ReloadAsync();return b;}
    protected static void AddTimeline(MC.VerticalStackLayout body,FireDB.Shared.DTOs.Inventory.InventoryTimelinePageDto page)
    {
        // An empty page adds only the empty state and returns before the range line is written.
        if(page.Items.Count==0){body.Add(new InventoryEmptyState("Keine Ereignisse","Für den gewählten Bereich liegen keine historischen Ereignisse vor."));return;}
        foreach(var e in page.Items)
        {
            var card=new MC.VerticalStackLayout{Spacing=3};card.Add(Text(e.Title,true));card.Add(Text(e.OccurredAt.LocalDateTime.ToString("g")+(string.IsNullOrWhiteSpace(e.ActorDisplay)?"":" · "+e.ActorDisplay),false));
            // The Delta format prints positives with a plus and zero as "0", with up to four
            // decimals; for example, 2.5 gives "+2.5" and -0.125 gives "-0.125". ResultingQuantity
            // always shows four decimals.
            if(!string.IsNullOrWhiteSpace(e.Summary))card.Add(Text(e.Summary,false));if(e.Delta is{} delta)card.Add(Text($"Änderung: {delta:+0.####;-0.####;0} {e.Unit}",false));if(e.ResultingQuantity is {} q)card.Add(Text($"Bestand danach: {q:N4} {e.Unit}",false));if(!string.IsNullOrWhiteSpace(e.Reason))card.Add(Text("Grund: "+e.Reason,false));if(!string.IsNullOrWhiteSpace(e.Reference))card.Add(Text("Referenz: "+e.Reference,false));
            body.Add(Card(card));
        }
        // Offset is zero-based; for example, Offset 20 with 10 items and Total 57 prints "21–30
        // von 57".
        body.Add(Text($"{page.Offset+1}–{page.Offset+page.Items.Count} von {page.Total}",false));
    }
}
