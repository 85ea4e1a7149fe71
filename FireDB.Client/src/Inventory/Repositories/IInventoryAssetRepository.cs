using FireDB.Shared.DTOs.Inventory;
namespace FireDB.Client.Inventory.Repositories;
/// <summary>
/// Asset reads return null for missing items; the commands return no result.
/// </summary>
public interface IInventoryAssetRepository { Task<InventoryPageDto<InventoryAssetSummaryDto>> GetAsync(InventoryAssetQuery query,CancellationToken ct=default);Task<InventoryAssetDetailDto?> GetByIdAsync(Guid id,CancellationToken ct=default);
    /// <summary>
    /// A null type is passed through as is; offset and limit default to the first page of 25.
    /// </summary>
    Task<InventoryTimelinePageDto?> GetTimelineAsync(Guid id,string? type=null,int offset=0,int limit=25,CancellationToken ct=default);
    Task<InventoryAssetCreationContextDto?> GetCreationContextAsync(CancellationToken ct=default);
    Task<InventoryAssetCreateResultDto> CreateAsync(InventoryAssetCreateDto asset,CancellationToken ct=default);
    Task UpdateAsync(Guid assetId,InventoryAssetUpdateDto asset,CancellationToken ct=default);
    Task TransferOwnershipAsync(Guid assetId,InventoryOwnershipTransferDto transfer,CancellationToken ct=default);
    Task AssignOrganizationAsync(Guid assetId,InventoryOrganizationAssignmentDto assignment,CancellationToken ct=default);
    Task ChangeLocationAsync(Guid assetId,InventoryAssetLocationChangeDto change,CancellationToken ct=default);
    Task RetireAsync(Guid assetId,InventoryAssetRetirementDto retirement,CancellationToken ct=default);
    Task AddIdentifierAsync(Guid assetId,InventoryIdentifierCreateDto identifier,CancellationToken ct=default);
    Task ReplaceIdentifierAsync(Guid identifierId,InventoryIdentifierReplaceDto replacement,CancellationToken ct=default);
    Task RemoveIdentifierAsync(Guid identifierId,CancellationToken ct=default);
    /// <summary>
    /// This default reports an empty, unavailable set of sections, so implementations that do not
    /// override it still render.
    /// </summary>
    Task<InventoryAssetMetadataDto?> GetMetadataAsync(Guid id,CancellationToken ct=default)=>Task.FromResult<InventoryAssetMetadataDto?>(new(id,false,Array.Empty<InventoryMetadataSectionDto>()));
    /// <summary>
    /// By default saving is not supported; implementations must override it to allow writes.
    /// </summary>
    Task<InventoryMetadataSectionDto?> SaveMetadataAsync(Guid id,InventoryMetadataSectionDto section,IReadOnlyDictionary<string,object?> data,CancellationToken ct=default)=>throw new NotSupportedException(); }
#if SECOND_COPY
public interface IInventoryArticleRepository { Task<InventoryPageDto<InventoryArticleSummaryDto>> GetAsync(InventoryArticleQuery query,CancellationToken ct=default);Task<InventoryArticleDetailDto?> GetByIdAsync(Guid id,CancellationToken ct=default);Task<IReadOnlyList<InventoryCategoryTreeNodeDto>> GetCategoryTreeAsync(CancellationToken ct=default); }
#endif
