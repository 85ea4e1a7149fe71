/*
 * Loads a page of stock entries, the selected stock entry with its paged timeline, and the context
 * flag that says whether stock may be managed. It also applies receive, issue and adjust
 * movements. Mutations need a selected entry, and afterwards they reload that entry, reset its
 * timeline to the first page, and refresh the list using the query from the last LoadAsync.
 * timelineOffset drives the two computed paging flags, which have no setters, so each method that
 * changes it raises their change notifications by hand.
 */
using FireDB.Client.Inventory.Repositories; using FireDB.Shared.DTOs.Inventory;
namespace FireDB.Client.Inventory.ViewModels;
public sealed class StockViewModel(IInventoryClientFacade facade) : InventoryViewModelBase {
    /// <summary>
    /// lastQuery starts as a default query until LoadAsync stores the caller's query.
    /// </summary>
    private const int TimelinePageSize = 25; private InventoryStockQuery lastQuery=new(); private InventoryPageDto<InventoryStockSummaryDto>? page; private InventoryStockSummaryDto? selectedStock;private InventoryTimelinePageDto? timeline; private int timelineOffset; private bool canManageStock;
    /// <summary>
    /// Next is allowed while the items seen so far are fewer than the total. With offset 25, 25
    /// items and a total of 60, 50 &lt; 60 gives true. With offset 50, 10 items and a total of 60,
    /// 60 &lt; 60 gives false.
    /// </summary>
    public InventoryPageDto<InventoryStockSummaryDto>? Page {get=>page;private set=>Set(ref page,value);} public InventoryStockSummaryDto? SelectedStock {get=>selectedStock;private set=>Set(ref selectedStock,value);} public InventoryTimelinePageDto? Timeline {get=>timeline;private set=>Set(ref timeline,value);} public bool CanLoadPreviousTimeline=>timelineOffset>0; public bool CanLoadNextTimeline=>Timeline is not null && timelineOffset+Timeline.Items.Count<Timeline.Total; public bool CanManageStock {get=>canManageStock;private set=>Set(ref canManageStock,value);}
    /// <summary>
    /// The page and the context are requested together, so reading Result after WhenAll does not
    /// block. The query is stored before the fetch, so it is kept for later refreshes even if the
    /// fetch fails.
    /// </summary>
    public Task LoadAsync(InventoryStockQuery query, CancellationToken ct=default)=>RunAsync(async()=>{lastQuery=query;var pageTask=facade.Stock.GetAsync(query,ct);var contextTask=facade.Stock.GetContextAsync(ct);await Task.WhenAll(pageTask,contextTask).ConfigureAwait(false);Page=pageTask.Result;CanManageStock=contextTask.Result.CanManageStock;});
    /// <summary>
    /// The entry, the context and the first timeline page are fetched concurrently. The offset is
    /// reset to 0 to match that first page.
    /// </summary>
    public Task LoadDetailAsync(Guid id, CancellationToken ct=default)=>RunAsync(async()=>{var stockTask=facade.Stock.GetByIdAsync(id,ct);var contextTask=facade.Stock.GetContextAsync(ct);var timelineTask=facade.Stock.GetTimelineAsync(id,0,TimelinePageSize,ct);await Task.WhenAll(stockTask,contextTask,timelineTask).ConfigureAwait(false);SelectedStock=stockTask.Result;CanManageStock=contextTask.Result.CanManageStock;timelineOffset=0;Timeline=timelineTask.Result;OnPropertyChanged(nameof(CanLoadPreviousTimeline));OnPropertyChanged(nameof(CanLoadNextTimeline));});
    /// <summary>
    /// Previous clamps at zero: from offset 10 it asks for max(0, -15) = 0. Next does not check the
    /// total itself, so that limit depends on CanLoadNextTimeline.
    /// </summary>
    public Task LoadPreviousTimelineAsync(CancellationToken ct=default)=>LoadTimelinePageAsync(Math.Max(0,timelineOffset-TimelinePageSize),ct); public Task LoadNextTimelineAsync(CancellationToken ct=default)=>LoadTimelinePageAsync(timelineOffset+TimelinePageSize,ct);
    /// <summary>
    /// A blank reason is sent as null, and any other reason is trimmed.
    /// </summary>
    public Task ReceiveAsync(decimal quantity, string? reason, Guid correlationId, CancellationToken ct=default)=>MutateAsync((id,token)=>facade.Stock.ReceiveAsync(id,new InventoryStockMovementDto(quantity,Clean(reason),null,null,correlationId),token),ct);
    public Task IssueAsync(decimal quantity, string? reason, Guid correlationId, CancellationToken ct=default)=>MutateAsync((id,token)=>facade.Stock.IssueAsync(id,new InventoryStockMovementDto(quantity,Clean(reason),null,null,correlationId),token),ct);
    /// <summary>
    /// Unlike receive and issue, the reason is only trimmed, so whitespace becomes an empty string
    /// rather than null.
    /// </summary>
    public Task AdjustAsync(decimal quantityDelta, string reason, Guid correlationId, CancellationToken ct=default)=>MutateAsync((id,token)=>facade.Stock.AdjustAsync(id,new InventoryStockAdjustmentDto(quantityDelta,reason.Trim(),null,null,correlationId),token),ct);
    /// <summary>
    /// The selected entry is captured once, and its StockId is used for the command and for every
    /// reload that follows. The steps run one after another, and the list is refreshed only if a
    /// page was already loaded.
    /// </summary>
    private Task MutateAsync(Func<Guid, CancellationToken, Task> command, CancellationToken ct)=>RunAsync(async()=>{var current=SelectedStock??throw new InvalidOperationException("No stock selected.");await command(current.StockId,ct).ConfigureAwait(false);SelectedStock=await facade.Stock.GetByIdAsync(current.StockId,ct).ConfigureAwait(false);timelineOffset=0;Timeline=await facade.Stock.GetTimelineAsync(current.StockId,0,TimelinePageSize,ct).ConfigureAwait(false);OnPropertyChanged(nameof(CanLoadPreviousTimeline));OnPropertyChanged(nameof(CanLoadNextTimeline));if(Page is not null)Page=await facade.Stock.GetAsync(lastQuery,ct).ConfigureAwait(false);});
    /// <summary>
    /// The offset is clamped again before it is stored, so it never goes below zero.
    /// </summary>
    private Task LoadTimelinePageAsync(int offset, CancellationToken ct)=>RunAsync(async()=>{var current=SelectedStock??throw new InvalidOperationException("No stock selected.");timelineOffset=Math.Max(0,offset);Timeline=await facade.Stock.GetTimelineAsync(current.StockId,timelineOffset,TimelinePageSize,ct).ConfigureAwait(false);OnPropertyChanged(nameof(CanLoadPreviousTimeline));OnPropertyChanged(nameof(CanLoadNextTimeline));});
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
