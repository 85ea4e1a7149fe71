/*
 * Central JSON settings for the client. A single options instance is built once and reused by the
 * serialize, deserialize and HTTP content helpers.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FireDB.Client.Json;

public static class JsonDefaults
{
    private static readonly JsonSerializerOptions SharedOptions = CreateOptions();

    /// <summary>
    /// Returns a new instance on every call, so callers can change their copy without affecting
    /// SharedOptions. Web defaults give camelCase names; null properties are left out when writing.
    /// Enums are written as camelCase strings, and numeric enum values are rejected.
    /// </summary>
    public static JsonSerializerOptions CreateOptions()
    {
        return new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            PropertyNameCaseInsensitive = true,
            WriteIndented = false,
            Converters =
            {
                new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: false)
            }
        };
    }

    public static string Serialize<TValue>(TValue value)
    {
        return JsonSerializer.Serialize(value, SharedOptions);
    }

    /// <summary>
    /// Returns null when the JSON text is the literal null.
    /// </summary>
    public static TValue? Deserialize<TValue>(string json)
    {
        return JsonSerializer.Deserialize<TValue>(json, SharedOptions);
    }

    public static JsonContent CreateJsonContent<TValue>(TValue value)
    {
        return JsonContent.Create(value, options: SharedOptions);
    }
}
