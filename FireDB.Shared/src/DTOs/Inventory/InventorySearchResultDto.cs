using System.Collections.Generic;

namespace FireDB.Shared.DTOs.Inventory;

/// <summary>
/// Lightweight combined result from the cross-entity inventory search endpoint.
/// </summary>
public sealed record InventorySearchResultDto(
    IReadOnlyList<InventoryAssetSummaryDto> Assets,
    IReadOnlyList<InventoryArticleSummaryDto> Articles,
    IReadOnlyList<InventoryStockSummaryDto> Stocks);
