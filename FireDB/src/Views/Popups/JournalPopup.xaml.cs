/*
 * Shows a popup listing journal entries from a JournalStore, optionally for one entity area, with
 * seven fixed columns followed by any custom columns the caller supplies. The constructor stores
 * its inputs, builds the header grid, and then installs a row template that copies its column
 * widths from that header grid, so BuildTemplate must run before any row is created. Loading
 * starts from the constructor without being awaited and can be run again through the refresh
 * handler. Each load replaces the list's items and updates the status label.
 */
using FireDB.Models;
using FireDB.Services;

namespace FireDB.Views.Popups;

public partial class JournalPopup
{
    private static readonly Color RowBorder = Color.FromArgb("#D5C3A5");
    private static readonly Color RowBackground = Color.FromArgb("#FFF8EA");

    private readonly JournalStore _store;
    private readonly string? _entityArea;
    private readonly IReadOnlyList<JournalCustomColumn> _customColumns;

    public JournalPopup(
        JournalStore store,
        string title = "Journal",
        string? entityArea = null,
        IEnumerable<JournalCustomColumn>? customColumns = null)
    {
        InitializeComponent();

        _store = store;
        _entityArea = entityArea;
        // Copies the custom columns into a list once, so header building and row building both
        // walk the same sequence. A null argument gives no custom columns.
        _customColumns = customColumns?.ToList() ?? new List<JournalCustomColumn>();
        TitleLabel.Text = title;
        SubtitleLabel.Text = string.IsNullOrWhiteSpace(entityArea)
            ? "Unveränderliche Änderungshistorie"
            : $"Unveränderliche Änderungshistorie für {entityArea}";
        BuildTemplate();
        // The task is discarded, but LoadAsync catches its own exceptions and shows them in the
        // status label.
        _ = LoadAsync();
    }

    private void BuildTemplate()
    {
        HeaderGrid.ColumnDefinitions.Clear();
        HeaderGrid.Children.Clear();

        var headers = new (string Text, double Width)[]
        {
            ("Datum", 1),
            ("Uhrzeit", 0.85),
            ("Mitglied", 1.55),
            ("Art", 0.85),
            ("Endpunkt", 2),
            ("Bereich", 1),
            ("Arbeitsplatz", 1.2)
        };

        var column = 0;
        foreach (var header in headers)
            AddHeaderColumn(header.Text, header.Width, column++);

        foreach (var customColumn in _customColumns)
            AddHeaderColumn(customColumn.Header, Math.Max(0.7, customColumn.Width), column++);

        JournalList.ItemTemplate = new DataTemplate(BuildRowTemplate);
    }

    private void AddHeaderColumn(string text, double width, int column)
    {
        HeaderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width, GridUnitType.Star) });
        var header = new Label
        {
            Text = text,
            FontAttributes = FontAttributes.Bold,
            FontSize = 13,
            TextColor = Color.FromArgb("#111827"),
            LineBreakMode = LineBreakMode.TailTruncation
        };
        Grid.SetColumn(header, column);
        HeaderGrid.Children.Add(header);
    }

    private View BuildRowTemplate()
    {
        var row = new Grid { ColumnSpacing = 8 };
        // Rows copy the header's column widths so that cells line up under the headers. This only
        // works if HeaderGrid was filled before the list asks the template for a row.
        foreach (var columnDefinition in HeaderGrid.ColumnDefinitions)
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = columnDefinition.Width });

        AddBoundLabel(row, 0, "datum_text");
        AddBoundLabel(row, 1, "uhrzeit_text");
        AddBoundLabel(row, 2, "mitglied_text");
        AddBoundLabel(row, 3, "action");
        AddBoundLabel(row, 4, "endpoint");
        AddBoundLabel(row, 5, "entity_area");
        AddBoundLabel(row, 6, "workstation_id");

        // Custom cells start at index 7, in the same order as their headers.
        var column = 7;
        foreach (var customColumn in _customColumns)
        {
            var key = customColumn.DetailKey;
            var label = CreateCellLabel();
            // Custom cells have no binding. Their text is recomputed from the entry's detail for
            // the column's key each time the row gets a new binding context. A context that is not
            // a JournalEntryReadDto leaves the previous text in place.
            label.BindingContextChanged += (_, _) =>
            {
                if (label.BindingContext is JournalEntryReadDto entry)
                    label.Text = entry.GetDetailText(key);
            };
            Grid.SetColumn(label, column++);
            row.Children.Add(label);
        }

        return new Border
        {
            StrokeThickness = 1,
            Stroke = RowBorder,
            BackgroundColor = RowBackground,
            Margin = new Thickness(0, 0, 0, 6),
            Padding = new Thickness(8, 6),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 0 },
            Content = row
        };
    }

    private static void AddBoundLabel(Grid row, int column, string path)
    {
        var label = CreateCellLabel();
        label.SetBinding(Label.TextProperty, path);
        Grid.SetColumn(label, column);
        row.Children.Add(label);
    }

    private static Label CreateCellLabel()
        => new()
        {
            FontSize = 13,
            TextColor = Color.FromArgb("#111827"),
            LineBreakMode = LineBreakMode.TailTruncation
        };

    private async void RefreshClicked(object sender, EventArgs e) => await LoadAsync();

    private void CloseClicked(object sender, EventArgs e)
        => Dispatcher.Dispatch(async () => await CloseAsync());

    private async Task LoadAsync()
    {
        try
        {
            StatusLabel.Text = "Journal wird geladen...";
            // Passes the constructor's entity area, which is null when none was given, together
            // with 250.
            var entries = await _store.GetEntriesAsync(_entityArea, 250);
            JournalList.ItemsSource = entries;
            StatusLabel.Text = $"{entries.Count} Einträge";
        }
        catch (Exception ex)
        {
            // Clears the list on failure so that rows from an earlier successful load do not stay
            // visible under the error message.
            JournalList.ItemsSource = Array.Empty<JournalEntryReadDto>();
            StatusLabel.Text = $"Journal konnte nicht geladen werden: {ex.Message}";
        }
    }
}
