/*
 * One-way converter that shows an EinsatzReadDto as its number, a bullet, then the
 * einsatzschadenart and einsatzstrasse values. Any other value is shown through ToString.
 */
using System;
using System.Linq;
using System.Globalization;
using Microsoft.Maui.Controls;
using FireDB.Models;

namespace FireDB.Converters
{
    public sealed class EinsatzDisplayConverter : IValueConverter
    {

        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is EinsatzReadDto e)
            {

                string nummer = string.IsNullOrWhiteSpace(e.einsatznummer) ? "—" : e.einsatznummer;

                // Both values are read by reflection using the property name. A missing property
                // or a null value becomes an empty string.
                var schaden = e.GetType().GetProperty("einsatzschadenart")?.GetValue(e)?.ToString() ?? string.Empty;
                var strasse = e.GetType().GetProperty("einsatzstrasse")?.GetValue(e)?.ToString() ?? string.Empty;

                schaden = schaden.Trim();
                strasse = strasse.Trim();

                // Blank parts are dropped: number '12', einsatzschadenart 'Brand' and a blank
                // street give '12 • Brand'. If both are blank only '12' is shown, and a blank
                // number shows as '—'.
                var rest = string.Join(" ", new[] { schaden, strasse }
                                            .Where(s => !string.IsNullOrWhiteSpace(s)));

                if (!string.IsNullOrWhiteSpace(rest))
                    return $"{nummer} • {rest}";

                return nummer;
            }
            return value?.ToString() ?? string.Empty;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => throw new System.NotSupportedException();
    }

}
