/*
 * Carries participant contact details, with only DisplayName non-nullable; SupplierId defaults to
 * null when omitted.
 */
namespace FireDB.Shared.DTOs.Procurement;

public sealed record SolicitationParticipantCreateDto(
    string DisplayName,
    string? OrganizationName,
    string? Email,
    string? Address,
    Guid? SupplierId = null);
