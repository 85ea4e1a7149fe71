/*
 * One-way converter that shows a component DTO as a status symbol followed by its id, with the
 * converter parameter naming the DTO type.
 */
using System.Globalization;
using FireDB.Models.AtemschutzModels;

namespace FireDB.Converters;

public class ComponentDisplayConverter : IValueConverter
{
    public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
    {
        var mode = parameter as string;
        // The parameter is lowercased first, so 'Flasche' also matches. A missing parameter, an
        // unknown mode or a value of the wrong type ends in the ToString fallback.
        mode = mode?.ToLowerInvariant();

        switch (mode)
        {
            case "flasche":
                if (value is FlaschenReadDto flasche)
                    return StatusEmoji(flasche.flasche_nextcheck) + " " + flasche.flasche_id;
                break;
            case "grundgeraet":
                if (value is GrundgeraeteReadDto g)
                    return StatusEmoji(g.grundgeraet_nextcheck) + " " + g.grundgeraet_id;
                break;
            case "lungenautomat":
                if (value is LungenautomatenReadDto l)
                    return StatusEmoji(l.lungenautomat_nextcheck) + " " + l.lungenautomat_id;
                break;
        }
        return value?.ToString() ?? string.Empty;
    }

    public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
    {
        throw new System.NotSupportedException();
    }

    /// <summary>
    /// Red when there is no next check date or it lies before today, yellow from today up to 30
    /// days ahead, green beyond that. A check due in 30 days gives yellow, in 31 days green. Only
    /// the date parts are compared.
    /// </summary>
    private static string StatusEmoji(System.DateTime? next)
    {
        if (next is null) return "🔴";
        var today = System.DateTime.Today;
        if (next.Value.Date < today) return "🔴";
        var days = (next.Value.Date - today).TotalDays;
        if (days <= 30) return "🟡";
        return "🟢";
    }
}
