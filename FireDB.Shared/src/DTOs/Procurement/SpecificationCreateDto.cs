using System;
using System.Collections.Generic;

namespace FireDB.Shared.DTOs.Procurement;

/// <summary>Creates a specification with optional provenance references.</summary>
public sealed record SpecificationCreateDto(
    Guid CaseId,
    string Title,
    string Purpose,
    Guid? RequirementId = null,
    Guid? RequirementLineId = null,
    Guid? CategoryId = null,
    IReadOnlyDictionary<string, object?>? Provenance = null);
