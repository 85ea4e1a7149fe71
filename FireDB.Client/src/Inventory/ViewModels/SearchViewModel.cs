/*
 * Keeps the editable query text and the latest search result.
 */
using FireDB.Client.Inventory.Repositories; using FireDB.Shared.DTOs.Inventory;
namespace FireDB.Client.Inventory.ViewModels;
public sealed class SearchViewModel(IInventoryClientFacade facade) : InventoryViewModelBase {
    private string query=string.Empty; private InventorySearchResultDto? result;
    public string Query {get=>query;set=>Set(ref query,value);} public InventorySearchResultDto? Result {get=>result;private set=>Set(ref result,value);}
    /// <summary>
    /// A blank or whitespace-only query sets an empty result with three empty lists and never calls
    /// the server. Otherwise, the trimmed text is sent with a limit of 25.
    /// </summary>
    public Task SearchAsync(CancellationToken ct=default)=>RunAsync(async()=>{if(string.IsNullOrWhiteSpace(Query)){Result=new([],[],[]);return;}var value=await facade.Search.SearchAsync(Query.Trim(),25,ct).ConfigureAwait(false);Result=value;});
}
