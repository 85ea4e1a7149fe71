using System.Collections.ObjectModel;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows.Input;
using CommunityToolkit.Maui.Storage;
using FireDB.KIAvatar;
using FireDB.Models;
using Microsoft.Maui.Graphics;
namespace FireDB.Views;



/// <summary>
/// Dienstkleidung-Zuweisung.
/// </summary>
public partial class View_DienstkleidungOrga : ContentView
{
    // ====================================================================
    // ViewModel-Klassen
    // ====================================================================

#if SECOND_COPY
    public class KatalogRow
    {
        public string Hersteller { get; set; } = "";
        public string Modell { get; set; } = "";
        public string Typ { get; set; } = "";
        /// <summary>
        /// Shown in pickers and dropdowns as "Hersteller – Modell"; with both fields empty the text
        /// is just the dash with spaces around it.
        /// </summary>
        public override string ToString() => $"{Hersteller} – {Modell}";
    }
#endif

    public class EntitaetRow
    {
        public string Kategorie { get; set; } = "";   // Kommandant / Mannschaft / Teilnehmer / Sonstige
        public string Name { get; set; } = "";
        public string Funktion { get; set; } = "";
        public string Personalnummer { get; set; } = "";
        public string Nachname { get; set; } = "";
        public string Vorname { get; set; } = "";

        /// <summary>
        /// A blank or whitespace-only staff number is shown as "-" so the label never ends in an
        /// empty "(PN )".
        /// </summary>
        public string PersonalnummerAnzeige => string.IsNullOrWhiteSpace(Personalnummer) ? "-" : Personalnummer;
        /// <summary>
        /// Example: Nachname "Muster", Vorname "Max", no staff number gives "Muster, Max  (PN -)".
        /// </summary>
        public string Label => $"{Nachname}, {Vorname}  (PN {PersonalnummerAnzeige})";
    }
    public class SollIstRow { public KatalogRow? Modell { get; set; } public int Soll { get; set; } public int Ist { get; set; } }
    public class PflichtRow { public KatalogRow? Modell { get; set; } public int Menge { get; set; } }
    public class JobRow
    {
        public string FileName { get; set; } = "";
        /// <summary>
        /// Relative to the server, so the host has to be prefixed before the file can be fetched.
        /// </summary>
        public string DownloadUrl { get; set; } = "";   // server-relativ
        /// <summary>
        /// Dropdowns that bind JobRow without a display path show only the file name.
        /// </summary>
        public override string ToString() => FileName;
    }

    // ---- Bindables ----
    public AppState appState => AppPaths.appState;

    public string? kennung
    {
        get => (string?)GetValue(kennungProperty);
        set => SetValue(kennungProperty, value);
    }
    /// <summary>
    /// Changing the identifier re-announces appState so bindings that read through it are
    /// re-evaluated; nothing else is reloaded here.
    /// </summary>
    public static readonly BindableProperty kennungProperty = BindableProperty.Create(nameof(kennung), typeof(string), typeof(View_DienstkleidungOrga), null, propertyChanged: OnChanged);


    public Color? FarbeExcel
    {
        get => (Color?)GetValue(FarbeExcelProperty);
        set => SetValue(FarbeExcelProperty, value);
    }
    /// <summary>
    /// Unless overridden, the Excel accent is ForestGreen, Word is Black and delete is dark red.
    /// </summary>
    public static readonly BindableProperty FarbeExcelProperty = BindableProperty.Create(nameof(FarbeExcel), typeof(Color), typeof(View_DienstkleidungOrga), Colors.ForestGreen);

    public Color? FarbeWord
    {
        get => (Color?)GetValue(FarbeWordProperty);
        set => SetValue(FarbeWordProperty, value);
    }
    public static readonly BindableProperty FarbeWordProperty = BindableProperty.Create(nameof(FarbeWord), typeof(Color), typeof(View_DienstkleidungOrga), Colors.Black);

    public Color? FarbeLoeschen
    {
    get => (Color?)GetValue(FarbeLoeschenProperty);
    set => SetValue(FarbeLoeschenProperty, value);
    }
    public static readonly BindableProperty FarbeLoeschenProperty = BindableProperty.Create(nameof(FarbeLoeschen), typeof(Color), typeof(View_DienstkleidungOrga), Color.FromArgb("#C00000"));
    /// <summary>
    /// Get-only and not assigned in the constructor, so it stays null unless set elsewhere in the
    /// partial class.
    /// </summary>
    public ICommand OrgaSuccessCommand { get; }


    /// <summary>
    /// The bindable property machinery passes the owning view as bindable, so the cast holds for
    /// the registered property.
    /// </summary>
    private static void OnChanged(BindableObject bindable, object oldValue, object newValue)
    {
        View_DienstkleidungOrga view = (View_DienstkleidungOrga)bindable;
        view.OnPropertyChanged(nameof(appState));
    }

    // ====================================================================
    // State
    // ====================================================================
    public ObservableCollection<KatalogRow> Katalog { get; } = new ObservableCollection<KatalogRow>();
    public ObservableCollection<EntitaetRow> Entitaeten { get; } = new ObservableCollection<EntitaetRow>();
    public ObservableCollection<JobRow> JobDropdownItems { get; } = new ObservableCollection<JobRow>();

    // Soll/Ist + Pflicht pro Kennung
    private string? _lastSollIstKennung;
    private List<SollIstRow> _sollIstRows = new();
    private List<PflichtRow> _pflichtRows = new();
    // Pro-Unterkleidung-Override: UK-Modell → zusätzliche Uniform-Mengen
    private Dictionary<KatalogRow, Dictionary<KatalogRow, int>> _pflichtUnterkleidungRows = new();
    // Pro-Unterkleidung-Override: UK-Modell → zusätzliche PSA-Trage-Mengen
    private Dictionary<KatalogRow, Dictionary<KatalogRow, int>> _pflichtUnterkleidungPsaRows = new();
    // PSA-Pflicht-Zeilen - unabhängig von UK-Modell
    private List<PflichtRow> _pflichtPsaRows = new();
    // Pro-Dienstgrad-Override: Dienstgrad-Modell → zusätzliche Uniform-Mengen
    private Dictionary<KatalogRow, Dictionary<KatalogRow, int>> _pflichtDienstgradRows = new();
    // Pro-Helmform-Override: Helmform-Modell → Helm-Menge
    private Dictionary<KatalogRow, int> _pflichtHelmformRows = new();

    // Excel-Kennungen
    private List<string> _excelKennungen = new();

    public View_DienstkleidungOrga()
    {
        InitializeComponent();
        // The view is its own binding context, so XAML binds directly to its properties and
        // collections.
        BindingContext = this;
    }

    // ====================================================================
    // File-Picker-Hilfsmethode
    // ====================================================================
    private async Task<FileResult?> PickDocxAsync()
    {
        // Each platform names the Word format its own way: WinUI by extension, Android by MIME
        // type, iOS and MacCatalyst by uniform type identifier.
        var fileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
        {
            { DevicePlatform.WinUI,      new[] { ".docx" } },
            { DevicePlatform.Android,    new[] { "application/vnd.openxmlformats-officedocument.wordprocessingml.document" } },
            { DevicePlatform.iOS,        new[] { "org.openxmlformats.wordprocessingml.document" } },
            { DevicePlatform.MacCatalyst,new[] { "org.openxmlformats.wordprocessingml.document" } }
        });

        // Picks a single file; the result is null when the user cancels, so callers must check for
        // null.
        return await FilePicker.Current.PickAsync(new PickOptions
        {
            FileTypes = fileTypes,
            PickerTitle = "Dokumente auswählen"
        });
    }
}
