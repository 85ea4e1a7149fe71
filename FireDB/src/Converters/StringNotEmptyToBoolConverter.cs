/*
 * One-way converter that is true only for a string containing non-whitespace characters; null and
 * non-string values give false.
 */
using System;
using System.Globalization;
using Microsoft.Maui.Controls;


namespace FireDB.Converters;
public class StringNotEmptyToBoolConverter : IValueConverter
{
  public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
  {
    if (value is string s)
      return !string.IsNullOrWhiteSpace(s);
    return false;
  }

  public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
  {
    throw new NotSupportedException();
  }
}
