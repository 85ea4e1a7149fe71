using System;
using System.Collections.Generic;

namespace FireDB.Shared.DTOs.Procurement;

/// <summary>Creates an operational procurement case from requirements.</summary>
public sealed record OperationalCaseCreateDto(
    Guid LegalEntityId,
    string Title,
    string? Description,
    IReadOnlyList<Guid> RequirementIds);

/// <summary>Updates the descriptive fields of a case.</summary>
public sealed record OperationalCaseUpdateDto(
    int ExpectedRowVersion,
    string Title,
    string? Description);

/// <summary>Optimistically changes a case requirement link.</summary>
public sealed record CaseRequirementMutationDto(
    int ExpectedRowVersion,
    Guid RequirementId);
