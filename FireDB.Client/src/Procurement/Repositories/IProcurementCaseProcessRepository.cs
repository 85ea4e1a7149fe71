/*
 * Declares case-level process operations with the same parameter and return types as the case
 * calls on IProcurementApiClient, under shorter names.
 */
using FireDB.Shared.DTOs.Procurement;

namespace FireDB.Client.Procurement.Repositories
{
    public interface IProcurementCaseProcessRepository
    {
        /// <summary>
        /// GetAsync and GetPathAsync are the two members here without an idempotency key; every
        /// other member takes one.
        /// </summary>
        Task<ProcurementCaseProcessDto> GetAsync(Guid caseId, CancellationToken ct = default);
        Task<ProcurementPathReadinessDto> GetPathAsync(Guid caseId, CancellationToken ct = default);
        /// <summary>
        /// Evaluating and applying regulatory requirements take no request body, only the case id
        /// and a key.
        /// </summary>
        Task<ProcurementPathReadinessDto> EvaluateRegulatoryAsync(Guid caseId, Guid idempotencyKey, CancellationToken ct = default);
        Task<ProcurementPathReadinessDto> ApplyRegulatoryRequirementsAsync(Guid caseId, Guid idempotencyKey, CancellationToken ct = default);
        Task<ProcurementPathReadinessDto> UpdateControlInputsAsync(Guid caseId, ProcurementCaseControlInputDto request, Guid idempotencyKey, CancellationToken ct = default);
        Task<ProcurementPathDecisionDto> ConfirmPathAsync(Guid caseId, ProcurementPathConfirmDto request, Guid idempotencyKey, CancellationToken ct = default);
        Task<ProcurementPathHandoffResultDto> StartHandoffAsync(Guid caseId, ProcurementPathHandoffDto request, Guid idempotencyKey, CancellationToken ct = default);
        /// <summary>
        /// The three Decide methods share request and result types and differ only in the control
        /// they name.
        /// </summary>
        Task<ProcurementControlDecisionResultDto> DecideFinanceAsync(Guid caseId, ProcurementControlDecisionRequestDto request, Guid idempotencyKey, CancellationToken ct = default);
        Task<ProcurementControlDecisionResultDto> DecideAuthorizationAsync(Guid caseId, ProcurementControlDecisionRequestDto request, Guid idempotencyKey, CancellationToken ct = default);
        Task<ProcurementControlDecisionResultDto> DecideExceptionAsync(Guid caseId, ProcurementControlDecisionRequestDto request, Guid idempotencyKey, CancellationToken ct = default);
        /// <summary>
        /// Declaring an exception or a conflict returns no value, so a caller reads the case again
        /// through GetAsync to see the outcome.
        /// </summary>
        Task DeclareExceptionAsync(Guid caseId, ProcurementExceptionRequestDto request, Guid idempotencyKey, CancellationToken ct = default);
        Task SelfDeclareConflictAsync(Guid caseId, ProcurementConflictRequestDto request, Guid idempotencyKey, CancellationToken ct = default);
    }
}
