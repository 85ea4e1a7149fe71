/*
 * Trims a string and turns null, empty or whitespace-only input into null.
 */
namespace FireDB.Views.Popups.GetraenkePopups;

internal static class StringExt
{
    public static string? TrimOrNull(this string s)
    {
        var t = (s ?? "").Trim();
        return string.IsNullOrWhiteSpace(t) ? null : t;
    }
}
