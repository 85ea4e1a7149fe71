/*
 * Formats dates for display as dd.MM.yy, from either a DateTime or a string in one of several
 * formats.
 */
using System.Globalization;

namespace FireDB.Helpers;

public static class DateDisplay
{
    private static readonly string[] InputFormats = new[]
    {

        "yyyy-MM-dd",
        "dd.MM.yyyy",
        "dd.MM.yy",
        "yyyy-MM-ddTHH:mm:ss",
        "yyyy-MM-ddTHH:mm:ss.FFFFFFFK"
    };


    public static string Format(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "";

        // Exact formats are tried first, then a general invariant-culture parse. Text that neither
        // accepts is returned unchanged, and any time part of parsed text is dropped.
        if (DateTime.TryParseExact(
            value.Trim(),
            InputFormats,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal,
            out var dt))
        {
            return dt.ToString("dd.MM.yy", CultureInfo.InvariantCulture);
        }

        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out dt))
            return dt.ToString("dd.MM.yy", CultureInfo.InvariantCulture);

        return value;
    }

    public static string Format(DateTime? value, bool includeTime = false)
    {
        if (value is null)
            return "";

        // includeTime appends the time in 24-hour HH:mm form.
        return value.Value.ToString(includeTime ? "dd.MM.yy HH:mm" : "dd.MM.yy", CultureInfo.InvariantCulture);
    }
}
