/*
 * Turns a free-form phone number into international form. It removes "(0)" and every character
 * other than digits and '+', then rewrites the leading prefix.
 */
using System.Text.RegularExpressions;

namespace FireDB.Services.Telefonie;

public sealed class TelefonnummerNormalizer
{
    public string CountryCode { get; set; } = "+49";
    public string OrtsvorwahlOhneNull { get; set; } = ""; // z.B. 261
    public string Amtskennziffer { get; set; } = "";      // z.B. 0

    public string Normalize(string? raw)
    {
        var s = (raw ?? string.Empty).Trim();
        if (s.Length == 0)
            return string.Empty;

        s = s.Replace("(0)", string.Empty, StringComparison.OrdinalIgnoreCase);
        s = Regex.Replace(s, @"[^0-9+]+", string.Empty);

        // Example: "0049 (0)261 12-34" becomes "00492611234" after cleanup, then "+492611234".
        if (s.StartsWith("00", StringComparison.Ordinal))
        {
            s = "+" + s[2..];
        }
        else if (s.StartsWith("0", StringComparison.Ordinal) && !s.StartsWith("00", StringComparison.Ordinal))
        {
            // Example: "0261 1234" becomes "+492611234".
            s = CountryCode + s[1..];
        }
        else if (!s.StartsWith("+", StringComparison.Ordinal) && OrtsvorwahlOhneNull.Length > 0)
        {
            // Applies only when an area code is set. With "261", "1234" becomes "+492611234";
            // without it, a bare number stays as it is.
            s = CountryCode + OrtsvorwahlOhneNull + s;
        }

        return s;
    }
}
