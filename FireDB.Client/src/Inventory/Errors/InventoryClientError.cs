using System;
using FireDB.Client.Http;
using System.Net;
using System.Text.Json;

namespace FireDB.Client.Inventory.Errors
{
    /// <summary>
    /// The Inventory clients' stable, UI-neutral error model.
    ///
    /// The MAUI client must never inspect HTTP status codes by itself.  Once the
    /// API response has crossed the API boundary and been recognised as an
    /// Inventory failure, the mapper translates transport-specific detail into
    /// this small vocabulary which the Dialog and audit views can use without
    /// coupling themselves to one endpoint implementation.
    /// </summary>
    public enum InventoryClientErrorKind
    {
        Unknown,
        Validation,
        Unauthorized,
        Forbidden,
        NotFound,
        Conflict,
        Timeout,
        Offline,
        Server,
        Export
    }

    /// <summary>
    /// Immutable, comparable error description suitable for UI state and tests.
    /// Message is already User-facing; Code remains stable and machine-readable.
    /// IsRetryable tells the caller whether repeating the same request could
        /// plausibly succeed without changing any input.
    /// </summary>
    public sealed record InventoryClientError(
        InventoryClientErrorKind Kind,
        string Code,
        string Message,
        bool IsRetryable);

    /// <summary>
    /// Exception carrying one already-classified error boundary. The original
    /// transport cause is intentionally optional: deterministic tests can build
    /// an error directly, while repository code can preserve timeout or HTTP
    /// causes for diagnostics without leaky branching in presentation code.
    /// </summary>
    public sealed class InventoryClientException(InventoryClientError error, Exception? innerException = null) : Exception(error.Message, innerException)
    {
        public InventoryClientError Error { get; } = error;
    }

    /// <summary>
    /// Translates the platform client's universal <see cref="ApiException"/>
    /// and transport exceptions into the MAUI client's stable Inventory event
    /// model.
    /// </summary>
    public static class InventoryClientErrorMapper
    {
        public static InventoryClientException Map(Exception exception)
        {
            // An exception that is already classified passes through unchanged, so mapping twice
            // keeps the first classification and its inner cause.
            if (exception is InventoryClientException classified)
                return classified;

            // Cancellation is reported as a retryable timeout; this also covers
            // TaskCanceledException, which HttpClient raises on timeout, so it must be checked
            // before any other transport type.
            if (exception is OperationCanceledException)
                return Error(InventoryClientErrorKind.Timeout, "request_cancelled", "Die Anfrage wurde abgebrochen oder hat zu lange gedauert.", retryable: true, exception);

            // Any HttpRequestException that never produced an ApiException is treated as the
            // server being unreachable and worth retrying.
            if (exception is HttpRequestException)
                return Error(InventoryClientErrorKind.Offline, "network_unavailable", "Der FireDB-Server ist derzeit nicht erreichbar.", retryable: true, exception);

            if (exception is ApiException api)
            {
                // When the body has no readable reason code, the code falls back to the numeric
                // status, e.g. a 409 without detail yields "http_409".
                var code = ReadReasonCode(api.ResponseBody) ?? $"http_{(int)api.StatusCode}";

                // A few Inventory outcomes depend on refining a generic HTTP
                // status with the API detail's machine-readable reason code.
                if (code == "negative_stock")
                    return Error(InventoryClientErrorKind.Validation, code, "Die Entnahme oder Korrektur würde einen negativen Bestand erzeugen.", retryable: false, api);
                // Reason codes are checked before the status switch so a specific code wins over
                // the generic status category, whatever status the server sent with it.
                if (code == "article_not_stock")
                    return Error(InventoryClientErrorKind.Validation, code, "Dieser Artikel wird nicht als mengenbasierter Bestand geführt.", retryable: false, api);
                if (code == "quantity_not_positive" || code == "zero_adjustment")
                    return Error(InventoryClientErrorKind.Validation, code, "Die eingegebene Bestandsmenge ist ungültig.", retryable: false, api);
                // Reusing a booking key for a different movement is a conflict that retrying
                // cannot resolve, so it is not retryable.
                if (code == "idempotency_conflict")
                    return Error(InventoryClientErrorKind.Conflict, code, "Diese Buchungskennung wurde bereits für eine andere Bestandsbewegung verwendet.", retryable: false, api);
                if (code == "legal_entity_scope_denied" || code == "station_scope_denied")
                    return Error(InventoryClientErrorKind.Forbidden, code, "Dieser Bestand liegt außerhalb Ihres zulässigen Eigentümer- oder Ortswehrbereichs.", retryable: false, api);

                // Only server-side statuses of 500 and above are retryable; every 4xx outcome
                // needs changed input or permissions first.
                return api.StatusCode switch
                {
                    HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity
                        => Error(InventoryClientErrorKind.Validation, code, "Die Anfrage ist ungültig.", retryable: false, api),
                    HttpStatusCode.Unauthorized
                        => Error(InventoryClientErrorKind.Unauthorized, code, "Die Anmeldung ist abgelaufen oder fehlt.", retryable: false, api),
                    HttpStatusCode.Forbidden
                        => Error(InventoryClientErrorKind.Forbidden, code, "Für diese Inventaraktion fehlt die Berechtigung.", retryable: false, api),
                    HttpStatusCode.NotFound
                        => Error(InventoryClientErrorKind.NotFound, code, "Der Inventareintrag wurde nicht gefunden.", retryable: false, api),
                    HttpStatusCode.Conflict
                        => Error(InventoryClientErrorKind.Conflict, code, "Der Inventareintrag wurde zwischenzeitlich geändert oder steht im Konflikt.", retryable: false, api),
                    _ when (int)api.StatusCode >= 500
                        => Error(InventoryClientErrorKind.Server, code, "Der FireDB-Server konnte die Anfrage nicht verarbeiten.", retryable: true, api),
                    _ => Error(InventoryClientErrorKind.Unknown, code, "Die Inventaranfrage ist fehlgeschlagen.", retryable: false, api)
                };
            }

            // Anything unrecognised keeps the original exception as inner cause so diagnostics are
            // not lost.
            return Error(InventoryClientErrorKind.Unknown, "inventory_client_error", "Die Inventaranfrage ist unerwartet fehlgeschlagen.", retryable: false, exception);
        }

        private static InventoryClientException Error(InventoryClientErrorKind kind, string code, string message, bool retryable, Exception? inner)
            => new(new InventoryClientError(kind, code, message, retryable), inner);

        /// <summary>
        /// Understands both the Inventory endpoint envelope
        /// (<c>{"reasonCode":...}</c>) and ASP.NET Core' validation/problem
        /// envelope (<c>{"detail":{"reasonCode":...}}</c>).
        /// </summary>
        private static string? ReadReasonCode(string body)
        {
            // Empty or whitespace bodies carry no envelope, so the caller falls back to the
            // status-derived code.
            if (string.IsNullOrWhiteSpace(body)) return null;
            try
            {
                using var document = JsonDocument.Parse(body);
                var root = document.RootElement;
                // The top-level reasonCode takes precedence over a nested detail.reasonCode when
                // both are present.
                if (root.TryGetProperty("reasonCode", out var direct)) return direct.GetString();
                // detail may also be a plain string in problem responses, so its kind is checked
                // before looking inside it.
                if (root.TryGetProperty("detail", out var detail)
                    && detail.ValueKind == JsonValueKind.Object
                    && detail.TryGetProperty("reasonCode", out var nested))
                    return nested.GetString();
            }
            catch (Exception error) when (error is JsonException or InvalidOperationException)
            {
                // Non-JSON bodies, such as HTML error pages from a proxy, a body that is not an
                // object and a reasonCode that is not a string yield no reason code instead of an
                // exception inside the mapper.
                return null;
            }
            return null;
        }
    }
}
