using System.Text.Json;
using FireDB.ViewModels;
using FireDB.Helpers;
using FireDB.Models;
using FireDB.Services;

namespace FireDB.Views;
public partial class View_JFDienst : ContentView
{
    private static readonly Color MutedText = Color.FromArgb("#6B7280");
    private static readonly Color PrimaryText = Color.FromArgb("#111827");
    private static readonly Color SelectedBackground = Color.FromArgb("#DBEAFE");
    private static readonly Color BorderColor = Color.FromArgb("#D1D5DB");
    private static readonly Color EventBorder = Color.FromArgb("#B45309");
    private static readonly Color ConflictBackground = Color.FromArgb("#FEE2E2");
    private static readonly Color ConflictBorder = Color.FromArgb("#DC2626");

    private static readonly string[] AusbildungChoices =
    [
        "Gruppenführer",
        "Zugführer",
        "Maschinist",
        "Atemschutz",
        "Sprechfunker",
        "Drohnenpilot",
        "Taucher",
        "Höhenretter",
        "Drehleiter"
    ];

    private sealed class JfPlanungTermin
    {
        public string id { get; init; } = "";
        public string betreff { get; init; } = "";
        public string datum { get; init; } = "";
        public string? start_time { get; init; }
        public string? end_time { get; init; }
        public string gruppenart { get; init; } = "";
        public int? anzahl_teilnehmer { get; init; }
        public string ort { get; init; } = "";
        public string? adresse { get; init; }

        /// <summary>
        /// Missing or blank times are dropped, so a lone start time shows without a dangling
        /// separator, and no times at all give an empty string.
        /// </summary>
        public string Zeitraum => string.Join(" - ", new[] { start_time, end_time }.Where(x => !string.IsNullOrWhiteSpace(x)));
        /// <summary>
        /// For "Extern" (any casing) the address is shown instead, but only when one is given;
        /// otherwise the place name stays.
        /// </summary>
        public string AnzeigeOrt => string.Equals(ort, "Extern", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(adresse)
            ? adresse!
            : ort;
        public string AnzeigeDatum => DateDisplay.Format(datum);
        /// <summary>
        /// Blank parts are skipped, so an entry with only a group and a place reads "group  |
        /// place" without empty separators.
        /// </summary>
        public string AnzeigeDetails => string.Join("  |  ", new[]
        {
            gruppenart,
            Zeitraum,
            anzahl_teilnehmer.HasValue ? $"{anzahl_teilnehmer} Teilnehmer" : null,
            AnzeigeOrt
        }.Where(x => !string.IsNullOrWhiteSpace(x)));

        /// <summary>
        /// The three factories map their DTOs field for field; only the source of the id differs,
        /// so a new field must be added to all three.
        /// </summary>
        public static JfPlanungTermin FromVeranstaltung(JfDienstVeranstaltungReadDto item) => new()
        {
            id = item.veranstaltung_id,
            betreff = item.betreff,
            datum = item.datum,
            start_time = item.start_time,
            end_time = item.end_time,
            gruppenart = item.gruppenart,
            anzahl_teilnehmer = item.anzahl_teilnehmer,
            ort = item.ort,
            adresse = item.adresse
        };

        public static JfPlanungTermin FromDienst(JfDienstDienstReadDto item) => new()
        {
            id = item.dienst_id,
            betreff = item.betreff,
            datum = item.datum,
            start_time = item.start_time,
            end_time = item.end_time,
            gruppenart = item.gruppenart,
            anzahl_teilnehmer = item.anzahl_teilnehmer,
            ort = item.ort,
            adresse = item.adresse
        };

        public static JfPlanungTermin FromLehrgang(JfDienstLehrgangReadDto item) => new()
        {
            id = item.lehrgang_id,
            betreff = item.betreff,
            datum = item.datum,
            start_time = item.start_time,
            end_time = item.end_time,
            gruppenart = item.gruppenart,
            anzahl_teilnehmer = item.anzahl_teilnehmer,
            ort = item.ort,
            adresse = item.adresse
        };
    }

    private sealed class JfDienstFahrzeugPlanItem
    {
        public JfDienstFahrzeugPlanItem(FahrzeugReadDto fahrzeug, JfDienstFahrzeugKonfliktDto? konflikt)
        {
            // A missing vehicle id becomes an empty string, so bindings never see null.
            fahrzeug_id = fahrzeug.fahrzeug_id ?? "";
            fahrzeug_typ = fahrzeug.fahrzeug_typ;
            fahrzeug_kennung = fahrzeug.fahrzeug_kennung;
            // A vehicle counts as free exactly when no conflict was passed in; the card colours
            // and status text follow from this one check.
            IsAvailable = konflikt is null;
            StatusText = konflikt?.AnzeigeText ?? "Verfügbar";
            CardBackground = IsAvailable ? Colors.White : ConflictBackground;
            CardStroke = IsAvailable ? BorderColor : ConflictBorder;
        }

        public string fahrzeug_id { get; }
        public string fahrzeug_typ { get; }
        public string fahrzeug_kennung { get; }
        public bool IsAvailable { get; }
        public string StatusText { get; }
        public Color CardBackground { get; }
        public Color CardStroke { get; }
    }

#if SECOND_COPY
    private void InitializeComponent()
    {
        RootGrid = new Grid();
        Content = RootGrid;
    }
#endif

    /// <summary>
    /// Places the label above the editor in one cell, spanning columnSpan columns of the given
    /// grid.
    /// </summary>
    private static void AddFormField(Grid grid, string label, View editor, int row, int column, int columnSpan = 1)
    {
        var wrapper = new VerticalStackLayout
        {
            Spacing = 2,
            Children =
            {
                new Label { Text = label, FontSize = 11, TextColor = MutedText },
                editor
            }
        };

        Grid.SetRow(wrapper, row);
        Grid.SetColumn(wrapper, column);
        Grid.SetColumnSpan(wrapper, columnSpan);
        grid.Children.Add(wrapper);
    }

    private static Entry EntryField() => new()
    {
        FontSize = 14,
        TextColor = PrimaryText,
        BackgroundColor = Colors.White
    };

    /// <summary>
    /// Parses with the current culture's rules, so the accepted date formats depend on device
    /// settings.
    /// </summary>
    private static bool TryParseDate(string? value, out DateTime date) =>
        DateTime.TryParse(value, out date);

    /// <summary>
    /// Any value other than Dienst or Lehrgang falls back to Veranstaltung.
    /// </summary>
    private static string PlanungsartTitel(JfPlanungsart planungsart) => planungsart switch
    {
        JfPlanungsart.Dienst => "Dienst",
        JfPlanungsart.Lehrgang => "Lehrgang",
        _ => "Veranstaltung"
    };

    private static string PlanungsartMehrzahl(JfPlanungsart planungsart) => planungsart switch
    {
        JfPlanungsart.Dienst => "Dienste",
        JfPlanungsart.Lehrgang => "Lehrgänge",
        _ => "Veranstaltungen"
    };

    private static Style? TryGetStyle(string key)
    {
        // Returns null when no application is running, the key is absent, or the resource under
        // that key is not a Style.
        return Application.Current?.Resources.TryGetValue(key, out var value) == true
            ? value as Style
            : null;
    }

    private sealed class Base64ImageSourceConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // Null, non-string and blank values give no image rather than an error.
            if (value is not string base64 || string.IsNullOrWhiteSpace(base64))
                return null;

            try
            {
                // The bytes are decoded once here; the stream factory below wraps the same array
                // again each time the image is loaded.
                var bytes = System.Convert.FromBase64String(base64);
                return ImageSource.FromStream(() => new MemoryStream(bytes));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only one-way binding is supported.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
