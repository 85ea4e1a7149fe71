/*
 * Turns any JSON scalar into a string when reading, so a string-typed field also accepts numbers
 * and booleans; writing emits the string itself or JSON null.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FireDB.Models.AtemschutzModels
{
    public sealed class FlexibleStringConverter : JsonConverter<string>
    {
        public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.String:
                    return reader.GetString();

                case JsonTokenType.Number:
                    // Whole numbers go through Int64 first, so 300 becomes "300" rather than a
                    // double-formatted value.
                    if (reader.TryGetInt64(out var l))
                        return l.ToString(CultureInfo.InvariantCulture);
                    var d = reader.GetDouble();
                    // Non-integers use invariant culture, so 2.5 becomes "2.5" with a dot under
                    // any locale.
                    return d.ToString(CultureInfo.InvariantCulture);

                case JsonTokenType.True:
                    return "true";

                case JsonTokenType.False:
                    return "false";

                case JsonTokenType.Null:
                    return null;
            }

            // Fallback: irgendwas passiert (z.B. Objekt): nimm Rohtext
            var doc = JsonDocument.ParseValue(ref reader);
            // ParseValue consumes the whole object or array, which leaves the reader past that
            // value as the converter contract requires.
            return doc.RootElement.ToString();
        }

        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
        {
            if (value is null)
                writer.WriteNullValue();
            else
                writer.WriteStringValue(value);
        }
    }
}
