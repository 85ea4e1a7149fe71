/*
 * Reads nullable ints from loosely formatted JSON and returns null instead of throwing when a
 * value can't be read as an Int32. It accepts JSON numbers, numeric strings and a set of
 * placeholder strings. Writing always produces a plain JSON number or null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

public sealed class NullableIntLenientConverter : JsonConverter<int?>
{
	public override int? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
	{
		if (reader.TokenType == JsonTokenType.Null)
			return null;

		// Numbers that don't fit an Int32, such as 3.5 or 3000000000, fail TryGetInt32 and end at
		// the final return null.
		if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out var n))
			return n;

		if (reader.TokenType == JsonTokenType.String)
		{
			var s = reader.GetString()?.Trim();
			if (string.IsNullOrEmpty(s))
				return null;

			// These placeholder strings are compared case-insensitively, so "None" and "N/A" also
			// give null.
			if (s.Equals("null", System.StringComparison.OrdinalIgnoreCase) ||
				s.Equals("none", System.StringComparison.OrdinalIgnoreCase) ||
				s.Equals("n/a", System.StringComparison.OrdinalIgnoreCase) ||
				s.Equals("-", System.StringComparison.OrdinalIgnoreCase))
				return null;

			// The invariant culture keeps parsing the same on every machine. For example "-7"
			// gives -7, while "1,000" fails and gives null.
			if (int.TryParse(s, System.Globalization.NumberStyles.Integer,
							 System.Globalization.CultureInfo.InvariantCulture, out var v))
				return v;

			return null;
		}

		// This is reached by tokens such as booleans, which also map to null.
		return null;
	}

	public override void Write(Utf8JsonWriter writer, int? value, JsonSerializerOptions options)
	{
		if (value.HasValue) writer.WriteNumberValue(value.Value);
		else writer.WriteNullValue();
	}
}
