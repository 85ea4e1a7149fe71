/*
 * Builds one shared set of serializer options on first access and caches it in _options for later
 * reads. Nulls are skipped on write, property names are camel-cased on write and matched
 * case-insensitively on read, and both TimeSpan and nullable TimeSpan values travel as "hh:mm:ss"
 * strings in the invariant culture.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FireDB.Serialization;

public static class JsonDefaults
{
    private static JsonSerializerOptions? _options;

    public static JsonSerializerOptions Options
    {
        get
        {
            if (_options != null)
            {
                return _options;
            }

            _options = new()
            {
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                PropertyNameCaseInsensitive = true
            };
            _options.Converters.Add(new NullableTimeSpanHhmmssConverter());
            _options.Converters.Add(new TimeSpanHhmmssConverter());

            return _options;
        }
    }
}

public sealed class TimeSpanHhmmssConverter : JsonConverter<TimeSpan>
{
    /// <summary>
    /// The day part is not in the format, so 1.02:30:00 is written as "02:30:00".
    /// </summary>
    private const string F = "hh\\:mm\\:ss";

    /// <summary>
    /// A null token or any other text shape makes GetString or ParseExact throw.
    /// </summary>
    public override TimeSpan Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) =>
        TimeSpan.ParseExact(r.GetString()!, F, CultureInfo.InvariantCulture);

    public override void Write(Utf8JsonWriter w, TimeSpan v, JsonSerializerOptions o) =>
        w.WriteStringValue(v.ToString(F));
}

public sealed class NullableTimeSpanHhmmssConverter : JsonConverter<TimeSpan?>
{
    private const string F = "hh\\:mm\\:ss";

    /// <summary>
    /// The null token is checked first, so GetString is only called on a non-null token.
    /// </summary>
    public override TimeSpan? Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) =>
        r.TokenType == JsonTokenType.Null
            ? null
            : TimeSpan.ParseExact(r.GetString()!, F, CultureInfo.InvariantCulture);

    public override void Write(Utf8JsonWriter w, TimeSpan? v, JsonSerializerOptions o)
    {
        if (v is null)
        {
            w.WriteNullValue();

            return;
        }

        w.WriteStringValue(v.Value.ToString(F));
    }
}
