/*
 * Holds inventory history entries and a page of them, with total, offset and limit.
 */
namespace FireDB.Shared.DTOs.Inventory;

/// <summary>
/// Delta, Unit, ResultingQuantity and Reference are nullable, so an entry need not record a
/// quantity change.
/// </summary>
public sealed record InventoryTimelineEntryDto(
    string EventId,
    string EventType,
    string SourceType,
    DateTimeOffset OccurredAt,
    string ActorDisplay,
    string Title,
    string Summary,
    string? Reason,
    Guid? CorrelationId,
    decimal? Delta,
    string? Unit,
    decimal? ResultingQuantity,
    string? Reference);

public sealed record InventoryTimelinePageDto(
    IReadOnlyList<InventoryTimelineEntryDto> Items,
    int Total,
    int Offset,
    int Limit);
