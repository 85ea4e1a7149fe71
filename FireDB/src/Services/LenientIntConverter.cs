/*
 * Reads a JSON value into an int without failing on odd input. Numbers are read directly, strings
 * are parsed, and anything unparsable becomes 0. Writing always emits a plain JSON number.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FireDB.Services;

/// <summary>
/// Parst JSON-Zahl oder String (z. B. „1“) zu <see cref="int"/> — sonst 0.
/// </summary>
public sealed class LenientIntConverter : JsonConverter<int>
{
    public override int Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o)
    {
        if (r.TokenType == JsonTokenType.Number)
            return r.GetInt32();
        if (r.TokenType == JsonTokenType.String)
        {
            var s = r.GetString();
            if (string.IsNullOrWhiteSpace(s))
                return 0;
            if (int.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var v))
                return v;
            // Fallback for text with extra characters: "Nr. 12" fails the first parse, its digits
            // "12" give 12, and "abc" leaves an empty string that yields 0.
            if (int.TryParse(new string(s.Where(char.IsDigit).ToArray()), out v))
                return v;
            return 0;
        }
        if (r.TokenType == JsonTokenType.Null)
            return 0;
        return 0;
    }

    public override void Write(Utf8JsonWriter w, int value, JsonSerializerOptions o)
    {
        w.WriteNumberValue(value);
    }
}
