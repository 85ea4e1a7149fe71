/*
 * Thirteen sealed records each wrap one ProcurementResourceDto under its own type name and
 * implement IProcurementResourceModel. Code written against the interface can handle any of them
 * through the shared Resource value.
 */
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Procurement;

/// <summary>
/// The positional parameter yields a constructor and an init-only Resource property. Record
/// equality compares Resource, but a case and a requirement holding the same Resource are still
/// unequal because their types differ.
/// </summary>
public sealed record ProcurementCaseDto(ProcurementResourceDto Resource) : IProcurementResourceModel;

public sealed record ProcurementRequirementDto(ProcurementResourceDto Resource) : IProcurementResourceModel;

public sealed record ProcurementSpecificationDto(ProcurementResourceDto Resource) : IProcurementResourceModel;

public sealed record ProcurementProcedureDto(ProcurementResourceDto Resource) : IProcurementResourceModel;

public sealed record ProcurementSolicitationDto(ProcurementResourceDto Resource) : IProcurementResourceModel;

public sealed record ProcurementParticipantDto(ProcurementResourceDto Resource) : IProcurementResourceModel;

public sealed record ProcurementOpeningDto(ProcurementResourceDto Resource) : IProcurementResourceModel;

public sealed record ProcurementEvaluationDto(ProcurementResourceDto Resource) : IProcurementResourceModel;

public sealed record ProcurementAwardDto(ProcurementResourceDto Resource) : IProcurementResourceModel;

public sealed record ProcurementOrderDto(ProcurementResourceDto Resource) : IProcurementResourceModel;

public sealed record ProcurementReceiptDto(ProcurementResourceDto Resource) : IProcurementResourceModel;

public sealed record ProcurementDocumentDto(ProcurementResourceDto Resource) : IProcurementResourceModel;

/// <summary>
/// Being sealed, no type can derive from it and alter its equality.
/// </summary>
public sealed record ProcurementRegulatoryProfileDto(ProcurementResourceDto Resource) : IProcurementResourceModel;
