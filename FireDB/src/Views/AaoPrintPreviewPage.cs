/*
 * Shows a paginated on-screen preview of a rendered AAO and produces a PDF from the same settings,
 * which can be opened, saved or printed. The constructor builds the controls and wires their
 * events. RefreshAsync fetches the render model using the chosen mode, timestamp and include
 * flags, BuildPages flattens its sections into rows and splits them by paper size, and ShowPage
 * draws one page. Changing the mode, date, time, paper or either checkbox clears the cached PDF
 * bytes, so the next open, save or print requests a new PDF. Historical mode also needs the
 * confirm button pressed again after each date or time change.
 */
using System.Linq;
using FireDB.Client.Api;
using FireDB.Shared.DTOs.Aao;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace FireDB.Views;

/// <summary>Vollständige, paginierte Druckvorschau.</summary>
public sealed class AaoPrintPreviewPage : ContentPage
{
    private readonly AaoApiClient api;
    private readonly Guid aaoId;
    /// <summary>
    /// Passed unchanged to both the preview and the PDF render requests; null is sent as is.
    /// </summary>
    private readonly Guid? versionId;
    private readonly Picker mode;
    private readonly Picker paper;
    private readonly DatePicker date;
    private readonly TimePicker time;
    private readonly Button confirmTimestamp;
    private readonly CheckBox special;
    private readonly CheckBox overrides;
    private readonly VerticalStackLayout preview;
    private readonly Label pageStatus;
    private readonly Button previousPage;
    private readonly Button nextPage;
    private AaoRenderModelDto? currentModel;
    /// <summary>
    /// Each inner list holds the rows of one preview page. It starts empty, so ShowPage does
    /// nothing until the first model has been built.
    /// </summary>
    private IReadOnlyList<IReadOnlyList<PreviewRow>> pages = [];
    private int currentPage;
    /// <summary>
    /// Set only by the confirm button and reset by any mode, date or time change, so a historical
    /// request always needs a fresh confirmation.
    /// </summary>
    private bool historicalTimestampConfirmed;
    /// <summary>
    /// Cached PDF bytes; null tells OpenAsync and SaveAsync to create a new PDF first. lastFile is
    /// never cleared, only overwritten when a new PDF is written.
    /// </summary>
    private byte[]? lastPdf;
    private string? lastFile;

    public AaoPrintPreviewPage(AaoApiClient api, Guid aaoId, Guid? versionId)
    {
        this.api = api;
        this.aaoId = aaoId;
        this.versionId = versionId;
        Title = "AAO – Druckvorschau";
        // The item order defines the API mode used by ApiMode and Timestamp: 0 is Plan, 1 is
        // CurrentEffective and 2 is Historical. SelectedIndex is set before the handler is
        // attached, so the handler does not run during construction.
        mode = new Picker { Title = "Darstellung", ItemsSource = new[] { "Plan", "Aktuell effektiv", "Historisch" }, SelectedIndex = 0, MinimumHeightRequest = 44 };
        mode.SelectedIndexChanged += (_, _) =>
        {
            bool historical = mode.SelectedIndex == 2;
            date.IsVisible = historical;
            time.IsVisible = historical;
            confirmTimestamp.IsVisible = historical;
            historicalTimestampConfirmed = false;
            lastPdf = null;
        };
        paper = new Picker { Title = "Papier", ItemsSource = new[] { "A4", "A3" }, SelectedIndex = 0, MinimumHeightRequest = 44 };
        date = new DatePicker { IsVisible = false };
        time = new TimePicker { IsVisible = false };
        date.DateSelected += (_, _) =>
        {
            historicalTimestampConfirmed = false;
            lastPdf = null;
        };
        // Only changes to the Time property invalidate the confirmation and the PDF; other
        // property notifications from the picker are ignored.
        time.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == TimePicker.TimeProperty.PropertyName)
            {
                historicalTimestampConfirmed = false;
                lastPdf = null;
            }
        };
        confirmTimestamp = new Button { Text = "Zeitpunkt übernehmen", IsVisible = false };
        confirmTimestamp.Clicked += (_, _) => historicalTimestampConfirmed = true;
        special = new CheckBox { IsChecked = true };
        overrides = new CheckBox { IsChecked = true };
        special.CheckedChanged += (_, _) => lastPdf = null;
        overrides.CheckedChanged += (_, _) => lastPdf = null;
        preview = new VerticalStackLayout { Spacing = 8 };
        pageStatus = new Label { VerticalTextAlignment = TextAlignment.Center, HorizontalTextAlignment = TextAlignment.Center };
        previousPage = new Button { Text = "← Zurück", IsEnabled = false };
        nextPage = new Button { Text = "Vor →", IsEnabled = false };
        // Rows per page depend on the paper, so the cached model is re-paginated locally without
        // another API call. The PDF is cleared because the paper size is part of the PDF request.
        paper.SelectedIndexChanged += (_, _) =>
        {
            lastPdf = null;
            if (currentModel is not null) BuildPages(currentModel);
        };

        Button refresh = new() { Text = "Vorschau aktualisieren" };
        Button pdf = new() { Text = "PDF erstellen" };
        Button open = new() { Text = "Öffnen" };
        Button save = new() { Text = "Speichern unter" };
        Button print = new() { Text = "Drucken" };
        Button closeButton = new() { Text = "Schließen" };
        // Both buttons go through RefreshAsync; the PDF button also creates the PDF after the
        // preview has been rebuilt.
        refresh.Clicked += async (_, _) => await RefreshAsync(false);
        pdf.Clicked += async (_, _) => await RefreshAsync(true);
        open.Clicked += async (_, _) => await RunActionAsync(OpenAsync);
        save.Clicked += async (_, _) => await RunActionAsync(SaveAsync);
        // Printing only opens the PDF in the system viewer and then tells the user to print from
        // there.
        print.Clicked += async (_, _) => await RunActionAsync(async () =>
        {
            await OpenAsync();
            await DisplayAlert("Drucken", "Das PDF wurde im Systemviewer geöffnet. Dort steht der Windows-Druckdialog zur Verfügung.", "OK");
        });
        closeButton.Clicked += async (_, _) => await Navigation.PopModalAsync();
        previousPage.Clicked += (_, _) => ShowPage(currentPage - 1);
        nextPage.Clicked += (_, _) => ShowPage(currentPage + 1);
        var pagination = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection { new(GridLength.Auto), new(GridLength.Star), new(GridLength.Auto) },
            ColumnSpacing = 12
        };
        // Without a column argument the button is placed in column 0, row 0.
        pagination.Add(previousPage);
        pagination.Add(pageStatus, 1, 0);
        pagination.Add(nextPage, 2, 0);

        var options = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition(), new ColumnDefinition(), new ColumnDefinition(), new ColumnDefinition() },
            ColumnSpacing = 8
        };
        options.Add(mode);
        options.Add(paper, 1, 0);
        options.Add(date, 2, 0);
        options.Add(time, 3, 0);
        options.Add(confirmTimestamp, 4, 0);

        Content = new Grid
        {
            Padding = 20,
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            Children =
            {
                new Label { Text = "AAO – Druckvorschau", FontSize = 24, FontAttributes = FontAttributes.Bold },
                options,
                new HorizontalStackLayout { Spacing = 14, Children = { special, new Label { Text = "Besondere Orte einschließen", VerticalTextAlignment = TextAlignment.Center }, overrides, new Label { Text = "Aktuelle Abweichungen einschließen", VerticalTextAlignment = TextAlignment.Center } } },
                new ScrollView { Orientation = ScrollOrientation.Both, Content = preview },
                pagination,
                new HorizontalStackLayout { Spacing = 8, Children = { refresh, pdf, open, save, print, closeButton } }
            }
        };

        // All children of the outer grid start in row 0, where the title stays. These calls move
        // the others into their rows. The parents are the checkbox bar, the ScrollView around the
        // preview, and the button bar.
        Grid.SetRow(options, 1);
        Grid.SetRow(special.Parent, 2);
        Grid.SetRow(preview.Parent!, 3);
        Grid.SetRow(pagination, 4);
        Grid.SetRow(refresh.Parent!, 5);
        // Shows an initial Plan-mode preview as soon as the page is loaded.
        Loaded += async (_, _) => await RefreshAsync(false);
    }

    private string ApiMode => mode.SelectedIndex == 2 ? "Historical" : mode.SelectedIndex == 1 ? "CurrentEffective" : "Plan";
    /// <summary>
    /// In historical mode the picked date and time are taken as local time, and the offset is the
    /// local zone's offset at that moment, so daylight saving is applied. In a zone at UTC+1, 14:30
    /// becomes 14:30 +01:00. The other modes use the current time.
    /// </summary>
    private DateTimeOffset Timestamp => mode.SelectedIndex == 2 ? new DateTimeOffset(date.Date!.Value.Add(time.Time!.Value), TimeZoneInfo.Local.GetUtcOffset(date.Date!.Value.Add(time.Time!.Value))) : DateTimeOffset.Now;


    private async Task RefreshAsync(bool pdf)
    {
        // Checked before any API call, so an unconfirmed historical timestamp never reaches the
        // server.
        if (mode.SelectedIndex == 2 && !historicalTimestampConfirmed)
        {
            await DisplayAlert("Historischer Stand", "Bitte Datum und Uhrzeit festlegen und mit „Zeitpunkt übernehmen“ bestätigen.", "OK");
            return;
        }
        try
        {
            // The model is stored before pagination because ShowPage reads currentModel. If the
            // call throws, the previous model and its pages stay in place.
            currentModel = await api.RenderAsync(new(aaoId, ApiMode, Timestamp, versionId, null, special.IsChecked, overrides.IsChecked));
            BuildPages(currentModel);
            // The PDF is requested only after the preview has succeeded. A PDF failure is reported
            // in the same alert, but the new preview remains.
            if (pdf)
            {
                await CreatePdfAsync();
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("Druckvorschau", ex.Message, "OK");
        }
    }

    private void BuildPages(AaoRenderModelDto model)
    {
        // Standard sections come first, then special-location sections. Each row carries its
        // section title, location and special flag so ShowPage can insert section headings and
        // choose the column layout.
        PreviewRow[] rows = model.StandardSections
            .SelectMany(section => section.Rows.Select(row => new PreviewRow(section.Title, section.LocationName, false, row)))
            .Concat(model.SpecialLocationSections.SelectMany(section => section.Rows.Select(row => new PreviewRow(section.Title, section.LocationName, true, row))))
            .ToArray();
        // A3 gets 8 rows per page and A4 gets 5. For example, 12 rows give pages of 5, 5 and 2 on
        // A4, and 8 and 4 on A3.
        int rowsPerPage = paper.SelectedIndex == 1 ? 8 : 5;
        // With no rows a single empty page is created, so the header, footer and the "no rules"
        // message are still shown.
        pages = rows.Length == 0 ? [Array.Empty<PreviewRow>()] : rows.Chunk(rowsPerPage).Select(chunk => (IReadOnlyList<PreviewRow>)chunk).ToArray();
        ShowPage(0);
    }

    private void ShowPage(int index)
    {
        // Clamping keeps the buttons and any other caller within range; index 7 with three pages
        // shows page 3.
        if (currentModel is null || pages.Count == 0) return;
        currentPage = Math.Clamp(index, 0, pages.Count - 1);
        preview.Clear();
        AaoRenderModelDto model = currentModel;
        string papierFormat = paper.SelectedIndex == 1 ? "A3" : "A4";
        // The A3 page is drawn wider to suggest the larger sheet. Both sizes are landscape,
        // matching the orientation sent in the PDF request.
        double pageWidth = paper.SelectedIndex == 1 ? 1480 : 1120;
        var page = new VerticalStackLayout { Padding = 24, Spacing = 10 };
        page.Add(new Label { Text = $"FireDB · {model.Organization}", FontSize = 15, FontAttributes = FontAttributes.Bold });
        page.Add(new Label { Text = "Alarm- und Ausrückeordnung", FontSize = 22, FontAttributes = FontAttributes.Bold, TextColor = Color.FromArgb("#0B5CAD") });
        var header = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 16
        };
        header.Add(new Label { Text = $"{model.AaoName} · Version {model.VersionNumber} · {German(model.Mode)}", FontAttributes = FontAttributes.Bold });
        header.Add(new Label { Text = $"Stand: {model.EffectiveTimestamp:g} · {papierFormat} Querformat", FontAttributes = FontAttributes.Bold, HorizontalTextAlignment = TextAlignment.End }, 1, 0);
        page.Add(header);
        page.Add(new BoxView { HeightRequest = 1, Color = Colors.Gray });

        // The key is reset for each page, so a section that continues onto the next page gets its
        // heading and column header repeated there.
        string? sectionKey = null;
        foreach (PreviewRow item in pages[currentPage])
        {
            // Rows with a location are grouped under "title – location", so the same title at two
            // locations produces two separate headings.
            string currentSectionKey = item.LocationName is null ? item.SectionTitle : item.SectionTitle + " – " + item.LocationName;
            if (!string.Equals(sectionKey, currentSectionKey, StringComparison.Ordinal))
            {
                page.Add(new Label { Text = currentSectionKey, FontSize = 17, FontAttributes = FontAttributes.Bold, TextColor = Color.FromArgb("#0B5CAD") });
                page.Add(BuildColumnHeader(item.IsSpecial));
                sectionKey = currentSectionKey;
            }
            page.Add(BuildMatrixRow(item));
        }
        // Only an empty page from BuildPages reaches this point, and then it shows the placeholder
        // text instead of rows.
        if (pages[currentPage].Count == 0)
        {
            page.Add(new Label { Text = "Keine darstellbaren AAO-Regeln vorhanden.", FontAttributes = FontAttributes.Italic });
        }
        page.Add(new BoxView { HeightRequest = 1, Color = Colors.Gray });
        page.Add(new Label { Text = $"{model.AaoName} · Version {model.VersionNumber} · Stand {model.EffectiveTimestamp:g} · Seite {currentPage + 1} / {pages.Count}", FontSize = 11, HorizontalTextAlignment = TextAlignment.Center });

        preview.Add(new Border
        {
            Stroke = Colors.Gray, StrokeThickness = 1, BackgroundColor = Colors.White,
            WidthRequest = pageWidth, MinimumHeightRequest = paper.SelectedIndex == 1 ? 820 : 790, Content = page
        });
        pageStatus.Text = $"Seite {currentPage + 1} / {pages.Count}";
        previousPage.IsEnabled = currentPage > 0;
        // Next is enabled only when a later page exists; with one page both buttons stay disabled.
        nextPage.IsEnabled = currentPage + 1 < pages.Count;
    }

    private static Grid BuildColumnHeader(bool specialLocation)
    {
        Grid headerGrid = new()
        {
            Padding = new Thickness(8, 6), BackgroundColor = Color.FromArgb("#EEF2F7")
        };
        // The star weights must match BuildMatrixRow so that the headers line up with the row
        // cells; special rows add a leading location column.
        headerGrid.ColumnDefinitions = specialLocation ? Columns(1, 1, 1, 4) : Columns(1, 1, 4);
        string[] labels = specialLocation
            ? ["Ort / Gebäude", "Schadenart", "Zeitraum", "Fahrzeuge · Stärke · Mindestqualifikation"]
            : ["Schadenart", "Zeitraum", "Fahrzeuge · Stärke · Mindestqualifikation"];
        for (int column = 0; column < labels.Length; column++)
        {
            headerGrid.Add(new Label { Text = labels[column], FontSize = 11, FontAttributes = FontAttributes.Bold }, column, 0);
        }
        return headerGrid;
    }

    private static Grid BuildMatrixRow(PreviewRow rowItem)
    {
        AaoRenderRowDto row = rowItem.Row;
        var grid = new Grid { Padding = new Thickness(8, 6), MinimumHeightRequest = 82, ColumnSpacing = 8 };
        grid.ColumnDefinitions = rowItem.IsSpecial ? Columns(1, 1, 1, 4) : Columns(1, 1, 4);
        if (rowItem.IsSpecial)
        {
            // The location of the section is preferred, and the row's ScopeName is shown when the
            // section has none.
            grid.Add(new Label { Text = rowItem.LocationName ?? row.ScopeName, FontSize = 11, FontAttributes = FontAttributes.Bold });
            grid.Add(new Label { Text = row.DamageTypeCode + " – " + row.DamageTypeName, FontSize = 11 }, 1, 0);
        }
        else
        {
            grid.Add(new Label { Text = row.DamageTypeCode + " – " + row.DamageTypeName, FontSize = 11, FontAttributes = FontAttributes.Bold });
        }
        int timeColumn = rowItem.IsSpecial ? 2 : 1;
        int positionColumn = rowItem.IsSpecial ? 3 : 2;
        grid.Add(new Label { Text = row.TimeProfileName + "\n" + row.TimeProfileSummary, FontSize = 11 }, timeColumn, 0);

        var positions = new HorizontalStackLayout { Spacing = 6, HorizontalOptions = LayoutOptions.Start };
        // Vehicle cards are laid out in ascending Sequence order, whatever order the DTO list has.
        foreach (AaoRenderPositionDto position in row.Positions.OrderBy(value => value.Sequence))
        {
            positions.Add(BuildVehicleCard(position));
        }
        grid.Add(positions, positionColumn, 0);
        return grid;
    }

    private static Border BuildVehicleCard(AaoRenderPositionDto position)
    {
        // The card shows the effective vehicle if there is one, otherwise the planned vehicle.
        AaoRenderVehicleDto? vehicle = position.EffectiveVehicle ?? position.PlannedVehicle;
        string plannedText = FormatVehicle(position.PlannedVehicle);
        string effectiveText = FormatVehicle(position.EffectiveVehicle);
        // When the short labels differ, the replacement note takes the place of the markers; when
        // both vehicles are null, both labels read "Nicht belegt", so the markers are shown.
        string markerText = effectiveText != plannedText ? "Ersatz für " + plannedText : string.Join(" · ", position.Markers);
        // An image is loaded only when the shown vehicle has an id. It uses an authenticated
        // relative path to that vehicle's first picture.
        ImageSource? vehicleImage = vehicle?.VehicleId is Guid vehicleId
            ? HttpCommon.AuthenticatedImage($"fahrzeug/{Uri.EscapeDataString(vehicleId.ToString())}/bilder/1")
            : null;
        Grid vehicleGrid = new()
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(42) },
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) }
        };
        vehicleGrid.Add(new Label { Text = vehicle?.DisplayName ?? "Nicht belegt", FontSize = 11, FontAttributes = FontAttributes.Bold });
        vehicleGrid.Add(new Label { Text = $"{position.Sequence}. {effectiveText}", FontSize = 10 }, 0, 1);
        vehicleGrid.Add(new Label { Text = position.Strength?.DisplayValue ?? "–", FontSize = 10 }, 0, 2);
        vehicleGrid.Add(new Label { Text = position.MinimumQualification?.Summary ?? "–", FontSize = 9 }, 0, 3);
        vehicleGrid.Add(new Label { Text = markerText, FontSize = 9, FontAttributes = FontAttributes.Bold }, 0, 4);
        vehicleGrid.Add(new Image { Source = vehicleImage, WidthRequest = 38, HeightRequest = 38, Aspect = Aspect.AspectFit, HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center }, 1, 0);
        // The image is the child added last; spanning all five rows keeps it beside the whole text
        // stack.
        vehicleGrid.SetRowSpan(vehicleGrid.Children[^1], 5);
        return new Border { Padding = 7, MinimumWidthRequest = 150, BackgroundColor = Color.FromArgb("#F7F9FC"), Stroke = Color.FromArgb("#CBD5E1"), Content = vehicleGrid };
    }

    /// <summary>
    /// Builds proportional columns from the weights; for (1, 1, 4) the last column gets four sixths
    /// of the width.
    /// </summary>
    private static ColumnDefinitionCollection Columns(params double[] widths)
    {
        ColumnDefinitionCollection columns = [];
        foreach (double width in widths)
        {
            columns.Add(new ColumnDefinition { Width = new GridLength(width, GridUnitType.Star) });
        }
        return columns;
    }

    private async Task CreatePdfAsync()
    {
        // Repeats the guard from RefreshAsync because OpenAsync and SaveAsync call this method
        // directly. The exception ends up in RunActionAsync's alert.
        if (mode.SelectedIndex == 2 && !historicalTimestampConfirmed)
        {
            throw new InvalidOperationException("Bitte Datum und Uhrzeit festlegen und mit „Zeitpunkt übernehmen“ bestätigen.");
        }
        // Sends the same mode, timestamp, version and include flags as the preview, plus the paper
        // size and landscape orientation.
        lastPdf = await api.RenderPdfAsync(new(aaoId, ApiMode, Timestamp, versionId, paper.SelectedIndex == 1 ? "A3" : "A4", "Landscape", null, special.IsChecked, overrides.IsChecked));
        // The file name depends only on mode and paper, so a later PDF with the same settings
        // overwrites the earlier file in the cache directory.
        lastFile = Path.Combine(FileSystem.CacheDirectory, $"AAO_{ApiMode}_{paper.SelectedItem}.pdf");
        await File.WriteAllBytesAsync(lastFile, lastPdf);
    }

    private async Task OpenAsync()
    {
        if (lastPdf is null)
        {
            await CreatePdfAsync();
        }
        // lastFile points to the file written by the CreatePdfAsync call that produced lastPdf.
        await Microsoft.Maui.ApplicationModel.Launcher.Default.OpenAsync(new OpenFileRequest{Title="AAO",File=new Microsoft.Maui.Storage.ReadOnlyFile(lastFile!)});
    }

    private async Task SaveAsync()
    {
        if (lastPdf is null)
        {
            await CreatePdfAsync();
        }
        using MemoryStream stream = new(lastPdf!);
        // The save dialog gets the in-memory bytes, not the cached file, and suggests the cache
        // file's name.
        await CommunityToolkit.Maui.Storage.FileSaver.Default.SaveAsync(Path.GetFileName(lastFile!), stream);
    }

    /// <summary>
    /// Every open, save and print action runs through here, so any failure, including the
    /// historical-timestamp guard, is shown in an alert instead of escaping the click handler.
    /// </summary>
    private async Task RunActionAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Druckvorschau", "Die Druckaktion konnte nicht ausgeführt werden.\n\n" + ex.Message, "OK");
        }
    }

    /// <summary>
    /// Builds one line of text: planned vehicle, a replacement note when the effective vehicle
    /// differs, strength, qualification and bracketed markers. Trim removes leading or trailing
    /// spaces and middle dots.
    /// </summary>
    private static string PositionText(AaoRenderPositionDto p)
    {
        string plan = FormatFull(p.PlannedVehicle);
        string effective = FormatFull(p.EffectiveVehicle);
        string replacement = effective != plan ? " → Ersatz: " + effective : string.Empty;
        string markers = p.Markers.Count > 0 ? " [" + string.Join(" · ", p.Markers) + "]" : string.Empty;
        return $"{p.Sequence} {plan}{replacement} · Stärke {p.Strength?.DisplayValue} · Mindestqualifikation {p.MinimumQualification?.Summary}{markers}".Trim(' ', '·');
    }

    /// <summary>
    /// The call sign wins over the display name; only null falls through, so an empty call sign is
    /// returned as is.
    /// </summary>
    internal static string FormatVehicle(AaoRenderVehicleDto? value) => value?.CallSign ?? value?.DisplayName ?? "Nicht belegt";
    /// <summary>
    /// Joins the call sign and the display name after dropping blank values and duplicates, so
    /// identical values appear only once.
    /// </summary>
    internal static string FormatFull(AaoRenderVehicleDto? value) => value is null ? "Nicht belegt" : string.Join(" · ", new[] { value.CallSign, value.DisplayName }.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct());
    /// <summary>
    /// Any value other than the two known modes is shown as "Plan".
    /// </summary>
    private static string German(string value) => value switch { "CurrentEffective" => "Aktuell effektiv", "Historical" => "Historischer Stand", _ => "Plan" };
    /// <summary>
    /// Links one render row to the section it came from, for headings and for choosing the column
    /// layout.
    /// </summary>
    private sealed record PreviewRow(string SectionTitle, string? LocationName, bool IsSpecial, AaoRenderRowDto Row);
}
