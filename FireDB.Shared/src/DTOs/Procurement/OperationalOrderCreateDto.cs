/*
 * Carries the legal entity, supplier, currency code and order lines for a new order.
 */
namespace FireDB.Shared.DTOs.Procurement;

public sealed record OperationalOrderCreateDto(
    Guid LegalEntityId,
    Guid SupplierId,
    string CurrencyCode,
    IReadOnlyList<OperationalOrderLineDto> Lines);
