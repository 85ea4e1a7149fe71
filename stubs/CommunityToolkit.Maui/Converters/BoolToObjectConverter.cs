// Stand-in for CommunityToolkit.Maui (not served here): converts a bool to one of two objects.
using System.Globalization;
using Microsoft.Maui.Controls;

namespace CommunityToolkit.Maui.Converters;

public class BoolToObjectConverter : IValueConverter
{
    public object? TrueObject { get; set; }

    public object? FalseObject { get; set; }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? TrueObject : FalseObject;

    /// <summary>
    /// Gives true for TrueObject, false for FalseObject.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Equals(value, TrueObject);
}
