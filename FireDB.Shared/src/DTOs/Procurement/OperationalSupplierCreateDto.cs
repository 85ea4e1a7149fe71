/*
 * Carries a supplier's non-nullable display name, plus optional legal name and external reference.
 */
namespace FireDB.Shared.DTOs.Procurement;

public sealed record OperationalSupplierCreateDto(
    Guid LegalEntityId,
    string DisplayName,
    string? LegalName,
    string? ExternalReference);
