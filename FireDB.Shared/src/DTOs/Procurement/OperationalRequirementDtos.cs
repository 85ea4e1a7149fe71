using System;

namespace FireDB.Shared.DTOs.Procurement;

/// <summary>Changes an eligible latest requirement-version line.</summary>
public sealed record OperationalRequirementLineMutationDto(
    Guid? ArticleId,
    string Title,
    string Description,
    decimal Quantity,
    string? Unit,
    decimal? EstimatedGrossValue,
    int ExpectedRowVersion);

/// <summary>Withdraws one eligible line from the latest requirement version.</summary>
public sealed record OperationalRequirementLineRemoveDto(int ExpectedRowVersion);
