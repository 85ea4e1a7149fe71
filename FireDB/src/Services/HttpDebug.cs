/*
 * Helpers for inspecting HTTP responses. The public method returns a response body unchanged as a
 * string. The private helpers rebuild a JSON element as plain dictionaries, arrays and values,
 * masking fields whose names look sensitive, or replace non-JSON text with a placeholder.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

using System.Text;

namespace FireDB.Services;

public static class HttpDebug
{
    public static async Task<string> LogLoginResponseAsync(HttpResponseMessage resp, string tag = "LOGIN")
        => await resp.Content.ReadAsStringAsync();

    /// <summary>
    /// Rebuilds the element recursively. Integers that fit in a long stay long (3 gives 3L), other
    /// numbers become double (2.5), and null or undefined become null.
    /// </summary>
    private static object? RedactJson(JsonElement element)
        => element.ValueKind switch
        {
            JsonValueKind.Object => RedactObject(element),
            JsonValueKind.Array => element.EnumerateArray().Select(RedactJson).ToArray(),
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number => element.TryGetInt64(out var i) ? i : element.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null
        };

    private static Dictionary<string, object?> RedactObject(JsonElement element)
    {
        // Property names are compared ignoring case, so a later duplicate name overwrites an
        // earlier one.
        var map = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var prop in element.EnumerateObject())
            map[prop.Name] = IsSensitiveField(prop.Name)
                ? "***"
                : RedactJson(prop.Value);
        return map;
    }

    /// <summary>
    /// Matching is by substring, so "access_token" and "PassCode" are masked. "uid" is masked only
    /// as an exact name, so "user_uid" is kept.
    /// </summary>
    private static bool IsSensitiveField(string name)
        => name.Contains("pass", StringComparison.OrdinalIgnoreCase)
           || name.Contains("password", StringComparison.OrdinalIgnoreCase)
           || name.Contains("token", StringComparison.OrdinalIgnoreCase)
           || name.Contains("secret", StringComparison.OrdinalIgnoreCase)
           || name.Contains("rfid", StringComparison.OrdinalIgnoreCase)
           || name.Equals("uid", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Never returns the text itself; only texts longer than 160 characters report their length.
    /// </summary>
    private static string RedactText(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value!.Length > 160
                ? "<redacted non-json response, length=" + value.Length + ">"
                : "<redacted non-json response>";
}
