/*
 * Provides an overlay that searches building plans through the API client, lists the matches,
 * downloads a chosen plan's PDF into the cache directory and shows one page at a time as a
 * rendered image, with page navigation, zoom and fit modes. It can also send a reference to the
 * current plan page to a participant of type FireBuddy through the messaging service. Selecting a
 * plan opens an IPdfDocumentSession, and every page or zoom change updates the shared page, zoom
 * and fit state before calling RenderCurrentPageAsync. RenderCurrentPageAsync cancels any render
 * still running, stores the new pixel size for later fit calculations and refreshes the toolbar.
 */
using System.Collections.ObjectModel;
using FELIS.Module.Services;
using FireDB.Client.Api;
using FireDB.Shared.DTOs.BuildingPlans;
using FireDB.Shared.DTOs.Messaging;
using FireDB.Shared.Enums;
using FireDB.Shared.Services.Pdf;
using Microsoft.Maui.Controls.Shapes;

namespace FELIS.Module.Popups;

/// <summary>
/// Overlay zum Suchen und Anzeigen von FireDB-Gebaeudeplan-PDFs im FELIS-Fenster.
/// </summary>
public sealed class FelisGebaeudeplaeneOverlayPopup : ContentView
{
    private readonly BuildingPlansApiClient _apiClient;
    private readonly IFelisMessagingService _messagingService;
    private readonly IPdfDocumentService _pdfDocumentService;
    /// <summary>
    /// Called again at each use, so searches and messages carry the number current at that moment
    /// rather than the one from construction.
    /// </summary>
    private readonly Func<string> _einsatznummerProvider;
    /// <summary>
    /// Backs the CollectionView directly; LoadAsync clears and refills it on every search.
    /// </summary>
    private readonly ObservableCollection<BuildingPlanFelisListItem> _plans = new();

    private readonly SearchBar _searchBar;
    private readonly Label _statusLabel;
    private readonly Label _viewerTitleLabel;
    private readonly Label _viewerStatusLabel;
    private readonly CollectionView _list;
    private readonly Image _pdfPageImage;
    /// <summary>
    /// Zoom bounds used by SetZoomAsync and ApplyFitMode, so every stored zoom lies between 25% and
    /// 400%.
    /// </summary>
    private const double MinimumZoom = 0.25;
    private const double MaximumZoom = 4.00;
    /// <summary>
    /// The plus and minus buttons add or subtract this from the current zoom, which after a fit
    /// need not be a multiple of it: 0.57 becomes 0.82.
    /// </summary>
    private const double ZoomStep = 0.25;
    private readonly Entry _pageEntry;
    private readonly Label _pageCountLabel;
    private readonly Label _zoomStateLabel;
    private Button _firstPageButton;
    private Button _previousPageButton;
    private Button _nextPageButton;
    private Button _lastPageButton;
    private Button _zoomOutButton;
    private Button _zoomInButton;
    private Button _fitPageButton;
    private Button _fitWidthButton;

    /// <summary>
    /// Open document for the selected plan; it is disposed before another plan is opened and stays
    /// null until the first successful selection.
    /// </summary>
    private IPdfDocumentSession? _pdfSession;
    /// <summary>
    /// Belongs to the render in progress; a newer render cancels it so a stale page image cannot
    /// overwrite the newer one.
    /// </summary>
    private CancellationTokenSource? _renderCancellation;

    private string? _currentPdfPath;
    private string? _currentTitle;
    private BuildingPlanFelisListItem? _currentPlan;
    private string? _currentBuildingPlanId;
    private string? _currentBuildingPlanVersionId;
    private int _pageCount;
    /// <summary>
    /// One-based page shown in the viewer; set to 0 when an opened document reports no pages.
    /// </summary>
    private int _currentPageNumber = 1;
    private double _currentZoom = 1.0;
    /// <summary>
    /// Page and Width make page moves and fit buttons recompute the zoom, while None (set by manual
    /// zoom) keeps the chosen zoom across page changes.
    /// </summary>
    private PdfFitMode _fitMode = PdfFitMode.Page;
    /// <summary>
    /// Pixel size of the last successful render, divided by the zoom in ApplyFitMode to recover the
    /// page size at zoom 1; zero until the first render.
    /// </summary>
    private int _lastRenderedPixelWidth;
    private int _lastRenderedPixelHeight;
    private bool _isDocumentLoaded;
    /// <summary>
    /// True while a render is pending; UpdateToolbarState disables navigation and zoom controls
    /// while it is set.
    /// </summary>
    private bool _isRendering;

    public FelisGebaeudeplaeneOverlayPopup(
        BuildingPlansApiClient apiClient,
        IFelisMessagingService messagingService,
        IPdfDocumentService pdfDocumentService,
        Func<string> einsatznummerProvider)
    {
        _apiClient = apiClient;
        _messagingService = messagingService;
        _pdfDocumentService = pdfDocumentService;
        _einsatznummerProvider = einsatznummerProvider;

        BackgroundColor = Color.FromArgb("#99000000");
        HorizontalOptions = LayoutOptions.Fill;
        VerticalOptions = LayoutOptions.Fill;

        _searchBar = new SearchBar
        {
            Placeholder = "Gebaeudeplan suchen",
            BackgroundColor = Colors.White,
            TextColor = Colors.Black
        };
        // Pressing search on the keyboard runs the same search as the refresh button, using the
        // search bar text as the query.
        _searchBar.SearchButtonPressed += async (_, _) => await LoadAsync();

        _statusLabel = new Label { Text = "Bereit.", TextColor = Color.FromArgb("#374151"), FontSize = 13 };
        _viewerTitleLabel = new Label { Text = "Kein Plan geoeffnet", TextColor = Color.FromArgb("#111827"), FontSize = 20, FontAttributes = FontAttributes.Bold };
        _viewerStatusLabel = new Label { Text = "Gebaeudeplan aus der Liste auswaehlen.", TextColor = Color.FromArgb("#4B5563"), FontSize = 13 };
        _pageEntry = new Entry
        {
            Text = string.Empty,
            Keyboard = Keyboard.Numeric,
            WidthRequest = 72,
            HeightRequest = 40,
            HorizontalTextAlignment = TextAlignment.Center,
            BackgroundColor = Colors.White,
            TextColor = Color.FromArgb("#111827"),
            FontAttributes = FontAttributes.Bold
        };
        // Both committing with Enter and leaving the field apply the typed page number.
        _pageEntry.Completed += async (_, _) => await ApplyPageEntryAsync();
        _pageEntry.Unfocused += async (_, _) => await ApplyPageEntryAsync();
        _pageCountLabel = new Label
        {
            Text = "-",
            TextColor = Color.FromArgb("#374151"),
            FontSize = 13,
            VerticalOptions = LayoutOptions.Center
        };
        _zoomStateLabel = new Label
        {
            Text = "100%",
            TextColor = Color.FromArgb("#374151"),
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalOptions = LayoutOptions.Center,
            WidthRequest = 62
        };
        _pdfPageImage = new Image
        {
            Aspect = Aspect.AspectFit,
            BackgroundColor = Colors.White
        };

        // Single selection is used only as a click trigger; the handler clears the selection right
        // away.
        _list = new CollectionView
        {
            ItemsSource = _plans,
            SelectionMode = SelectionMode.Single,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always,
            ItemTemplate = CreateTemplate()
        };
        _list.SelectionChanged += List_SelectionChanged;

        // BuildLayout assigns the toolbar button fields through BuildViewerToolbar, so they are
        // set once the constructor finishes.
        Content = BuildLayout();
        // The first search runs when the view is loaded, with an empty query and the current
        // operation number.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Raised by the close button; the overlay does not remove itself, so the host must handle this
    /// event.
    /// </summary>
    public event EventHandler? CloseRequested;

    private View BuildLayout()
    {
        var closeButton = new Button { Text = "Schliessen", BackgroundColor = Color.FromArgb("#374151"), TextColor = Colors.White, FontAttributes = FontAttributes.Bold };
        closeButton.Clicked += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);

        var refreshButton = new Button { Text = "Neu laden", BackgroundColor = Color.FromArgb("#6D28D9"), TextColor = Colors.White, FontAttributes = FontAttributes.Bold };
        refreshButton.Clicked += async (_, _) => await LoadAsync();

        var openButton = new Button { Text = "Extern", BackgroundColor = Color.FromArgb("#374151"), TextColor = Colors.White, FontAttributes = FontAttributes.Bold };
        openButton.Clicked += async (_, _) => await OpenExternalAsync();

        var shareButton = new Button { Text = "An Geraet senden", BackgroundColor = Color.FromArgb("#0F766E"), TextColor = Colors.White, FontAttributes = FontAttributes.Bold };
        // Any exception from sharing, including from the participant lookup or the send call, ends
        // up here as a generic failure message in the viewer status.
        shareButton.Clicked += async (_, _) =>
        {
            try
            {
                await SendCurrentPlanToDeviceAsync();
            }
            catch
            {
                _viewerStatusLabel.Text = "Gebaeudeplan konnte nicht gesendet werden.";
            }
        };

        // The title fills the star column 0 and pushes the four action buttons in columns 1 to 4
        // to the right edge.
        var toolbar = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 10,
            Children =
            {
                new Label { Text = "Gebaeudeplaene", FontSize = 26, FontAttributes = FontAttributes.Bold, TextColor = Colors.Black }
            }
        };
        toolbar.Add(shareButton, 1, 0);
        toolbar.Add(openButton, 2, 0);
        toolbar.Add(refreshButton, 3, 0);
        toolbar.Add(closeButton, 4, 0);

        var listPane = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)
            },
            RowSpacing = 10
        };
        listPane.Add(_searchBar);
        listPane.Add(_statusLabel, 0, 1);
        listPane.Add(_list, 0, 2);

        var viewerHeader = new VerticalStackLayout
        {
            Spacing = 3,
            Children =
            {
                _viewerTitleLabel,
                _viewerStatusLabel
            }
        };

        // The scroll view scrolls both ways because the image is sized to the rendered pixel size,
        // which at high zoom exceeds the frame.
        var pdfFrame = new Border
        {
            Content = new ScrollView
            {
                Orientation = ScrollOrientation.Both,
                Content = _pdfPageImage
            },
            Padding = 0,
            BackgroundColor = Colors.White,
            Stroke = Color.FromArgb("#D1D5DB"),
            StrokeShape = new RoundRectangle { CornerRadius = 10 }
        };

        var viewerToolbar = BuildViewerToolbar();
        var viewerPane = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            },
            RowSpacing = 10,
            Children =
            {
                viewerHeader
            }
        };
        viewerPane.Add(pdfFrame, 0, 1);
        viewerPane.Add(viewerToolbar, 0, 2);

        // Splits the width between the list and the viewer at 36 to 64.
        var workbench = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(0.36, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0.64, GridUnitType.Star))
            },
            ColumnSpacing = 14,
            Children =
            {
                listPane
            }
        };
        workbench.Add(viewerPane, 1, 0);

        var card = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)
            },
            RowSpacing = 10,
            Children =
            {
                toolbar
            }
        };
        card.Add(workbench, 0, 1);

        return new Border
        {
            WidthRequest = 1180,
            HeightRequest = 760,
            Padding = 18,
            BackgroundColor = Colors.White,
            Stroke = Color.FromArgb("#D1D5DB"),
            StrokeShape = new RoundRectangle { CornerRadius = 18 },
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Content = card
        };
    }

    /// <summary>
    /// Creates the navigation and zoom controls and stores them in fields so UpdateToolbarState can
    /// enable, disable and recolor them. The page lambdas read _currentPageNumber and _pageCount at
    /// click time, not when the buttons are built. The star column 7 is an empty spacer that
    /// separates navigation (columns 0 to 6) from zoom controls (columns 8 to 12).
    /// UpdateToolbarState runs here once so that, with no document, all buttons start disabled.
    /// </summary>
    private Border BuildViewerToolbar()
    {
        _firstPageButton = CreateToolbarButton("|<", async () => await MovePageAsync(1), "Erste Seite");
        _previousPageButton = CreateToolbarButton("<", async () => await MovePageAsync(_currentPageNumber - 1), "Vorherige Seite");
        _nextPageButton = CreateToolbarButton(">", async () => await MovePageAsync(_currentPageNumber + 1), "Naechste Seite");
        _lastPageButton = CreateToolbarButton(">|", async () => await MovePageAsync(_pageCount), "Letzte Seite");
        _zoomOutButton = CreateToolbarButton("-", async () => await SetZoomAsync(_currentZoom - ZoomStep), "Zoom verringern");
        _zoomInButton = CreateToolbarButton("+", async () => await SetZoomAsync(_currentZoom + ZoomStep), "Zoom erhoehen");
        _fitPageButton = CreateToolbarButton("Seite", FitToPageAsync, "Ganze Seite einpassen");
        _fitWidthButton = CreateToolbarButton("Breite", FitToWidthAsync, "Breite einpassen");

        var center = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 8,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                _firstPageButton
            }
        };
        center.Add(_previousPageButton, 1, 0);
        center.Add(_pageEntry, 2, 0);
        center.Add(new Label { Text = "von", TextColor = Color.FromArgb("#374151"), FontSize = 13, VerticalOptions = LayoutOptions.Center }, 3, 0);
        center.Add(_pageCountLabel, 4, 0);
        center.Add(_nextPageButton, 5, 0);
        center.Add(_lastPageButton, 6, 0);
        center.Add(_zoomOutButton, 8, 0);
        center.Add(_zoomStateLabel, 9, 0);
        center.Add(_zoomInButton, 10, 0);
        center.Add(_fitPageButton, 11, 0);
        center.Add(_fitWidthButton, 12, 0);

        UpdateToolbarState();

        return new Border
        {
            Padding = new Thickness(10, 8),
            BackgroundColor = Color.FromArgb("#F3F4F6"),
            Stroke = Color.FromArgb("#D1D5DB"),
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Content = center
        };
    }

    /// <summary>
    /// Wraps an async action in a Clicked handler and sets the automation name, which gives the
    /// symbol-only buttons a readable label.
    /// </summary>
    private static Button CreateToolbarButton(string text, Func<Task> action, string automationName)
    {
        var button = new Button
        {
            Text = text,
            BackgroundColor = Color.FromArgb("#374151"),
            TextColor = Colors.White,
            FontAttributes = FontAttributes.Bold,
            HeightRequest = 40,
            MinimumWidthRequest = 48,
            Padding = new Thickness(10, 4)
        };
        AutomationProperties.SetName(button, automationName);
        button.Clicked += async (_, _) => await action();
        return button;
    }

    /// <summary>
    /// Each list card binds title, address and meta text by property name of
    /// BuildingPlanFelisListItem.
    /// </summary>
    private static DataTemplate CreateTemplate()
    {
        return new DataTemplate(() =>
        {
            var title = new Label { FontSize = 18, FontAttributes = FontAttributes.Bold, TextColor = Color.FromArgb("#111827") };
            title.SetBinding(Label.TextProperty, nameof(BuildingPlanFelisListItem.Title));
            var address = new Label { FontSize = 14, TextColor = Color.FromArgb("#4B5563") };
            address.SetBinding(Label.TextProperty, nameof(BuildingPlanFelisListItem.AddressText));
            var meta = new Label { FontSize = 13, TextColor = Color.FromArgb("#6B7280") };
            meta.SetBinding(Label.TextProperty, nameof(BuildingPlanFelisListItem.MetaText));

            return new Border
            {
                Padding = 12,
                Margin = new Thickness(0, 0, 0, 8),
                BackgroundColor = Color.FromArgb("#F9FAFB"),
                Stroke = Color.FromArgb("#E5E7EB"),
                StrokeShape = new RoundRectangle { CornerRadius = 10 },
                Content = new VerticalStackLayout
                {
                    Spacing = 4,
                    Children = { title, address, meta }
                }
            };
        });
    }

    /// <summary>
    /// Searches active plans with the current query and operation number, and if that returns
    /// nothing while an operation number is set, repeats the search without it. The list is cleared
    /// before the request, so on failure it stays empty and only the status text reports the error.
    /// The status uses singular wording for exactly one result.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            _statusLabel.Text = "Lade Gebaeudeplaene...";
            _plans.Clear();
            var einsatznummer = _einsatznummerProvider();

            var result = await _apiClient.SearchAsync(new BuildingPlanSearchRequestDto
            {
                Query = _searchBar.Text,
                Einsatznummer = einsatznummer,
                ActiveOnly = true
            });

            // Fallback: with a blank operation number the first search already had no filter, so a
            // second search would return the same result.
            if (result.Count == 0 && !string.IsNullOrWhiteSpace(einsatznummer))
            {
                result = await _apiClient.SearchAsync(new BuildingPlanSearchRequestDto
                {
                    Query = _searchBar.Text,
                    ActiveOnly = true
                });
            }

            foreach (var plan in result.Select(BuildingPlanFelisListItem.FromDto))
                _plans.Add(plan);

            _statusLabel.Text = _plans.Count == 1 ? "1 Gebaeudeplan gefunden." : $"{_plans.Count} Gebaeudeplaene gefunden.";
        }
        catch
        {
            _statusLabel.Text = "Gebaeudeplaene konnten nicht geladen werden.";
        }
    }

    /// <summary>
    /// Downloads the selected plan to a cache file named after its id, so opening the same plan
    /// again overwrites that file. It resets zoom to 1 and fit mode to Page, replaces the PDF
    /// session and renders the first page. Clearing the selection right away lets the same card be
    /// chosen again; if this raises the event a second time, the empty selection returns at the
    /// null check. The method is async void, so every failure must be caught here and becomes a
    /// status message.
    /// </summary>
    private async void List_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        var selected = e.CurrentSelection.FirstOrDefault() as BuildingPlanFelisListItem;
        _list.SelectedItem = null;
        if (selected is null)
            return;

        try
        {
            await using var stream = await _apiClient.DownloadPdfAsync(selected.BuildingPlanId);
            var path = System.IO.Path.Combine(FileSystem.CacheDirectory, $"felis-gebaeudeplan-{selected.BuildingPlanId}.pdf");
            await using (var file = File.Create(path))
                await stream.CopyToAsync(file);

            _currentPdfPath = path;
            _currentTitle = selected.Title;
            _currentPlan = selected;
            _currentBuildingPlanId = selected.BuildingPlanId;
            _currentBuildingPlanVersionId = selected.CurrentVersionId;
            _currentZoom = 1.0;
            _fitMode = PdfFitMode.Page;
            // Marks the viewer as not loaded while the new file is opened, so toolbar actions do
            // nothing in the meantime.
            _isDocumentLoaded = false;
            UpdateToolbarState();
            UpdateToolbarState();

            _viewerTitleLabel.Text = selected.Title;
            _viewerStatusLabel.Text = "PDF wird vorbereitet...";

            if (_pdfSession is not null)
            {
                await _pdfSession.DisposeAsync();
                _pdfSession = null;
            }

            var session = await _pdfDocumentService.OpenAsync(path);
            _pdfSession = session;
            _pageCount = _pdfSession.Info.PageCount;
            // A document with zero pages stays not loaded and shows page 0, so
            // RenderCurrentPageAsync only blanks the page fields.
            _currentPageNumber = _pageCount > 0 ? 1 : 0;
            _isDocumentLoaded = _pageCount > 0;
            // The fit zoom comes from the size of the last page rendered, which may belong to the
            // previous document; with no earlier render, the first page renders at zoom 1.0.
            ApplyFitMode();
            await RenderCurrentPageAsync();
            _statusLabel.Text = "PDF geoeffnet.";
        }
        catch
        {
            _statusLabel.Text = "PDF konnte nicht geoeffnet werden.";
            _viewerStatusLabel.Text = "PDF konnte nicht geoeffnet werden.";
            _isDocumentLoaded = false;
            UpdateToolbarState();
        }
    }

    /// <summary>
    /// Hands the cached PDF file to the platform launcher, using the plan title or a generic name
    /// as the request title.
    /// </summary>
    private async Task OpenExternalAsync()
    {
        if (string.IsNullOrWhiteSpace(_currentPdfPath))
        {
            _viewerStatusLabel.Text = "Kein Plan geoeffnet.";
            return;
        }

        await Launcher.OpenAsync(new OpenFileRequest(_currentTitle ?? "Gebaeudeplan", new ReadOnlyFile(_currentPdfPath)));
    }

    /// <summary>
    /// Asks the user to pick one registered FireBuddy participant and sends it a building-plan
    /// reference message for the current page. It returns with a status message if no plan is open,
    /// no window page is available for the dialog, no valid page is known, or no FireBuddy
    /// participants exist. Exceptions from the messaging service are not caught here but in the
    /// share button handler.
    /// </summary>
    private async Task SendCurrentPlanToDeviceAsync()
    {
        if (_currentPlan is null)
        {
            _viewerStatusLabel.Text = "Zuerst einen Gebaeudeplan oeffnen.";
            return;
        }

        var page = Window?.Page;
        if (page is null)
        {
            _viewerStatusLabel.Text = "Weitergabe ist aktuell nicht verfuegbar.";
            return;
        }

        if (!_isDocumentLoaded || _pageCount <= 0 || _currentPageNumber < 1)
        {
            _viewerStatusLabel.Text = "Die aktuell geoeffnete PDF-Seite konnte nicht ermittelt werden.";
            return;
        }

        // Keeps the shared page number within 1.._pageCount even if the state is out of range.
        var pageNumber = Math.Clamp(_currentPageNumber, 1, _pageCount);
        var participants = await _messagingService.GetParticipantsAsync(_einsatznummerProvider());
        // Sorted by vehicle id, or by display name when there is none, so the choice list has a
        // stable order.
        var fireBuddies = participants
            .Where(x => x.ParticipantType == PlatformParticipantType.FireBuddy)
            .OrderBy(x => x.FahrzeugKennung ?? x.DisplayName)
            .ToList();
        if (fireBuddies.Count == 0)
        {
            _viewerStatusLabel.Text = "Keine FireBuddy-Geraete registriert.";
            return;
        }

        // Labels have the form "id | name | online/offline". The chosen label is mapped back by
        // index, so identical labels resolve to the first matching participant.
        var labels = fireBuddies.Select(x => $"{x.FahrzeugKennung ?? x.DisplayName} | {x.DisplayName} | {(x.IsOnline ? "online" : "offline")}").ToArray();
        var selected = await page.DisplayActionSheet("FireBuddy-Geraet auswaehlen", "Abbrechen", null, labels);
        // A dismissed dialog returns null, and the cancel button returns its own text; both end
        // without sending.
        if (string.IsNullOrWhiteSpace(selected) || selected == "Abbrechen")
            return;

        var selectedIndex = Array.IndexOf(labels, selected);
        if (selectedIndex < 0)
            return;

        var recipient = fireBuddies[selectedIndex];
        // One id serves as the share id, the client share id and the client message id, so the
        // message and its payload can be matched to each other.
        var shareId = Guid.NewGuid().ToString("N");
        var payload = new PlatformBuildingPlanSharePayloadDto
        {
            ShareId = shareId,
            BuildingPlanId = _currentPlan.BuildingPlanId,
            BuildingPlanVersionId = _currentPlan.CurrentVersionId,
            PageNumber = pageNumber,
            SenderParticipantId = _messagingService.OwnParticipantId,
            RecipientParticipantId = recipient.ParticipantId,
            Einsatznummer = _einsatznummerProvider(),
            SentAtUtc = DateTimeOffset.UtcNow,
            ClientShareId = shareId,
            PlanTitle = _currentPlan.Title,
            AddressSummary = _currentPlan.AddressText
        };

        var request = new PlatformMessageCreateDto
        {
            MessageType = PlatformMessageType.BuildingPlanReference,
            Einsatznummer = _einsatznummerProvider(),
            Subject = "Gebaeudeplan",
            BodyText = $"Gebaeudeplan: {_currentPlan.Title}, Seite {pageNumber}",
            RecipientIds = [recipient.ParticipantId],
            ClientMessageId = shareId,
            CapturedAtUtc = DateTimeOffset.UtcNow,
            PayloadJson = payload
        };
        await _messagingService.SendAsync(request);
        _viewerStatusLabel.Text = $"Gebaeudeplan \"{_currentPlan.Title}\", Seite {pageNumber}, wurde an {recipient.FahrzeugKennung ?? recipient.DisplayName} gesendet.";
    }

        /// <summary>
        /// Clamps the requested page into 1.._pageCount, so "previous" on page 1 or "last" both
        /// stay in range. In a fit mode it recomputes the zoom from the last rendered page before
        /// rendering the new one.
        /// </summary>
        private async Task MovePageAsync(int pageNumber)
    {
        if (!_isDocumentLoaded || _pdfSession is null || _pageCount <= 0)
            return;

        _currentPageNumber = Math.Clamp(pageNumber, 1, _pageCount);
        ApplyFitMode();
        await RenderCurrentPageAsync();
    }

    /// <summary>
    /// A manual zoom turns fit mode off, so later page changes keep this zoom instead of fitting
    /// again. The value is clamped to the zoom bounds, so repeated plus clicks stop at 400%.
    /// </summary>
    private async Task SetZoomAsync(double zoom)
    {
        if (!_isDocumentLoaded || _pdfSession is null)
            return;

        _fitMode = PdfFitMode.None;
        _currentZoom = Math.Clamp(zoom, MinimumZoom, MaximumZoom);
        await RenderCurrentPageAsync();
    }

    /// <summary>
    /// Fits the whole page into the viewer and renders again; the zoom is derived from the last
    /// render's size.
    /// </summary>
    private async Task FitToPageAsync()
    {
        if (!_isDocumentLoaded)
            return;

        _fitMode = PdfFitMode.Page;
        ApplyFitMode();
        await RenderCurrentPageAsync();
    }

    /// <summary>
    /// Fits the page width into the viewer and renders again, using the same calculation with only
    /// the width.
    /// </summary>
    private async Task FitToWidthAsync()
    {
        if (!_isDocumentLoaded)
            return;

        _fitMode = PdfFitMode.Width;
        ApplyFitMode();
        await RenderCurrentPageAsync();
    }

    /// <summary>
    /// Derives a fit zoom from the last render's pixel size. Example: a 1200x1600 render at zoom
    /// 1.5 gives a base size of 800x1066.7; with an image parent 918 wide the view width is 900.
    /// Width mode gives 900/800 = 1.125; Page mode takes the smaller of 1.125 and 610/1066.7 =
    /// 0.57, so 0.57. The result is clamped to 0.25..4. It does nothing when fit mode is None or no
    /// page has been rendered yet.
    /// </summary>
    private void ApplyFitMode()
    {
        if (_fitMode == PdfFitMode.None || _lastRenderedPixelWidth <= 0 || _lastRenderedPixelHeight <= 0)
            return;

        var baseWidth = _lastRenderedPixelWidth / _currentZoom;
        var baseHeight = _lastRenderedPixelHeight / _currentZoom;
        // Falls back to 900 when the image has no VisualElement parent, and is floored at 1 so the
        // division cannot get a zero or negative width.
        var viewWidth = Math.Max(1, (_pdfPageImage.Parent as VisualElement)?.Width - 18 ?? 900);
        var viewHeight = 610.0;
        var target = _fitMode == PdfFitMode.Width
            ? viewWidth / baseWidth
            : Math.Min(viewWidth / baseWidth, viewHeight / baseHeight);
        _currentZoom = Math.Clamp(target, MinimumZoom, MaximumZoom);
    }

    /// <summary>
    /// Applies the typed page number: text that is not an integer restores the current page number,
    /// while any integer goes through MovePageAsync and is clamped, so "99" in a 12-page document
    /// shows page 12.
    /// </summary>
    private async Task ApplyPageEntryAsync()
    {
        if (!_isDocumentLoaded || _pdfSession is null)
            return;

        var previous = _currentPageNumber;
        if (!int.TryParse(_pageEntry.Text, out var pageNumber))
        {
            _pageEntry.Text = previous.ToString();
            return;
        }

        await MovePageAsync(pageNumber);
        _pageEntry.Unfocus();
    }

    /// <summary>
    /// Refreshes page fields, the zoom percentage and control enablement from the shared state.
    /// Without a loaded document with pages, the page fields are blank and every navigation and
    /// zoom control is disabled. While a render runs, all these controls are disabled. The fit
    /// button of the active fit mode gets a highlight color. Button fields are null-checked because
    /// this can run before BuildViewerToolbar has set them.
    /// </summary>
    private void UpdateToolbarState()
    {
        var loaded = _isDocumentLoaded && _pageCount > 0;
        _pageEntry.Text = loaded ? _currentPageNumber.ToString() : string.Empty;
        _pageCountLabel.Text = loaded ? _pageCount.ToString() : "-";
        _zoomStateLabel.Text = $"{Math.Round(_currentZoom * 100)}%";
        _pageEntry.IsEnabled = loaded && !_isRendering;
        SetButtonEnabled(_firstPageButton, loaded && _currentPageNumber > 1 && !_isRendering);
        SetButtonEnabled(_previousPageButton, loaded && _currentPageNumber > 1 && !_isRendering);
        SetButtonEnabled(_nextPageButton, loaded && _currentPageNumber < _pageCount && !_isRendering);
        SetButtonEnabled(_lastPageButton, loaded && _currentPageNumber < _pageCount && !_isRendering);
        // Zoom buttons are disabled at the bounds, so the minus button turns off exactly at 25%
        // and the plus button at 400%.
        SetButtonEnabled(_zoomOutButton, loaded && _currentZoom > MinimumZoom && !_isRendering);
        SetButtonEnabled(_zoomInButton, loaded && _currentZoom < MaximumZoom && !_isRendering);
        SetButtonEnabled(_fitPageButton, loaded && !_isRendering);
        SetButtonEnabled(_fitWidthButton, loaded && !_isRendering);

        if (_fitPageButton is not null)
            _fitPageButton.BackgroundColor = _fitMode == PdfFitMode.Page ? Color.FromArgb("#B45309") : Color.FromArgb("#374151");
        if (_fitWidthButton is not null)
            _fitWidthButton.BackgroundColor = _fitMode == PdfFitMode.Width ? Color.FromArgb("#B45309") : Color.FromArgb("#374151");
    }

    /// <summary>
    /// Disabled buttons are also drawn at 45% opacity to mark them as inactive.
    /// </summary>
    private static void SetButtonEnabled(Button? button, bool enabled)
    {
        if (button is null)
        {
            return;
        }

        button.IsEnabled = enabled;
        button.Opacity = enabled ? 1.0 : 0.45;
    }

    /// <summary>
    /// Renders the current page at the current zoom and shows it as a PNG image sized to its pixel
    /// size. A new call cancels the render still running, and the cancelled call leaves its result
    /// unused and the busy flag untouched. Without a session or pages it only blanks the page
    /// fields. Other render errors are shown in the viewer status, and the previous image stays in
    /// place.
    /// </summary>
    private async Task RenderCurrentPageAsync()
    {
        if (_pdfSession is null || _pageCount <= 0)
        {
            _pageEntry.Text = string.Empty;
            _pageCountLabel.Text = "-";
            _zoomStateLabel.Text = $"{Math.Round(_currentZoom * 100)}%";
            return;
        }

        // Cancel before disposing so a render still running sees the cancellation on its token.
        _renderCancellation?.Cancel();
        _renderCancellation?.Dispose();
        _renderCancellation = new CancellationTokenSource();
        var token = _renderCancellation.Token;
        _isRendering = true;
        _currentPageNumber = Math.Clamp(_currentPageNumber, 1, _pageCount);
        _viewerStatusLabel.Text = "Seite wird gerendert...";
        UpdateToolbarState();

        try
        {
            // The session takes a zero-based page index, hence the minus one on the one-based page
            // number.
            var rendered = await _pdfSession.RenderPageAsync(_currentPageNumber - 1, _currentZoom, token);
            // Checked again after the await because the render may complete even though a newer
            // call cancelled it meanwhile.
            token.ThrowIfCancellationRequested();

            // Stored for ApplyFitMode, which derives later fit zooms from this size.
            _lastRenderedPixelWidth = rendered.PixelWidth;
            _lastRenderedPixelHeight = rendered.PixelHeight;
            _pdfPageImage.WidthRequest = rendered.PixelWidth;
            _pdfPageImage.HeightRequest = rendered.PixelHeight;
            // The factory creates a new stream over the same bytes on each call, so the image can
            // read the source more than once.
            _pdfPageImage.Source = ImageSource.FromStream(() => new MemoryStream(rendered.PngBytes));
            _viewerStatusLabel.Text = $"Aktive Seite fuer Weitergabe: {_currentPageNumber}.";
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            _viewerStatusLabel.Text = "Seite konnte nicht gerendert werden.";
        }
        finally
        {
            // A cancelled render leaves _isRendering and the toolbar alone because the newer call
            // that cancelled it now owns them and will reset them itself.
            if (!token.IsCancellationRequested)
            {
                _isRendering = false;
                UpdateToolbarState();
            }
        }
    }
}
