/*
 * Immutable request record pairing a control type with a reason and a reference.
 */
namespace FireDB.Shared.DTOs.Procurement;

public sealed record ProcurementConflictRequestDto(
    string ControlType,
    string Reason,
    string Reference);
