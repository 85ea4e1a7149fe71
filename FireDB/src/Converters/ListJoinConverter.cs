/*
 * One-way converter that joins the non-null, non-blank items of any sequence with the separator
 * passed as parameter, defaulting to ', '. Values that are not sequences give an empty string.
 */
using System.Globalization;

namespace FireDB.Converters;

public sealed class ListJoinConverter : IValueConverter
{
    public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
    {
        string separator = parameter as string ?? ", ";

        // A string is itself a sequence of chars, so 'abc' becomes 'a, b, c'.
        if (value is System.Collections.IEnumerable enumerable)
        {
            var items = enumerable.Cast<object>()
                                  .Where(x => x is not null)
                                  .Select(x => x!.ToString())
                                  .Where(s => !string.IsNullOrWhiteSpace(s));
            return string.Join(separator, items);
        }

        return string.Empty;
    }

    public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
