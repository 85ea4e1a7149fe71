/*
 * Immutable record giving one scope's type, reference and display name.
 */
namespace FireDB.Shared.DTOs.Platform;

public sealed record AccessRoleScopeOptionDto(
    string ScopeType,
    string ScopeReference,
    string DisplayName);
