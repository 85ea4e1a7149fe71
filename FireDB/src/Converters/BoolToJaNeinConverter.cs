using System.Globalization;

namespace FireDB.Converters;

/// <summary>
/// Wandelt bool (true/false) in "Ja"/"Nein" für die Anzeige um.
/// Für ConvertBack wird von UI-String auf bool gemappt ("Ja"/"Nein" → true/false).
/// </summary>
public sealed class BoolToJaNeinConverter : IValueConverter
{
    /// <summary>
    /// Wandelt bool in "Ja"/"Nein", falls möglich.
    /// </summary>
    public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
    {
        // Accepts bool, "true"/"false" strings, and anything Convert.ToBoolean handles such as 1
        // or 0; everything else, including null, shows "Nein".
        if (value is bool b)
            return b ? "Ja" : "Nein";

        // string "true"/"false"
        if (value is string s && bool.TryParse(s, out var b2))
            return b2 ? "Ja" : "Nein";

        // Sonstige Werte in bool umwandeln
        try
        {
            if (value != null)
            {
                var iValue = System.Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                return iValue ? "Ja" : "Nein";
            }
        }
        catch
        {
            // ignorieren → fällt auf "Nein"
        }

        return "Nein";
    }

    /// <summary>
    /// Wandelt den UI-String "Ja"/"Nein" (bool) zurück; ansonsten false.
    /// </summary>
    public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
    {
        var s = value?.ToString();
        if (string.Equals(s, "Ja", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(s, "Nein", StringComparison.OrdinalIgnoreCase)) return false;

        // Also accepts "true"/"false"; any other text maps to false.
        if (bool.TryParse(s, out var b)) return b;

        return false;
    }
}
