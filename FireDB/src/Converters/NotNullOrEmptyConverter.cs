/*
 * One-way converter that gives true for a string with non-whitespace content and false for
 * anything else, non-string values included. Setting Invert swaps the result.
 */
using System.Globalization;

namespace FireDB.Converters;

public sealed class NotNullOrEmptyConverter : IValueConverter
{
  public bool Invert { get; set; } = false;

  public object Convert(object? value, System.Type targetType, object? parameter, CultureInfo culture)
  {
    var notEmpty = value is string s && !string.IsNullOrWhiteSpace(s);
    return Invert ? !notEmpty : notEmpty;
  }

  public object ConvertBack(object? value, System.Type targetType, object? parameter, CultureInfo culture)
      => throw new NotSupportedException("NotNullOrEmptyConverter unterstützt ConvertBack nicht.");
}
