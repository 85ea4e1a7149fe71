/*
 * Exposes the procurement case workflow to callers: reading a case's process and path readiness,
 * evaluating and applying regulatory requirements, updating control inputs, confirming a path,
 * starting a handoff, recording finance, authorization and exception decisions, and declaring
 * exceptions or conflicts. Every method forwards its arguments unchanged to one matching API
 * client call and runs that call through the inherited Execute helper. Beyond the API client the
 * class holds no state, so its calls do not depend on one another.
 */
namespace FireDB.Client.Procurement.Repositories;

using CancellationToken = System.Threading.CancellationToken;
using Guid = System.Guid;
using Task = System.Threading.Tasks.Task;

/// <summary>
/// The API client from the primary constructor is the only collaborator and is not checked for null
/// here.
/// </summary>
public sealed class ProcurementCaseProcessRepository(Api.IProcurementApiClient api) : ProcurementRepository, IProcurementCaseProcessRepository
{
    /// <summary>
    /// The two read methods take no key; every other method here takes a Guid key that is passed
    /// through unchanged with the request.
    /// </summary>
    public Task<FireDB.Shared.DTOs.Procurement.ProcurementCaseProcessDto> GetAsync(Guid caseId, CancellationToken ct = default) => Execute(() => api.GetCaseProcessAsync(caseId, ct));
    public Task<FireDB.Shared.DTOs.Procurement.ProcurementPathReadinessDto> GetPathAsync(Guid caseId, CancellationToken ct = default) => Execute(() => api.GetProcurementPathAsync(caseId, ct));
    public Task<FireDB.Shared.DTOs.Procurement.ProcurementPathReadinessDto> EvaluateRegulatoryAsync(Guid caseId, Guid key, CancellationToken ct = default) => Execute(() => api.EvaluateCaseRegulatoryAsync(caseId, key, ct));
    public Task<FireDB.Shared.DTOs.Procurement.ProcurementPathReadinessDto> ApplyRegulatoryRequirementsAsync(Guid caseId, Guid key, CancellationToken ct = default) => Execute(() => api.ApplyCaseRegulatoryRequirementsAsync(caseId, key, ct));
    public Task<FireDB.Shared.DTOs.Procurement.ProcurementPathReadinessDto> UpdateControlInputsAsync(Guid caseId, FireDB.Shared.DTOs.Procurement.ProcurementCaseControlInputDto request, Guid key, CancellationToken ct = default) => Execute(() => api.UpdateCaseControlInputsAsync(caseId, request, key, ct));
    public Task<FireDB.Shared.DTOs.Procurement.ProcurementPathDecisionDto> ConfirmPathAsync(Guid caseId, FireDB.Shared.DTOs.Procurement.ProcurementPathConfirmDto request, Guid key, CancellationToken ct = default) => Execute(() => api.ConfirmProcurementPathAsync(caseId, request, key, ct));
    public Task<FireDB.Shared.DTOs.Procurement.ProcurementPathHandoffResultDto> StartHandoffAsync(Guid caseId, FireDB.Shared.DTOs.Procurement.ProcurementPathHandoffDto request, Guid key, CancellationToken ct = default) => Execute(() => api.StartProcurementPathHandoffAsync(caseId, request, key, ct));
    /// <summary>
    /// The three decision methods share one request type and one result type and differ only in
    /// which API client method they call.
    /// </summary>
    public Task<FireDB.Shared.DTOs.Procurement.ProcurementControlDecisionResultDto> DecideFinanceAsync(Guid caseId, FireDB.Shared.DTOs.Procurement.ProcurementControlDecisionRequestDto request, Guid key, CancellationToken ct = default) => Execute(() => api.DecideFinanceAsync(caseId, request, key, ct));
    public Task<FireDB.Shared.DTOs.Procurement.ProcurementControlDecisionResultDto> DecideAuthorizationAsync(Guid caseId, FireDB.Shared.DTOs.Procurement.ProcurementControlDecisionRequestDto request, Guid key, CancellationToken ct = default) => Execute(() => api.DecideAuthorizationAsync(caseId, request, key, ct));
    public Task<FireDB.Shared.DTOs.Procurement.ProcurementControlDecisionResultDto> DecideExceptionAsync(Guid caseId, FireDB.Shared.DTOs.Procurement.ProcurementControlDecisionRequestDto request, Guid key, CancellationToken ct = default) => Execute(() => api.DecideExceptionAsync(caseId, request, key, ct));
    /// <summary>
    /// The API call yields no value, so the lambda returns true to give Execute a result; that
    /// value is discarded and the caller sees only completion or failure.
    /// </summary>
    public async Task DeclareExceptionAsync(Guid caseId, FireDB.Shared.DTOs.Procurement.ProcurementExceptionRequestDto request, Guid key, CancellationToken ct = default) { await Execute(async () => { await api.DeclareExceptionAsync(caseId, request, key, ct); return true; }); }
    public async Task SelfDeclareConflictAsync(Guid caseId, FireDB.Shared.DTOs.Procurement.ProcurementConflictRequestDto request, Guid key, CancellationToken ct = default) { await Execute(async () => { await api.SelfDeclareConflictAsync(caseId, request, key, ct); return true; }); }
}
