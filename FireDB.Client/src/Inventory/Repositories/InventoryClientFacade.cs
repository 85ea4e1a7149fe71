/*
 * Exposes the inventory repositories through one facade, and each repository forwards its calls to
 * the injected API client inside a shared Execute wrapper. Execute awaits the call and rethrows
 * any exception as the error that InventoryClientErrorMapper.Map returns, so callers meet one
 * mapped error form for every repository method. Calls that yield no data return true inside their
 * lambda so they fit Execute's Func<Task<T>> shape.
 */
using FireDB.Client.Inventory.Api;
using FireDB.Client.Inventory.Errors;
using FireDB.Shared.DTOs.Inventory;
namespace FireDB.Client.Inventory.Repositories;
/// <summary>
/// Holds the five repositories passed to its constructor and returns them unchanged from its
/// properties, with no calls or state of its own.
/// </summary>
public sealed class InventoryClientFacade(IInventoryArticleRepository articles, IInventoryAssetRepository assets,
    IInventoryLocationRepository locations, IInventoryStockRepository stock, IInventorySearchRepository search) : IInventoryClientFacade {
    public IInventoryArticleRepository Articles =>articles; public IInventoryAssetRepository Assets=>assets; public IInventoryLocationRepository Locations=>locations; public IInventoryStockRepository Stock=>stock; public IInventorySearchRepository Search=>search;
}
/// <summary>
/// Any exception from the awaited operation is caught, including cancellation, and the exception
/// returned by Map is thrown in its place. ConfigureAwait(false) lets the continuation run off the
/// caller's synchronization context.
/// </summary>
public abstract class InventoryRepository { protected static async Task<T> Execute<T>(Func<Task<T>> operation){ try{return await operation().ConfigureAwait(false);}catch(Exception exception){throw InventoryClientErrorMapper.Map(exception);}}}
public sealed class InventoryArticleRepository(IInventoryApiClient api):InventoryRepository,IInventoryArticleRepository {
    public Task<InventoryPageDto<InventoryArticleSummaryDto>> GetAsync(InventoryArticleQuery query,CancellationToken ct=default)=>Execute(()=>api.GetArticlesAsync(query,ct));
    /// <summary>
    /// The nullable result type lets the API client report a missing article as null rather than as
    /// an error.
    /// </summary>
    public Task<InventoryArticleDetailDto?> GetByIdAsync(Guid id,CancellationToken ct=default)=>Execute(()=>api.GetArticleAsync(id,ct));
    public Task<IReadOnlyList<InventoryCategoryTreeNodeDto>> GetCategoryTreeAsync(CancellationToken ct=default)=>Execute(()=>api.GetCategoryTreeAsync(ct)); }
public sealed class InventoryAssetRepository(IInventoryApiClient api):InventoryRepository,IInventoryAssetRepository {
    public Task<InventoryPageDto<InventoryAssetSummaryDto>> GetAsync(InventoryAssetQuery query,CancellationToken ct=default)=>Execute(()=>api.GetAssetsAsync(query,ct));
    public Task<InventoryAssetDetailDto?> GetByIdAsync(Guid id,CancellationToken ct=default)=>Execute(()=>api.GetAssetAsync(id,ct));
    public Task<InventoryAssetMetadataDto?> GetMetadataAsync(Guid id,CancellationToken ct=default)=>Execute(()=>api.GetAssetMetadataAsync(id,ct));
    /// <summary>
    /// The section supplies the key, record index, schema version and row version, and these are
    /// sent with the new data. A fresh Guid is created on every call, so a caller that calls again
    /// after a failure sends a different Guid each time.
    /// </summary>
    public Task<InventoryMetadataSectionDto?> SaveMetadataAsync(Guid id,InventoryMetadataSectionDto section,IReadOnlyDictionary<string,object?> data,CancellationToken ct=default)=>Execute(() => api.SaveAssetMetadataAsync(id,section.SectionKey,section.RecordIndex,new(section.SchemaVersion,section.RowVersion,data,Guid.NewGuid()),ct));
    /// <summary>
    /// With the defaults, the first call asks for items 0 to 24, and a null type is passed to the
    /// API client as it is.
    /// </summary>
    public Task<InventoryTimelinePageDto?> GetTimelineAsync(Guid id,string? type=null,int offset=0,int limit=25,CancellationToken ct=default)=>Execute(()=>api.GetAssetTimelineAsync(id,type,offset,limit,ct));
    public Task<InventoryAssetCreationContextDto?> GetCreationContextAsync(CancellationToken ct=default)=>Execute(()=>api.GetAssetCreationContextAsync(ct));
    public Task<InventoryAssetCreateResultDto> CreateAsync(InventoryAssetCreateDto asset,CancellationToken ct=default) => Execute(()=>api.CreateAssetAsync(asset,ct));
    /// <summary>
    /// The lambda returns true only to satisfy Execute's generic result. The value is dropped
    /// because the method returns a plain Task, and the same pattern is used by the other commands
    /// below.
    /// </summary>
    public Task UpdateAsync(Guid assetId,InventoryAssetUpdateDto asset,CancellationToken ct=default) => Execute(async()=>{await api.UpdateAssetAsync(assetId,asset,ct);return true;});
    public Task TransferOwnershipAsync(Guid assetId,InventoryOwnershipTransferDto transfer,CancellationToken ct=default) => Execute(async()=>{await api.TransferOwnershipAsync(assetId,transfer,ct);return true;});
    public Task AssignOrganizationAsync(Guid assetId,InventoryOrganizationAssignmentDto assignment,CancellationToken ct=default) => Execute(async()=>{await api.AssignOrganizationAsync(assetId,assignment,ct);return true;});
    public Task ChangeLocationAsync(Guid assetId,InventoryAssetLocationChangeDto change,CancellationToken ct=default) => Execute(async()=>{await api.ChangeAssetLocationAsync(assetId,change,ct);return true;});
    public Task RetireAsync(Guid assetId,InventoryAssetRetirementDto retirement,CancellationToken ct=default) => Execute(async()=>{await api.RetireAssetAsync(assetId,retirement,ct);return true;});
    public Task AddIdentifierAsync(Guid assetId,InventoryIdentifierCreateDto identifier,CancellationToken ct=default) => Execute(async()=>{await api.AddAssetIdentifierAsync(assetId,identifier,ct);return true;});
    public Task ReplaceIdentifierAsync(Guid identifierId,InventoryIdentifierReplaceDto replacement,CancellationToken ct=default) => Execute(async()=>{await api.ReplaceIdentifierAsync(identifierId,replacement,ct);return true;});
    public Task RemoveIdentifierAsync(Guid identifierId,CancellationToken ct=default) => Execute(async()=>{await api.RemoveIdentifierAsync(identifierId,ct);return true;});
}
