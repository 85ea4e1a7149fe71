/*
 * Turns any exception from a procurement request into a ProcurementClientException that carries a
 * kind, a reason code, a German user message and a retry flag. Exceptions that are already
 * ProcurementClientException pass through unchanged, and cancellation and transport failures get
 * fixed codes. API errors take their reason code from the response body when one is present, and
 * otherwise fall back to the status number. Classify checks that reason code before the status,
 * Message picks the text for each kind, and IsRetryable decides retry from the kind or the status.
 */
using System.Net;
using System.Text.Json;
using FireDB.Client.Http;

namespace FireDB.Client.Procurement.Errors;

/// <summary>
/// Classifies client failures from explicit reason codes and HTTP status only.
/// </summary>
public static class ProcurementClientErrorMapper
{
    /// <summary>Converts any client-side failure into the procurement exception contract.</summary>
    public static ProcurementClientException Map(Exception exception)
    {
        if (exception is ProcurementClientException typed) return typed;
        // Cancellations and timeouts both surface as OperationCanceledException, so they share one
        // kind and are marked retryable.
        if (exception is OperationCanceledException) return Error(ProcurementClientErrorKind.TimeoutOrCancellation, "request_cancelled", "Die Anfrage wurde abgebrochen oder hat zu lange gedauert.", retryable: true, exception);
        if (exception is HttpRequestException) return Error(ProcurementClientErrorKind.Network, "network_unavailable", "Der FireDB-Server ist derzeit nicht erreichbar.", retryable: true, exception);
        if (exception is ApiException api)
        {
            // For example, a 409 body without a reasonCode yields "http_409", which matches no
            // reason rule, so Classify falls through to the status and returns Conflict.
            var reason = ReadReasonCode(api.ResponseBody) ?? $"http_{(int)api.StatusCode}";
            var kind = Classify(api.StatusCode, reason);
            return Error(kind, reason, Message(kind), IsRetryable(kind, api.StatusCode), api);
        }
        // Any other exception type maps to Unknown and is not retryable.
        return Error(ProcurementClientErrorKind.Unknown, "procurement_client_error", "Die Beschaffungsanfrage ist unerwartet fehlgeschlagen.", retryable: false, exception);
    }

    private static ProcurementClientErrorKind Classify(HttpStatusCode status, string reason)
    {
        if (reason == "document_security_scan_rejected") return ProcurementClientErrorKind.DocumentSecurityRejected;
        if (reason is "document_security_scan_failed" or "document_security_scan_required") return ProcurementClientErrorKind.DocumentSecurityUnavailable;
        // Rules run in order and the first match wins, so a reason containing both "idempotency"
        // and "concurrency" becomes IdempotencyConflict rather than VersionConflict. These checks
        // match substrings case-insensitively, while the security codes above need exact,
        // case-sensitive equality.
        if (reason.Contains("idempotency", StringComparison.OrdinalIgnoreCase)) return ProcurementClientErrorKind.IdempotencyConflict;
        if (reason.StartsWith("procurement_case_compliance_blocked", StringComparison.OrdinalIgnoreCase)) return ProcurementClientErrorKind.ComplianceBlocked;
        if (reason.Contains("row_version", StringComparison.OrdinalIgnoreCase) || reason.Contains("concurrency", StringComparison.OrdinalIgnoreCase)) return ProcurementClientErrorKind.VersionConflict;
        if (reason.Contains("sealed", StringComparison.OrdinalIgnoreCase) || reason.Contains("confidential", StringComparison.OrdinalIgnoreCase) || reason.Contains("not_opened", StringComparison.OrdinalIgnoreCase)) return ProcurementClientErrorKind.Confidentiality;
        if (reason.Contains("invalid_state", StringComparison.OrdinalIgnoreCase) || reason.Contains("not_editable", StringComparison.OrdinalIgnoreCase)) return ProcurementClientErrorKind.InvalidState;
        // This is reached only when no reason rule matched, and statuses not listed here,
        // including 5xx, end as Unknown.
        return status switch
        {
            HttpStatusCode.Unauthorized => ProcurementClientErrorKind.Unauthorized,
            HttpStatusCode.Forbidden => ProcurementClientErrorKind.Forbidden,
            HttpStatusCode.NotFound => ProcurementClientErrorKind.NotFound,
            HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity => ProcurementClientErrorKind.Validation,
            HttpStatusCode.Conflict => ProcurementClientErrorKind.Conflict,
            _ => ProcurementClientErrorKind.Unknown
        };
    }
    /// <summary>
    /// Kinds not listed, including Unknown, get the generic failure message.
    /// </summary>
    private static string Message(ProcurementClientErrorKind kind) => kind switch
    {
        ProcurementClientErrorKind.Unauthorized => "Die Anmeldung ist abgelaufen oder fehlt.",
        ProcurementClientErrorKind.Forbidden => "Für diese Beschaffungsaktion fehlt die Berechtigung.",
        ProcurementClientErrorKind.NotFound => "Der Beschaffungseintrag wurde nicht gefunden.",
        ProcurementClientErrorKind.Validation => "Die Anfrage enthält ungültige Angaben.",
        ProcurementClientErrorKind.VersionConflict => "Der Datensatz wurde zwischenzeitlich geändert. Bitte neu laden.",
        ProcurementClientErrorKind.IdempotencyConflict => "Die Vorgangskennung wurde bereits für eine andere Aktion verwendet.",
        ProcurementClientErrorKind.InvalidState => "Die Aktion ist im aktuellen Bearbeitungsstand nicht zulässig.",
        ProcurementClientErrorKind.ComplianceBlocked => "Der Beschaffungsvorgang ist durch eine offene Dokument- oder Compliance-Anforderung gesperrt. Öffnen Sie die Beschaffungsakte für Details.",
        ProcurementClientErrorKind.Confidentiality => "Versiegelte Angebotsinhalte dürfen vor der Öffnung nicht angezeigt werden.",
        ProcurementClientErrorKind.DocumentSecurityRejected => "Die Datei wurde aus Sicherheitsgründen abgelehnt.",
        ProcurementClientErrorKind.DocumentSecurityUnavailable => "Die Sicherheitsprüfung der Datei konnte nicht abgeschlossen werden. Die Datei wurde nicht freigegeben.",
        ProcurementClientErrorKind.Conflict => "Die Aktion steht im Konflikt mit dem aktuellen Serverzustand.",
        _ => "Die Beschaffungsanfrage ist fehlgeschlagen."
    };
    /// <summary>
    /// A status of 500 or above makes any kind retryable. For example, a 503 with reason
    /// "invalid_state" is classified as InvalidState yet is still retryable.
    /// </summary>
    private static bool IsRetryable(ProcurementClientErrorKind kind, HttpStatusCode status) => kind is ProcurementClientErrorKind.Network or ProcurementClientErrorKind.TimeoutOrCancellation or ProcurementClientErrorKind.ServerTemporaryFailure || (int)status >= 500;
    private static ProcurementClientException Error(ProcurementClientErrorKind kind, string code, string message, bool retryable, Exception inner) => new(new ProcurementClientError(kind, code, message, retryable), inner);
    private static string? ReadReasonCode(string? body)
    {
        // Empty or whitespace bodies skip parsing, which lets Map fall back to "http_<status>".
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            // Bodies that are not JSON, a body that is not an object and a reasonCode that is not
            // a string fall into the catch and yield null.
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A top-level reasonCode wins over one nested under detail. A JSON null value returns
            // null here, so Map falls back to the status code.
            if (root.TryGetProperty("reasonCode", out var code)) return code.GetString();
            if (root.TryGetProperty("detail", out var detail) && detail.ValueKind == JsonValueKind.Object && detail.TryGetProperty("reasonCode", out var nested)) return nested.GetString();
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException) { }
        return null;
    }
}
