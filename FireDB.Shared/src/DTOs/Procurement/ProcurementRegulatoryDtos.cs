/*
 * Immutable positional records that carry regulatory outputs, conflicts, evidence, explainability
 * details and document requirement state, compared by value.
 */
namespace FireDB.Shared.DTOs.Procurement;
using System.Text.Json;

/// <summary>
/// Value is a raw JsonElement, so each output's shape depends on OutputType.
/// </summary>
public sealed record RegulatoryOutputDto(
    string OutputType,
    JsonElement Value,
    string RuleVersionId
);

public sealed record RegulatoryConflictDto(
    string Code,
    string Message,
    IReadOnlyList<string> RuleVersionIds
);

public sealed record RegulatoryEvidenceDto(
    string Source,
    string Citation,
    string Provenance
);

/// <summary>
/// The three optional lists default to null rather than empty, so callers must null-check them.
/// </summary>
public sealed record RegulatoryExplainabilityDto(
    string InputHash,
    string Status,
    bool Redacted,
    IReadOnlyList<string>? MatchedRuleVersionIds = null,
    IReadOnlyList<RegulatoryEvidenceDto>? Evidence = null,
    IReadOnlyList<string>? Explanation = null
);

/// <summary>
/// RowVersion and LegalEntityId are nullable.
/// </summary>
public sealed record DocumentRequirementDto(
    Guid InstanceId,
    Guid DefinitionVersionId,
    string TargetType,
    Guid TargetId,
    string RequiredMinimumState,
    string FulfillmentState,
    Guid? AcceptedDocumentId,
    string ReviewState,
    string ApprovalState,
    bool GateSatisfied,
    Guid? LegalEntityId,
    int? RowVersion
);
