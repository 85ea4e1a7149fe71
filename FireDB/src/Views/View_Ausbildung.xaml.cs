/*
 * Lets the user browse a folder tree of training material kept by AusbildungStore, showing the
 * current folder's subfolders and files side by side. From there the user can open folders, go
 * back or to the root, create folders, upload files and open a file in a popup. The constructor
 * builds the whole layout in code; data arrives later, when the Loaded event calls LoadAsync.
 * LoadAsync is the only refresh path: it asks the store for the contents of _currentOrdnerId and
 * refills the bound collections, breadcrumbs, path label and status. Every navigation or change
 * action first sets _currentOrdnerId or calls the store, then calls LoadAsync.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Maui.Extensions;
using FireDB.Helpers;
using FireDB.Models;
using FireDB.Services;
using FireDB.Views.Popups;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace FireDB.Views;

public partial class View_Ausbildung : ContentView
{
    /// <summary>
    /// Resource keys looked up in Application.Current.Resources. A missing key gives a button no
    /// style, and leaves a card with its inline look.
    /// </summary>
    private const string StyleWorkAreaBorder = "QuavivelWorkAreaBorder";
    private const string StyleActionPrimary = "QuavivelActionButtonPrimary";
    private const string StyleActionSuccess = "QuavivelActionButtonSuccess";
    private const string StyleInlineButton = "QuavivelInlineButton";
    private static readonly Color MutedText = Color.FromArgb("#6B7280");
    private static readonly Color PrimaryText = Color.FromArgb("#111827");
    private static readonly Color BorderColor = Color.FromArgb("#D1D5DB");

    /// <summary>
    /// Host page for alerts, prompts and popups; the constructor rejects null.
    /// </summary>
    private readonly MainPage _mainPage;
    private readonly AusbildungStore _store;
    /// <summary>
    /// Bound as ItemsSource of the two CollectionViews, so LoadAsync's Clear and Add calls update
    /// the lists on screen.
    /// </summary>
    private readonly ObservableCollection<AusbildungOrdnerReadDto> _ordner = new();
    private readonly ObservableCollection<AusbildungDateiReadDto> _dateien = new();
    /// <summary>
    /// Path from the root to the current folder as the store returns it. GoBackAsync treats the
    /// last entry as the current folder and the entry before it as its parent.
    /// </summary>
    private readonly List<AusbildungOrdnerReadDto> _breadcrumbs = new();
    /// <summary>
    /// Null means the root; the value goes to the store as is.
    /// </summary>
    private string? _currentOrdnerId;
    private Label? _pathLabel;
    private Label? _statusLabel;
    private Button? _backButton;
    private CollectionView? _ordnerList;
    private CollectionView? _dateiList;

    /// <summary>
    /// Resolves the store from the service container and delegates to the other constructor.
    /// </summary>
    public View_Ausbildung(MainPage mainPage) : this(mainPage, ServiceHelper.GetRequiredService<AusbildungStore>())
    {
    }

    public View_Ausbildung(MainPage mainPage, AusbildungStore store)
    {
        // Must run first, because BuildShell replaces what the XAML put into RootGrid.
        InitializeComponent();
        _mainPage = mainPage ?? throw new ArgumentNullException(nameof(mainPage));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        BuildShell();
        // Loading waits for Loaded, so the labels and lists from BuildShell exist before LoadAsync
        // fills them. Each Loaded event reloads the current folder.
        Loaded += async (_, _) => await LoadAsync();
    }

    private void BuildShell()
    {
        // Clears the XAML children and definitions so the layout is built entirely in code.
        RootGrid.Children.Clear();
        RootGrid.RowDefinitions.Clear();
        RootGrid.ColumnDefinitions.Clear();
        RootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        RootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
        RootGrid.RowSpacing = 8;
        RootGrid.Padding = new Thickness(10, 8);
        RootGrid.BackgroundColor = Colors.Transparent;

        // The header takes row 0 and column 0 because no row is set.
        RootGrid.Children.Add(BuildHeader());

        var panels = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star }
            },
            ColumnSpacing = 10
        };
        panels.Children.Add(BuildFolderPanel());
        var filePanel = BuildFilePanel();
        // The folder panel stays in column 0 and the file panel moves to column 1, giving two
        // equal Star columns.
        Grid.SetColumn(filePanel, 1);
        panels.Children.Add(filePanel);
        Grid.SetRow(panels, 1);
        RootGrid.Children.Add(panels);
    }

    private View BuildHeader()
    {
        var title = new Label
        {
            Text = "Ausbildung",
            FontAttributes = FontAttributes.Bold,
            FontSize = 18,
            TextColor = PrimaryText,
            VerticalTextAlignment = TextAlignment.Center
        };
        _pathLabel = new Label { Text = "Start", FontSize = 13, TextColor = MutedText, LineBreakMode = LineBreakMode.MiddleTruncation };
        _statusLabel = new Label { Text = "Bereit", FontSize = 12, TextColor = MutedText, HorizontalTextAlignment = TextAlignment.End, VerticalTextAlignment = TextAlignment.Center };
        // Kept in a field so UpdatePath can disable it at the root.
        _backButton = CreateActionButton("Zurueck", StyleInlineButton, GoBackAsync);
        var goRoot = CreateActionButton("Start", StyleActionPrimary, GoRootAsync);
        // Reloads whatever _currentOrdnerId currently points to.
        var refresh = CreateActionButton("Aktualisieren", StyleActionPrimary, LoadAsync);
        var addFolder = CreateActionButton("Ordner erstellen", StyleActionSuccess, AddFolderAsync);
        var uploadFile = CreateActionButton("Datei hochladen", StyleActionSuccess, UploadFileAsync);
        var actions = new HorizontalStackLayout
        {
            Spacing = 8,
            HorizontalOptions = LayoutOptions.End,
            Children = { _backButton, goRoot, refresh, addFolder, uploadFile }
        };

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto }
            },
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto }
            },
            RowSpacing = 2,
            ColumnSpacing = 12,
            Children =
            {
                new VerticalStackLayout { Spacing = 2, Children = { title, _pathLabel } },
                actions.AssignColumn(1)
            }
        };
        // The status line sits under the title and the buttons, spanning both columns.
        Grid.SetRow(_statusLabel, 1);
        Grid.SetColumnSpan(_statusLabel, 2);
        grid.Children.Add(_statusLabel);
        return Card(grid, 12);
    }

    private View BuildFolderPanel()
    {
        var title = new Label { Text = "Ordner", FontAttributes = FontAttributes.Bold, FontSize = 16, TextColor = PrimaryText };
        _ordnerList = new CollectionView
        {
            ItemsSource = _ordner,
            SelectionMode = SelectionMode.Single,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always,
            EmptyView = EmptyLabel("In diesem Bereich sind noch keine Ordner vorhanden."),
            ItemTemplate = new DataTemplate(BuildFolderItem)
        };
        _ordnerList.SelectionChanged += async (_, e) =>
        {
            if (e.CurrentSelection?.FirstOrDefault() is AusbildungOrdnerReadDto ordner)
            {
                // Clearing the selection lets the same folder be picked again. The
                // SelectionChanged event this raises has no DTO in CurrentSelection, so the
                // pattern check ignores it.
                _ordnerList.SelectedItem = null;
                await OpenFolderAsync(ordner);
            }
        };

        var grid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star }
            },
            RowSpacing = 8,
            Children = { title, WithRow(_ordnerList, 1) }
        };
        return Card(grid, 10);
    }

    private View BuildFilePanel()
    {
        var title = new Label { Text = "Dateien", FontAttributes = FontAttributes.Bold, FontSize = 16, TextColor = PrimaryText, HorizontalTextAlignment = TextAlignment.Center };
        _dateiList = new CollectionView
        {
            ItemsSource = _dateien,
            SelectionMode = SelectionMode.Single,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always,
            EmptyView = EmptyLabel("In diesem Bereich sind noch keine Dateien vorhanden."),
            ItemTemplate = new DataTemplate(BuildFileItem)
        };
        _dateiList.SelectionChanged += async (_, e) =>
        {
            if (e.CurrentSelection?.FirstOrDefault() is AusbildungDateiReadDto datei)
            {
                // Same deselect-then-open pattern as the folder list, so a file can be reopened by
                // tapping it again.
                _dateiList.SelectedItem = null;
                await OpenFileAsync(datei);
            }
        };

        var grid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star }
            },
            RowSpacing = 8,
            Children = { title, WithRow(_dateiList, 1) }
        };
        return Card(grid, 10);
    }

    private View BuildFolderItem()
    {
        var icon = new Image { Source = "ordner.png", HeightRequest = 34, WidthRequest = 34, VerticalOptions = LayoutOptions.Center };
        var name = new Label { FontSize = 15, FontAttributes = FontAttributes.Bold, TextColor = PrimaryText, LineBreakMode = LineBreakMode.TailTruncation };
        // Binds by path to the DTO's "name" property.
        name.SetBinding(Label.TextProperty, "name");
        var detail = new Label { FontSize = 12, TextColor = MutedText };
        // The "." path passes the whole DTO to the converter, because the detail text combines two
        // of its fields.
        detail.SetBinding(Label.TextProperty, new Binding(".", converter: new FolderDetailConverter()));
        Grid.SetColumn(name, 1);
        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = GridLength.Star } },
            ColumnSpacing = 10,
            Padding = 10,
            Children =
            {
                icon,
                new VerticalStackLayout { Spacing = 2, Children = { name, detail } }.AssignColumn(1)
            }
        };
        return ItemBorder(grid);
    }

    private View BuildFileItem()
    {
        var icon = new Image { Source = "datei.png", HeightRequest = 34, WidthRequest = 34, VerticalOptions = LayoutOptions.Center };
        // A mirror image of the folder item, with text right-aligned and the icon in the right
        // column.
        var name = new Label { FontSize = 15, FontAttributes = FontAttributes.Bold, TextColor = PrimaryText, LineBreakMode = LineBreakMode.TailTruncation, HorizontalTextAlignment = TextAlignment.End };
        name.SetBinding(Label.TextProperty, "name");
        var detail = new Label { FontSize = 12, TextColor = MutedText, HorizontalTextAlignment = TextAlignment.End };
        detail.SetBinding(Label.TextProperty, new Binding(".", converter: new FileDetailConverter()));
        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star }, new ColumnDefinition { Width = GridLength.Auto } },
            ColumnSpacing = 10,
            Padding = 10,
            Children =
            {
                new VerticalStackLayout { Spacing = 2, Children = { name, detail } },
                icon.AssignColumn(1)
            }
        };
        return ItemBorder(grid);
    }

    private async Task LoadAsync()
    {
        try
        {
            SetStatus("Lade Inhalte...");
            // The store is called before the lists are cleared. If it throws, the old contents and
            // breadcrumbs stay on screen.
            var inhalt = await _store.GetInhaltAsync(_currentOrdnerId);
            _ordner.Clear();
            // Sorts by sortierung, then by name. For example, two folders with sortierung 0 named
            // "B" and "A" show as A, B.
            foreach (var item in inhalt.ordner.OrderBy(x => x.sortierung).ThenBy(x => x.name))
            {
                _ordner.Add(item);
            }

            _dateien.Clear();
            foreach (var item in inhalt.dateien.OrderBy(x => x.sortierung).ThenBy(x => x.name))
            {
                _dateien.Add(item);
            }

            _breadcrumbs.Clear();
            _breadcrumbs.AddRange(inhalt.breadcrumbs);
            // The current id is taken from the response. If current_ordner is null, navigation
            // falls back to the root.
            _currentOrdnerId = inhalt.current_ordner?.ordner_id;
            UpdatePath();
            SetStatus($"{_ordner.Count} Ordner · {_dateien.Count} Dateien");
        }
        catch (Exception ex)
        {
            SetStatus("Fehler beim Laden");
            // Failures only set the status and show an alert; no state is changed.
            await _mainPage.DisplayAlert("Ausbildung", ex.Message, "OK");
        }
    }

    private async Task OpenFolderAsync(AusbildungOrdnerReadDto ordner)
    {
        _currentOrdnerId = ordner.ordner_id;
        await LoadAsync();
    }

    private async Task GoBackAsync()
    {
        // At the root there is nowhere to go back to.
        if (_breadcrumbs.Count == 0)
        {
            return;
        }

        // With breadcrumbs [A, B] (current B), this moves to A. With [A], it moves to the root
        // (null).
        _currentOrdnerId = _breadcrumbs.Count > 1 ? _breadcrumbs[^2].ordner_id : null;
        await LoadAsync();
    }

    private async Task GoRootAsync()
    {
        _currentOrdnerId = null;
        await LoadAsync();
    }

    private async Task AddFolderAsync()
    {
        var name = await _mainPage.DisplayPromptAsync("Ordner erstellen", "Name des neuen Ordners", accept: "Speichern", cancel: "Abbrechen", placeholder: "Ordnername");
        // Catches both a cancel (a null result) and a blank name.
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        try
        {
            // Creates the trimmed name under the current folder; at the root, parent_id is null.
            await _store.CreateOrdnerAsync(new AusbildungOrdnerCreateDto { name = name.Trim(), parent_id = _currentOrdnerId });
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Ausbildung", ex.Message, "OK");
            // Returns without reloading when creation fails, so the list stays as it was.
            return;
        }
        await LoadAsync();
    }

    private async Task UploadFileAsync()
    {
        // Only a WinUI entry is given in the type dictionary. A cancelled pick returns null and is
        // handled below.
        var file = await FilePicker.Default.PickAsync(new PickOptions
        {
            PickerTitle = "Ausbildungsdatei auswählen",
            FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                { DevicePlatform.WinUI, new[] { ".pdf", ".pptx", ".docx", ".mp4", ".mov", ".avi", ".mkv", ".webm" } }
            })
        });
        if (file is null)
        {
            return;
        }

        try
        {
            // The stream is disposed when the try block ends, after both the upload and the
            // reload.
            await using var stream = await file.OpenReadAsync();
            await _store.UploadDateiAsync(_currentOrdnerId, stream, file.FileName, file.ContentType);
            // Reloads only after a successful upload; LoadAsync reports its own errors.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Ausbildung", ex.Message, "OK");
        }
    }

    private async Task OpenFileAsync(AusbildungDateiReadDto datei)
    {
        // Passes the store along with the DTO to the popup, then awaits the popup.
        await _mainPage.ShowPopupAsync(new Popup_AusbildungDatei(_store, datei));
    }

    private void UpdatePath()
    {
        // For breadcrumbs A then B, the label reads "Start / A / B".
        _pathLabel.Text = _breadcrumbs.Count == 0
            ? "Start"
            : "Start / " + string.Join(" / ", _breadcrumbs.Select(x => x.name));
        if (_backButton is not null)
        {
            // Enabled only while breadcrumbs exist, matching GoBackAsync's early return.
            _backButton.IsEnabled = _breadcrumbs.Count > 0;
        }
    }

    private void SetStatus(string text)
    {
        // Guarded because the label is assigned only when BuildHeader runs.
        if (_statusLabel is not null)
        {
            _statusLabel.Text = text;
        }
    }

    private static Button CreateActionButton(string text, string styleKey, Func<Task> action)
    {
        var button = new Button
        {
            Text = text,
            Style = Application.Current?.Resources.TryGetValue(styleKey, out var style) == true ? style as Style : null
        };
        // Each click awaits the given action. The same action can run again if clicked again
        // before it finishes.
        button.Clicked += async (_, _) => await action();
        return button;
    }

    private static Border Card(View content, double radius)
    {
        var border = new Border
        {
            Padding = 12,
            BackgroundColor = Colors.White,
            Stroke = BorderColor,
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = radius },
            Content = content
        };
        // Applies the shared work-area style only when the resource exists and is a Style.
        if (Application.Current?.Resources.TryGetValue(StyleWorkAreaBorder, out var style) == true
            && style is Style workAreaStyle)
        {
            border.Style = workAreaStyle;
        }

        return border;
    }

    private static Border ItemBorder(View content)
    {
        // Bottom margin of 8 separates list items, since the CollectionViews set no item spacing.
        return new Border
        {
            Margin = new Thickness(0, 0, 0, 8),
            Stroke = Color.FromArgb("#E5E7EB"),
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            BackgroundColor = Colors.White,
            Content = content
        };
    }

    private static Label EmptyLabel(string text)
    {
        return new Label { Text = text, TextColor = MutedText, HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center };
    }

    private static View WithRow(View view, int row)
    {
        Grid.SetRow(view, row);
        return view;
    }

    private sealed class FolderDetailConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // For example, "3 Ordner · 5 Dateien". Any value that is not a folder DTO gives an
            // empty string.
            return value is AusbildungOrdnerReadDto ordner ? $"{ordner.ordner_count} Ordner · {ordner.datei_count} Dateien" : "";
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    private sealed class FileDetailConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            return value is AusbildungDateiReadDto datei
                ? $"{System.IO.Path.GetExtension(datei.original_filename).TrimStart('.').ToUpperInvariant()} · {FormatSize(datei.size_bytes)}"
                : "";
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Divides by 1024 per unit. 500 gives "500 B", 1536 gives 1536/1024 = 1.5, shown as "1.5
        /// KB", and 5,242,880 gives "5 MB". Every size from 1,048,576 bytes up stays in MB. The
        /// "0.#" format uses the current culture's decimal separator.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1024 * 1024) return $"{bytes / 1024.0:0.#} KB";
            return $"{bytes / 1024.0 / 1024.0:0.#} MB";
        }
    }
}

/// <summary>
/// Sets the Grid column and returns the same object, so a view can be placed in a column inside a
/// collection initializer.
/// </summary>
internal static class AusbildungViewLayoutExtensions
{
    public static T AssignColumn<T>(this T view, int column) where T : BindableObject
    {
        Grid.SetColumn(view, column);
        return view;
    }
}
