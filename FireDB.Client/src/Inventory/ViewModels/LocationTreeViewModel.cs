/*
 * Fetches the location tree through the facade's location repository inside the base class's
 * RunAsync. Roots starts as an empty list and is replaced as a whole by the fetched list.
 */
using FireDB.Client.Inventory.Repositories; using FireDB.Shared.DTOs.Inventory;
namespace FireDB.Client.Inventory.ViewModels;
public sealed class LocationTreeViewModel(IInventoryClientFacade facade) : InventoryViewModelBase {
    private IReadOnlyList<InventoryLocationTreeNodeDto> roots=[]; public IReadOnlyList<InventoryLocationTreeNodeDto> Roots {get=>roots;private set=>Set(ref roots,value);}
    public Task LoadAsync(CancellationToken ct=default)=>RunAsync(async()=>{var value=await facade.Locations.GetTreeAsync(ct).ConfigureAwait(false);Roots=value;});
}
