/*
 * Trims text and title-cases it with German culture rules. Blank text is returned as is, null
 * becomes empty, and ConvertBack passes values through unchanged.
 */
using System.Globalization;

namespace FireDB.Converters;

public sealed class TitleCaseGermanConverter : IValueConverter
{
  private static readonly CultureInfo De = new("de-DE");

  public object Convert(object? value, System.Type targetType, object? parameter, CultureInfo culture)
  {
    var s = value as string;
    if (string.IsNullOrWhiteSpace(s))
      return s ?? string.Empty;

    s = s.Trim();
    // Lowercasing comes first because ToTitleCase leaves all-caps words alone; only this way does
    // 'HAUPTSTRASSE' become 'Hauptstrasse'.
    return De.TextInfo.ToTitleCase(s.ToLower(De));
  }

  public object ConvertBack(object? value, System.Type targetType, object? parameter, CultureInfo culture)
      => value!;
}
