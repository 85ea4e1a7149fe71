/*
 * Builds, in code, an admin screen for building plans with a search bar, action buttons, a status
 * line and a list of selectable cards, all filled through a BuildingPlansApiClient. LoadAsync is
 * the hub. It runs on Loaded, on search and on refresh, and it runs again after each create,
 * upload, activation or archive call to the API. Each time it replaces every row and restores the
 * selection by plan id. The selection is held both in _selected and in each row's IsSelected flag.
 * PlanList_SelectionChanged keeps the two in step, and the card colors follow the flag.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using FireDB.Client.Api;
using FireDB.Shared.DTOs.BuildingPlans;

namespace FireDB.Views;

public sealed class View_GebaeudeplaeneOrga : ContentView
{
    private readonly MainPage _mainPage;
    private readonly BuildingPlansApiClient _apiClient;
    /// <summary>
    /// This is the list's ItemsSource, so Clear and Add on it update the displayed cards directly.
    /// </summary>
    private readonly ObservableCollection<GebaeudeplanAdminRow> _rows = new();
    private readonly SearchBar _searchBar;
    private readonly Label _statusLabel;
    private readonly CollectionView _list;
    /// <summary>
    /// This is the row the actions work on. Null means nothing is selected, and every action except
    /// creating a plan checks it first.
    /// </summary>
    private GebaeudeplanAdminRow? _selected;

    public View_GebaeudeplaeneOrga(
        MainPage mainPage,
        BuildingPlansApiClient apiClient)
    {
        _mainPage = mainPage;
        _apiClient = apiClient;

        _searchBar = new SearchBar
        {
            Placeholder = "Gebaeudeplan suchen",
            BackgroundColor = Colors.White,
            TextColor = Colors.Black
        };

        _statusLabel = new Label
        {
            Text = "Bereit.",
            FontSize = 13,
            Opacity = 0.75
        };

        _list = new CollectionView
        {
            ItemsSource = _rows,
            SelectionMode = SelectionMode.Single,
            ItemTemplate = CreateRowTemplate(),
            VerticalScrollBarVisibility = ScrollBarVisibility.Always
        };

        _list.SelectionChanged += PlanList_SelectionChanged;
        // Searching reloads the whole list, using the current search text as the query.
        _searchBar.SearchButtonPressed += async (_, _) => await LoadAsync();

        Content = BuildLayout();
        // Loaded can fire again when the view is re-attached, which reloads the list.
        Loaded += async (_, _) => await LoadAsync();
    }

    private View BuildLayout()
    {
        var title = new Label
        {
            Text = "Gebaeudeplaene",
            FontSize = 24,
            FontAttributes = FontAttributes.Bold
        };

        // Navigation also goes through RunAsync, so a failed back navigation shows up in the
        // status line.
        var backButton = Button("Zurueck", async (_, _) => await RunAsync(async () => await _mainPage.NavigateBackAsync()));
        var refreshButton = Button("Neu laden", async (_, _) => await LoadAsync());
        var newButton = Button("Neuer Plan", async (_, _) => await RunAsync(CreatePlanAsync));
        var uploadButton = Button("PDF hochladen", async (_, _) => await RunAsync(UploadPdfAsync));
        var openButton = Button("PDF oeffnen", async (_, _) => await RunAsync(OpenPdfAsync));
        var activateVersionButton = Button("Version aktivieren", async (_, _) => await RunAsync(ActivateCurrentVersionAsync));
        var activatePlanButton = Button("Plan aktivieren", async (_, _) => await RunAsync(ActivatePlanAsync));
        var archiveButton = Button("Archivieren", async (_, _) => await RunAsync(ArchivePlanAsync));

        var header = new Grid
        {
            Padding = 16,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 10
        };
        // Adding without coordinates places the title in column 0, row 0, the star column that
        // takes the free width.
        header.Add(title);
        header.Add(refreshButton, 1, 0);
        header.Add(backButton, 2, 0);

        var actions = new HorizontalStackLayout
        {
            Padding = new Thickness(16, 0),
            Spacing = 10,
            Children =
            {
                newButton,
                uploadButton,
                openButton,
                activateVersionButton,
                activatePlanButton,
                archiveButton
            }
        };

        // The five rows are header, search bar, action buttons, status line, and the list, which
        // takes the remaining height.
        var grid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)
            },
            RowSpacing = 10
        };

        grid.Add(header);
        grid.Add(_searchBar, 0, 1);
        grid.Add(actions, 0, 2);
        grid.Add(_statusLabel, 0, 3);
        grid.Add(_list, 0, 4);
        return new Grid
        {
            Padding = 10,
            Background = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1),
                GradientStops =
    {
        new GradientStop(Colors.NavajoWhite, 0.0f),
        new GradientStop(Color.FromArgb("#FFF7E5"), 1.0f)
    }
            },
            Children =
    {
        new Frame
        {
            Padding = 0,
            CornerRadius = 20,
            HasShadow = true,
            BackgroundColor = Colors.NavajoWhite,
            Content = grid
        }
    }
        };
    }

    /// <summary>
    /// The click handlers passed in are async lambdas bound to EventHandler, so they run as async
    /// void. Exceptions must be caught inside them, which RunAsync and LoadAsync do.
    /// </summary>
    private static Button Button(string text, EventHandler clicked)
    {
        var button = new Button
        {
            Text = text,
            FontAttributes = FontAttributes.Bold,
            BackgroundColor = Color.FromArgb("#5B21B6"),
            TextColor = Colors.White,
            CornerRadius = 10,
            Padding = new Thickness(14, 8)
        };
        button.Clicked += clicked;
        return button;
    }

    /// <summary>
    /// Awaits the action and turns any exception into status text. A message the action wrote
    /// itself, such as the selection hint, stays visible when it returns normally.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            _statusLabel.Text = "Aktion fehlgeschlagen: " + ex.Message;
        }
    }

    /// <summary>
    /// The factory builds a fresh card for each row, and every binding resolves against that row as
    /// its BindingContext.
    /// </summary>
    private DataTemplate CreateRowTemplate()
    {
        return new DataTemplate(() =>
        {
            var titleLabel = new Label
            {
                FontSize = 17,
                FontAttributes = FontAttributes.Bold
            };
            titleLabel.SetBinding(Label.TextProperty, nameof(GebaeudeplanAdminRow.Title));

            var detailLabel = new Label
            {
                FontSize = 13,
                Opacity = 0.75
            };
            detailLabel.SetBinding(Label.TextProperty, nameof(GebaeudeplanAdminRow.DetailText));

            var statusLabel = new Label
            {
                FontSize = 13,
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.End
            };
            statusLabel.SetBinding(Label.TextProperty, nameof(GebaeudeplanAdminRow.StatusText));
            // The status text sits in the Auto column on the right, and the title and detail stack
            // fill the star column.
            Grid.SetColumn(statusLabel, 1);

            var card = new Border
            {
                Padding = 14,
                Margin = new Thickness(10, 0, 10, 8),
                StrokeShape = new RoundRectangle
                {
                    CornerRadius = 14
                },
                Content = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Auto)
                    }
                }
            };

            var leftStack = new VerticalStackLayout { Spacing = 5 };
            leftStack.Children.Add(titleLabel);
            leftStack.Children.Add(detailLabel);
            ((Grid)card.Content).Children.Add(leftStack);
            ((Grid)card.Content).Children.Add(statusLabel);
            // Both bindings target computed row properties that change only through IsSelected, so
            // selecting a card recolors it without rebuilding it.
            card.SetBinding(Border.BackgroundColorProperty, nameof(GebaeudeplanAdminRow.BackgroundColor));
            card.SetBinding(Border.StrokeProperty, nameof(GebaeudeplanAdminRow.StrokeColor));

            var tap = new TapGestureRecognizer
            {
                Command = new Command<GebaeudeplanAdminRow?>(async row =>
                {
                    // A short press animation scales the card to 0.985 over 70 ms and back to 1
                    // over 90 ms before the selection is applied.
                    await card.ScaleTo(0.985, 70, Easing.CubicOut);
                    await card.ScaleTo(1, 90, Easing.CubicIn);

                    // The command parameter is bound to the row, so the tap selects it in the
                    // list.
                    if (row is not null)
                        _list.SelectedItem = row;
                })
            };

            // The "." path binds the whole row object as the command parameter.
            tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
            card.GestureRecognizers.Add(tap);
            return card;
        });
    }

    private void PlanList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // SelectionMode.Single allows at most one item, and FirstOrDefault gives null when the
        // selection is cleared.
        var selected = e.CurrentSelection.FirstOrDefault() as GebaeudeplanAdminRow;
        _selected = selected;

        // Only the reference-equal row gets true. The IsSelected setter ignores unchanged values,
        // so usually only the old and new rows raise notifications.
        foreach (var row in _rows)
            row.IsSelected = ReferenceEquals(row, selected);

        _statusLabel.Text = selected is null
            ? $"{_rows.Count} Gebaeudeplaene geladen."
            : $"Ausgewaehlt: {selected.Title}";
    }

    private async Task LoadAsync()
    {
        try
        {
            _statusLabel.Text = "Lade Gebaeudeplaene...";
            // The id is captured before the rows are cleared, because the old row objects are
            // discarded and only the id can be matched afterwards.
            var selectedId = _selected?.BuildingPlanId;
            _rows.Clear();

            // The request sets ActiveOnly to false, so no active-only filter is asked for.
            var result = await _apiClient.SearchAsync(new BuildingPlanSearchRequestDto
            {
                Query = _searchBar.Text,
                ActiveOnly = false
            });

            // Every reload creates new row objects, so the selection moves to the new row with
            // the same plan id.
            foreach (var plan in result.Select(GebaeudeplanAdminRow.FromDto))
                _rows.Add(plan);

            // If the previous plan is not in the new result, or nothing was selected, _selected
            // becomes null. Setting SelectedItem raises SelectionChanged, which updates the
            // IsSelected flags.
            _selected = _rows.FirstOrDefault(r => r.BuildingPlanId == selectedId);
            _list.SelectedItem = _selected;

            // This overwrites any "Ausgewaehlt" text the selection handler just wrote, so after a
            // reload the count is shown.
            _statusLabel.Text = $"{_rows.Count} Gebaeudeplaene geladen.";
        }
        catch (Exception ex)
        {
            // Loading shows its own error text in the status line; the other actions report
            // failures there through RunAsync.
            _statusLabel.Text = "Gebaeudeplaene konnten nicht geladen werden: " + ex.Message;
        }
    }

    private async Task CreatePlanAsync()
    {
        // A cancelled or blank prompt returns before any API call, so no empty plan is created.
        var title = await _mainPage.DisplayPromptAsync("Gebaeudeplan", "Titel / Objektname", "Anlegen", "Abbrechen", initialValue: "");
        if (string.IsNullOrWhiteSpace(title))
            return;

        // The trimmed input serves as both the title and the object name. For example, "  Halle 3
        // " becomes "Halle 3" in both fields.
        await _apiClient.CreateAsync(new BuildingPlanCreateDto
        {
            Title = title.Trim(),
            ObjectName = title.Trim()
        });

        await LoadAsync();
    }

    private async Task UploadPdfAsync()
    {
        if (_selected is null)
        {
            _statusLabel.Text = "Bitte zuerst einen Plan auswaehlen.";
            return;
        }

        var file = await FilePicker.Default.PickAsync(new PickOptions
        {
            PickerTitle = "PDF auswaehlen"
        });

        // The picker returns null when the user cancels, and then nothing is uploaded.
        if (file is null)
            return;

        // The stream stays open until the method ends, which covers both the upload and the
        // reload.
        await using var stream = await file.OpenReadAsync();
        // The upload goes to the selected plan's id, and the original file name is passed along.
        await _apiClient.UploadVersionAsync(_selected.BuildingPlanId, stream, file.FileName);
        await LoadAsync();
    }

    private async Task OpenPdfAsync()
    {
        if (_selected is null)
        {
            _statusLabel.Text = "Bitte zuerst einen Plan auswaehlen.";
            return;
        }

        await using var stream = await _apiClient.DownloadPdfAsync(_selected.BuildingPlanId);
        // The cache path is fixed per plan id, so opening the same plan again overwrites the
        // earlier copy. For example, id "42" gives admin-gebaeudeplan-42.pdf.
        var path = System.IO.Path.Combine(FileSystem.CacheDirectory, $"admin-gebaeudeplan-{_selected.BuildingPlanId}.pdf");

        // The inner using block closes the output file before the launcher opens it, so the whole
        // PDF has been written first.
        await using (var output = File.Create(path))
            await stream.CopyToAsync(output);

        await Launcher.Default.OpenAsync(new OpenFileRequest(_selected.Title, new ReadOnlyFile(path)));
    }

    private async Task ActivateCurrentVersionAsync()
    {
        // This catches both an empty selection and a selected plan whose summary has no current
        // version id.
        if (_selected?.CurrentVersionId is null)
        {
            _statusLabel.Text = "Keine Version zum Aktivieren ausgewaehlt.";
            return;
        }

        // It activates the version the summary lists as current, not one the user picked
        // separately.
        await _apiClient.ActivateVersionAsync(_selected.BuildingPlanId, _selected.CurrentVersionId);
        await LoadAsync();
    }

    private async Task ActivatePlanAsync()
    {
        if (_selected is null)
        {
            _statusLabel.Text = "Bitte zuerst einen Plan auswaehlen.";
            return;
        }

        // The reload afterwards refreshes the status text shown on the card.
        await _apiClient.ActivateAsync(_selected.BuildingPlanId);
        await LoadAsync();
    }

    private async Task ArchivePlanAsync()
    {
        if (_selected is null)
        {
            _statusLabel.Text = "Bitte zuerst einen Plan auswaehlen.";
            return;
        }

        // The reload restores the selection only if the archived plan is still in the search
        // result.
        await _apiClient.ArchiveAsync(_selected.BuildingPlanId);
        await LoadAsync();
    }
}

/// <summary>
/// Holds one list row: display data copied once from a summary DTO, plus a mutable IsSelected flag
/// that drives the card colors through property-change notifications.
/// </summary>
public sealed class GebaeudeplanAdminRow : INotifyPropertyChanged
{
    private bool isSelected;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string BuildingPlanId { get; init; } = string.Empty;
    public string? CurrentVersionId { get; init; }
    public string Title { get; init; } = string.Empty;
    public string DetailText { get; init; } = string.Empty;
    public string StatusText { get; init; } = string.Empty;

    public bool IsSelected
    {
        get => isSelected;
        // Three notifications are raised because BackgroundColor and StrokeColor are computed from
        // IsSelected and have no setters of their own.
        set
        {
            if (isSelected == value)
                return;

            isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
            OnPropertyChanged(nameof(BackgroundColor));
            OnPropertyChanged(nameof(StrokeColor));
        }
    }

    /// <summary>
    /// A selected card gets the pale yellow fill, and every other card is white.
    /// </summary>
    public Color BackgroundColor => IsSelected
        ? Color.FromArgb("#FFF0C2")
        : Colors.White;

    /// <summary>
    /// The selected card's border uses the same purple as the action buttons, and the others get a
    /// light grey border.
    /// </summary>
    public Color StrokeColor => IsSelected
        ? Color.FromArgb("#5B21B6")
        : Color.FromArgb("#DDDDDD");

    public static GebaeudeplanAdminRow FromDto(BuildingPlanSummaryDto dto)
    {
        // Only the non-blank address parts are joined, with single spaces. For example, street
        // "Hauptstr.", number "5", no postal code and city "Bonn" give "Hauptstr. 5 Bonn".
        var address = string.Join(" ", new[]
            {
                dto.Street,
                dto.HouseNumber,
                dto.PostalCode,
                dto.City
            }
            .Where(x => !string.IsNullOrWhiteSpace(x)));

        // Rows are built with init-only properties, so only IsSelected can change after creation.
        // A changed plan therefore needs a reload.
        return new GebaeudeplanAdminRow
        {
            BuildingPlanId = dto.BuildingPlanId,
            CurrentVersionId = dto.CurrentVersionId,
            Title = dto.Title,
            DetailText = string.IsNullOrWhiteSpace(address)
                ? dto.ObjectName ?? "Keine Adresse hinterlegt"
                : address,
            StatusText = $"{dto.Status} | {dto.PlanType} | V{dto.CurrentVersionNumber?.ToString() ?? "-"}"
        };
    }

    /// <summary>
    /// CallerMemberName would supply the caller's name, but each call here passes the property name
    /// explicitly, because the notifications come from inside the IsSelected setter.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
