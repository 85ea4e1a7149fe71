/*
 * Reports whether the order template is ready, with a message and an optional template version and
 * scope.
 */
namespace FireDB.Shared.DTOs.Procurement;

public sealed record ProcurementOrderTemplateReadinessDto(
    bool Ready,
    string Message,
    int? TemplateVersion,
    string? Scope);
