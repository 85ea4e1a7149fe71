/*
 * Bundles the five inventory repositories into one object: articles, assets, locations, stock and
 * search.
 */
namespace FireDB.Client.Inventory.Repositories;

public interface IInventoryClientFacade
{
    IInventoryArticleRepository Articles { get; }
    IInventoryAssetRepository Assets { get; }
    IInventoryLocationRepository Locations { get; }
    IInventoryStockRepository Stock { get; }
    IInventorySearchRepository Search { get; }
}
