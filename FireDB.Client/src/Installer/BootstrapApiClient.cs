/*
 * Sends a FireDB server's bootstrap initialization request and turns any failure into a
 * BootstrapException that carries a machine-readable code and a German message for the user.
 * InitializeAsync posts the request as JSON with an Idempotency-Key header and, on a success
 * status, reads the body as a BootstrapResult. On any other status, ReadErrorCodeAsync pulls an
 * error code out of the response body, and the static Messages table maps that code to its text.
 * The HttpClient comes from the caller and is only stored.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace FireDB.Client.Installer;

public sealed class BootstrapApiClient
{
    private readonly HttpClient _http;

    private static readonly IReadOnlyDictionary<string, string> Messages = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["INVALID_BOOTSTRAP_CODE"] = "Der Bootstrap-Code ist ungültig.",
        ["BOOTSTRAP_EXPIRED"] = "Der Bootstrap-Code ist abgelaufen. Bitte am Server einen neuen Code erzeugen.",
        ["SERVER_ALREADY_INITIALIZED"] = "Dieser FireDB-Server ist bereits eingerichtet.",
        ["INVALID_PRODUCT_KEY"] = "Der Produkt-Key ist ungültig.",
        ["LICENSE_ALREADY_ACTIVE"] = "Dieser Produkt-Key gehört bereits zu einer anderen aktiven FireDB-Installation. Die bestehende Installation wurde nicht verändert.",
        ["LICENSING_SERVICE_UNAVAILABLE"] = "Die Lizenz konnte derzeit nicht online bestätigt werden. Es wurden keine Zugangsdaten geändert. Bitte später erneut versuchen.",
        ["ADMIN_VALIDATION_FAILED"] = "Benutzername oder Passwort erfüllen die Servervorgaben nicht.",
        ["INCOMPATIBLE_CLIENT"] = "Diese Clientversion ist mit dem Server nicht kompatibel."
    };

    public BootstrapApiClient(HttpClient httpClient)
    {
        _http = httpClient;
    }

    public async Task<BootstrapResult> InitializeAsync(
        Uri apiBaseUri,
        BootstrapRequest request,
        Guid idempotencyKey,
        CancellationToken cancellationToken = default)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, new Uri(apiBaseUri, "bootstrap/initialize"));
        // "D" writes the 36-character hyphenated form, so a caller that passes the same Guid again
        // sends the same header value.
        message.Headers.Add("Idempotency-Key", idempotencyKey.ToString("D"));
        message.Content = JsonContent.Create(request);

        // ResponseHeadersRead returns as soon as the headers arrive, and the body is streamed by
        // the later reads; the response is disposed when the method exits.
        using var response = await _http
            .SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);

        if (response.IsSuccessStatusCode)
        {
            // A body that is the JSON literal null deserializes to null and is turned into
            // InvalidDataException here.
            return await response.Content.ReadFromJsonAsync<BootstrapResult>(cancellationToken).ConfigureAwait(false)
                   ?? throw new InvalidDataException("Der Server lieferte kein Bootstrap-Ergebnis.");
        }

        var code = await ReadErrorCodeAsync(response, cancellationToken).ConfigureAwait(false);
        var text = Messages.TryGetValue(code, out var localized) ? localized : "FireDB konnte nicht initialisiert werden.";
        throw new BootstrapException(code, text);
    }

    /// <summary>
    /// Descends into "detail" when the root is an object that has it, then tries code, reason_code
    /// and reasonCode in that order; the first property present decides. For example,
    /// {"detail":{"reason_code":"BOOTSTRAP_EXPIRED"}} yields BOOTSTRAP_EXPIRED, while {"code":5}
    /// yields BOOTSTRAP_FAILED without trying the later names.
    /// </summary>
    private static async Task<string> ReadErrorCodeAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);

            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("detail", out var detail))
            {
                // If detail is a string or an array, the loop below finds no property and the
                // fallback is returned.
                root = detail;
            }

            foreach (var name in new[] { "code", "reason_code", "reasonCode" })
            {
                if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var code))
                {
                    return code.ValueKind == JsonValueKind.String ? code.GetString() ?? "BOOTSTRAP_FAILED" : "BOOTSTRAP_FAILED";
                }
            }
        }
        catch (JsonException)
        {
        }

        // Also reached for an empty or non-JSON body, because the parse error is swallowed above;
        // other exceptions still propagate.
        return "BOOTSTRAP_FAILED";
    }
}
