/*
 * Turns a failed HTTP response into a readable message by looking inside a JSON error body.
 * EnsureSuccessWithMessageAsync throws an HttpRequestException with that message for any
 * non-success status.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace FireDB.Helpers;

public static class ApiErrorHelper
{
    public static async Task<string> ReadErrorAsync(HttpResponseMessage response)
    {
        if (response == null)
            return "Unbekannter HTTP-Fehler.";

        string body;

        try
        {
            // An unreadable body is treated like an empty one, which leads to the status-line
            // message.
            body = await response.Content.ReadAsStringAsync();
        }
        catch
        {
            body = string.Empty;
        }

        // An empty body gives the status code and reason, for example '404 Not Found'.
        if (string.IsNullOrWhiteSpace(body))
            return $"{(int)response.StatusCode} {response.ReasonPhrase}";

        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            if (root.TryGetProperty("detail", out var detail))
            {
                if (detail.ValueKind == JsonValueKind.String)
                    return detail.GetString() ?? body;

                if (detail.ValueKind == JsonValueKind.Array)
                {
                    var lines = new System.Collections.Generic.List<string>();

                    // String items are taken as they are. Object items become 'loc: msg';
                    // {"loc":["body","name"],"msg":"field required"} gives 'body > name: field
                    // required'.
                    foreach (var item in detail.EnumerateArray())
                    {
                        if (item.ValueKind == JsonValueKind.String)
                        {
                            lines.Add(item.GetString() ?? "");
                            continue;
                        }

                        var loc = "";
                        var msg = "";

                        if (item.TryGetProperty("loc", out var locElement) &&
                            locElement.ValueKind == JsonValueKind.Array)
                        {
                            loc = string.Join(" > ",
                                locElement.EnumerateArray().Select(x => x.ToString()));
                        }

                        if (item.TryGetProperty("msg", out var msgElement))
                        {
                            // A non-string msg makes GetString throw, and the catch below then
                            // returns the raw body.
                            msg = msgElement.GetString() ?? "";
                        }

                        // Trimming ':' and ' ' turns an item with only msg, ': msg', into 'msg'.
                        if (!string.IsNullOrWhiteSpace(loc) || !string.IsNullOrWhiteSpace(msg))
                            lines.Add((loc + ": " + msg).Trim(':', ' '));
                    }

                    // If no item gave a line, the raw JSON text of detail is returned instead.
                    if (lines.Count > 0)
                        return string.Join(Environment.NewLine, lines.Where(x => !string.IsNullOrWhiteSpace(x)));
                }

                return detail.ToString();
            }

            // Non-string message or error values, a non-object root and invalid JSON all end in
            // the raw body.
            if (root.TryGetProperty("message", out var message))
                return message.GetString() ?? body;

            if (root.TryGetProperty("error", out var errorElement))
                return errorElement.GetString() ?? body;
        }
        catch
        {
        }

        return body;
    }

    /// <summary>
    /// Expects a non-null response, because IsSuccessStatusCode is read before any check.
    /// </summary>
    public static async Task EnsureSuccessWithMessageAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode)
            return;

        var message = await ReadErrorAsync(response);

        throw new HttpRequestException(message);
    }
}
