/*
 * Collects every JSON property into a case-insensitive Values map and derives a display name, an
 * id and an active flag from it.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Aao;

public sealed class AaoEntityDto
{
    public string DisplayName =>
        Value("display_name")
        ?? Value("name")
        ?? Value("title")
        ?? Value("code")
        ?? Id?.ToString()
        ?? "–";

    /// <summary>
    /// Only the first string-valued key ending in _id counts; if it isn't a GUID, the result is
    /// null even when a later key holds one.
    /// </summary>
    public Guid? Id =>
        Values.FirstOrDefault(static x => x.Key.EndsWith("_id", StringComparison.Ordinal) && x.Value.ValueKind == JsonValueKind.String)
            .Value is { ValueKind: JsonValueKind.String } value && value.TryGetGuid(out var id) ? id : null;

    public bool IsActive => !Values.TryGetValue("is_active", out var value) || value.ValueKind != JsonValueKind.False;

    public string? Value(string key) => Values.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    [JsonExtensionData]
    public Dictionary<string, JsonElement> Values { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
