/*
 * Maps exceptions from AAO API calls to a code and a German message for display. The HTTP status
 * gives a first projection, and a JSON response body can then refine it with its own code and
 * message.
 */
using System;
using System.Text.Json;
using FireDB.Client.Http;

namespace FireDB.ViewModels.Aao;

public sealed record AaoErrorPresentation(string Code, string Message, bool OfferReload = false);

public static class AaoErrorProjector
{
    public static AaoErrorPresentation Project(Exception exception)
    {
        // Failures that are not API errors keep their own message under UnexpectedError.
        if (exception is not ApiException api)
            return new("UnexpectedError", exception.Message);

        var projection = api.StatusCode switch
        {
            System.Net.HttpStatusCode.Forbidden => new AaoErrorPresentation("AccessDenied", "Für diese Aktion fehlt die Berechtigung."),
            System.Net.HttpStatusCode.NotFound => new("NotFound", "Der Datensatz wurde nicht gefunden."),
            System.Net.HttpStatusCode.Conflict => new("ConfigurationConflict", "Die Änderung steht im Konflikt mit dem aktuellen Datenstand."),
            _ => new AaoErrorPresentation("ServerError", api.Message)
        };
        // Without a body, the status mapping is the final result.
        if (string.IsNullOrWhiteSpace(api.ResponseBody)) return projection;

        // Malformed JSON falls back to the status projection through the catch below.
        try
        {
            using var document = JsonDocument.Parse(api.ResponseBody);
            // An error may be wrapped in a detail object or sit at the root, and both shapes are
            // read the same way.
            var root = document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("detail", out var detail)
                ? detail : document.RootElement;
            var code = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("code", out var c)
                ? c.GetString() : null;
            var message = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("message", out var m)
                ? m.GetString() : null;
            // Known codes replace the status result, and only a concurrency conflict sets
            // OfferReload. Other codes pass through, with any missing part taken from the status
            // result; for example, a 500 with {"message":"x"} gives ServerError with the message
            // x.
            return code switch
            {
                "AaoConcurrencyConflict" => new("ConcurrencyConflict", "Datensatz wurde zwischenzeitlich geändert.", true),
                "AaoImmutable" => new("ImmutablePublishedContent", "Veröffentlichte Inhalte sind schreibgeschützt."),
                "AaoCatalogEntryReferenced" => new("CatalogEntryReferenced", "Der Eintrag wird von einer veröffentlichten AAO verwendet und kann semantisch nicht geändert werden."),
                _ => new(code ?? projection.Code, message ?? projection.Message)
            };
        }
        catch (JsonException) { return projection; }
    }
}
