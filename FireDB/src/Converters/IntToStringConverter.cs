/*
 * Shows an int as culture-formatted text, but shows 0 and non-int values as empty. Going back,
 * text that fails to parse, including empty text, becomes 0.
 */
using System.Globalization;

namespace FireDB.Converters;

public sealed class IntToStringConverter : IValueConverter
{
  public object Convert(object? value, System.Type targetType, object? parameter, CultureInfo culture)
      => value is int i && i != 0 ? i.ToString(culture) : string.Empty;

  public object ConvertBack(object? value, System.Type targetType, object? parameter, CultureInfo culture)
      => int.TryParse(value as string, NumberStyles.Integer, culture, out var i) ? i : 0;
}
