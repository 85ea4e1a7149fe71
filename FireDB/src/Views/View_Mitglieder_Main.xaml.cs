/*
 * Builds the member editor view in code: a header with search and action buttons, a section tree
 * on the left, and an editor area on the right that is rebuilt whenever a section is chosen.
 * Member data lives in two per-section stores, _singleValues for form fields and _multiRecords for
 * list records. Editors write into these through event handlers, LoadMember fills them from a
 * server DTO after clearing them, and BuildQuavivelPayload reads them back for create or update.
 * Search suggestions, the member popups, PIM role assignments, vehicle briefings, the profile
 * image and an RFID WebSocket listener all work on this shared state. The dictionaries must exist
 * before the first render, and the station list loads late, so its picker selection is applied
 * again when it arrives.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Maui.Extensions;
using FireDB.Config;
using FireDB.Helpers;
using FireDB.Models;
using FireDB.Services;
using FireDB.Shared.DTOs.Platform;
using Microsoft.Maui.Media;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;

namespace FireDB.Views;

public partial class View_Mitglieder_Main : ContentView
{
    /// <summary>
    /// Popup that lists the given members and closes with the tapped one as its result, or with
    /// null from Abbrechen. Tapping outside also closes it, and the toolkit reports that case
    /// separately from a result.
    /// </summary>
    private sealed class QuavivelMemberSearchFooterPopup : CommunityToolkit.Maui.Views.Popup<QuavivelMemberSummaryDto>
    {
        private readonly IReadOnlyList<QuavivelMemberSummaryDto> _members;
        private QuavivelMemberSummaryDto? _selected;

        public QuavivelMemberSearchFooterPopup(IEnumerable<QuavivelMemberSummaryDto> members)
        {
            // ToList enumerates the incoming sequence once and keeps a snapshot, so the
            // CollectionView binds to a list that later changes to the source cannot alter.
            _members = members.ToList();
            CanBeDismissedByTappingOutsideOfPopup = true;
            // Content is built only after _members is set, because BuildContent binds the list to
            // it and its handlers capture this instance.
            Content = BuildContent();
        }

        private View BuildContent()
        {
            var title = new Label { Text = "Mitglied auswählen", Style = TryGetStyle(StylePopupTitleLabel) };
            var hint = new Label
            {
                Text = "Tippe einen Eintrag an, um das Mitglied direkt zu öffnen.",
                FontSize = 12,
                TextColor = Color.FromArgb("#6B7280")
            };

            var header = new VerticalStackLayout { Spacing = 2, Children = { title, hint } };

            var collectionView = new CollectionView
            {
                ItemsSource = _members,
                SelectionMode = SelectionMode.Single,
                VerticalScrollBarVisibility = ScrollBarVisibility.Always,
                EmptyView = new Label
                {
                    Text = "Keine Mitglieder gefunden.",
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    TextColor = Color.FromArgb("#6B7280")
                },
                ItemTemplate = new DataTemplate(() =>
                {
                    var name = new Label { FontSize = 15, FontAttributes = FontAttributes.Bold, TextColor = Color.FromArgb("#111827") };
                    name.SetBinding(Label.TextProperty, nameof(QuavivelMemberSummaryDto.DisplayName));

                    var detail = new Label { FontSize = 12, TextColor = Color.FromArgb("#6B7280"), LineBreakMode = LineBreakMode.TailTruncation };
                    // Binding to "." hands the whole summary object to the converter, which joins
                    // Personalnummer, Dienstgrad and Abteilung into the second line.
                    detail.SetBinding(Label.TextProperty, ".", converter: new QuavivelMemberSummaryDetailConverter());

                    var card = new Border
                    {
                        Margin = new Thickness(0, 0, 0, 8),
                        Stroke = Color.FromArgb("#E5E7EB"),
                        StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
                        BackgroundColor = Colors.White,
                        Padding = new Thickness(10),
                        Content = new VerticalStackLayout
                        {
                            Spacing = 2,
                            Children = { name, detail }
                        }
                    };

                    // Selected is the state CollectionView applies to an item's root view when the
                    // item is selected, so the card itself changes background and stroke. The
                    // Normal state has no setters, and entering it undoes the Selected setters
                    // when the selection moves away.
                    VisualStateManager.SetVisualStateGroups(card, new VisualStateGroupList
                    {
                        new VisualStateGroup
                        {
                            Name = "CommonStates",
                            States =
                            {
                                new VisualState { Name = "Normal" },
                                new VisualState
                                {
                                    Name = "Selected",
                                    Setters =
                                    {
                                        new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromArgb("#DBEAFE") },
                                        new Setter { Property = Border.StrokeProperty, Value = Color.FromArgb("#2563EB") }
                                    }
                                }
                            }
                        }
                    });

                    return card;
                })
            };

            collectionView.SelectionChanged += async (_, e) =>
            {
                // Selecting an entry opens it directly; the short delay lets the Selected
                // highlight show before the popup closes.
                if (e.CurrentSelection?.FirstOrDefault() is not QuavivelMemberSummaryDto selected)
                    return;

                _selected = selected;
                await Task.Delay(120);
                await CloseAsync(selected);
            };

            var cancelButton = new Button
            {
                Text = "Abbrechen",
                Style = TryGetStyle(StylePopupActionSecondary)
            };
            // Dispatch queues the close on the UI thread instead of running it inside the Clicked
            // handler. A null result is how callers tell cancel apart from a chosen member.
            cancelButton.Clicked += (_, _) => Dispatcher.Dispatch(async () => await CloseAsync(null));

            var okButton = new Button
            {
                Text = "Auswählen",
                Style = TryGetStyle(StylePopupActionPrimary)
            };
            okButton.Clicked += (_, _) =>
            {
                // Auswählen only closes once a row has been tapped, but tapping a row already
                // closes the popup, so this button is never added to the footer.
                if (_selected is null) return;
                Dispatcher.Dispatch(async () => await CloseAsync(_selected));
            };

            var footer = BuildPopupFooter(cancelButton);

            // The three rows are header, list and footer. Only the list row is Star, so the list
            // takes whatever the 560 height leaves after the title and buttons and scrolls inside
            // that space.
            var grid = new Grid
            {
                WidthRequest = 760,
                HeightRequest = 560,
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star },
                    new RowDefinition { Height = GridLength.Auto }
                },
                RowSpacing = 12
            };
            grid.Add(header, 0, 0);
            grid.Add(collectionView, 0, 1);
            grid.Add(footer, 0, 2);

            return new Border
            {
                Style = TryGetStyle(StylePopupRootBorder),
                Content = grid
            };
        }
    }
    /// <summary>
    /// One-way converter for the detail line. A value that is not a summary gives an empty string,
    /// and blank parts are dropped before joining, so no separator is doubled. Example:
    /// Personalnummer "123", a blank Dienstgrad and Abteilung "Zug 1" give "123 · Zug 1".
    /// ConvertBack throws, so only one-way bindings can use it.
    /// </summary>
    private sealed class QuavivelMemberSummaryDetailConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is not QuavivelMemberSummaryDto m)
                return string.Empty;

            var parts = new[]
            {
                m.Personalnummer,
                m.Dienstgrad,
                m.Abteilung
            }.Where(x => !string.IsNullOrWhiteSpace(x));

            return string.Join(" · ", parts);
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
    /// <summary>
    /// Popup that collects one new record for a multi-record section. Every editor writes into
    /// _values, Übernehmen closes with a copy of it, and Abbrechen closes with null. Unlike the
    /// main form it starts empty and never preloads values.
    /// </summary>
    private sealed class QuavivelRecordEditFooterPopup : CommunityToolkit.Maui.Views.Popup<Dictionary<string, string?>>
    {
        private readonly QuavivelMemberSection _section;
        private readonly Dictionary<string, string?> _values;

        public QuavivelRecordEditFooterPopup(QuavivelMemberSection section)
        {
            _section = section;
            // Starts every field at null so a field the user never touches is still present in the
            // result with no value.
            _values = section.Fields.ToDictionary(field => field.CsvHeader, _ => (string?)null, StringComparer.OrdinalIgnoreCase);
            CanBeDismissedByTappingOutsideOfPopup = true;
            Content = BuildContent();
        }

        private View BuildContent()
        {
            var title = new Label { Text = $"Datensatz anlegen – {_section.Name}", Style = TryGetStyle(StylePopupTitleLabel) };
            var contentGrid = BuildPopupFieldsGrid(_section);

            var scroll = new ScrollView
            {
                Content = contentGrid,
                Orientation = ScrollOrientation.Vertical,
                VerticalScrollBarVisibility = ScrollBarVisibility.Always,
                Padding = new Thickness(0, 0, 10, 0)
            };

            var cancelButton = new Button
            {
                Text = "Abbrechen",
                Style = TryGetStyle(StylePopupActionSecondary)
            };
            cancelButton.Clicked += (_, _) => Dispatcher.Dispatch(async () => await CloseAsync(null));

            var saveButton = new Button
            {
                Text = "Übernehmen",
                Style = TryGetStyle(StylePopupActionPrimary)
            };
            saveButton.Clicked += (_, _) =>
            {
                // A copy is returned so the dictionary the field handlers keep writing to is not
                // shared with the stored record.
                var result = _values.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
                Dispatcher.Dispatch(async () => await CloseAsync(result));
            };

            var footer = BuildPopupFooter(cancelButton, saveButton);

            var grid = new Grid
            {
                WidthRequest = 980,
                HeightRequest = 580,
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star },
                    new RowDefinition { Height = GridLength.Auto }
                },
                RowSpacing = 12
            };
            grid.Add(title, 0, 0);
            grid.Add(scroll, 0, 1);
            grid.Add(footer, 0, 2);

            return new Border
            {
                Style = TryGetStyle(StylePopupRootBorder),
                Content = grid
            };
        }

        /// <summary>
        /// Lays the fields out in two columns, row by row. Field index 5 lands in row 2 (5 / 2) and
        /// column 1 (5 % 2). A row definition is added only when the first field of that row
        /// arrives, so n fields give n / 2 rows rounded up.
        /// </summary>
        private View BuildPopupFieldsGrid(QuavivelMemberSection section)
        {
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star }
                },
                ColumnSpacing = 14,
                RowSpacing = 12,
                Padding = new Thickness(0, 0, 4, 10)
            };

            for (var index = 0; index < section.Fields.Count; index++)
            {
                var field = section.Fields[index];
                var row = index / 2;
                var col = index % 2;

                if (grid.RowDefinitions.Count <= row)
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var view = BuildPopupField(field);
                grid.Add(view, col, row);
            }

            return grid;
        }

        /// <summary>
        /// Picks the editor by field kind in the same order as the main form's BuildFieldEditor,
        /// but with no preloaded value, station picker or RFID input. An Enum field without allowed
        /// values falls through to a plain text entry.
        /// </summary>
        private View BuildPopupField(QuavivelMemberField field)
        {
            var label = new Label
            {
                Text = field.IsRequired ? $"{field.Label} *" : field.Label,
                FontSize = 12,
                TextColor = Color.FromArgb("#374151")
            };

            View editor;
            if (field.Kind == QuavivelFieldKind.Boolean)
            {
                var checkBox = new Switch { HorizontalOptions = LayoutOptions.Start };
                // The switch only writes a value after it is toggled; an untouched switch stays
                // null, not "false".
                checkBox.Toggled += (_, e) => _values[field.CsvHeader] = e.Value ? "true" : "false";
                editor = checkBox;
            }
            else if (field.Kind == QuavivelFieldKind.Memo)
            {
                // A field without MaxLength gets int.MaxValue, which leaves the editor without a
                // practical length limit.
                var memoEditor = new Editor
                {
                    Placeholder = field.Label,
                    Style = TryGetStyle(StyleFieldEditor),
                    AutoSize = EditorAutoSizeOption.TextChanges,
                    MinimumHeightRequest = 90,
                    MaxLength = field.MaxLength ?? int.MaxValue
                };
                memoEditor.TextChanged += (_, e) => _values[field.CsvHeader] = e.NewTextValue;
                editor = memoEditor;
            }
            else if (field.Kind == QuavivelFieldKind.Enum && field.AllowedValues is { Count: > 0 })
            {
                var picker = new Picker
                {
                    Title = field.Label,
                    Style = TryGetStyle(StyleFieldPicker),
                    ItemsSource = field.AllowedValues.ToList()
                };
                // SelectedItem is read when the event fires. When the index goes to -1 the item is
                // null, and null is stored as the value.
                picker.SelectedIndexChanged += (_, _) => _values[field.CsvHeader] = picker.SelectedItem?.ToString();
                editor = picker;
            }
            else
            {
                var entry = CreateTextEntry(field);
                entry.TextChanged += (_, e) => _values[field.CsvHeader] = e.NewTextValue;
                // With checkbox choices the entry is wrapped, and the extra callback writes the
                // chosen value under the same key, so typing and ticking both end in one
                // dictionary entry.
                editor = field.CheckboxValues is { Count: > 0 }
                    ? BuildTextEntryWithCheckboxChoices(field, entry, value => _values[field.CsvHeader] = value)
                    : entry;
            }

            return new VerticalStackLayout
            {
                Spacing = 4,
                Children =
                {
                    label,
                    editor,
                    new Label { Text = BuildFieldHint(field), FontSize = 10, TextColor = Color.FromArgb("#6B7280") }
                }
            };
        }
    }
}

public partial class View_Mitglieder_Main : ContentView
{
    /// <summary>
    /// Resource keys resolved through TryGetStyle. A key missing from the app resources only costs
    /// styling; the control is still created.
    /// </summary>
    private const string StyleWorkAreaBorder = "QuavivelWorkAreaBorder";
    private const string StyleSearchEntry = "QuavivelSearchEntry";
    private const string StyleFieldEntry = "QuavivelFieldEntry";
    private const string StyleFieldEditor = "QuavivelFieldEditor";
    private const string StyleFieldPicker = "QuavivelFieldPicker";
    private const string StyleActionPrimary = "QuavivelActionButtonPrimary";
    private const string StyleActionSuccess = "QuavivelActionButtonSuccess";
    private const string StyleInlineButton = "QuavivelInlineButton";
    private const string StyleTreeRootButton = "QuavivelTreeRootButton";
    private const string StyleTreeChildItem = "QuavivelTreeChildItem";
    private const string StyleTreeChildLabel = "QuavivelTreeChildLabel";
    private const string StyleScrollHintRail = "QuavivelScrollHintRail";
    private const string StyleScrollHintLabel = "QuavivelScrollHintLabel";
    private const string StylePopupRootBorder = "QuavivelPopupRootBorder";
    private const string StylePopupFooter = "QuavivelPopupFooter";
    private const string StylePopupTitleLabel = "QuavivelPopupTitleLabel";
    private const string StylePopupActionPrimary = "QuavivelPopupActionPrimary";
    private const string StylePopupActionSecondary = "QuavivelPopupActionSecondary";

    /// <summary>
    /// Looks the key up in the current application's resources and returns it only if it is a
    /// Style. No application, a missing key or a resource of another type all give null, and a null
    /// Style leaves the control with its default look instead of throwing.
    /// </summary>
    private static Style? TryGetStyle(string key)
    {
        if (Application.Current?.Resources.TryGetValue(key, out var resource) == true && resource is Style style)
            return style;

        return null;
    }
    /// <summary>
    /// Row model for a multi-record list, holding the section and the value dictionary as received.
    /// Summary and Detail are computed on each read and raise no change notification, so a label
    /// shows the values as they were when the row was bound.
    /// </summary>
    public sealed class QuavivelRecordVm
    {
        public QuavivelRecordVm(QuavivelMemberSection section, Dictionary<string, string?> values)
        {
            Section = section;
            Values = values;
        }

        public QuavivelMemberSection Section { get; }
        public Dictionary<string, string?> Values { get; }

        /// <summary>
        /// The first non-blank value in dictionary order is used as the title, or "Datensatz" if
        /// all values are blank.
        /// </summary>
        public string Summary => Values.Values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "Datensatz";

        /// <summary>
        /// Lists every non-blank value as "KEY: value" in dictionary order. Example: {NAME: "Anna",
        /// NOTE: " "} gives "NAME: Anna", because the whitespace-only NOTE is skipped.
        /// </summary>
        public string Detail => string.Join(" · ", Values
            .Where(kv => !string.IsNullOrWhiteSpace(kv.Value))
            .Select(kv => $"{kv.Key}: {kv.Value}"));
    }

    /// <summary>
    /// Tree-only section without fields. Its Name is what IsEinweisungenSection compares, which
    /// routes it to the vehicle briefing editor.
    /// </summary>
    private static readonly QuavivelMemberSection EinweisungenSection = new(
        Name: "Fahrzeuge",
        CsvPrefix: "FDB_FZG_EINW",
        AllowsMultipleRecords: false,
        Fields: Array.Empty<QuavivelMemberField>());

    /// <summary>
    /// Tree-only section matched by its CsvPrefix in IsPimRolesSection. That check runs first in
    /// RenderSelectedSection, so its AllowsMultipleRecords flag never selects an editor.
    /// </summary>
    private static readonly QuavivelMemberSection PimRolesSection = new(
        Name: "PIM",
        CsvPrefix: "FDB_INT_ROLES",
        AllowsMultipleRecords: true,
        Fields: Array.Empty<QuavivelMemberField>());

    /// <summary>
    /// A static array may use the const declared below because consts are compile-time values.
    /// These three keys are kept for the Intern section outside its field list.
    /// </summary>
    private static readonly string[] InternProfileFields =
    [
        ProfileImageBase64Field,
        "PROFILBILD_MIME",
        "PROFILBILD_DATEINAME"
    ];

    /// <summary>
    /// Keys under which the Intern section keeps the profile image as Base64 text plus its MIME
    /// type and file name. Upload and remove write all three together.
    /// </summary>
    private const string ProfileImageBase64Field = "PROFILBILD_BASE64";
    private const string ProfileImageMimeField = "PROFILBILD_MIME";
    private const string ProfileImageFileNameField = "PROFILBILD_DATEINAME";

    /// <summary>
    /// The host page, used for every alert, action sheet and prompt shown by this view.
    /// </summary>
    private readonly MainPage _mainPage;
    /// <summary>
    /// Serves member summaries for search, full members by id, and create and update on save.
    /// </summary>
    private readonly QuavivelMemberHttpStore _quavivelMemberStore;
    private readonly MitgliedMaschinistenAnzeigeStore _maschiAnzeigeStore;
    private readonly OrtswehrStore _ortswehrStore;
    /// <summary>
    /// Used only by the PIM editor to read roles, scopes and assignments and to add or end
    /// assignments.
    /// </summary>
    private readonly AccessAdministrationService _accessAdministration;
    /// <summary>
    /// Per-section working values keyed by section name, ignoring case. The constructor fills one
    /// dictionary per section, so lookups by section name throw for a section not in
    /// QuavivelMemberMetadata.Sections.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string?>> _singleValues = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-section list records, keyed like _singleValues. Each collection instance lives as long
    /// as the view and is only cleared and refilled, so a CollectionView bound to it follows
    /// additions and removals without rebinding.
    /// </summary>
    private readonly Dictionary<string, ObservableCollection<QuavivelRecordVm>> _multiRecords = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Bound once to the suggestion list and refilled in place by UpdateSearchSuggestionsAsync.
    /// </summary>
    private readonly ObservableCollection<QuavivelMemberSummaryDto> _searchSuggestions = new();
    /// <summary>
    /// Station list used as ItemsSource by every station picker. LoadOrtswehrenAsync fills it once.
    /// </summary>
    private readonly ObservableCollection<OrtswehrReadDto> _ortswehren = new();

    /// <summary>
    /// Controls created by BuildHeader, BuildFieldEditor and BuildRfidInput. They stay null until
    /// built, which is why every use checks for null.
    /// </summary>
    private Entry? _searchEntry;
    private Border? _searchSuggestionBorder;
    private CollectionView? _searchSuggestionList;
    private Label? _selectedMemberLabel;
    private Picker? _ortswehrPicker;
    /// <summary>
    /// Station id sent as OrtswehrId on save. It is set from the loaded member or from the picker
    /// and kept apart from the picker, so it survives the editor being rebuilt.
    /// </summary>
    private int? _selectedOrtswehrId;
    /// <summary>
    /// Raised on every search keystroke; see UpdateSearchSuggestionsAsync.
    /// </summary>
    private int _searchRequestVersion;
    /// <summary>
    /// True only while OpenMemberFromSummaryAsync writes the search text;
    /// UpdateSearchSuggestionsAsync returns at once while it is set.
    /// </summary>
    private bool _suppressSearchSuggestions;

    /// <summary>
    /// The section whose editor is shown; SelectSection replaces it and redraws.
    /// </summary>
    private QuavivelMemberSection _selectedSection = QuavivelMemberMetadata.DefaultSection;
    private VerticalStackLayout? _sectionTreeHost;
    private Grid? _editorHost;
    /// <summary>
    /// Expansion state of the three tree roots. RenderSectionTree reads them on each rebuild, so
    /// they persist across redraws.
    /// </summary>
    private bool _isPersonenstammdatenExpanded = true;
    private bool _isInternExpanded = true;
    private bool _isEinweisungenExpanded = true;
    private Label? _rfidStatusLabel;
    private Button? _rfidListenButton;
    private Button? _rfidStopButton;
    /// <summary>
    /// _rfidWs and _rfidListenCts are set only while a listening session runs.
    /// StopRfidListeningAsync disposes and clears both, and StartRfidListeningAsync treats a
    /// non-null token source as a session already in progress.
    /// </summary>
    private ClientWebSocket? _rfidWs;
    private CancellationTokenSource? _rfidListenCts;
    /// <summary>
    /// Id of the loaded member, or null for a new one. It decides create or update on save and
    /// gates the PIM and briefing editors; PIM also needs it to parse as a Guid.
    /// </summary>
    private string? _currentMemberId;
    /// <summary>
    /// Takes the host page and the briefing store from the caller and gets the member, station and
    /// access-administration services from ServiceHelper. A null page or briefing store throws
    /// ArgumentNullException.
    /// </summary>
    public View_Mitglieder_Main(
        MainPage mainPage,
        IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto> storeFahrzeug,
        MitgliedMaschinistenAnzeigeStore maschiAnzeigeStore)
    {
        // InitializeComponent has to run first, because BuildShell works on RootGrid.
        InitializeComponent();

        _mainPage = mainPage ?? throw new ArgumentNullException(nameof(mainPage));
        _quavivelMemberStore = ServiceHelper.GetRequiredService<QuavivelMemberHttpStore>();
        _maschiAnzeigeStore = maschiAnzeigeStore ?? throw new ArgumentNullException(nameof(maschiAnzeigeStore));
        _ortswehrStore = ServiceHelper.GetRequiredService<OrtswehrStore>();
        _accessAdministration = ServiceHelper.GetRequiredService<AccessAdministrationService>();

        // Dictionaries are made for all sections before the first render, because
        // BuildSingleRecordEditor and the save path index them without checking.
        foreach (var section in QuavivelMemberMetadata.Sections)
        {
            _singleValues[section.Name] = section.Fields.ToDictionary(f => f.CsvHeader, _ => (string?)null, StringComparer.OrdinalIgnoreCase);
            _multiRecords[section.Name] = new ObservableCollection<QuavivelRecordVm>();
        }

        // BuildShell creates _editorHost, so SelectSection must come after it; before that,
        // RenderSelectedSection returns without drawing.
        BuildShell();
        SelectSection(QuavivelMemberMetadata.DefaultSection);
        // The station list loads only after the view is attached. A picker built earlier gets its
        // selection fixed up when the list arrives.
        Loaded += async (_, _) => await LoadOrtswehrenAsync();    
    }
    /// <summary>
    /// Rebuilds RootGrid from scratch: a header row spanning both columns, then the 280-wide
    /// section tree on the left and the editor host filling the rest. Clearing first replaces any
    /// layout the XAML defined.
    /// </summary>
    private void BuildShell()
    {
        RootGrid.RowDefinitions.Clear();
        RootGrid.ColumnDefinitions.Clear();
        RootGrid.Children.Clear();

        RootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        RootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
        RootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        RootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        RootGrid.RowSpacing = 8;
        RootGrid.ColumnSpacing = 8;
        RootGrid.Padding = 0;
        RootGrid.BackgroundColor = Colors.Transparent;

        var header = BuildHeader();
        Grid.SetRow(header, 0);
        Grid.SetColumnSpan(header, 2);
        RootGrid.Children.Add(header);

        var sectionTree = BuildSectionTreeArea();
        Grid.SetRow(sectionTree, 1);
        Grid.SetColumn(sectionTree, 0);
        RootGrid.Children.Add(sectionTree);

        _editorHost = new Grid();
        var editorHostContainer = new Border
        {
            Style = TryGetStyle(StyleWorkAreaBorder),
            Padding = 12,
            Content = _editorHost
        };

        Grid.SetRow(editorHostContainer, 1);
        Grid.SetColumn(editorHostContainer, 1);
        RootGrid.Children.Add(editorHostContainer);
    }
    /// <summary>
    /// Creates the member label, the search entry with its suggestion dropdown and the three action
    /// buttons, and keeps the controls in fields for later updates. Pressing Enter in the search
    /// box opens the member popup, and each text change refreshes the suggestions.
    /// </summary>
    private View BuildHeader()
    {
        _selectedMemberLabel = new Label
        {
            Text = "Kein Mitglied ausgewählt",
            FontAttributes = FontAttributes.Bold,
            FontSize = 16,
            TextColor = Color.FromArgb("#111827"),
            VerticalTextAlignment = TextAlignment.Center
        };

        _searchEntry = new Entry
        {
            Style = TryGetStyle(StyleSearchEntry),
            Placeholder = "Mitglied suchen nach Name, Personalnummer oder Ort"
        };
        _searchEntry.Completed += async (_, _) => await SelectMemberAsync();
        // TextChanged also fires when code sets Text, which is why OpenMemberFromSummaryAsync sets
        // the suppress flag around its write.
        _searchEntry.TextChanged += async (_, e) => await UpdateSearchSuggestionsAsync(e.NewTextValue);

        var selectButton = CreateActionButton("Mitglied auswählen", StyleActionPrimary, SelectMemberAsync);
        var newButton = CreateActionButton("Neues Mitglied", StyleActionPrimary, () =>
        {
            StartNewMember();
            return Task.CompletedTask;
        });
        var saveButton = CreateActionButton("Speichern", StyleActionSuccess, SaveCurrentMemberAsync);

        var actionRow = new HorizontalStackLayout
        {
            Spacing = 8,
            VerticalOptions = LayoutOptions.Center,
            Children = {  selectButton, newButton, saveButton,  }
        };

        // Column 0 holds the search entry and the dropdown below it, column 1 the buttons on the
        // search row; the member label spans both columns on the top row.
        var headerGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(0.55, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto }
            },
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto }
            },
            ColumnSpacing = 12,
            RowSpacing = 8
        };
        headerGrid.Children.Add(_selectedMemberLabel);
        Grid.SetColumnSpan(_selectedMemberLabel, 2);
        Grid.SetRow(_searchEntry, 1);
        Grid.SetColumn(_searchEntry, 0);
        headerGrid.Children.Add(_searchEntry);

        _searchSuggestionBorder = BuildSearchSuggestionList();
        Grid.SetRow(_searchSuggestionBorder, 2);
        Grid.SetColumn(_searchSuggestionBorder, 0);
        headerGrid.Children.Add(_searchSuggestionBorder);

        Grid.SetRow(actionRow, 1);
        Grid.SetColumn(actionRow, 1);
        headerGrid.Children.Add(actionRow);

        return new Border
        {
            Style = TryGetStyle(StyleWorkAreaBorder),
            Padding = 10,
            Content = headerGrid
        };
    }

    /// <summary>
    /// Wraps an async action in a button that disables itself for the animation and the action, and
    /// re-enables in finally even when the action throws. Exceptions are not caught here;
    /// SelectMemberAsync and SaveCurrentMemberAsync show their own alerts.
    /// </summary>
    private Button CreateActionButton(string text, string? styleKey, Func<Task> clickedAsync)
    {
        var button = new Button
        {
            Text = text,
            Style = TryGetStyle(styleKey)
        };

        button.Clicked += async (_, _) =>
        {
            // Button stays disabled until the action finishes, so double clicks do not run saves
            // or searches twice.
            if (!button.IsEnabled)
                return;

            try
            {
                button.IsEnabled = false;
                await AnimateButtonClickAsync(button);
                await clickedAsync();
            }
            finally
            {
                button.IsEnabled = true;
            }
        };

        return button;
    }

    /// <summary>
    /// Press effect: scales to 96 percent in 70 ms and back in 90 ms, so the action starts about
    /// 160 ms after the click.
    /// </summary>
    private static async Task AnimateButtonClickAsync(Button button)
    {
        await button.ScaleTo(0.96, 70, Easing.CubicOut);
        await button.ScaleTo(1.0, 90, Easing.CubicIn);
    }

    /// <summary>
    /// Lighter tap effect for tree rows: 98 percent in 60 ms, then back in 80 ms.
    /// </summary>
    private static async Task AnimateTapElementAsync(VisualElement element)
    {
        await element.ScaleTo(0.98, 60, Easing.CubicOut);
        await element.ScaleTo(1.0, 80, Easing.CubicIn);
    }
    /// <summary>
    /// _sectionTreeHost must exist before RenderSectionTree runs, because that method returns early
    /// otherwise. Later toggles redraw into the same host inside the same ScrollView.
    /// </summary>
    private View BuildSectionTreeArea()
    {
        _sectionTreeHost = new VerticalStackLayout
        {
            Spacing = 0,
            Padding = new Thickness(0, 0, 6, 0)
        };

        RenderSectionTree();

        var scrollView = new ScrollView
        {
            Content = _sectionTreeHost,
            Orientation = ScrollOrientation.Vertical,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always
        };

        var scrollableContent = WrapWithPermanentScrollHint(scrollView, "↕");

        return new Border
        {
            Style = TryGetStyle(StyleWorkAreaBorder),
            Padding = 10,
            Content = scrollableContent
        };
    }

    /// <summary>
    /// Redraws the whole tree from the expansion flags. Personenstammdaten lists every metadata
    /// section except Intern, Intern shows FireDB and PIM, and Einweisungen shows the vehicle
    /// entry. A root tap flips its flag and calls this method again.
    /// </summary>
    private void RenderSectionTree()
    {
        if (_sectionTreeHost is null)
            return;

        _sectionTreeHost.Children.Clear();
        // The Intern section is taken out of the main list and shown under its own root as
        // "FireDB", next to the PIM entry.
        var internSection = QuavivelMemberMetadata.Sections
            .FirstOrDefault(s => string.Equals(s.Name, "Intern", StringComparison.OrdinalIgnoreCase));
        var otherSections = QuavivelMemberMetadata.Sections
            .Where(s => !string.Equals(s.Name, "Intern", StringComparison.OrdinalIgnoreCase))
            .ToList();

        var personenRootButton = CreateTreeRootButton("Personenstammdaten", _isPersonenstammdatenExpanded, () =>
        {
            _isPersonenstammdatenExpanded = !_isPersonenstammdatenExpanded;
            RenderSectionTree();
        });
        _sectionTreeHost.Children.Add(personenRootButton);

        if (_isPersonenstammdatenExpanded)
        {
            for (var index = 0; index < otherSections.Count; index++)
            {
                var section = otherSections[index];
                _sectionTreeHost.Children.Add(CreateTreeChildRow(section, level: 1, isLast: index == otherSections.Count - 1));
            }
        }

        // Without an Intern section in the metadata the Intern root is left out, and PIM with it.
        if (internSection is not null)
        {
            var internRootButton = CreateTreeRootButton("Intern", _isInternExpanded, () =>
            {
                _isInternExpanded = !_isInternExpanded;
                RenderSectionTree();
            });
            _sectionTreeHost.Children.Add(internRootButton);

            if (_isInternExpanded)
            {
                // PIM and Fahrzeuge are tree-only sections, not in QuavivelMemberMetadata.Sections, so
                // they have no entries in the value dictionaries and are never part of the save
                // payload.
                _sectionTreeHost.Children.Add(CreateTreeChildRow(internSection, level: 1, isLast: false, displayTitle: "FireDB"));
                _sectionTreeHost.Children.Add(CreateTreeChildRow(PimRolesSection, level: 1, isLast: true, displayTitle: "PIM"));
            }
        }

        var einweisungenRootButton = CreateTreeRootButton("Einweisungen", _isEinweisungenExpanded, () =>
        {
            _isEinweisungenExpanded = !_isEinweisungenExpanded;
            RenderSectionTree();
        });
        _sectionTreeHost.Children.Add(einweisungenRootButton);

        if (_isEinweisungenExpanded)
        {
            _sectionTreeHost.Children.Add(CreateTreeChildRow(EinweisungenSection, level: 1, isLast: true));
        }
    }

    /// <summary>
    /// Root rows show "v" when expanded and "&gt;" when collapsed, before the title. A tap runs the
    /// animation first and then the toggle, which redraws the tree and replaces this Border.
    /// </summary>
    private View CreateTreeRootButton(string title, bool isExpanded, Action toggle)
    {
        var titleLabel = new Label
        {
            Text = (isExpanded ? "v" : ">") + "  " + title,
            Style = TryGetStyle(StyleTreeChildLabel),
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Start,
            HorizontalTextAlignment = TextAlignment.Start,
            VerticalOptions = LayoutOptions.Center,
            VerticalTextAlignment = TextAlignment.Center
        };

        var root = new Border
        {
            BackgroundColor = Color.FromArgb("#FFF3D6"),
            Stroke = Color.FromArgb("#D1D5DB"),
            StrokeThickness = 1,
            Padding = new Thickness(10, 6),
            HeightRequest = 36,
            HorizontalOptions = LayoutOptions.Fill,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
            Content = titleLabel
        };

        var tap = new TapGestureRecognizer();
        tap.Tapped += async (_, _) =>
        {
            await AnimateTapElementAsync(root);
            toggle();
        };
        root.GestureRecognizers.Add(tap);
        return root;
    }

    /// <summary>
    /// Dropdown bound to _searchSuggestions and hidden until UpdateSearchSuggestionsAsync finds
    /// matches. Tapping a row opens that member directly, without the picker popup.
    /// </summary>
    private Border BuildSearchSuggestionList()
    {
        _searchSuggestionList = new CollectionView
        {
            ItemsSource = _searchSuggestions,
            SelectionMode = SelectionMode.Single,
            HeightRequest = 220,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always,
            ItemTemplate = new DataTemplate(() =>
            {
                var name = new Label
                {
                    FontSize = 14,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.FromArgb("#111827")
                };
                name.SetBinding(Label.TextProperty, nameof(QuavivelMemberSummaryDto.DisplayName));

                var detail = new Label
                {
                    FontSize = 12,
                    TextColor = Color.FromArgb("#6B7280"),
                    LineBreakMode = LineBreakMode.TailTruncation
                };
                detail.SetBinding(Label.TextProperty, ".", converter: new QuavivelMemberSummaryDetailConverter());

                return new Border
                {
                    Padding = new Thickness(10, 7),
                    Stroke = Color.FromArgb("#E5E7EB"),
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 4 },
                    BackgroundColor = Colors.White,
                    Margin = new Thickness(0, 0, 0, 4),
                    Content = new VerticalStackLayout
                    {
                        Spacing = 1,
                        Children = { name, detail }
                    }
                };
            })
        };

        _searchSuggestionList.SelectionChanged += async (_, e) =>
        {
            if (e.CurrentSelection?.FirstOrDefault() is not QuavivelMemberSummaryDto selected)
                return;

            // The selection is cleared first so picking the same member again still raises
            // SelectionChanged.
            _searchSuggestionList.SelectedItem = null;
            try
            {
                await OpenMemberFromSummaryAsync(selected);
            }
            catch (Exception ex)
            {
                // Load errors such as a failing GetByIdAsync end here as an alert instead of
                // escaping the async handler.
                await _mainPage.DisplayAlert("Mitglied auswählen", ex.Message, "OK");
            }
        };

        return new Border
        {
            IsVisible = false,
            Stroke = Color.FromArgb("#D1D5DB"),
            BackgroundColor = Colors.White,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
            Padding = 6,
            Margin = new Thickness(0, 4, 0, 0),
            Content = _searchSuggestionList
        };
    }

    /// <summary>
    /// Draws one child row as a four-column grid: an indent of level × 10, a column with a vertical
    /// connector, a column with a horizontal connector, and the tappable label. At level 1 the
    /// label starts at 10 + 16 + 14 = 40. A tap animates and then selects the section, which
    /// redraws only the editor area.
    /// </summary>
    private View CreateTreeChildRow(QuavivelMemberSection section, int level, bool isLast, string? displayTitle = null)
    {
        var childButton = new Label
        {
            Text = displayTitle ?? section.Name,
            Style = TryGetStyle(StyleTreeChildLabel),
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Start,
            HorizontalTextAlignment = TextAlignment.Start,
            VerticalOptions = LayoutOptions.Center,
            VerticalTextAlignment = TextAlignment.Center
        };

        var itemBorder = new Border
        {
            Style = TryGetStyle(StyleTreeChildItem),
            Content = childButton
        };

        var tap = new TapGestureRecognizer();
        tap.Tapped += async (_, _) =>
        {
            await AnimateTapElementAsync(itemBorder);
            SelectSection(section);
        };
        itemBorder.GestureRecognizers.Add(tap);

        var lineColor = Color.FromArgb("#374151");
        var lineGrid = new Grid
        {
            HeightRequest = 36,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(level * 10) },
                new ColumnDefinition { Width = new GridLength(16) },
                new ColumnDefinition { Width = new GridLength(14) },
                new ColumnDefinition { Width = GridLength.Star }
            },
            ColumnSpacing = 0,
            RowSpacing = 0,
            Children =
            {
                new BoxView { Opacity = 0 }
            }
        };

        var verticalLine = new BoxView
        {
            WidthRequest = 2,
            BackgroundColor = lineColor,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Fill
        };
        Grid.SetColumn(verticalLine, 1);

        var horizontalLine = new BoxView
        {
            HeightRequest = 2,
            BackgroundColor = lineColor,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(horizontalLine, 2);

        Grid.SetColumn(itemBorder, 3);
        lineGrid.Children.Add(verticalLine);
        lineGrid.Children.Add(horizontalLine);
        lineGrid.Children.Add(itemBorder);

        return lineGrid;
    }

    /// <summary>
    /// Every section change goes through here, so the editor is always rebuilt for the new section.
    /// </summary>
    private void SelectSection(QuavivelMemberSection section)
    {
        _selectedSection = section;
        RenderSelectedSection();
    }

    /// <summary>
    /// Discards the current editor and builds a new one for _selectedSection, so editors keep no
    /// state of their own: every value they show comes from _singleValues, _multiRecords or a fresh
    /// server load. The header shows the section name and its CSV prefix with a note on how many
    /// records it allows.
    /// </summary>
    private void RenderSelectedSection()
    {
        if (_editorHost is null)
            return;

        _editorHost.Children.Clear();
        _editorHost.RowDefinitions.Clear();
        _editorHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _editorHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
        _editorHost.RowSpacing = 12;

        var header = new Label
        {
            Text = _selectedSection.Name,
            FontSize = 22,
            FontAttributes = FontAttributes.Bold,
            TextColor = Color.FromArgb("#111827")
        };

        var subHeader = new Label
        {
            Text = $"{_selectedSection.CsvPrefix} · {(_selectedSection.AllowsMultipleRecords ? "mehrere Datensätze möglich" : "ein Datensatz pro Mitglied")}",
            FontSize = 12,
            TextColor = Color.FromArgb("#6B7280")
        };

        _editorHost.Children.Add(new VerticalStackLayout
        {
            Spacing = 2,
            Children = { header, subHeader }
        });

        // PIM is recognised by CSV prefix and Fahrzeuge by name; both have their own editors and
        // never use the value dictionaries.
        View content = IsPimRolesSection(_selectedSection)
            ? BuildPimRolesEditor()
            : IsEinweisungenSection(_selectedSection)
            ? BuildEinweisungenEditor()
            : _selectedSection.AllowsMultipleRecords
                ? BuildMultiRecordEditor(_selectedSection)
                : BuildSingleRecordEditor(_selectedSection, _singleValues[_selectedSection.Name]);

        Grid.SetRow(content, 1);
        _editorHost.Children.Add(content);
    }

    private static bool IsEinweisungenSection(QuavivelMemberSection section)
    {
        return string.Equals(section.Name, EinweisungenSection.Name, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsPimRolesSection(QuavivelMemberSection section)
    {
        return string.Equals(section.CsvPrefix, PimRolesSection.CsvPrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The add button is enabled only when _currentMemberId parses as a Guid, so a member that has
    /// not been saved yet cannot receive roles. Description and button are the host's first two
    /// children, and LoadPimRoleAssignmentsAsync depends on that order.
    /// </summary>
    private View BuildPimRolesEditor()
    {
        var host = new VerticalStackLayout
        {
            Spacing = 8
        };
        var description = new Label
        {
            Text = "Zusätzliche FireDB-Rollen ergänzen die bestehende Anmelderolle und überschreiben keine andere Rolle. Rollen beschreiben fachliche Verantwortung; technische Berechtigungen werden separat verwaltet.",
            FontSize = 12,
            TextColor = Color.FromArgb("#5F6B7A"),
            LineBreakMode = LineBreakMode.WordWrap
        };
        var addButton = new Button
        {
            Text = "+ Rolle zuweisen",
            Style = TryGetStyle(StyleActionPrimary),
            IsEnabled = Guid.TryParse(_currentMemberId, out _)
        };
        addButton.Clicked += async (_, _) => await AddPimRoleAssignmentAsync(host);
        host.Add(description);
        host.Add(addButton);
        // Fire-and-forget: the list fills in after the editor is shown; errors are shown inside
        // the list.
        _ = LoadPimRoleAssignmentsAsync(host);

        return new ScrollView { Content = host, VerticalScrollBarVisibility = ScrollBarVisibility.Always };
    }

    /// <summary>
    /// Loads the member's role assignments and appends one card per assignment below the fixed
    /// header children. It runs again after an assignment is ended or added, each time starting
    /// from an emptied list. Service errors appear as a dark red label inside the list rather than
    /// as an alert.
    /// </summary>
    private async Task LoadPimRoleAssignmentsAsync(VerticalStackLayout host)
    {
        // Keeps the description and add button, the first two children, and removes the previous
        // list before reloading.
        while (host.Children.Count > 2)
            host.RemoveAt(2);

        // A blank or non-Guid id shows a hint and returns before the service is called.
        if (!Guid.TryParse(_currentMemberId, out var memberId))
        {
            host.Add(new Label { Text = "Bitte zuerst ein vorhandenes Mitglied auswählen und speichern." });
            return;
        }

        try
        {
            var assignments = await _accessAdministration.GetMemberRoleAssignmentsAsync(memberId);
            if (assignments.Count == 0)
            {
                host.Add(new Label
                {
                    Text = "Keine zusätzlichen Rollen zugeordnet.",
                    TextColor = Color.FromArgb("#6B7280")
                });
                return;
            }

            foreach (var row in assignments)
            {
                // Only active assignments get the end button; inactive ones are listed without it.
                var endButton = new Button
                {
                    Text = "Zuweisung beenden",
                    Style = TryGetStyle(StyleInlineButton),
                    IsVisible = row.Active
                };
                endButton.Clicked += async (_, _) =>
                {
                    if (!await _mainPage.DisplayAlert(
                            "Rollenzuweisung beenden",
                            $"{row.RoleDisplayName} im Scope {row.ScopeDisplayName} beenden?",
                            "Beenden",
                            "Abbrechen"))
                    {
                        return;
                    }

                    // The revision is passed along with the id so the server can refuse ending an
                    // assignment that changed in the meantime.
                    try
                    {
                        // Guid.Parse throws for an AssignmentId that is not a Guid, and the catch
                        // below turns that into an alert.
                        await _accessAdministration.EndRoleAssignmentAsync(
                            Guid.Parse(row.AssignmentId),
                            row.Revision);
                        await LoadPimRoleAssignmentsAsync(host);
                    }
                    catch (Exception ex)
                    {
                        await _mainPage.DisplayAlert("Rollenzuweisung beenden", ex.Message, "OK");
                    }
                };

                var grid = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Auto)
                    },
                    ColumnSpacing = 10
                };
                grid.Add(new VerticalStackLayout
                {
                    Children =
                    {
                        new Label { Text = row.RoleDisplayName, FontAttributes = FontAttributes.Bold },
                        new Label { Text = row.RoleType, FontSize = 11, TextColor = Color.FromArgb("#6B7280") }
                    }
                }, 0);
                grid.Add(new VerticalStackLayout
                {
                    Children =
                    {
                        new Label { Text = row.ScopeDisplayName },
                        new Label { Text = row.ScopeType, FontSize = 11, TextColor = Color.FromArgb("#6B7280") }
                    }
                }, 1);
                // The third column shows readiness and the validity range in the current culture's
                // short date format; a missing end date shows as "offen".
                grid.Add(new VerticalStackLayout
                {
                    Children =
                    {
                        new Label { Text = ReadinessLabel(row.Readiness), FontAttributes = FontAttributes.Bold },
                        new Label
                        {
                            Text = $"{row.EffectiveFrom:d} – {row.EffectiveTo?.ToString("d") ?? "offen"}",
                            FontSize = 11
                        }
                    }
                }, 2);
                grid.Add(endButton, 3);

                host.Add(new Border
                {
                    Padding = 10,
                    Margin = new Thickness(0, 2),
                    BackgroundColor = Colors.White,
                    Stroke = Color.FromArgb("#D1D5DB"),
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
                    Content = grid
                });
            }
        }
        catch (Exception ex)
        {
            host.Add(new Label
            {
                Text = $"Rollenzuordnungen konnten nicht geladen werden: {ex.Message}",
                TextColor = Colors.DarkRed
            });
        }
    }

    /// <summary>
    /// Walks through a chain of dialogs: role, scope type, concrete scope, start date, end date and
    /// a confirmation. Cancelling any step returns without calling the service. Only active,
    /// non-system roles are offered, sorted by display name, and any service or dialog failure ends
    /// in one alert.
    /// </summary>
    private async Task AddPimRoleAssignmentAsync(VerticalStackLayout host)
    {
        if (!Guid.TryParse(_currentMemberId, out var memberId))
            return;

        try
        {
            var roles = (await _accessAdministration.GetRolesAsync())
                .Where(x => x.Active && !x.IsSystem)
                .OrderBy(x => x.DisplayName)
                .ToList();
            var roleLabels = roles.Select(x => $"{x.DisplayName} · {x.RoleType}").ToArray();
            var roleResult = await _mainPage.DisplayActionSheet(
                "Rolle auswählen",
                "Abbrechen",
                null,
                roleLabels);
            // Cancel or dismiss returns a string that is not among the labels, so the index is -1
            // and nothing happens. Two roles with the same label would both map to the first one.
            var roleIndex = Array.IndexOf(roleLabels, roleResult);
            if (roleIndex < 0)
                return;

            var selectedRole = roles[roleIndex];
            // Scope types are limited to Global, Station and LegalEntity. A role that allows none
            // of them gets an action sheet with only Abbrechen, which ends the flow.
            var scopeTypes = (selectedRole.AllowedScopeTypes ?? Array.Empty<string>())
                .Where(x => x is "Global" or "Station" or "LegalEntity")
                .ToArray();
            var scopeType = await _mainPage.DisplayActionSheet(
                "Scope-Typ auswählen",
                "Abbrechen",
                null,
                scopeTypes);
            // Here the chosen string is the scope type itself, so cancel is detected by comparing
            // with the cancel text, and a dismissed sheet by a blank result.
            if (string.IsNullOrWhiteSpace(scopeType) || scopeType == "Abbrechen")
                return;

            var scopes = await _accessAdministration.GetRoleAssignmentScopesAsync(scopeType);
            var scopeLabels = scopes.Select(x => x.DisplayName).ToArray();
            var scopeResult = await _mainPage.DisplayActionSheet(
                "Geltungsbereich auswählen",
                "Abbrechen",
                null,
                scopeLabels);
            var scopeIndex = Array.IndexOf(scopeLabels, scopeResult);
            if (scopeIndex < 0)
                return;

            // DisplayPromptAsync returns null for Abbrechen and an empty string when Weiter is
            // pressed on empty input. Only null stops the flow; empty becomes a null date below.
            var fromText = await _mainPage.DisplayPromptAsync(
                "Gültigkeit",
                "Gültig ab (JJJJ-MM-TT), leer = sofort:",
                "Weiter",
                "Abbrechen");
            if (fromText is null)
                return;
            var toText = await _mainPage.DisplayPromptAsync(
                "Gültigkeit",
                "Gültig bis (JJJJ-MM-TT), leer = unbefristet:",
                "Weiter",
                "Abbrechen");
            if (toText is null)
                return;

            // A blank or unreadable date becomes null, which means "from now" or "open-ended"; no
            // error is shown for a bad date.
            DateTimeOffset? from = DateTimeOffset.TryParse(fromText, out var parsedFrom) ? parsedFrom : null;
            // Parsing follows the current culture, and text without an offset is read in the local
            // time zone.
            DateTimeOffset? to = DateTimeOffset.TryParse(toText, out var parsedTo) ? parsedTo : null;

            var scope = scopes[scopeIndex];
            var confirmed = await _mainPage.DisplayAlert(
                "Zusammenfassung",
                $"Rolle: {selectedRole.DisplayName}\nScope: {scope.DisplayName}\nGültig: {from?.ToString("d") ?? "sofort"} – {to?.ToString("d") ?? "unbefristet"}\n\nAPP_ROLLE bleibt unverändert.",
                "Zuweisen",
                "Abbrechen");
            if (!confirmed)
                return;

            // The member id is sent in "D" form, hyphenated without braces, together with the type
            // and reference of the picked scope.
            await _accessAdministration.AssignRoleAsync(
                selectedRole.RoleId,
                new AccessRoleAssignmentCreateDto(memberId.ToString("D"), scope.ScopeType, scope.ScopeReference, from, to));
            await LoadPimRoleAssignmentsAsync(host);
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Rollenzuweisung", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Unknown readiness codes show as "Inaktiv".
    /// </summary>
    private static string ReadinessLabel(string value)
    {
        // Matching is exact and case-sensitive, so a code like "ready" also gets the fallback
        // label.
        return value switch
        {
            "Ready" => "Bereit",
            "MissingCapability" => "Capability fehlt",
            "InactiveRole" => "Rolle inaktiv",
            "InactiveMember" => "Mitglied inaktiv",
            "InvalidScope" => "Scope ungültig",
            "NotYetValid" => "Noch nicht gültig",
            "Expired" => "Abgelaufen",
            _ => "Inaktiv"
        };
    }

    /// <summary>
    /// Three rows: a scrolling card area that wraps cards across the width, then a summary and a
    /// footer that both start hidden. Loading starts while the layout is returned, so the editor
    /// appears before the briefings arrive.
    /// </summary>
    private View BuildEinweisungenEditor()
    {
        var layout = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = new GridLength(2, GridUnitType.Star) },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto }
            },
            RowSpacing = 0
        };

        var cardsHost = new FlexLayout
        {
            Direction = FlexDirection.Row,
            Wrap = FlexWrap.Wrap,
            AlignItems = FlexAlignItems.Start,
            AlignContent = FlexAlignContent.Start,
            JustifyContent = FlexJustify.Center
        };

        var cardsScrollView = new ScrollView
        {
            Content = cardsHost,
            Orientation = ScrollOrientation.Vertical,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always
        };

        var cardsBorder = new Border
        {
            Style = TryGetStyle(StyleWorkAreaBorder),
            Padding = 8,
            Content = cardsScrollView
        };
        layout.Children.Add(cardsBorder);

        var messageLabel = new Label
        {
            Text = string.IsNullOrWhiteSpace(_currentMemberId) ? "Kein Mitglied ausgewählt" : "Einweisungen werden geladen ...",
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            TextColor = Color.FromArgb("#111827")
        };

        var summaryBorder = new Border
        {
            Style = TryGetStyle(StyleWorkAreaBorder),
            IsVisible = false,
            Padding = 12,
            Content = messageLabel
        };

        Grid.SetRow(summaryBorder, 1);
        layout.Children.Add(summaryBorder);

        var footerBorder = new Border
        {
            Style = TryGetStyle(StyleWorkAreaBorder),
            IsVisible = false,
            Padding = 12,
            Content = new Label { Text = "Quelle: Fahrzeugverwaltung", FontSize = 12, TextColor = Color.FromArgb("#6B7280") }
        };
        Grid.SetRow(footerBorder, 2);
        layout.Children.Add(footerBorder);

        // Fire-and-forget load; the label shows an error message if the load fails.
        _ = LoadEinweisungenAsync(cardsHost, messageLabel);
        return layout;
    }

    /// <summary>
    /// Clears old cards, then loads the current member's briefings and adds one card each in the
    /// order returned. With no member, or on a load error, it only sets the label text; an empty
    /// result adds no cards and leaves the label as it was.
    /// </summary>
    private async Task LoadEinweisungenAsync(FlexLayout cardsHost, Label summaryLabel)
    {
        cardsHost.Children.Clear();

        if (string.IsNullOrWhiteSpace(_currentMemberId))
        {
            summaryLabel.Text = "Bitte zuerst ein Mitglied auswählen.";
            return;
        }

        IReadOnlyList<MitgliedFahrzeugEinweisungDto> einweisungen;

        try
        {
            einweisungen = await _maschiAnzeigeStore.GetEinweisungenAsync(_currentMemberId);
        }
        catch (Exception ex)
        {
            summaryLabel.Text = $"Einweisungen konnten nicht geladen werden: {ex.Message}";
            return;
        }

        foreach (var einweisung in einweisungen)
        {
            cardsHost.Children.Add(BuildEinweisungCard(einweisung));
        }
    }

    /// <summary>
    /// Constant-size card, 168 by 38, with the vehicle name and call sign on the left and a
    /// two-lamp indicator on the right. When Eingewiesen is set the second lamp is filled and the
    /// first gets the neutral fill; otherwise the first is filled and the second neutral.
    /// </summary>
    private View BuildEinweisungCard(MitgliedFahrzeugEinweisungDto einweisung)
    {
        var lampBorder = einweisung.Eingewiesen ? Color.FromArgb("#16A34A") : Color.FromArgb("#DC2626");
        var emptyLampBorder = Color.FromArgb("#D1D5DB");

        var fahrzeugTexte = new VerticalStackLayout
        {
            Spacing = 0,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label
                {
                    Text = einweisung.FahrzeugBezeichnung,
                    FontSize = 12,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.FromArgb("#111827"),
                    LineBreakMode = LineBreakMode.TailTruncation
                },
                new Label
                {
                    Text = string.IsNullOrWhiteSpace(einweisung.FahrzeugKennung) ? "Ohne Funkrufnamen" : einweisung.FahrzeugKennung,
                    FontSize = 10,
                    TextColor = Color.FromArgb("#374151"),
                    LineBreakMode = LineBreakMode.TailTruncation
                }
            }
        };

        var trafficLight = new HorizontalStackLayout
        {
            Spacing = 4,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                CreateTrafficLamp(Color.FromArgb("#DC2626"), einweisung.Eingewiesen ? emptyLampBorder : Color.FromArgb("#DC2626")),
                CreateTrafficLamp(Color.FromArgb("#16A34A"), einweisung.Eingewiesen ? Color.FromArgb("#16A34A") : emptyLampBorder)
            }
        };
        Grid.SetColumn(trafficLight, 1);

        var statusLabel = new Label
        {
            IsVisible = false,
            Text = einweisung.Eingewiesen ? "Eingewiesen" : "Nicht eingewiesen",
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            TextColor = lampBorder,
            HorizontalTextAlignment = TextAlignment.Center
        };

        var contentGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto }
            },
            ColumnSpacing = 8,
            Children =
            {
                fahrzeugTexte,
                trafficLight,
                statusLabel
            }
        };

        return new Border
        {
            Stroke = Color.FromArgb("#D1D5DB"),
            StrokeThickness = 1,
            BackgroundColor = Colors.White,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
            Padding = new Thickness(8, 5),
            Margin = new Thickness(0, 0, 8, 8),
            WidthRequest = 168,
            HeightRequest = 38,
            Content = contentGrid
        };
    }

    /// <summary>
    /// A 14 by 14 Border with corner radius 7, half its size, which draws a circle; baseColor is
    /// the ring and fillColor the inside.
    /// </summary>
    private static Border CreateTrafficLamp(Color baseColor, Color fillColor)
    {
        return new Border
        {
            WidthRequest = 14,
            HeightRequest = 14,
            Stroke = baseColor,
            StrokeThickness = 1,
            BackgroundColor = fillColor,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 7 }
        };
    }

    /// <summary>
    /// Builds the two-column form for one section from the given dictionary. Each editor reads its
    /// start value from it and writes changes back, so the dictionary holds the form's state.
    /// Intern gets the profile block across both columns in row 0, and the grid is wrapped in a
    /// scroll view with the hint rail.
    /// </summary>
    private View BuildSingleRecordEditor(QuavivelMemberSection section, Dictionary<string, string?> values)
    {
        // Makes sure the profile keys exist before the profile editor indexes them.
        EnsureExtraSectionValues(section, values);
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star }
            },
            ColumnSpacing = 12,
            RowSpacing = 12
        };

        // Profile fields are drawn by the profile editor above, not as plain fields.
        var regularFields = section.Fields
            .Where(field => !IsProfileImageField(field.CsvHeader))
            .ToList();

        // On Intern the profile group takes row 0, so fields start one row lower: field 3 goes to
        // row 1 + 1 = 2, column 1.
        var rowOffsetForInternProfile = IsInternSection(section) ? 1 : 0;

        if (IsInternSection(section))
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var profileGroup = new VerticalStackLayout
            {
                Spacing = 8,
                Children =
                {
                    new Label
                    {
                        Text = "FireDB",
                        FontSize = 18,
                        FontAttributes = FontAttributes.Bold,
                        TextColor = Color.FromArgb("#111827")
                    },
                    new Label
                    {
                        Text = "APP_ROLLE ist die einzelne technische FireDB-Loginrolle und wird mit der Authentifizierung synchronisiert. Die neuen Stadtrollen bereiten spätere organisatorische Scopes vor; sie verleihen derzeit keine zusätzlichen Rechte. Admin bleibt eine getrennte technische Plattformrolle.",
                        FontSize = 12,
                        TextColor = Color.FromArgb("#5F6B7A"),
                        LineBreakMode = LineBreakMode.WordWrap
                    },
                    BuildProfileImageEditor(values)
                }
            };

            Grid.SetRow(profileGroup, 0);
            Grid.SetColumn(profileGroup, 0);
            Grid.SetColumnSpan(profileGroup, 2);
            grid.Children.Add(profileGroup);
        }

        for (var index = 0; index < regularFields.Count; index++)
        {
            var field = regularFields[index];
            var row = index / 2 + rowOffsetForInternProfile;
            var col = index % 2;
            if (grid.RowDefinitions.Count <= row)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var view = BuildFieldEditor(section, field, values);
            Grid.SetRow(view, row);
            Grid.SetColumn(view, col);
            grid.Children.Add(view);
        }

        return CreateFormScrollView(grid);
    }
    /// <summary>
    /// Shows the stored image and file name and offers upload and remove. Both write the three
    /// profile keys of the given dictionary, so a change reaches the server only with the next
    /// save.
    /// </summary>
    private View BuildProfileImageEditor(Dictionary<string, string?> values)
    {
        var title = new Label
        {
            Text = "Profilbild",
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            TextColor = Color.FromArgb("#111827")
        };

        var image = new Image
        {
            WidthRequest = 150,
            HeightRequest = 190,
            Aspect = Aspect.AspectFit,
            BackgroundColor = Color.FromArgb("#FFF7ED")
        };
        // GetValueOrDefault returns null for a missing key, and ApplyProfileImageSource treats
        // null as no image.
        ApplyProfileImageSource(image, values.GetValueOrDefault(ProfileImageBase64Field));

        var fileName = new Label
        {
            Text = string.IsNullOrWhiteSpace(values.GetValueOrDefault(ProfileImageFileNameField))
                ? "Kein Profilbild vorhanden."
                : values[ProfileImageFileNameField],
            FontSize = 12,
            TextColor = Color.FromArgb("#6B7280")
        };

        var uploadButton = new Button
        {
            Text = "Profilbild hochladen",
            Style = TryGetStyle(StyleInlineButton),
            HorizontalOptions = LayoutOptions.Start
        };
        uploadButton.Clicked += async (sender, _) =>
        {
            if (sender is Button clickedButton)
                await AnimateButtonClickAsync(clickedButton);

            try
            {
                // PickAsync returns null when the user closes the picker, and the handler then
                // ends without changing anything.
                var result = await FilePicker.Default.PickAsync(new PickOptions
                {
                    PickerTitle = "Profilbild auswählen",
                    FileTypes = FilePickerFileType.Images
                });

                if (result is null)
                    return;

                await using var stream = await result.OpenReadAsync();
                // The picked file is buffered fully in memory because Base64 needs the whole byte
                // array; a large image becomes a string about a third larger than the file.
                using var memory = new MemoryStream();
                await stream.CopyToAsync(memory);

                // All three profile fields are written together so the stored image, its MIME type
                // and its file name stay in step; Remove clears the same three.
                values[ProfileImageBase64Field] = Convert.ToBase64String(memory.ToArray());
                // When the platform reports no content type, JPEG is assumed so the MIME field is
                // never left empty while an image is stored.
                values[ProfileImageMimeField] = string.IsNullOrWhiteSpace(result.ContentType)
                    ? "image/jpeg"
                    : result.ContentType;
                values[ProfileImageFileNameField] = result.FileName;

                ApplyProfileImageSource(image, values[ProfileImageBase64Field]!);
                fileName.Text = result.FileName;
            }
            catch (Exception ex)
            {
                await _mainPage.DisplayAlert("Profilbild", ex.Message, "OK");
            }
        };

        var removeButton = new Button
        {
            Text = "Entfernen",
            Style = TryGetStyle(StyleInlineButton),
            HorizontalOptions = LayoutOptions.Start
        };
        removeButton.Clicked += async (sender, _) =>
        {
            if (sender is Button clickedButton)
                await AnimateButtonClickAsync(clickedButton);

            values[ProfileImageBase64Field] = null;
            values[ProfileImageMimeField] = null;
            values[ProfileImageFileNameField] = null;
            image.Source = null;
            fileName.Text = "Kein Profilbild vorhanden.";
        };

        var info = new VerticalStackLayout
        {
            Spacing = 8,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                title,
                fileName,
                new HorizontalStackLayout
                {
                    Spacing = 8,
                    Children = { uploadButton, removeButton }
                }
            }
        };

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Star }
            },
            ColumnSpacing = 14,
            Children =
            {
                image,
                info
            }
        };
        Grid.SetColumn(info, 1);

        return new Border
        {
            Style = TryGetStyle(StyleWorkAreaBorder),
            Padding = 12,
            Content = grid
        };
    }
    /// <summary>
    /// Stacks three rows: the add button, a 180-high list bound to the section's record collection,
    /// and the section's single-value form. Deleting a row removes it from the collection directly,
    /// so it is missing from the next payload.
    /// </summary>
    private View BuildMultiRecordEditor(QuavivelMemberSection section)
    {
        var records = _multiRecords[section.Name];
        var collectionView = new CollectionView
        {
            ItemsSource = records,
            SelectionMode = SelectionMode.None,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always,
            HeightRequest = 180,
            EmptyView = new Label
            {
                Text = $"Noch keine Datensätze erfasst.",
                TextColor = Color.FromArgb("#6B7280"),
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            },
            ItemTemplate = new DataTemplate(() =>
            {
                var summaryLabel = new Label { FontSize = 14, FontAttributes = FontAttributes.Bold, TextColor = Color.FromArgb("#111827") };
                summaryLabel.SetBinding(Label.TextProperty, nameof(QuavivelRecordVm.Summary));

                var detailLabel = new Label { FontSize = 12, TextColor = Color.FromArgb("#6B7280"), LineBreakMode = LineBreakMode.TailTruncation };
                detailLabel.SetBinding(Label.TextProperty, nameof(QuavivelRecordVm.Detail));

                var removeButton = new Button
                {
                    Text = "Löschen",
                    Style = TryGetStyle(StyleInlineButton)
                };
                removeButton.Clicked += async (sender, _) =>
                {
                    if (sender is Button clickedButton)
                        await AnimateButtonClickAsync(clickedButton);
                    if (sender is Button button && button.BindingContext is QuavivelRecordVm vm)
                        records.Remove(vm);
                };
                // The button takes the row's record as its binding context so the click removes
                // that record.
                removeButton.SetBinding(BindingContextProperty, ".");

                var grid = new Grid
                {
                    RowDefinitions =
                    {
                        new RowDefinition { Height = GridLength.Auto },
                        new RowDefinition { Height = GridLength.Auto }
                    },
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = GridLength.Star },
                        new ColumnDefinition { Width = GridLength.Auto }
                    },
                    Padding = 10
                };
                grid.Children.Add(summaryLabel);
                Grid.SetRow(detailLabel, 1);
                grid.Children.Add(detailLabel);
                Grid.SetColumn(removeButton, 1);
                Grid.SetRowSpan(removeButton, 2);
                grid.Children.Add(removeButton);

                return new Border
                {
                    Margin = new Thickness(0, 0, 0, 8),
                    Stroke = Color.FromArgb("#E5E7EB"),
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
                    BackgroundColor = Colors.White,
                    Content = grid
                };
            })
        };

        var addButton = new Button
        {
            Text = "Datensatz anlegen",
            Style = TryGetStyle(StyleInlineButton),
            HorizontalOptions = LayoutOptions.Start
        };
        // The animation finishes before the popup opens, and the list updates once
        // AddMultiRecordAsync appends to the bound collection.
        addButton.Clicked += async (_, _) =>
        {
            await AnimateButtonClickAsync(addButton);
            await AddMultiRecordAsync(section);
        };

        var wrapper = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star }
            },
            RowSpacing = 12
        };

        wrapper.Children.Add(addButton);
        var listContainer = new Border
        {
            Stroke = Color.FromArgb("#E5E7EB"),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
            Padding = 10,
            BackgroundColor = Colors.White,
            Content = WrapWithPermanentScrollHint(collectionView, "↕")
        };
        Grid.SetRow(listContainer, 1);
        wrapper.Children.Add(listContainer);

        // Multi-record sections also show the single-value form; it edits _singleValues, which the
        // save path sends as one more record for these sections when any value is filled.
        var formHost = BuildSingleRecordEditor(section, _singleValues[section.Name]);
        Grid.SetRow(formHost, 2);
        wrapper.Children.Add(formHost);

        return wrapper;
    }

    /// <summary>
    /// Every form gets the same vertical scroll view with the permanent hint rail beside it.
    /// </summary>
    private View CreateFormScrollView(View content)
    {
        var scrollView = new ScrollView
        {
            Content = content,
            Orientation = ScrollOrientation.Vertical,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always
        };

        return WrapWithPermanentScrollHint(scrollView, "↕");
    }

    /// <summary>
    /// Places the content in a Star column next to an Auto-width rail showing ▲, the given hint and
    /// ▼ from top to bottom. The rail has no gestures and does not follow the scroll position.
    /// </summary>
    private View WrapWithPermanentScrollHint(View scrollableContent, string hintText)
    {
        var upperHint = new Label
        {
            Text = "▲",
            Style = TryGetStyle(StyleScrollHintLabel)
        };
        var sideHint = new Label
        {
            Text = hintText,
            Style = TryGetStyle(StyleScrollHintLabel)
        };
        var lowerHint = new Label
        {
            Text = "▼",
            Style = TryGetStyle(StyleScrollHintLabel)
        };

        var hintRail = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star },
                new RowDefinition { Height = GridLength.Auto }
            }
        };
        hintRail.Children.Add(upperHint);
        Grid.SetRow(sideHint, 1);
        hintRail.Children.Add(sideHint);
        Grid.SetRow(lowerHint, 2);
        hintRail.Children.Add(lowerHint);

        var hintBorder = new Border
        {
            Style = TryGetStyle(StyleScrollHintRail),
            Content = hintRail
        };

        var wrapper = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto }
            },
            ColumnSpacing = 6
        };

        wrapper.Children.Add(scrollableContent);
        Grid.SetColumn(hintBorder, 1);
        wrapper.Children.Add(hintBorder);

        return wrapper;
    }

    /// <summary>
    /// Chooses an editor by checking, in order: the station field in any section, Boolean, Memo,
    /// Enum with allowed values, and otherwise a text entry, optionally with checkbox choices and,
    /// for Intern RFID_UID, the scanner controls. Each editor starts from values and writes back on
    /// change. Required fields get " *" on the label; nothing here enforces them.
    /// </summary>
    private View BuildFieldEditor(QuavivelMemberSection section, QuavivelMemberField field, Dictionary<string, string?> values)
    {
        var label = new Label
        {
            Text = field.IsRequired ? $"{field.Label} *" : field.Label,
            FontSize = 12,
            TextColor = Color.FromArgb("#374151")
        };

        View editor;
        if (IsStationAssignmentField(field))
        {
            // The field keeps a reference to the last picker built so member loads and the late
            // station list can set its selection.
            _ortswehrPicker = new Picker
            {
                Title = "Ortsfeuerwehr auswählen",
                Style = TryGetStyle(StyleFieldPicker),
                ItemsSource = _ortswehren,
                ItemDisplayBinding = new Binding("ortswehr_name"),
                HorizontalOptions = LayoutOptions.Fill
            };

            // Station ids come as strings and are parsed to compare with the stored int; ids that
            // do not parse never match.
            _ortswehrPicker.SelectedItem = _ortswehren.FirstOrDefault(x => int.TryParse(x.ortswehr_id, out var id) && id == _selectedOrtswehrId);
            // The choice goes to _selectedOrtswehrId, not into values, and CreateRecord also
            // leaves this field out, so the station travels only as the payload's OrtswehrId.
            // Clearing the selection or a non-numeric id stores null.
            _ortswehrPicker.SelectedIndexChanged += (_, _) =>
            {
                var selected = _ortswehrPicker.SelectedItem as OrtswehrReadDto;
                _selectedOrtswehrId = int.TryParse(selected?.ortswehr_id, out var id) ? id : null;
            };

            editor = _ortswehrPicker;
        }
        else if (field.Kind == QuavivelFieldKind.Boolean)
        {
            // Only "true", ignoring case, starts the switch on; null or any other text starts it
            // off.
            var checkBox = new Switch
            {
                IsToggled = string.Equals(values.GetValueOrDefault(field.CsvHeader), "true", StringComparison.OrdinalIgnoreCase),
                HorizontalOptions = LayoutOptions.Start
            };
            checkBox.Toggled += (_, e) => values[field.CsvHeader] = e.Value ? "true" : "false";
            editor = checkBox;
        }
        else if (field.Kind == QuavivelFieldKind.Memo)
        {
            var memoEditor = new Editor
            {
                Style = TryGetStyle(StyleFieldEditor),
                Placeholder = field.Label,
                AutoSize = EditorAutoSizeOption.TextChanges,
                Text = values.GetValueOrDefault(field.CsvHeader),
                MaxLength = field.MaxLength ?? int.MaxValue
            };
            memoEditor.TextChanged += (_, e) => values[field.CsvHeader] = e.NewTextValue;
            editor = memoEditor;
        }
        else if (field.Kind == QuavivelFieldKind.Enum && field.AllowedValues is { Count: > 0 })
        {
            var picker = new Picker
            {
                Style = TryGetStyle(StyleFieldPicker),
                Title = field.Label,
                ItemsSource = field.AllowedValues.ToList()
            };
            // A stored value that is not among AllowedValues leaves the picker empty but stays in
            // the dictionary until the user picks something.
            var current = values.GetValueOrDefault(field.CsvHeader);
            if (!string.IsNullOrWhiteSpace(current))
                picker.SelectedItem = field.AllowedValues.FirstOrDefault(x => string.Equals(x, current, StringComparison.OrdinalIgnoreCase));
            // The handler is attached after the preselection, so setting the loaded value does not
            // write it back.
            picker.SelectedIndexChanged += (_, _) => values[field.CsvHeader] = picker.SelectedItem?.ToString();
            editor = picker;
        }
        else
        {
            var entry = CreateTextEntry(field, values.GetValueOrDefault(field.CsvHeader));
            // Attached after the entry was created with its text, so the start value does not
            // raise a write.
            entry.TextChanged += (_, e) => values[field.CsvHeader] = e.NewTextValue;

            editor = field.CheckboxValues is { Count: > 0 }
                ? BuildTextEntryWithCheckboxChoices(field, entry, value => values[field.CsvHeader] = value)
                : entry;

            // Only the RFID_UID field of the Intern section gets the scanner buttons.
            if (string.Equals(section.Name, "Intern", StringComparison.OrdinalIgnoreCase)
                && string.Equals(field.CsvHeader, "RFID_UID", StringComparison.OrdinalIgnoreCase))
            {
                editor = BuildRfidInput(entry, values, field);
            }
        }

        // Screen readers announce the editor as its CSV header followed by its label.
        SemanticProperties.SetDescription(editor, $"{field.CsvHeader}: {field.Label}");

        return new VerticalStackLayout
        {
            Spacing = 4,
            Children =
            {
                label,
                editor,
                new Label { Text = BuildFieldHint(field), FontSize = 10, TextColor = Color.FromArgb("#6B7280") }
            }
        };
    }

    /// <summary>
    /// Hint under each field. The station field gets a constant lookup note; other fields show
    /// their CSV header and either "max. N Zeichen" or, without a maximum, the kind name. A field
    /// RUF with MaxLength 20 shows "RUF · max. 20 Zeichen".
    /// </summary>
    private static string BuildFieldHint(QuavivelMemberField field)
    {
        if (IsStationAssignmentField(field))
            return $"FDB_INT.ORTSWEHR · Lookup auf quavivel_member.ortswehr_id · kein Freitext";

        var parts = new List<string> { field.CsvHeader };
        parts.Add(field.MaxLength is { } maxLength ? $"max. {maxLength} Zeichen" : field.Kind.ToString());
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Number and Double fields only get the numeric on-screen keyboard; the entry still accepts
    /// any text and nothing is parsed here.
    /// </summary>
    private static Entry CreateTextEntry(QuavivelMemberField field, string? value = null)
    {
        var entry = new Entry
        {
            Style = TryGetStyle(StyleFieldEntry),
            Placeholder = field.Label,
            Text = value,
            MaxLength = field.MaxLength ?? int.MaxValue
        };

        entry.Keyboard = field.Kind is QuavivelFieldKind.Number or QuavivelFieldKind.Double
            ? Keyboard.Numeric
            : Keyboard.Default;

        return entry;
    }

    /// <summary>
    /// Adds a grid of checkboxes under a text entry, so the field takes either one preset value or
    /// free text. The entry's own TextChanged handler keeps storing typed text, and valueChanged
    /// reports the entry text whenever a choice is made or cleared.
    /// </summary>
    private static View BuildTextEntryWithCheckboxChoices(
        QuavivelMemberField field,
        Entry entry,
        Action<string?> valueChanged)
    {
        var checkboxRows = new List<(CheckBox CheckBox, string Value)>();
        var choices = field.CheckboxValues?.ToList() ?? new List<string>();
        // Choices are laid out in two columns filled top to bottom: the first value is the number
        // of grid rows (half the choices, rounded up), the second the number of grid columns. With
        // 5 choices that gives 3 rows and 2 columns.
        var columnCount = choices.Count <= 1 ? choices.Count : (int)Math.Ceiling(choices.Count / 2.0);
        // A single choice gets one column; zero choices give one column and no rows, and the loop
        // below adds nothing.
        var rowCount = choices.Count <= 1 ? 1 : 2;
        // Set while SelectValue is ticking boxes itself, so the CheckedChanged handlers below
        // ignore those changes and do not call back into SelectValue.
        var isUpdating = false;
        var grid = new Grid
        {
            ColumnSpacing = 12,
            RowSpacing = 2,
            Margin = new Thickness(0, 2, 0, 0)
        };

        // With 5 choices these loops add 2 Star columns and 3 Auto rows.
        for (var c = 0; c < rowCount; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        for (var r = 0; r < columnCount; r++)
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Makes the checkboxes behave like radio buttons: only the matching box stays checked. The
        // entry takes the value and is locked while a choice is active, so free text and a ticked
        // choice cannot disagree.
        void SelectValue(string selectedValue)
        {
            isUpdating = true;
            foreach (var item in checkboxRows)
                item.CheckBox.IsChecked = string.Equals(item.Value, selectedValue, StringComparison.OrdinalIgnoreCase);

            // An empty value unticks every box but keeps whatever text is in the entry; the entry
            // is unlocked again below.
            if (!string.IsNullOrWhiteSpace(selectedValue))
                entry.Text = selectedValue;

            entry.IsReadOnly = !string.IsNullOrWhiteSpace(selectedValue);
            // The value is reported from the entry text, not from selectedValue, so the stored
            // value matches what the user sees.
            valueChanged(entry.Text);
            isUpdating = false;
        }

        foreach (var choice in choices)
        {
            var checkBox = new CheckBox
            {
                WidthRequest = 34,
                HeightRequest = 28,
                MinimumWidthRequest = 34,
                VerticalOptions = LayoutOptions.Center
            };

            var label = new Label
            {
                Text = choice,
                FontSize = 12,
                TextColor = Color.FromArgb("#374151"),
                VerticalTextAlignment = TextAlignment.Center
            };

            var optionGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(34) },
                    new ColumnDefinition { Width = GridLength.Star }
                },
                ColumnSpacing = 4,
                Margin = new Thickness(0, 0, 12, 0)
            };
            optionGrid.Children.Add(checkBox);
            Grid.SetColumn(label, 1);
            optionGrid.Children.Add(label);

            var itemIndex = checkboxRows.Count;
            checkboxRows.Add((checkBox, choice));
            // Column-major placement: with 3 rows, item 3 goes to row 0 of column 1 (3 % 3 = 0, 3
            // / 3 = 1).
            Grid.SetRow(optionGrid, itemIndex % columnCount);
            Grid.SetColumn(optionGrid, itemIndex / columnCount);
            grid.Children.Add(optionGrid);

            checkBox.CheckedChanged += (_, e) =>
            {
                if (isUpdating)
                    return;

                // Unticking a box only unlocks the entry when the entry still shows that choice;
                // the text is kept so the user can edit it.
                if (e.Value)
                {
                    SelectValue(choice);
                }
                else if (string.Equals(entry.Text, choice, StringComparison.OrdinalIgnoreCase))
                {
                    entry.IsReadOnly = false;
                    valueChanged(entry.Text);
                }
            };
        }

        // Preselects the box that matches a value already loaded, ignoring case, and locks the
        // entry as if the user had ticked it.
        var existing = choices.FirstOrDefault(x => string.Equals(x, entry.Text, StringComparison.OrdinalIgnoreCase));
        // existing is null when the loaded text matches no choice, so no box is ticked and the
        // entry stays editable.
        if (!string.IsNullOrWhiteSpace(existing))
            SelectValue(existing);

        return new VerticalStackLayout
        {
            Spacing = 4,
            Children =
            {
                entry,
                grid
            }
        };
    }

    /// <summary>
    /// Opens the record popup on the current page and appends the returned values as a new row;
    /// without a page nothing opens. The row's position in the collection becomes its RecordIndex
    /// on save.
    /// </summary>
    private async Task AddMultiRecordAsync(QuavivelMemberSection section)
    {
        var page = GetCurrentPage();
        if (page is null)
            return;

        var popup = new QuavivelRecordEditFooterPopup(section);
        var result = await page.ShowPopupAsync<Dictionary<string, string?>>(popup);
        // Tapping outside the popup or cancelling gives no record; only the Übernehmen button adds
        // one.
        if (result.WasDismissedByTappingOutsideOfPopup || result.Result is null)
            return;

        // The popup copies its values on close, so later edits in a closed popup cannot change the
        // record added here.
        _multiRecords[section.Name].Add(new QuavivelRecordVm(section, result.Result));
    }


    /// <summary>
    /// Example: typing "Ma" gives version 1, which returns at once for being too short; "Mai" gives
    /// version 2, which starts a fetch; if "Mair" arrives as version 3 before that fetch returns,
    /// version 2's result is dropped and only version 3 fills the list.
    /// </summary>
    private async Task UpdateSearchSuggestionsAsync(string? searchText)
    {
        if (_suppressSearchSuggestions)
            return;

        var query = (searchText ?? string.Empty).Trim();
        // Each keystroke takes a new version number. A response is only shown if no newer
        // keystroke came in while it was loading, so slower older requests cannot overwrite newer
        // suggestions.
        var requestVersion = ++_searchRequestVersion;

        // Fewer than three characters, after trimming, hide the list and load nothing from the
        // server.
        if (query.Length < 3)
        {
            _searchSuggestions.Clear();
            if (_searchSuggestionBorder is not null)
                _searchSuggestionBorder.IsVisible = false;
            return;
        }

        try
        {
            // The whole summary list is fetched for every keystroke of three or more characters,
            // and filtering happens on the client.
            var members = (await _quavivelMemberStore.GetSummariesAsync()).ToList();

            // A newer search has started; dropping this result keeps the list matched to the
            // current text.
            if (requestVersion != _searchRequestVersion)
                return;

            // Filtering sorts by last name and then first name, and the dropdown shows that order.
            var suggestions = FilterMemberSummaries(members, query).ToList();

            _searchSuggestions.Clear();
            foreach (var suggestion in suggestions)
            {
                _searchSuggestions.Add(suggestion);
            }

            if (_searchSuggestionBorder is not null)
                _searchSuggestionBorder.IsVisible = _searchSuggestions.Count > 0;
        }
        catch
        {
            _searchSuggestions.Clear();
            if (_searchSuggestionBorder is not null)
                _searchSuggestionBorder.IsVisible = false;
        }
    }

    /// <summary>
    /// Searches with the entry text, or lists every member when it is blank, and shows the matches
    /// in the member search popup. The chosen member opens the same way as from the dropdown, and
    /// dismissing or cancelling the popup changes nothing.
    /// </summary>
    private async Task SelectMemberAsync()
    {
        try
        {
            var page = GetCurrentPage();
            if (page is null)
                return;

            var query = (_searchEntry?.Text ?? "").Trim();
            var allMembers = (await _quavivelMemberStore.GetSummariesAsync()).ToList();
            var matches = string.IsNullOrWhiteSpace(query)
                ? allMembers
                : FilterMemberSummaries(allMembers, query).ToList();

            // FilterMemberSummaries already sorts non-empty searches; sorting here also orders the
            // full list shown for a blank query.
            var popup = new Popups.QuavivelMemberSearchPopup(_quavivelMemberStore, matches
                .OrderBy(m => m.Nachname)
                .ThenBy(m => m.Vorname));

            var result = await page.ShowPopupAsync<QuavivelMemberSummaryDto>(popup);
            if (result.WasDismissedByTappingOutsideOfPopup || result.Result is null)
                return;

            await OpenMemberFromSummaryAsync(result.Result);
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Mitglied auswählen", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Fetches the full member, hides the dropdown, writes the display name to the search entry
    /// without starting a new search, and loads the member into the editors. When the member is not
    /// found an alert is shown and nothing else changes.
    /// </summary>
    private async Task OpenMemberFromSummaryAsync(QuavivelMemberSummaryDto selected)
    {
        // The summary holds only display fields, so the full member is loaded by id before the
        // editor is filled.
        var dto = await _quavivelMemberStore.GetByIdAsync(selected.MitgliedId);
        if (dto is null)
        {
            await _mainPage.DisplayAlert("Mitglied auswählen", "Mitglied wurde nicht gefunden.", "OK");
            return;
        }

        _searchSuggestions.Clear();
        if (_searchSuggestionBorder is not null)
            _searchSuggestionBorder.IsVisible = false;
        if (_searchEntry is not null)
        {
            // Setting the entry text raises TextChanged; the flag stops that change from starting
            // a new suggestion search that would reopen the list just closed.
            _suppressSearchSuggestions = true;
            _searchEntry.Text = selected.DisplayName;
            _suppressSearchSuggestions = false;
        }

        LoadMember(dto);
    }

    /// <summary>
    /// Adds listen and stop buttons and a status label under the RFID entry. The controls are kept
    /// in fields, so after a redraw the RFID methods act on the newest set.
    /// </summary>
    private View BuildRfidInput(Entry entry, Dictionary<string, string?> values, QuavivelMemberField field)
    {
        _rfidStatusLabel = new Label
        {
            Text = "RFID-Scanner bereit",
            FontSize = 11,
            TextColor = Color.FromArgb("#6B7280")
        };

        _rfidListenButton = new Button
        {
            Text = "RFID einlesen",
            Style = TryGetStyle(StyleInlineButton)
        };

        _rfidStopButton = new Button
        {
            Text = "Stopp",
            Style = TryGetStyle(StyleInlineButton),
            IsEnabled = false
        };

        _rfidListenButton.Clicked += async (_, _) =>
        {
            await AnimateButtonClickAsync(_rfidListenButton);
            await StartRfidListeningAsync(entry, values, field);
        };

        _rfidStopButton.Clicked += async (_, _) =>
        {
            await AnimateButtonClickAsync(_rfidStopButton);
            await StopRfidListeningAsync("Zuhören gestoppt.");
        };

        return new VerticalStackLayout
        {
            Spacing = 6,
            Children =
            {
                entry,
                new HorizontalStackLayout
                {
                    Spacing = 8,
                    Children = { _rfidListenButton, _rfidStopButton }
                },
                _rfidStatusLabel
            }
        };
    }

    /// <summary>
    /// Example: an https API base with no explicit port gives scheme "wss", port 443 and path
    /// /rfid/ws. The workstation id and the new correlation id are escaped before going into the
    /// query string.
    /// </summary>
    private Uri BuildRfidWsUri()
    {
        var apiBaseUri = AppConfig.GetApiBaseUri();
        // The socket uses the same host as the API, with wss for https and ws otherwise. The port
        // is written out explicitly, so a default port becomes 443 or 80.
        var scheme = apiBaseUri.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";
        var port = apiBaseUri.IsDefaultPort
            ? apiBaseUri.Scheme == Uri.UriSchemeHttps ? 443 : 80
            : apiBaseUri.Port;

        var workstationId = ClientIdProvider.GetWorkstationId();
        // A new correlation id is made for every connection, so each listening session is
        // identified separately in the query string.
        var cid = $"QUAVIVEL-INTERN-{Guid.NewGuid():N}";

        return new Uri(
            $"{scheme}://{apiBaseUri.Host}:{port}/rfid/ws?workstation={Uri.EscapeDataString(workstationId)}&cid={Uri.EscapeDataString(cid)}");
    }

    /// <summary>
    /// Starts one listening session: disables listen, enables stop, claims the scanner, opens the
    /// socket under a 30-second token and hands receiving to a background task. A connect failure
    /// first goes through StopRfidListeningAsync, which resets the buttons and releases the claim,
    /// and then shows the error.
    /// </summary>
    private async Task StartRfidListeningAsync(Entry target, Dictionary<string, string?> values, QuavivelMemberField field)
    {
        // A live token source means a session is already running, so a second click does not open
        // a second socket.
        if (_rfidListenCts is not null)
            return;

        // Both buttons and the label are created by BuildRfidInput, whose listen button is what
        // calls this method.
        _rfidListenButton!.IsEnabled = false;
        _rfidStopButton!.IsEnabled = true;
        _rfidStatusLabel!.Text = "Verbinde mit RFID-Scanner...";

        // Claims the scanner exclusively for this view; every path through StopRfidListeningAsync
        // releases it again, including a failed connect.
        RfidListenCoordinator.BeginExclusive();

        try
        {
            // One 30-second limit covers both connecting and waiting for a tag. When it expires
            // the receive loop gets an OperationCanceledException and reports a timeout.
            _rfidListenCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            _rfidWs = new ClientWebSocket();

            await _rfidWs.ConnectAsync(BuildRfidWsUri(), _rfidListenCts.Token);

            _rfidStatusLabel.Text = "RFID-Tag scannen...";

            // Receiving runs off the UI thread; every UI change and state reset inside it is sent
            // back to the main thread.
            _ = Task.Run(async () => await ReceiveRfidAsync(target, values, field));
        }
        catch (Exception ex)
        {
            await StopRfidListeningAsync("RFID-Verbindung fehlgeschlagen.");
            await _mainPage.DisplayAlert("RFID", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Reads messages until one is a scan with a non-blank uid, then writes it to the entry and to
    /// values on the main thread and stops. listenCts is captured at the start, so a timeout is
    /// reported only for this session and not for a newer one.
    /// </summary>
    private async Task ReceiveRfidAsync(Entry target, Dictionary<string, string?> values, QuavivelMemberField field)
    {
        // The 4096-byte buffer is reused for every frame; each message gets its own MemoryStream.
        var buffer = new byte[4096];
        var listenCts = _rfidListenCts;

        try
        {
            // The loop ends as soon as Stop clears the socket or the token, or the server closes
            // the connection.
            while (_rfidWs is not null &&
                   _rfidWs.State == WebSocketState.Open &&
                   _rfidListenCts is not null &&
                   !_rfidListenCts.IsCancellationRequested)
            {
                // A message may come in several frames; they are collected here until EndOfMessage
                // so messages larger than the 4096-byte buffer are read whole.
                using var ms = new MemoryStream();

                WebSocketReceiveResult result;
                do
                {
                    result = await _rfidWs.ReceiveAsync(new ArraySegment<byte>(buffer), _rfidListenCts.Token);

                    // A close frame from the server ends the loop without resetting the buttons or
                    // releasing the scanner claim.
                    if (result.MessageType == WebSocketMessageType.Close)
                        return;

                    if (result.Count > 0)
                        ms.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                var json = Encoding.UTF8.GetString(ms.ToArray());

                // Text that is not valid JSON throws here and ends in the general error branch
                // below, which stops listening.
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // GetString throws when "type" is present but neither a string nor null, which
                // leads to the general error branch.
                var type = root.TryGetProperty("type", out var typeEl)
                    ? typeEl.GetString()
                    : null;

                // Only messages of type "rfid.scan" or "scan" count, ignoring case; other message
                // types and messages without a type are skipped and listening goes on.
                if (!string.Equals(type, "rfid.scan", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(type, "scan", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var uid = root.TryGetProperty("uid", out var uidEl)
                    ? uidEl.GetString()
                    : null;

                // A scan with an empty uid is skipped rather than clearing the field.
                if (string.IsNullOrWhiteSpace(uid))
                    continue;

                // Writing the tag and stopping run together on the main thread, so entry,
                // dictionary and buttons change in one step.
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    // The UID is trimmed and upper-cased so the same tag always gives the same
                    // stored text. It is written to the dictionary directly as well, because the
                    // entry's TextChanged handler is not relied on here.
                    target.Text = uid.Trim().ToUpperInvariant();
                    values[field.CsvHeader] = target.Text;
                    await StopRfidListeningAsync("RFID empfangen: " + target.Text);
                });

                // Only the first valid scan is taken; the session ends after it.
                return;
            }
        }
        catch (OperationCanceledException)
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                // Only the session this loop belongs to is ended here; an explicit stop already did it.
                if (ReferenceEquals(_rfidListenCts, listenCts))
                    await StopRfidListeningAsync("Zeit überschritten.");
            });
        }
        catch (Exception ex)
        {
            // JSON errors and socket failures both end here: the session stops first, then the
            // message is shown.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await StopRfidListeningAsync("RFID-Fehler.");
                await _mainPage.DisplayAlert("RFID", ex.Message, "OK");
            });
        }
    }

    /// <summary>
    /// Safe to call more than once and from any state: every cleanup step swallows its own errors,
    /// and the fields are nulled afterwards so a new session can start.
    /// </summary>
    private async Task StopRfidListeningAsync(string status)
    {
        try
        {
            // Cancelling first makes a pending ReceiveAsync return before the socket is closed and
            // disposed.
            _rfidListenCts?.Cancel();
        }
        catch
        {
        }

        try
        {
            // CloseAsync is tried only on an open socket and with no token, so the already
            // cancelled session token cannot cut it short.
            if (_rfidWs is not null && _rfidWs.State == WebSocketState.Open)
            {
                await _rfidWs.CloseAsync(
                    WebSocketCloseStatus.NormalClosure,
                    "stop",
                    CancellationToken.None);
            }
        }
        catch
        {
        }

        try
        {
            _rfidWs?.Dispose();
        }
        catch
        {
        }

        try
        {
            _rfidListenCts?.Dispose();
        }
        catch
        {
        }

        // Clearing both fields lets StartRfidListeningAsync begin a new session, and makes a
        // running receive loop fail its loop check.
        _rfidWs = null;
        _rfidListenCts = null;

        // Runs on every stop, including a stop after a failed connect, so the exclusive claim from
        // BeginExclusive is always given back.
        RfidListenCoordinator.EndExclusive();

        if (_rfidListenButton is not null)
            _rfidListenButton.IsEnabled = true;

        if (_rfidStopButton is not null)
            _rfidStopButton.IsEnabled = false;

        if (_rfidStatusLabel is not null)
            _rfidStatusLabel.Text = status;
    }

    /// <summary>
    /// Resets the editor for a new member: clears all values and records, the station choice and
    /// the search text, and shows the default section. Clearing the search text raises TextChanged,
    /// and with an empty query the suggestions are hidden.
    /// </summary>
    private void StartNewMember()
    {
        _currentMemberId = null;
        // The member id is cleared first so a later save creates a new member instead of
        // overwriting the old one.
        ClearQuavivelState();
        _selectedOrtswehrId = null;

        // The picker exists only after a form with the station field has been drawn, so this may
        // have nothing to clear.
        if (_ortswehrPicker is not null)
            _ortswehrPicker.SelectedItem = null;

        if (_selectedMemberLabel is not null)
            _selectedMemberLabel.Text = "Neues Mitglied";

        if (_searchEntry is not null)
            _searchEntry.Text = string.Empty;

        SelectSection(QuavivelMemberMetadata.DefaultSection);
    }

    /// <summary>
    /// Replaces the view state with the given member. Multi-record sections get one row per record;
    /// single-record sections copy known keys from the record with the lowest index. Values pass
    /// through NormalizeValues first, so keys missing in the record show up as null.
    /// </summary>
    private void LoadMember(QuavivelMemberReadDto dto)
    {
        _currentMemberId = dto.MitgliedId;
        // All state is reset before filling, so sections missing from the DTO are left empty
        // rather than keeping the previous member's values.
        ClearQuavivelState();

        // The stored id is set even when the station list has not arrived yet; LoadOrtswehrenAsync
        // applies it to the picker later.
        _selectedOrtswehrId = dto.OrtswehrId;
        if (_ortswehrPicker is not null)
            _ortswehrPicker.SelectedItem = _ortswehren.FirstOrDefault(x => int.TryParse(x.ortswehr_id, out var id) && id == dto.OrtswehrId);

        foreach (var section in QuavivelMemberMetadata.Sections)
        {
            if (!dto.Records.TryGetValue(section.Name, out var records))
                continue;

            // Records are ordered by RecordIndex; single-record sections use only the lowest
            // index.
            var ordered = records.OrderBy(r => r.RecordIndex).ToList();
            if (section.AllowsMultipleRecords)
            {
                foreach (var record in ordered)
                    _multiRecords[section.Name].Add(new QuavivelRecordVm(section, NormalizeValues(section, record.DataJson)));
            }
            else
            {
                var record = ordered.FirstOrDefault();
                if (record is null)
                    continue;

                foreach (var kv in NormalizeValues(section, record.DataJson))
                {
                    // Only keys the section already has are copied; unknown keys from the server
                    // are dropped.
                    if (_singleValues[section.Name].ContainsKey(kv.Key))
                        _singleValues[section.Name][kv.Key] = kv.Value;
                }
            }
        }

        if (_selectedMemberLabel is not null)
            _selectedMemberLabel.Text = dto.DisplayName;

        // Re-renders the current section so its editors show the loaded values.
        SelectSection(_selectedSection);
    }

    /// <summary>
    /// Builds the payload from the view state and sends a create when no member id is set,
    /// otherwise an update. Any error shows an alert and leaves the view state untouched, so the
    /// user can try again.
    /// </summary>
    private async Task SaveCurrentMemberAsync()
    {
        try
        {
            var payload = BuildQuavivelPayload();
            var saved = string.IsNullOrWhiteSpace(_currentMemberId)
                ? await _quavivelMemberStore.CreateAsync(payload)
                : await _quavivelMemberStore.UpdateAsync(_currentMemberId, payload);

            // The server reply is loaded again, which sets the id after a create so the next save
            // updates.
            LoadMember(saved);
            await _mainPage.DisplayAlert("Speichern", "Mitglied wurde gespeichert.", "OK");
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Speichern", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Collects one record list per metadata section. Example: a multi-record section with two list
    /// rows and a filled form gives indexes 0 and 1 for the rows and 2 for the form. Sections
    /// without records are left out of Records.
    /// </summary>
    private QuavivelMemberUpsertDto BuildQuavivelPayload()
    {
        var payload = new QuavivelMemberUpsertDto
        {
            OrtswehrId = _selectedOrtswehrId
        };

        foreach (var section in QuavivelMemberMetadata.Sections)
        {
            var records = new List<QuavivelMemberRecordDto>();
            if (section.AllowsMultipleRecords)
            {
                // Record indexes are renumbered 0..n-1 in list order on every save.
                records.AddRange(_multiRecords[section.Name].Select((record, index) => CreateRecord(section, index, record.Values)));
                var formValues = _singleValues[section.Name];
                if (formValues.Any(x => !string.IsNullOrWhiteSpace(x.Value)))
                    records.Add(CreateRecord(section, records.Count, formValues));
            }
            else
            {
                var values = _singleValues[section.Name];
                // A single-record section with all fields blank is not sent at all.
                if (values.Any(x => !string.IsNullOrWhiteSpace(x.Value)))
                    records.Add(CreateRecord(section, 0, values));
            }

            if (records.Count > 0)
                payload.Records[section.Name] = records;
        }

        return payload;
    }
    /// <summary>
    /// A failed load leaves the list empty, so the next Loaded event tries again.
    /// </summary>
    private async Task LoadOrtswehrenAsync()
    {
        // Loaded once; later calls keep the existing list.
        if (_ortswehren.Count > 0)
            return;

        try
        {
            var rows = (await _ortswehrStore.GetAllAsync())
                .OrderBy(x => x.ortswehr_name)
                .ToList();

            foreach (var row in rows)
                _ortswehren.Add(row);

            // A picker built before the list arrived had nothing to select; the stored id is
            // applied again now that the items exist.
            if (_ortswehrPicker is not null && _selectedOrtswehrId is not null)
                _ortswehrPicker.SelectedItem = _ortswehren.FirstOrDefault(x => int.TryParse(x.ortswehr_id, out var id) && id == _selectedOrtswehrId);
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Ortswehr", $"Die Ortswehrliste konnte nicht geladen werden: {ex.Message}", "OK");
        }
    }

    /// <summary>
    /// Loads a member by id without going through search. It returns false for a blank id or when
    /// the store finds nothing, and store exceptions pass to the caller.
    /// </summary>
    public async Task<bool> LoadMitgliedFromAssistantAsync(string mitgliedId)
    {
        if (string.IsNullOrWhiteSpace(mitgliedId))
            return false;

        var dto = await _quavivelMemberStore.GetByIdAsync(mitgliedId);
        if (dto is null)
            return false;

        LoadMember(dto);
        return true;
    }

    /// <summary>
    /// Sets values to null in place instead of replacing dictionaries, because drawn editors and
    /// the save path use the same dictionary objects; the list collections are cleared for the same
    /// reason. For Intern the three profile keys, which are not among its fields, are cleared too.
    /// </summary>
    private void ClearQuavivelState()
    {
        foreach (var section in QuavivelMemberMetadata.Sections)
        {
            foreach (var field in section.Fields)
            {
                _singleValues[section.Name][field.CsvHeader] = null;
            }

            if (IsInternSection(section))
            {
                foreach (var field in InternProfileFields)
                {
                    _singleValues[section.Name][field] = null;
                }
            }

            _multiRecords[section.Name].Clear();
        }
    }

    private void Set(string section, string field, string? value)
    {
        if (_singleValues.TryGetValue(section, out var values))
            values[field] = value;
    }

    /// <summary>
    /// Only the section's field keys are read, so other keys in values are not sent. Example:
    /// {NAME: " Anna ", NOTE: "  "} gives DataJson {NAME: "Anna", NOTE: null}.
    /// </summary>
    private static QuavivelMemberRecordDto CreateRecord(QuavivelMemberSection section, int index, Dictionary<string, string?> values)
    {
        // The station is saved through OrtswehrId, not inside the record data. Blank values are
        // sent as null and others trimmed.
        var baseValues = section.Fields
            .Where(field => !IsStationAssignmentField(field))
            .ToDictionary(field => field.CsvHeader, field => Value(values, field.CsvHeader), StringComparer.OrdinalIgnoreCase);

        if (IsInternSection(section))
        {
            foreach (var key in InternProfileFields)
            {
                var value = Value(values, key);
                // Profile keys are only added when they have a value, so a removed image is not
                // present in the record.
                if (value is not null)
                    baseValues[key] = value;
            }
        }

        return new QuavivelMemberRecordDto
        {
            SectionKey = section.Name,
            CsvPrefix = section.CsvPrefix,
            RecordIndex = index,
            DataJson = baseValues
        };
    }

    /// <summary>
    /// Builds a new dictionary with exactly the section's field keys, plus the profile keys for
    /// Intern, taking matching values from the input and null for the rest. Lookups use the input
    /// dictionary's own comparer.
    /// </summary>
    private static Dictionary<string, string?> NormalizeValues(QuavivelMemberSection section, Dictionary<string, string?> values)
    {
        var normalized = section.Fields.ToDictionary(
            field => field.CsvHeader,
            field => values.TryGetValue(field.CsvHeader, out var value) ? value : null,
            StringComparer.OrdinalIgnoreCase);

        if (IsInternSection(section))
        {
            foreach (var key in InternProfileFields)
            {
                normalized[key] = values.TryGetValue(key, out var value) ? value : null;
            }
        }

        return normalized;
    }

    private static bool IsInternSection(QuavivelMemberSection section)
    {
        return string.Equals(section.Name, "Intern", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsProfileImageField(string key)
    {
        return InternProfileFields.Any(field => string.Equals(field, key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The station field is recognised by its CSV header ORTSWEHR, ignoring case, in any section.
    /// </summary>
    private static bool IsStationAssignmentField(QuavivelMemberField field)
    {
        return string.Equals(field.CsvHeader, "ORTSWEHR", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// TryAdd keeps values already present, so loaded profile data survives each redraw of the
    /// form.
    /// </summary>
    private static void EnsureExtraSectionValues(QuavivelMemberSection section, Dictionary<string, string?> values)
    {
        if (!IsInternSection(section))
            return;

        foreach (var key in InternProfileFields)
        {
            values.TryAdd(key, null);
        }
    }

    /// <summary>
    /// The stream factory wraps the same byte array in a new MemoryStream on each call, so the
    /// image can be loaded again from the decoded bytes.
    /// </summary>
    private static void ApplyProfileImageSource(Image image, string? base64)
    {
        if (string.IsNullOrWhiteSpace(base64))
        {
            image.Source = null;
            return;
        }

        try
        {
            // Invalid Base64 shows no image instead of throwing.
            var bytes = Convert.FromBase64String(base64);
            image.Source = ImageSource.FromStream(() => new MemoryStream(bytes));
        }
        catch
        {
            image.Source = null;
        }
    }

    /// <summary>
    /// Falls back to the first app window while the view is not yet in a window.
    /// </summary>
    private Page? GetCurrentPage()
        => Window?.Page ?? Application.Current?.Windows.FirstOrDefault()?.Page;

    /// <summary>
    /// Case-insensitive substring match on any of six summary fields; the query "ler" matches a
    /// Nachname "Müller". The result is lazy and sorted by last name, then first name.
    /// </summary>
    private static IEnumerable<QuavivelMemberSummaryDto> FilterMemberSummaries(IEnumerable<QuavivelMemberSummaryDto> members, string query)
    {
        return members
            .Where(m => Contains(m.Vorname, query)
                    || Contains(m.Nachname, query)
                    || Contains(m.Personalnummer, query)
                    || Contains(m.Abteilung, query)
                    || Contains(m.Dienstgrad, query)
                    || Contains(m.DisplayName, query))
            .OrderBy(m => m.Nachname)
            .ThenBy(m => m.Vorname);
    }

    /// <summary>
    /// A blank value never matches, whatever the query.
    /// </summary>
    private static bool Contains(string? value, string query)
        => !string.IsNullOrWhiteSpace(value) && value.Contains(query, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Blank counts as missing: whitespace-only input becomes null and other text is trimmed.
    /// </summary>
    private static string? Value(Dictionary<string, string?> values, string key)
        => values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;

    /// <summary>
    /// Buttons are placed right-aligned in the order given, so callers pass cancel before the
    /// primary action.
    /// </summary>
    private static View BuildPopupFooter(params Button[] buttons)
    {
        var layout = new HorizontalStackLayout
        {
            Spacing = 12,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
            Children = { }
        };

        foreach (var button in buttons)
            layout.Children.Add(button);

        return new Border
        {
            Style = TryGetStyle(StylePopupFooter),
            Margin = new Thickness(0, 4, 0, 12),
            Content = layout
        };
    }
}
