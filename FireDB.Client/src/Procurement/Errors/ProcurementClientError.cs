/*
 * Carries a failure's kind, reason code, message and retry flag; the exception wraps it and reuses
 * its Message as Exception.Message.
 */
namespace FireDB.Client.Procurement.Errors;

public sealed record ProcurementClientError(ProcurementClientErrorKind Kind, string ReasonCode, string Message, bool IsRetryable);

public sealed class ProcurementClientException(ProcurementClientError error, Exception? innerException = null) : Exception(error.Message, innerException)
{
    public ProcurementClientError Error { get; } = error;
}
