// Stand-in for the FireDB server: small helpers for the JSON objects it keeps.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FireDB.Server;

public static class Json
{
    /// <summary>A value as text: strings as they are, numbers and booleans as JSON text, null for the rest.</summary>
    public static string? Text(JsonNode? node) => node switch
    {
        // A value the stand-in made itself (a created_at DateTime) is read as the text it is sent as.
        JsonValue v when v.GetValueKind() == JsonValueKind.String => v.TryGetValue<string>(out var s) ? s : v.Deserialize<string>(),
        JsonValue v when v.GetValueKind() is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => v.ToJsonString(),
        _ => null,
    };

    /// <summary>
    /// The first non-blank value named <paramref name="name"/> (any case) anywhere in the object,
    /// so member fields kept in nested records (data_json) are found too.
    /// </summary>
    public static string? Field(JsonNode? node, string name)
    {
        switch (node)
        {
            case JsonObject o:
                foreach (var (key, value) in o)
                    if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(Text(value)))
                        return Text(value);
                foreach (var (_, value) in o)
                    if (value is JsonObject or JsonArray && Field(value, name) is { } found)
                        return found;
                return null;
            case JsonArray a:
                return a.Select(item => Field(item, name)).FirstOrDefault(v => v is not null);
            default:
                return null;
        }
    }

    /// <summary>The node as a JSON body; a missing one as the JSON literal null.</summary>
    public static IResult Body(JsonNode? node) => node is null ? Results.Content("null", "application/json") : Results.Json(node);

    public static async Task<JsonObject> ReadObjectAsync(HttpRequest request)
    {
        try
        {
            return await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
        }
        catch (JsonException)
        {
            return new JsonObject();
        }
    }
}
