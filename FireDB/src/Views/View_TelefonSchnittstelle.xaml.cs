/*
 * Builds a three-column telephony management screen entirely in code. The header holds action
 * buttons, an active-device picker and a status line; below it sit an area list, the lists of
 * configured devices, discovery results and adapters, and a detail editor for the chosen device.
 * LoadAsync pulls devices and discovery results from TelefonSchnittstelleStore into observable
 * collections bound to the lists and keeps the active picker in step. Save, activate, add and
 * adopt write through the store, reload, then pick the device again by device_id and redraw the
 * details. Detail fields write straight into the shown DTO, so edits stay in memory until
 * Speichern saves them.
 */
using System.Collections.ObjectModel;
using FELIS.Module.Popups;
using FireDB.Helpers;
using FireDB.Models.Telefonie;
using FireDB.Services.Telefonie;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace FireDB.Views;

public partial class View_TelefonSchnittstelle : ContentView
{
    /// <summary>
    /// Used only to show the confirmation dialogs for adopting a discovery result and deleting a
    /// device.
    /// </summary>
    private readonly MainPage _mainPage;
    private readonly TelefonSchnittstelleStore _store;
    private readonly TelefonService _telefonService;
    /// <summary>
    /// Labels of the left area list, shown in this order; a row is highlighted when its text equals
    /// _selectedArea exactly, so the initial value of _selectedArea must match one of these
    /// strings.
    /// </summary>
    private readonly string[] _areas =
    [
        "Alle Geraete",
        "Aktive Geraete",
        "IP-Telefone",
        "Telefonanlagen",
        "Windows/TAPI",
        "Discovery",
        "Adapter"
    ];
    /// <summary>
    /// Bound to the device list; its order also defines the active picker's items, so a picker
    /// index is used directly as an index into this collection.
    /// </summary>
    private readonly ObservableCollection<TelefonDeviceDto> _devices = [];
    /// <summary>
    /// Bound to the discovery list; its contents are replaced by LoadAsync and by
    /// RunDiscoveryAsync.
    /// </summary>
    private readonly ObservableCollection<TelefonDiscoveryResultDto> _discoveryResults = [];
    /// <summary>
    /// Filled once in the constructor and never reloaded; its order defines the items of the
    /// adapter picker in the detail form, so picker indexes map straight onto it.
    /// </summary>
    private readonly ObservableCollection<TelefonAdapterInfoDto> _adapters = [];
    /// <summary>
    /// Resource keys resolved through TryGetStyle; when a key is missing from the application
    /// resources the control gets a null Style and keeps its default look.
    /// </summary>
    private const string StyleWorkAreaBorder = "QuavivelWorkAreaBorder";
    private const string StyleFieldEntry = "QuavivelFieldEntry";
    private const string StyleFieldEditor = "QuavivelFieldEditor";
    private const string StyleFieldPicker = "QuavivelFieldPicker";
    private const string StyleActionPrimary = "QuavivelActionButtonPrimary";
    private const string StyleActionSuccess = "QuavivelActionButtonSuccess";
    private const string StyleInlineButton = "QuavivelInlineButton";
    private const string StyleTreeChildItem = "QuavivelTreeChildItem";
    private const string StyleTreeChildLabel = "QuavivelTreeChildLabel";
    private static readonly Color MutedText = Color.FromArgb("#6B7280");
    private static readonly Color PrimaryText = Color.FromArgb("#111827");
    /// <summary>
    /// One shared converter instance serves all the array bindings in the adapter item template.
    /// </summary>
    private static readonly TelefonStringArrayJoinConverter StringArrayJoinConverter = new();
    /// <summary>
    /// Changed only by tapping an area row; used for the highlight and the status text.
    /// </summary>
    private string _selectedArea = "Alle Geraete";
    /// <summary>
    /// Device whose details are shown; after each reload it is looked up again by device_id,
    /// because the collection's contents have been replaced.
    /// </summary>
    private TelefonDeviceDto _selectedDevice;
    private VerticalStackLayout _bereicheHost;
    private CollectionView _deviceList;
    private CollectionView _discoveryList;
    /// <summary>
    /// Holds at most one child at a time: RenderDetails clears it and adds either a placeholder
    /// label or a scrollable form.
    /// </summary>
    private Grid _detailHost;
    private Label _statusLabel;
    private Picker _activeDevicePicker;
    private Label _activeDeviceLabel;
    private Entry _scanRangeEntry;
    /// <summary>
    /// Recreated on every RenderDetails call; TestDialAsync reads whichever instance is current.
    /// </summary>
    private Entry _testNumberEntry;
    /// <summary>
    /// True while UpdateActiveDeviceControls refills the picker, so the SelectedIndexChanged events
    /// that raises are ignored; without it, each reload would activate a device, which reloads
    /// again.
    /// </summary>
    private bool _isUpdatingActivePicker;

    /// <summary>
    /// Resolves the store and service through ServiceHelper and hands them to the main constructor.
    /// </summary>
    public View_TelefonSchnittstelle(MainPage mainPage)
        : this(mainPage, ServiceHelper.GetRequiredService<TelefonSchnittstelleStore>(), ServiceHelper.GetRequiredService<TelefonService>())
    {
    }

    public View_TelefonSchnittstelle(MainPage mainPage, TelefonSchnittstelleStore store, TelefonService telefonService)
    {
        // Must run before BuildShell, which adds row and column definitions and children to
        // RootGrid, the root grid that InitializeComponent sets up from the markup.
        InitializeComponent();
        _mainPage = mainPage ?? throw new ArgumentNullException(nameof(mainPage));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _telefonService = telefonService ?? throw new ArgumentNullException(nameof(telefonService));
        // Adapters are loaded before BuildShell so the adapter list, the detail picker and the
        // status count all see them.
        foreach (TelefonAdapterInfoDto adapter in _telefonService.GetAdapterInfos())
            _adapters.Add(adapter);
        BuildShell();
        // Loading waits for the Loaded event; each time the view raises Loaded, the lists are
        // fetched again.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Lays out a grid of two rows and three columns: the header spans all columns in row 0, and
    /// row 1 holds the area panel (300 wide), the center lists (430 wide) and the detail card
    /// taking the remaining width. _detailHost is created before RenderDetails(null) so the
    /// placeholder can be shown at once.
    /// </summary>
    private void BuildShell()
    {
        RootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });  // Headerbereich
        RootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });  // Mehrstufiger Menuebereich | Ergebnislistenbereich | Detailbereich
        RootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        RootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(430) });
        RootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        RootGrid.RowSpacing = 8;
        RootGrid.ColumnSpacing = 8;
        RootGrid.Padding = 0;
        RootGrid.BackgroundColor = Colors.Transparent;

        var header = BuildHeader(); // Headerbereich
        Grid.SetRow(header, 0);
        Grid.SetColumnSpan(header, 3);
        RootGrid.Children.Add(header);

        var bereichePanel = BuildBereichePanel(); // Mehrstufiger Menuebereich
        Grid.SetRow(bereichePanel, 1);
        RootGrid.Children.Add(bereichePanel);

        var centerPanel = BuildCenterPanel(); // Ergebnislistenbereich
        Grid.SetRow(centerPanel, 1);
        Grid.SetColumn(centerPanel, 1);
        RootGrid.Children.Add(centerPanel);

        _detailHost = new Grid();
        var detailCard = Card(_detailHost, 12);   // Detailbereich
        Grid.SetRow(detailCard, 1);
        Grid.SetColumn(detailCard, 2);
        RootGrid.Children.Add(detailCard);
        RenderDetails(null);
    }

    /// <summary>
    /// Builds a two-column, three-row header: title and buttons in row 0, active-device label and
    /// picker in row 1, status text in row 2. It creates _statusLabel and _activeDevicePicker, so
    /// SetStatus and UpdateActiveDeviceControls do nothing until this has run.
    /// </summary>
    private View BuildHeader()
    {
        var title = new Label
        {
            Text = "Telefon-Schnittstelle",
            FontAttributes = FontAttributes.Bold,
            FontSize = 14,
            TextColor = PrimaryText,
            VerticalTextAlignment = TextAlignment.Center
        };
        var subtitle = new Label
        {
            Text = "CTI-Schicht fuer Hardware-Telefone, Telefonanlagen und FELIS-Waehlbefehle",
            FontSize = 12,
            TextColor = MutedText
        };
        _statusLabel = new Label
        {
            Text = "Bereit.",
            FontAttributes = FontAttributes.Bold,
            FontSize = 14,
            TextColor = Color.FromArgb("#374151"),
            VerticalTextAlignment = TextAlignment.Center
        };
        _activeDevicePicker = new Picker
        {
            Title = "Aktives Telefon auswaehlen",
            Style = TryGetStyle(StyleFieldPicker),
            WidthRequest = 360,
            HeightRequest = 38
        };
        // Also raised when code sets SelectedIndex or clears Items; ActiveDevicePickerChangedAsync
        // filters those cases out through _isUpdatingActivePicker.
        _activeDevicePicker.SelectedIndexChanged += async (_, _) => await ActiveDevicePickerChangedAsync();
        _activeDeviceLabel = new Label
        {
            Text = "Kein aktives Telefon gewaehlt.",
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            TextColor = Color.FromArgb("#92400E"),
            VerticalTextAlignment = TextAlignment.Center
        };
        // Each button disables only itself while its task runs, so this scan button and the one in
        // the discovery header can still be pressed independently.
        var refreshButton = CreateActionButton("Aktualisieren", StyleActionPrimary, LoadAsync);
        var scanButton = CreateActionButton("Geraetesuche", StyleActionSuccess, RunDiscoveryAsync);
        var addButton = CreateActionButton("Geraet anlegen", StyleInlineButton, AddDeviceAsync);
        var actions = new HorizontalStackLayout { Spacing = 8 };
        actions.Children.Add(refreshButton);
        actions.Children.Add(scanButton);
        actions.Children.Add(addButton);
        var activeControls = new HorizontalStackLayout { Spacing = 8, HorizontalOptions = LayoutOptions.End };
        activeControls.Children.Add(_activeDeviceLabel);
        activeControls.Children.Add(_activeDevicePicker);
        var headerGrid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star }, new ColumnDefinition { Width = GridLength.Auto } },
            RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Auto } },
            RowSpacing = 2,
            ColumnSpacing = 12
        };
        headerGrid.Children.Add(new VerticalStackLayout { Spacing = 2, Children = { title, subtitle } });
        Grid.SetColumn(actions, 1);
        headerGrid.Children.Add(actions);
        Grid.SetRow(activeControls, 1);
        Grid.SetColumnSpan(activeControls, 2);
        headerGrid.Children.Add(activeControls);
        Grid.SetRow(_statusLabel, 2);
        Grid.SetColumnSpan(_statusLabel, 2);
        headerGrid.Children.Add(_statusLabel);
        return Card(headerGrid, 12);
    }

    /// <summary>
    /// Wraps the area rows in an always-scrollable card; the rows are built once here and rebuilt
    /// on every area tap.
    /// </summary>
    private View BuildBereichePanel()
    {
        _bereicheHost = new VerticalStackLayout { Spacing = 5, Padding = new Thickness(0, 0, 6, 0) };
        RenderAreas();
        return Card(new ScrollView { Content = _bereicheHost, VerticalScrollBarVisibility = ScrollBarVisibility.Always });
    }

    /// <summary>
    /// Stacks six rows: devices header, device list (takes spare height), discovery header with
    /// scan field, discovery list (190 high), adapter header and adapter list (170 high).
    /// _scanRangeEntry is created first because BuildDiscoveryHeader places it into its grid.
    /// </summary>
    private View BuildCenterPanel()
    {
        _scanRangeEntry = new Entry { Placeholder = "Scanbereich, z. B. 192.168.178.0/24", Style = TryGetStyle(StyleFieldEntry), HeightRequest = 38 };
        _deviceList = BuildDeviceList();
        _discoveryList = BuildDiscoveryList();
        var adapterList = BuildAdapterList();

        var layout = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = new GridLength(190) },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = new GridLength(170) }
            },
            RowSpacing = 8
        };
        // Added without AssignGridRow, so it stays in the default row 0.
        layout.Children.Add(BuildSectionHeader("Konfigurierte Ziele", "Telefon oder PBX auswaehlen"));
        layout.Children.Add(_deviceList.AssignGridRow(1));
        layout.Children.Add(BuildDiscoveryHeader().AssignGridRow(2));
        layout.Children.Add(_discoveryList.AssignGridRow(3));
        layout.Children.Add(BuildSectionHeader("Adapter", "Erweiterbare Protokollschicht").AssignGridRow(4));
        layout.Children.Add(adapterList.AssignGridRow(5));
        return Card(layout);
    }

    /// <summary>
    /// Single-selection list of configured devices; every selection change redraws the detail pane
    /// for the chosen device.
    /// </summary>
    private CollectionView BuildDeviceList()
    {
        var list = new CollectionView
        {
            ItemsSource = _devices,
            SelectionMode = SelectionMode.Single,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always,
            ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical) { ItemSpacing = 6 },
            ItemTemplate = new DataTemplate(() =>
            {
                var name = new Label { FontAttributes = FontAttributes.Bold, FontSize = 13, TextColor = PrimaryText, LineBreakMode = LineBreakMode.TailTruncation };
                name.SetBinding(Label.TextProperty, nameof(TelefonDeviceDto.display_name));
                var detail = new Label { FontSize = 11, TextColor = MutedText, LineBreakMode = LineBreakMode.TailTruncation };
                detail.SetBinding(Label.TextProperty, nameof(TelefonDeviceDto.display_detail));
                var active = new Label { FontSize = 11, TextColor = Color.FromArgb("#047857"), HorizontalTextAlignment = TextAlignment.End };
                active.SetBinding(Label.TextProperty, nameof(TelefonDeviceDto.active_marker));
                var itemGrid = new Grid
                {
                    ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star }, new ColumnDefinition { Width = new GridLength(120) } },
                    Children = { new VerticalStackLayout { Spacing = 2, Children = { name, detail } } }
                };
                itemGrid.Children.Add(active.AssignGridColumn(1));
                return ListCard(itemGrid);
            })
        };
        // Also raised when code assigns SelectedItem after a reload, so _selectedDevice and the
        // details are set here as well as in the calling method.
        list.SelectionChanged += (_, e) =>
        {
            // An empty selection gives null, which makes RenderDetails show the placeholder.
            _selectedDevice = e.CurrentSelection?.FirstOrDefault() as TelefonDeviceDto;
            RenderDetails(_selectedDevice);
        };
        return list;
    }

    /// <summary>
    /// Works as an action list: choosing a discovery result offers to adopt it, after which the
    /// selection is cleared again.
    /// </summary>
    private CollectionView BuildDiscoveryList()
    {
        var list = new CollectionView
        {
            ItemsSource = _discoveryResults,
            SelectionMode = SelectionMode.Single,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always,
            ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical) { ItemSpacing = 6 },
            ItemTemplate = new DataTemplate(() =>
            {
                var name = new Label { FontAttributes = FontAttributes.Bold, FontSize = 12, TextColor = PrimaryText, LineBreakMode = LineBreakMode.TailTruncation };
                name.SetBinding(Label.TextProperty, nameof(TelefonDiscoveryResultDto.display_name));
                var detail = new Label { FontSize = 11, TextColor = MutedText, LineBreakMode = LineBreakMode.TailTruncation };
                detail.SetBinding(Label.TextProperty, nameof(TelefonDiscoveryResultDto.display_detail));
                var item = new VerticalStackLayout { Spacing = 2, Children = { name, detail } };
                return ListCard(item);
            })
        };
        list.SelectionChanged += async (_, e) =>
        {
            // Skips empty selections, including the one raised when SelectedItem is reset below.
            if (e.CurrentSelection?.FirstOrDefault() is not TelefonDiscoveryResultDto result)
                return;
            await AdoptDiscoveryResultAsync(result);
            // Clearing the selection lets the same result be chosen again later; the resulting
            // empty selection event is ignored by the guard above.
            list.SelectedItem = null;
        };
        return list;
    }

    /// <summary>
    /// Read-only list (SelectionMode.None); the array properties protokolle, capabilities and
    /// hersteller go through the join converter, with the converter parameter as the line's prefix.
    /// </summary>
    private CollectionView BuildAdapterList()
    {
        var list = new CollectionView
        {
            ItemsSource = _adapters,
            SelectionMode = SelectionMode.None,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always,
            ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical) { ItemSpacing = 6 },
            ItemTemplate = new DataTemplate(() =>
            {
                var name = new Label { FontAttributes = FontAttributes.Bold, FontSize = 12, TextColor = PrimaryText };
                name.SetBinding(Label.TextProperty, nameof(TelefonAdapterInfoDto.name));
                var category = new Label { FontSize = 10, TextColor = Color.FromArgb("#92400E"), HorizontalTextAlignment = TextAlignment.End };
                category.SetBinding(Label.TextProperty, nameof(TelefonAdapterInfoDto.kategorie));
                var status = new Label { FontSize = 10, TextColor = Color.FromArgb("#92400E"), HorizontalTextAlignment = TextAlignment.End };
                status.SetBinding(Label.TextProperty, nameof(TelefonAdapterInfoDto.status));
                var description = new Label { FontSize = 11, TextColor = MutedText, LineBreakMode = LineBreakMode.TailTruncation };
                description.SetBinding(Label.TextProperty, nameof(TelefonAdapterInfoDto.beschreibung));
                var issues = new Label { FontSize = 10, TextColor = PrimaryText, LineBreakMode = LineBreakMode.TailTruncation };
                // Despite the variable name, this label shows the adapter's protocols prefixed
                // with "Protokolle: ".
                issues.SetBinding(Label.TextProperty, new Binding(nameof(TelefonAdapterInfoDto.protokolle), converter: StringArrayJoinConverter, converterParameter: "Protokolle: "));
                var capabilities = new Label { FontSize = 10, TextColor = MutedText, LineBreakMode = LineBreakMode.TailTruncation };
                capabilities.SetBinding(Label.TextProperty, new Binding(nameof(TelefonAdapterInfoDto.capabilities), converter: StringArrayJoinConverter, converterParameter: "Kann: "));
                var models = new Label { FontSize = 10, TextColor = MutedText, LineBreakMode = LineBreakMode.TailTruncation };
                models.SetBinding(Label.TextProperty, new Binding(nameof(TelefonAdapterInfoDto.hersteller), converter: StringArrayJoinConverter, converterParameter: "Hersteller: "));
                var itemGrid = new Grid
                {
                    ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star }, new ColumnDefinition { Width = new GridLength(95) } },
                    Children =
                    {
                        new VerticalStackLayout
                        {
                            Spacing = 2,
                            Children = { name, description, issues, capabilities, models }
                        }
                    }
                };
                itemGrid.Children.Add(new VerticalStackLayout { Spacing = 2, Children = { category, status } }.AssignGridColumn(1));
                return ListCard(itemGrid);
            })
        };
        return list;
    }

    /// <summary>
    /// Places the scan range field next to a "Scan starten" button that runs RunDiscoveryAsync;
    /// _scanRangeEntry must already exist when this runs.
    /// </summary>
    private View BuildDiscoveryHeader()
    {
        var scan = CreateActionButton("Scan starten", StyleInlineButton, RunDiscoveryAsync);
        var searchGrid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star }, new ColumnDefinition { Width = GridLength.Auto } },
            ColumnSpacing = 8
        };
        searchGrid.Children.Add(_scanRangeEntry);
        searchGrid.Children.Add(scan.AssignGridColumn(1));
        var header = new VerticalStackLayout { Spacing = 5 };
        header.Children.Add(BuildSectionHeader("Discovery", "SSDP, mDNS, HTTP-Fingerprint, SIP/PBX-Portscan"));
        header.Children.Add(searchGrid);
        return header;
    }

    private View BuildSectionHeader(string title, string subtitle)
    {
        var layout = new VerticalStackLayout { Spacing = 1 };
        layout.Children.Add(new Label { Text = title, FontSize = 16, FontAttributes = FontAttributes.Bold, TextColor = PrimaryText });
        layout.Children.Add(new Label { Text = subtitle, FontSize = 11, TextColor = MutedText });
        return layout;
    }

    /// <summary>
    /// Rebuilds every row so the highlight follows _selectedArea; returns early when called before
    /// the panel exists.
    /// </summary>
    private void RenderAreas()
    {
        if (_bereicheHost is null)
            return;
        _bereicheHost.Children.Clear();
        foreach (var area in _areas)
            _bereicheHost.Children.Add(CreateAreaRow(area));
    }

    /// <summary>
    /// Each row captures its own area string in the tap handler. A tap sets _selectedArea, writes
    /// the area to the status line, then rebuilds all rows so only the newly chosen one gets the
    /// highlight background.
    /// </summary>
    private View CreateAreaRow(string area)
    {
        var label = new Label
        {
            Text = area,
            Style = TryGetStyle(StyleTreeChildLabel),
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Start,
            HorizontalTextAlignment = TextAlignment.Start,
            VerticalOptions = LayoutOptions.Center
        };
        var item = new Border
        {
            Style = TryGetStyle(StyleTreeChildItem),
            BackgroundColor = area == _selectedArea ? Color.FromArgb("#FFF3D6") : Colors.White,
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            Padding = new Thickness(10, 7),
            Content = label
        };
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) =>
        {
            _selectedArea = area;
            ApplyAreaFilter();
            RenderAreas();
        };
        item.GestureRecognizers.Add(tap);
        return item;
    }

    /// <summary>
    /// Fetches devices and then discovery results, awaiting each before clearing its collection, so
    /// the lists show their previous contents until new data arrives. The active picker is then
    /// refreshed. For example, 3 devices, 2 hints and 4 adapters give "3 Ziele, 2
    /// Discovery-Hinweise, 4 Adapter registriert."
    /// </summary>
    private async Task LoadAsync()
    {
        var devices = await _store.GetDevicesAsync();
        _devices.Clear();
        foreach (var device in devices)
            _devices.Add(device);
        var discoveryResults = await _store.GetDiscoveryResultsAsync();
        _discoveryResults.Clear();
        foreach (var result in discoveryResults)
            _discoveryResults.Add(result);
        UpdateActiveDeviceControls();
        SetStatus($"{_devices.Count} Ziele, {_discoveryResults.Count} Discovery-Hinweise, {_adapters.Count} Adapter registriert.");
    }

    /// <summary>
    /// Refills the picker with one label per device in _devices order and selects the first device
    /// flagged ist_aktiv. For devices [A inactive, B active, C active], index 1 is chosen and the
    /// label reads "Aktiv: B". With no active device, index -1 leaves the picker empty and the
    /// label color switches to the other of its two values.
    /// </summary>
    private void UpdateActiveDeviceControls()
    {
        if (_activeDevicePicker is null || _activeDeviceLabel is null)
            return;

        _isUpdatingActivePicker = true;
        try
        {
            _activeDevicePicker.Items.Clear();
            foreach (var device in _devices)
                _activeDevicePicker.Items.Add(device.active_picker_label);

            // FindIndex returns the first match, so when several devices are flagged active only
            // the first one is shown.
            var activeIndex = _devices.ToList().FindIndex(x => x.ist_aktiv);
            _activeDevicePicker.SelectedIndex = activeIndex;
            var active = activeIndex >= 0 ? _devices[activeIndex] : null;
            _activeDeviceLabel.Text = active is null ? "Kein aktives Telefon gewaehlt." : "Aktiv: " + active.display_name;
            _activeDeviceLabel.TextColor = active is null ? Color.FromArgb("#92400E") : Color.FromArgb("#047857");
        }
        finally
        {
            // Runs in finally so the guard is cleared even if filling the picker throws, otherwise
            // every later user choice would be ignored.
            _isUpdatingActivePicker = false;
        }
    }

    /// <summary>
    /// Reacts only to user choices: programmatic updates and indexes outside _devices, such as -1
    /// after the items are cleared, are ignored.
    /// </summary>
    private async Task ActiveDevicePickerChangedAsync()
    {
        if (_isUpdatingActivePicker || _activeDevicePicker is null)
            return;
        var index = _activeDevicePicker.SelectedIndex;
        if (index < 0 || index >= _devices.Count)
            return;
        var selected = _devices[index];
        await ActivateDeviceAsync(selected);
    }

    /// <summary>
    /// Marks the device active in the store, reloads (which also moves the picker), then selects
    /// the reloaded copy by device_id. If the id is no longer present, the details show the
    /// placeholder and the status falls back to the name of the passed DTO.
    /// </summary>
    private async Task ActivateDeviceAsync(TelefonDeviceDto selected)
    {
        await _store.SetActiveDeviceAsync(selected.device_id);
        await LoadAsync();
        _selectedDevice = _devices.FirstOrDefault(x => x.device_id == selected.device_id);
        if (_deviceList is not null)
            _deviceList.SelectedItem = _selectedDevice;
        RenderDetails(_selectedDevice);
        SetStatus("Aktives Telefon: " + (_selectedDevice?.display_name ?? selected.display_name));
    }

    /// <summary>
    /// Passes the scan range text, or an empty string when the field does not exist yet, to the
    /// store; the returned results replace the discovery list.
    /// </summary>
    private async Task RunDiscoveryAsync()
    {
        SetStatus("Geraetesuche laeuft...");
        var results = await _store.RunDiscoveryAsync(_scanRangeEntry?.Text ?? string.Empty);
        _discoveryResults.Clear();
        foreach (var result in results)
            _discoveryResults.Add(result);
        SetStatus($"Geraetesuche abgeschlossen: {_discoveryResults.Count} Vorschlaege gefunden.");
    }

    /// <summary>
    /// Saves a new placeholder device and keeps the DTO returned by the store, whose device_id is
    /// used to find the new entry after the reload.
    /// </summary>
    private async Task AddDeviceAsync()
    {
        var device = new TelefonDeviceDto { name = "Neues Telefonie-Ziel", status = "Neu" };
        device = await _store.SaveDeviceAsync(device);
        await LoadAsync();
        _selectedDevice = _devices.FirstOrDefault(x => x.device_id == device.device_id);
        if (_deviceList is not null)
            _deviceList.SelectedItem = _selectedDevice;
        RenderDetails(_selectedDevice);
    }

    /// <summary>
    /// Asks for confirmation first; cancelling changes nothing. Otherwise the store creates a
    /// device from the result, and the new device is selected after the reload.
    /// </summary>
    private async Task AdoptDiscoveryResultAsync(TelefonDiscoveryResultDto result)
    {
        if (!await _mainPage.DisplayAlert("Discovery uebernehmen", "'" + result.display_name + "' als Telefonie-Ziel anlegen?", "Uebernehmen", "Abbrechen"))
            return;
        var device = await _store.CreateDeviceFromDiscoveryAsync(result);
        await LoadAsync();
        _selectedDevice = _devices.FirstOrDefault(x => x.device_id == device.device_id);
        if (_deviceList is not null)
            _deviceList.SelectedItem = _selectedDevice;
        RenderDetails(_selectedDevice);
    }

    /// <summary>
    /// Reports the chosen area in the status line.
    /// </summary>
    private void ApplyAreaFilter()
    {
        SetStatus("Bereich: " + _selectedArea);
    }

    /// <summary>
    /// Rebuilds the whole detail form for one device. Every field, picker and checkbox handler
    /// writes straight into this DTO instance, so changes exist only in memory until
    /// SaveDeviceAsync sends the DTO to the store. Passing null shows the placeholder prompt
    /// instead.
    /// </summary>
    private void RenderDetails(TelefonDeviceDto device)
    {
        if (_detailHost is null)
            return;
        _detailHost.Children.Clear();
        if (device is null)
        {
            _detailHost.Children.Add(new Label
            {
                Text = "Telefonie-Ziel auswaehlen oder Discovery-Ergebnis uebernehmen.",
                TextColor = MutedText,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            });
            return;
        }

        // Field shows null values as empty text, and any edit stores an empty string rather than
        // null.
        var nameEntry = Field("Name", device.name, v => device.name = v);
        var standortEntry = Field("Standort", device.standort, v => device.standort = v);
        var hardwareEntry = Field("Hersteller", device.hersteller, v => device.hersteller = v);
        var modelEntry = Field("Modell", device.modell, v => device.modell = v);
        var ipEntry = Field("IP-Adresse", device.ip_adresse, v => device.ip_adresse = v);
        var hostEntry = Field("Hostname", device.hostname, v => device.hostname = v);
        var macEntry = Field("MAC-Adresse", device.mac_adresse, v => device.mac_adresse = v);
        var nebenstelleEntry = Field("Nebenstelle", device.nebenstelle, v => device.nebenstelle = v);
        var userEntry = Field("Benutzername", device.benutzername, v => device.benutzername = v);
        var secretEntry = Field("Secret-Referenz", device.secret_ref, v => device.secret_ref = v);
        // Items read "key - name" in _adapters order, so the picker's SelectedIndex is also an
        // index into _adapters.
        var adapterPicker = new Picker { Title = "Adapter", Style = TryGetStyle(StyleFieldPicker) };
        foreach (var adapter in _adapters)
            adapterPicker.Items.Add(adapter.adapter_key + " - " + adapter.name);
        // Adapters are matched to device.adapter_key by key, ignoring case. If no key matches, or
        // the key is null, FindIndex gives -1 and the picker stays empty until an adapter is
        // chosen; adapter_key and protokoll are written only when the user changes the picker.
        var adapterIndex = _adapters.ToList().FindIndex(x => string.Equals(x.adapter_key, device.adapter_key, StringComparison.OrdinalIgnoreCase));
        adapterPicker.SelectedIndex = adapterIndex;
        adapterPicker.SelectedIndexChanged += (_, _) =>
        {
            if (adapterPicker.SelectedIndex >= 0 && adapterPicker.SelectedIndex < _adapters.Count)
            {
                var adapter = _adapters[adapterPicker.SelectedIndex];
                device.adapter_key = adapter.adapter_key;
                // The adapter's protocol list is stored as one comma-separated string, e.g.
                // ["SIP", "HTTP"] becomes "SIP, HTTP".
                device.protokoll = string.Join(", ", adapter.protokolle);
            }
        };
        // Toggling only changes the in-memory flag; it reaches the store when Speichern is
        // pressed.
        var activeCheck = new CheckBox { IsChecked = device.ist_aktiv };
        activeCheck.CheckedChanged += (_, e) => device.ist_aktiv = e.Value;
        var defaultCheck = new CheckBox { IsChecked = device.ist_standard };
        defaultCheck.CheckedChanged += (_, e) => device.ist_standard = e.Value;
        var notesEditor = new Editor { Text = device.notizen, Style = TryGetStyle(StyleFieldEditor), AutoSize = EditorAutoSizeOption.TextChanges, MinimumHeightRequest = 90 };
        notesEditor.TextChanged += (_, e) => device.notizen = e.NewTextValue;
        // A new test-number field is created on each render, so a typed number is gone whenever
        // the details are redrawn.
        _testNumberEntry = new Entry { Placeholder = "Testnummer", Style = TryGetStyle(StyleFieldEntry), HeightRequest = 38 };

        // Each button captures this device instance; because every render creates new buttons,
        // they always act on the device currently shown.
        var saveButton = CreateActionButton("Speichern", StyleActionSuccess, () => SaveDeviceAsync(device));
        var activateButton = CreateActionButton("Als aktiv nutzen", StyleActionPrimary, () => ActivateDeviceAsync(device));
        var checkButton = CreateActionButton("Verbindung testen", StyleInlineButton, () => CheckDeviceAsync(device));
        var dialButton = CreateActionButton("Testanruf", StyleInlineButton, () => TestDialAsync(device));
        var deleteButton = CreateActionButton("Loeschen", StyleInlineButton, () => DeleteDeviceAsync(device));

        var layout = new VerticalStackLayout { Spacing = 10 };
        layout.Children.Add(new Label { Text = device.display_name, FontSize = 24, FontAttributes = FontAttributes.Bold, TextColor = PrimaryText });
        layout.Children.Add(new Label { Text = device.display_detail, FontSize = 13, TextColor = MutedText });
        layout.Children.Add(BuildDetailSection("Stammdaten", [nameEntry, standortEntry, hardwareEntry, modelEntry]));
        layout.Children.Add(BuildDetailSection("Netzwerk", [ipEntry, hostEntry, macEntry]));
        layout.Children.Add(BuildDetailSection("Protokoll und Adapter", [adapterPicker, nebenstelleEntry, userEntry, secretEntry]));
        layout.Children.Add(BuildDetailSection("Status", [new HorizontalStackLayout
        {
            Spacing = 8,
            Children =
            {
                activeCheck,
                new Label { Text = "Aktiv", VerticalTextAlignment = TextAlignment.Center, TextColor = PrimaryText },
                defaultCheck,
                new Label { Text = "Standardziel", VerticalTextAlignment = TextAlignment.Center, TextColor = PrimaryText }
            }
        }, notesEditor]));
        layout.Children.Add(BuildDetailSection("Test", [_testNumberEntry]));
        layout.Children.Add(new HorizontalStackLayout { Spacing = 8, Children = { saveButton, activateButton, checkButton, dialButton, deleteButton } });
        _detailHost.Children.Add(new ScrollView { Content = layout, VerticalScrollBarVisibility = ScrollBarVisibility.Always });
    }

    /// <summary>
    /// Returns a caption label stacked over an entry; the entry's text changes are passed to the
    /// setter callback as they are typed.
    /// </summary>
    private View Field(string label, string value, Action<string> changed)
    {
        var entry = new Entry { Text = value ?? string.Empty, Placeholder = label, Style = TryGetStyle(StyleFieldEntry), HeightRequest = 38 };
        entry.TextChanged += (_, e) => changed(e.NewTextValue ?? string.Empty);
        var layout = new VerticalStackLayout { Spacing = 2 };
        layout.Children.Add(new Label { Text = label, FontSize = 11, FontAttributes = FontAttributes.Bold, TextColor = MutedText });
        layout.Children.Add(entry);
        return layout;
    }

    /// <summary>
    /// Sends the edited DTO to the store, reloads, and selects the entry with the same device_id
    /// again; the status text depends on the DTO's ist_aktiv flag.
    /// </summary>
    private async Task SaveDeviceAsync(TelefonDeviceDto device)
    {
        await _store.SaveDeviceAsync(device);
        await LoadAsync();
        _selectedDevice = _devices.FirstOrDefault(x => x.device_id == device.device_id);
        if (_deviceList is not null)
            _deviceList.SelectedItem = _selectedDevice;
        RenderDetails(_selectedDevice);
        SetStatus(device.ist_aktiv ? "'" + device.display_name + "' gespeichert und als aktiv markiert." : "'" + device.display_name + "' gespeichert.");
    }

    /// <summary>
    /// Copies the check result's status into the DTO and saves the whole DTO, including any field
    /// edits not yet saved. The list is reloaded, but the detail pane is not redrawn.
    /// </summary>
    private async Task CheckDeviceAsync(TelefonDeviceDto device)
    {
        var result = await _telefonService.CheckConnectionAsync(device);
        device.status = result.status;
        await _store.SaveDeviceAsync(device);
        await LoadAsync();
        SetStatus(result.message);
    }

    /// <summary>
    /// Sends the test number with the device id and a fixed context text to TelefonService. The
    /// status shows the result message, followed by " Nummer: " and the normalized number only when
    /// that value is not blank, e.g. message M and number N give "M Nummer: N".
    /// </summary>
    private async Task TestDialAsync(TelefonDeviceDto device)
    {
        var number = _testNumberEntry?.Text ?? string.Empty;
        var result = await _telefonService.DialAsync(device, new TelefonDialRequestDto { telefonnummer = number, device_id = device.device_id, kontext = "View_TelefonSchnittstelle Test" });
        SetStatus(result.message + (string.IsNullOrWhiteSpace(result.normalized_number) ? string.Empty : " Nummer: " + result.normalized_number));
    }

    /// <summary>
    /// Asks for confirmation first; cancelling changes nothing. The selection is cleared before the
    /// reload so nothing points at the deleted device, and the placeholder is shown afterwards.
    /// </summary>
    private async Task DeleteDeviceAsync(TelefonDeviceDto device)
    {
        if (!await _mainPage.DisplayAlert("Telefonie-Ziel loeschen", "'" + device.display_name + "' wirklich loeschen?", "Loeschen", "Abbrechen"))
            return;
        await _store.DeleteDeviceAsync(device.device_id);
        _selectedDevice = null;
        await LoadAsync();
        RenderDetails(null);
    }

    /// <summary>
    /// Puts a bold title above the given rows in order; params lets callers pass the rows as a
    /// collection expression.
    /// </summary>
    private static View BuildDetailSection(string title, params View[] rows)
    {
        var layout = new VerticalStackLayout { Spacing = 6 };
        layout.Children.Add(new Label { Text = title, FontSize = 16, FontAttributes = FontAttributes.Bold, TextColor = PrimaryText });
        foreach (var row in rows)
            layout.Children.Add(row);
        return layout;
    }

    /// <summary>
    /// Wraps content in the shared work-area border style; the padding defaults to 10, and the
    /// header and detail card pass 12.
    /// </summary>
    private static Border Card(View content, double padding = 10)
    {
        return new Border
        {
            Style = TryGetStyle(StyleWorkAreaBorder),
            Padding = padding,
            Content = content
        };
    }

    private static Border ListCard(View content)
    {
        return new Border
        {
            BackgroundColor = Colors.White,
            Stroke = Color.FromArgb("#E5E7EB"),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            Padding = new Thickness(10, 7),
            Content = content
        };
    }

    /// <summary>
    /// Disables the button while its task runs, so repeated clicks during a store or service call
    /// are ignored. The IsEnabled check drops clicks that still arrive during that time, and
    /// finally re-enables the button even when the task throws.
    /// </summary>
    private static Button CreateActionButton(string text, string styleKey, Func<Task> clickedAsync)
    {
        var button = new Button { Text = text, Style = TryGetStyle(styleKey) };
        button.Clicked += async (_, _) =>
        {
            if (!button.IsEnabled)
                return;
            try
            {
                button.IsEnabled = false;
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
    /// Ignores calls made before the header has created the status label.
    /// </summary>
    private void SetStatus(string text)
    {
        if (_statusLabel is not null)
            _statusLabel.Text = text;
    }

    /// <summary>
    /// Looks only in the application-level resources. It returns null when there is no current
    /// application, the key is missing, or the resource is not a Style.
    /// </summary>
    private static Style TryGetStyle(string key)
    {
        if (Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue(key, out var value) == true && value is Style style)
            return style;
        return null;
    }
}

/// <summary>
/// Shows a string list as one line behind the label the converter parameter gives ("Protokolle: a, b").
/// </summary>
internal sealed class TelefonStringArrayJoinConverter : IValueConverter
{
    /// <summary>
    /// Prefixes the parameter text, then joins the non-blank strings with ", ". For example,
    /// ["SIP", "", "RTP"] with "Protokolle: " gives "Protokolle: SIP, RTP". A single string is not
    /// an IEnumerable&lt;string&gt;, so it goes through ToString, and null gives just the prefix.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => (parameter as string ?? string.Empty) + (value is IEnumerable<string> items ? string.Join(", ", items.Where(x => !string.IsNullOrWhiteSpace(x))) : value?.ToString() ?? string.Empty);

    /// <summary>
    /// The bindings are one-way, so converting back is not supported and throws.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
