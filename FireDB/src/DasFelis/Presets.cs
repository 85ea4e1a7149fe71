/*
 * Supplies one fallback text template of three dash-led lines, with placeholders such as >NAME<
 * marked between > and <.
 */
namespace FireDB.DasFelis
{
    /// <summary>
    /// Presets.
    /// Von der Software verwendete Fallback-Daten.
    /// </summary>
    public static class Presets
    {
        /// <summary>
        /// As a raw string literal, it loses the indentation of its closing quotes, so each line
        /// starts with a dash and no newline ends it.
        /// </summary>
        public static string Presets_200_Abschnitt() => """
        - () (>NAME< >VORNAME< >ZUSATZ< in Funktion >FUNKTION< )
        - (>NAME< >VORNAME< >ZUSATZ< in Funktion >FUNKTION< )
        - (>NAME< >VORNAME< >ZUSATZ< in Funktion >FUNKTION< seit >ZeitpunktA<; >ZeitpunktB<)
        """;
    }
}
