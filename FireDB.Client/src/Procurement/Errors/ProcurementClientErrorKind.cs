/*
 * Names the kinds of failure a procurement client call can report.
 */
namespace FireDB.Client.Procurement.Errors
{
    public enum ProcurementClientErrorKind
    {
        Unauthorized,
        Forbidden,
        NotFound,
        Validation,
        Conflict,
        VersionConflict,
        IdempotencyConflict,
        InvalidState,
        ComplianceBlocked,
        Confidentiality,
        DocumentSecurityRejected,
        DocumentSecurityUnavailable,
        Network,
        TimeoutOrCancellation,
        Unknown,
        ServerTemporaryFailure,
        // Names the procurement views use for the kinds above.
        Authorization = Forbidden,
        Transport = Network,
        BusinessRuleViolation = Conflict
    }
}
