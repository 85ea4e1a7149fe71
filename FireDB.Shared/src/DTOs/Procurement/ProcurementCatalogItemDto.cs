namespace FireDB.Shared.DTOs.Procurement;

/// <summary>
/// Элемент catalog-поиска ответственного плательщика заказов.
/// <paramref name="Name"/> — текстовый caption.
/// <paramref name="LegalEntityId"/> — ID ЮЛ ответственной организации.
/// </summary>
public sealed record ProcurementCatalogItemDto(
    Guid Id,
    string Name,
    Guid? LegalEntityId = null);

/// <summary>
/// Кандидат станции — посредник договорной цепочки.
/// <paramref name="Id"/> — числовой идентификатор станции;
/// <paramref name="Name"/> — отображаемое имя станции.
/// </summary>
public sealed record ProcurementStationCatalogItemDto(
    int Id,
    string Name);
