/*
 * Shows a filterable list of incident media records from FirstGlimpseMediaStore, with a preview,
 * summary counts and GPS details for the selected record. The filter pickers and date checkboxes
 * feed LoadAsync, which queries the store, rebuilds Rows and selects the first row. Setting
 * SelectedRow starts a preview download, and the Open, Export and copy handlers act on that same
 * row. Whenever the code itself sets picker or checkbox values, the shared _isLoadingFilters flag
 * is set, so the change handlers do not start a load for each change. Each record is wrapped in
 * FirstGlimpseMediaRow, which turns DTO fields into display strings and uses "-" for blank values.
 */
using System.Collections.ObjectModel;
using FireDB.Models;
using FireDB.Services;
using FireDB.Shared.DTOs.Media;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Media;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace FireDB.Views;

public partial class View_FirstGlimpse_Media : ContentView
{
    /// <summary>
    /// Marker value with two uses. The vehicle filter sends it for the "Ohne Fahrzeugzuordnung"
    /// option, and SourceFilterValue returns it for rows whose source is blank.
    /// </summary>
    private const string NoVehicleFilterValue = "__none__";

    private readonly MainPage                                                                  _mainPage;
    private readonly FirstGlimpseMediaStore                                                    _store;
    private readonly IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto> _fahrzeugStore;

    /// <summary>
    /// Bound through BindingContext = this. LoadAsync clears and refills it on each load, so rows
    /// are never merged across loads.
    /// </summary>
    public ObservableCollection<FirstGlimpseMediaRow> Rows { get; } = new();

    private FirstGlimpseMediaRow? _selectedRow;
    /// <summary>
    /// Set before the first await in LoadOnceAsync, so a later Loaded event returns at once and
    /// does not reload.
    /// </summary>
    private bool                  _loadedOnce;
    /// <summary>
    /// True while code assigns picker or checkbox values. FilterPicker_Changed and
    /// DateFilter_Changed return early while it is set, so a batch of resets does not start one
    /// load per control.
    /// </summary>
    private bool                 _isLoadingFilters;

    public View_FirstGlimpse_Media(
        MainPage                                                                  mainPage,
        FirstGlimpseMediaStore                                                    store,
        IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto> fahrzeugStore)
    {
        InitializeComponent();

        _mainPage     = mainPage ?? throw new ArgumentNullException(nameof(mainPage));
        _store        = store ?? throw new ArgumentNullException(nameof(store));
        _fahrzeugStore = fahrzeugStore ?? throw new ArgumentNullException(nameof(fahrzeugStore));

        // Points XAML bindings at this view, so Rows and SelectedRow can be bound directly.
        BindingContext = this;
        InitializeStaticFilters();
        DateFromEnabledCheckBox.IsChecked = false;
        DateToEnabledCheckBox.IsChecked = false;

        // Loaded is the only trigger for the first load. LoadOnceAsync guards against running a
        // second time.
        Loaded += async (_, _) => await LoadOnceAsync();
    }

    public FirstGlimpseMediaRow? SelectedRow
    {
        get => _selectedRow;
        set
        {
            // Reference comparison makes assigning the same row again a no-op, so no second
            // preview download starts for it.
            if (ReferenceEquals(_selectedRow, value))
                return;

            _selectedRow = value;
            OnPropertyChanged(nameof(SelectedRow));
            ApplyGpsSelectionHint();
            // Fire-and-forget. LoadPreviewAsync catches its own download errors and reports them
            // in PreviewHintLabel. Rapid selection changes can start overlapping downloads, and
            // only the download for the current selection sets the image.
            _ = LoadPreviewAsync(value);
        }
    }

    /// <summary>
    /// "All" entries carry a null Value, and GetSelectedValue passes that null to the store. The
    /// vehicle picker holds only its "All" entry until LoadVehiclesAsync replaces the list.
    /// </summary>
    private void InitializeStaticFilters()
    {
        _isLoadingFilters = true;

        SourcePicker.ItemsSource = new List<MediaFilterOption>
        {
            MediaFilterOption.All("Alle Quellen"),
            new("First Glimpse", "first-glimpse"),
            new("FireBuddy", "firebuddy-tablet"),
        };
        SourcePicker.SelectedIndex = 0;

        MediaTypePicker.ItemsSource = new List<MediaFilterOption>
        {
            MediaFilterOption.All("Alle Medientypen"),
            new("Foto", "photo"),
            new("Video", "video"),
            new("Audio", "audio"),
        };
        MediaTypePicker.SelectedIndex = 0;

        VehiclePicker.ItemsSource = new List<MediaFilterOption>
        {
            MediaFilterOption.All("Alle Fahrzeuge"),
        };
        VehiclePicker.SelectedIndex = 0;

        _isLoadingFilters = false;
    }

    private void SetBusy(bool isBusy)
    {
        BusyOverlay.IsVisible = isBusy;
    }

    /// <summary>
    /// With no selection the status text is left unchanged. A selected row without valid
    /// coordinates replaces the count message with a GPS warning.
    /// </summary>
    private void ApplyGpsSelectionHint()
    {
        if (SelectedRow is null)
            return;

        StatusLabel.Text = SelectedRow.HasValidCoordinates
            ? $"{Rows.Count} Medien geladen."
            : "Medium ohne GPS-Koordinaten ausgewaehlt.";
    }

    /// <summary>
    /// Vehicle loading runs first, so a later vehicle selection can be built from a filled picker.
    /// A failure there does not block the media load.
    /// </summary>
    private async Task LoadOnceAsync()
    {
        if (_loadedOnce)
            return;

        _loadedOnce = true;
        try
        {
            await LoadVehiclesAsync();
        }
        catch (Exception)
        {
            // The vehicle filter keeps its default entries. The media list still loads below.
        }
        await LoadAsync();
    }

    private async void Load_Clicked(object sender, EventArgs e)
    {
        await LoadAsync();
    }

    /// <summary>
    /// All resets run while the flag is set, so the view loads once with cleared filters rather
    /// than once per control.
    /// </summary>
    private async void ClearFilter_Clicked(object sender, EventArgs e)
    {
        _isLoadingFilters = true;
        EinsatznummerEntry.Text = string.Empty;
        SourcePicker.SelectedIndex = 0;
        MediaTypePicker.SelectedIndex = 0;
        VehiclePicker.SelectedIndex = 0;
        DateFromEnabledCheckBox.IsChecked = false;
        DateToEnabledCheckBox.IsChecked = false;
        _isLoadingFilters = false;
        await LoadAsync();
    }

    private async void Filter_Completed(object sender, EventArgs e)
    {
        await LoadAsync();
    }

    /// <summary>
    /// Reloads the vehicle list as well as the media, so vehicles added elsewhere appear after a
    /// pull-to-refresh.
    /// </summary>
    private async void RefreshMedia_Refreshing(object sender, EventArgs e)
    {
        try
        {
            await LoadVehiclesAsync();
        }
        catch (Exception)
        {
            // The vehicle filter keeps its current entries. The media list still loads below.
        }
        await LoadAsync();
        // Clears the pull-to-refresh spinner. LoadAsync catches its own errors, and errors from
        // LoadVehiclesAsync are caught above.
        RefreshMedia.IsRefreshing = false;
    }

    private async void FilterPicker_Changed(object sender, EventArgs e)
    {
        if (_isLoadingFilters)
            return;

        await LoadAsync();
    }

    private async void DateFilter_Changed(object sender, EventArgs e)
    {
        if (_isLoadingFilters)
            return;

        await LoadAsync();
    }

    /// <summary>
    /// Queries the store with the current filter values and rebuilds the list. Without a session
    /// token it clears the view and skips the query. An unauthorized error also clears the view,
    /// while any other error keeps the current rows and shows an alert.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            SetBusy(true);

            if (string.IsNullOrWhiteSpace(SessionState.Token))
            {
                Rows.Clear();
                SelectedRow = null;
                MediaCollection.SelectedItem = null;
                PreviewImage.Source = null;
                PreviewTypeLabel.Text = string.Empty;
                DiagnosticsLabel.Text = string.Empty;
                StatusLabel.Text = "Bitte zuerst in FireDB anmelden.";
                PreviewHintLabel.Text = "Die Einsatzmedienansicht benoetigt einen gueltigen Login.";
                return;
            }

            StatusLabel.Text = "Lade Medien...";
            PreviewImage.Source = null;
            PreviewTypeLabel.Text = string.Empty;
            PreviewHintLabel.Text = "Bildvorschau fuer Fotos. Video/Audio werden ueber Oeffnen gestartet.";

            // Start of the chosen local day, with that day's local UTC offset. A null picker date
            // falls back to today.
            var capturedFrom = DateFromEnabledCheckBox.IsChecked
                ? new DateTimeOffset((DateFromPicker.Date ?? DateTime.Today).Date, TimeZoneInfo.Local.GetUtcOffset((DateFromPicker.Date ?? DateTime.Today).Date))
                : (DateTimeOffset?)null;

            // End of the chosen local day. For day D the value is D plus one day minus one tick,
            // that is D 23:59:59.9999999, so records captured late on D still match.
            var capturedTo = DateToEnabledCheckBox.IsChecked
                ? new DateTimeOffset((DateToPicker.Date ?? DateTime.Today).Date.AddDays(1).AddTicks(-1), TimeZoneInfo.Local.GetUtcOffset((DateToPicker.Date ?? DateTime.Today).Date))
                : (DateTimeOffset?)null;

            var items = await _store.ListAsync(
                EinsatznummerEntry.Text,
                GetSelectedValue(SourcePicker),
                GetSelectedValue(MediaTypePicker),
                GetSelectedValue(VehiclePicker),
                capturedFrom,
                capturedTo,
                1000,
                0);

            // Clearing and re-adding raises change notifications for each row. SelectedRow is
            // assigned afterwards, so the selection refers to a row that is in the new list.
            Rows.Clear();

            foreach (var item in items)
                Rows.Add(new FirstGlimpseMediaRow(item));

            // Assigning the first row starts its preview. An empty result gives null, which sets
            // the "Kein Medium ausgewaehlt" hint.
            SelectedRow = Rows.FirstOrDefault();
            MediaCollection.SelectedItem = SelectedRow;
            StatusLabel.Text = $"{Rows.Count} Medien geladen.";
            DiagnosticsLabel.Text = BuildDiagnostics(Rows);
            // Runs after StatusLabel is set, so a first row without GPS replaces the count text
            // with the GPS warning.
            ApplyGpsSelectionHint();
        }
        catch (UnauthorizedAccessException ex)
        {
            Rows.Clear();
            SelectedRow = null;
            MediaCollection.SelectedItem = null;
            PreviewImage.Source = null;
            PreviewTypeLabel.Text = string.Empty;
            DiagnosticsLabel.Text = string.Empty;
            StatusLabel.Text = "Login erforderlich.";
            PreviewHintLabel.Text = ex.Message;
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Fehler beim Laden.";
            await _mainPage.DisplayAlert("Einsatzmedien", ex.Message, "OK");
        }
        finally
        {
            // Also runs on the early return when there is no token, so the busy overlay is always
            // hidden.
            SetBusy(false);
        }
    }

    /// <summary>
    /// Rebuilds the vehicle options and keeps the current choice where possible. Exceptions from
    /// the store propagate to the callers, which catch them. The order is: "All", then vehicles
    /// with an ID sorted by Kennung, Typ and Klarname, then the "without vehicle" option.
    /// </summary>
    private async Task LoadVehiclesAsync()
    {
        // Read before the await, so the choice is restored even though the list is replaced. A
        // null value (the "All" entry) matches the new "All" option, because null == null.
        var currentVehicle = GetSelectedValue(VehiclePicker);
        var vehicles = await _fahrzeugStore.GetAllAsync();
        var vehicleOptions = (vehicles ?? Enumerable.Empty<FahrzeugReadDto>())
            .Where(vehicle => !string.IsNullOrWhiteSpace(vehicle.fahrzeug_id))
            .OrderBy(vehicle => vehicle.fahrzeug_kennung)
            .ThenBy(vehicle => vehicle.fahrzeug_typ)
            .ThenBy(vehicle => vehicle.fahrzeug_klarname)
            .Select(vehicle => new MediaFilterOption(BuildVehicleFilterLabel(vehicle), vehicle.fahrzeug_id))
            .ToList();

        var items = new List<MediaFilterOption>
        {
            MediaFilterOption.All("Alle Fahrzeuge"),
        };
        items.AddRange(vehicleOptions);
        items.Add(new MediaFilterOption("Ohne Fahrzeugzuordnung", NoVehicleFilterValue));

        _isLoadingFilters = true;
        VehiclePicker.ItemsSource = items;
        // FindIndex returns -1 when the chosen vehicle is no longer listed, and Math.Max turns
        // that into 0, the "All" entry.
        VehiclePicker.SelectedIndex = Math.Max(0, items.FindIndex(option => option.Value == currentVehicle));
        _isLoadingFilters = false;
    }

    /// <summary>
    /// Trims the three name fields, drops blank ones and drops repeats ignoring case, then joins
    /// what is left with " - ". For example, Kennung "LF 10", Typ " lf 10 " and a blank Klarname
    /// give "LF 10". The ID fallback is used only when all three fields are blank.
    /// </summary>
    private static string BuildVehicleFilterLabel(FahrzeugReadDto vehicle)
    {
        var parts = new[]
            {
                vehicle.fahrzeug_kennung,
                vehicle.fahrzeug_typ,
                vehicle.fahrzeug_klarname,
            }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        return parts.Count > 0
            ? string.Join(" - ", parts)
            : vehicle.fahrzeug_id ?? "(ohne ID)";
    }

    /// <summary>
    /// Builds counts that summarize the listed rows. They need not add up to the row total. Media
    /// types other than photo, video and audio are not counted under any type. A row whose
    /// SourceApp and ClientId name different known sources is counted under both.
    /// </summary>
    private static string BuildDiagnostics(IEnumerable<FirstGlimpseMediaRow> rows)
    {
        var list = rows.ToList();
        if (list.Count == 0)
            return "Keine Treffer fuer die aktuellen Filter.";

        var photos = list.Count(row => string.Equals(row.Item.MediaType.ToString(), "photo", StringComparison.OrdinalIgnoreCase));
        var videos = list.Count(row => string.Equals(row.Item.MediaType.ToString(), "video", StringComparison.OrdinalIgnoreCase));
        var audio = list.Count(row => string.Equals(row.Item.MediaType.ToString(), "audio", StringComparison.OrdinalIgnoreCase));
        var firebuddy = list.Count(row => row.IsFireBuddySource);
        var firstGlimpse = list.Count(row => row.IsFirstGlimpseSource);
        var noDriver = list.Count(row => string.IsNullOrWhiteSpace(row.Item.FahrzeugfuehrerName));
        var noGps = list.Count(row => !row.HasValidCoordinates);

        return $"Foto {photos} | Video {videos} | Audio {audio} | FireBuddy {firebuddy} | First Glimpse {firstGlimpse} | ohne Fuehrer {noDriver} | ohne GPS {noGps}";
    }

    /// <summary>
    /// Returns null both for an "All" entry and when nothing is selected.
    /// </summary>
    private static string? GetSelectedValue(Picker picker)
        => picker.SelectedItem is MediaFilterOption option
            ? option.Value
            : null;

    /// <summary>
    /// Downloads the selected file to a temporary path, then hands it to the platform launcher. The
    /// launcher gets the row's display filename and content type, so blank values arrive as "-".
    /// </summary>
    private async void Open_Clicked(object sender, EventArgs e)
    {
        if (SelectedRow is null)
        {
            await _mainPage.DisplayAlert("Einsatzmedien", "Bitte zuerst ein Medium auswaehlen.", "OK");
            return;
        }

        try
        {
            if (string.IsNullOrWhiteSpace(SessionState.Token))
            {
                await _mainPage.DisplayAlert("Login erforderlich", "Bitte zuerst in FireDB anmelden.", "OK");
                return;
            }

            StatusLabel.Text = "Lade Datei...";

            var tempPath = await _store.DownloadToTempAsync(SelectedRow.Item);

            await Launcher.Default.OpenAsync(new OpenFileRequest(
                SelectedRow.OriginalFilename,
                new ReadOnlyFile(tempPath, SelectedRow.ContentType)));

            StatusLabel.Text = "Datei geoeffnet.";
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Datei konnte nicht geoeffnet werden.";
            await _mainPage.DisplayAlert("Einsatzmedien", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Unlike Open, this handler makes no token check of its own. It shows the path that the store
    /// returns.
    /// </summary>
    private async void Export_Clicked(object sender, EventArgs e)
    {
        if (SelectedRow is null)
        {
            await _mainPage.DisplayAlert("Einsatzmedien", "Bitte zuerst ein Medium auswaehlen.", "OK");
            return;
        }

        try
        {
            StatusLabel.Text = "Exportiere Datei...";

            var exportedPath = await _store.ExportToDocumentsAsync(SelectedRow.Item);

            StatusLabel.Text = "Datei exportiert.";
            await _mainPage.DisplayAlert(
                "Einsatzmedien",
                "Datei wurde gespeichert:\n" + exportedPath,
                "OK");
        }
        catch (Exception ex)
        {
            StatusLabel.Text = "Export fehlgeschlagen.";
            await _mainPage.DisplayAlert("Einsatzmedien", ex.Message, "OK");
        }
    }

    /// <summary>
    /// The copied text is "lat, lon" in invariant format with a dot as the decimal separator, as
    /// built by CoordinatesDisplay.
    /// </summary>
    private async void CopyCoordinates_Clicked(object sender, EventArgs e)
    {
        if (SelectedRow is null || !SelectedRow.HasValidCoordinates)
        {
            await _mainPage.DisplayAlert("Einsatzmedien", "Fuer dieses Medium sind keine gueltigen Koordinaten vorhanden.", "OK");
            return;
        }

        await Clipboard.Default.SetTextAsync(SelectedRow.CoordinatesDisplay);
        StatusLabel.Text = "Koordinaten kopiert.";
    }

    /// <summary>
    /// Clears the old preview first. Only rows for which IsPreviewImage is true are downloaded.
    /// Other media types show their one-letter icon instead.
    /// </summary>
    private async Task LoadPreviewAsync(FirstGlimpseMediaRow? row)
    {
        PreviewImage.Source = null;
        PreviewTypeLabel.Text = string.Empty;

        if (row is null)
        {
            PreviewHintLabel.Text = "Kein Medium ausgewaehlt.";
            return;
        }

        if (!row.IsPreviewImage)
        {
            PreviewTypeLabel.Text = row.MediaTypeIcon;
            PreviewHintLabel.Text = "Fuer diesen Medientyp ist keine Vorschau vorgesehen. Bitte Oeffnen verwenden.";
            return;
        }

        try
        {
            if (string.IsNullOrWhiteSpace(SessionState.Token))
            {
                PreviewHintLabel.Text = "Bitte zuerst in FireDB anmelden.";
                return;
            }

            PreviewHintLabel.Text = "Vorschau wird geladen...";

            var tempPath = await _store.DownloadToTempAsync(row.Item);
            // Selection may have changed during the download. A stale download returns here, so it
            // cannot replace the image for a newer selection.
            if (!ReferenceEquals(row, _selectedRow))
                return;
            PreviewImage.Source = ImageSource.FromFile(tempPath);

            PreviewHintLabel.Text = "Vorschau geladen.";
        }
        catch (Exception ex)
        {
            // Errors from a download for a row that is no longer selected are dropped without a
            // message.
            if (ReferenceEquals(row, _selectedRow))
                PreviewHintLabel.Text = "Vorschau konnte nicht geladen werden: " + ex.Message;
        }
    }

    /// <summary>
    /// Picker entry type. ToString returns Label, so a Picker without a display binding shows the
    /// label text. A null Value means "no filter".
    /// </summary>
    private sealed record MediaFilterOption(string Label, string? Value)
    {
        public static MediaFilterOption All(string label) => new(label, null);

        public override string ToString() => Label;
    }

    /// <summary>
    /// Read-only wrapper around one media DTO. All display properties are computed on each read
    /// from Item and raise no change notifications.
    /// </summary>
    public sealed class FirstGlimpseMediaRow
    {
        public FirstGlimpseMediaRow(FirstGlimpseMediaReadDto item)
        {
            Item = item;
        }

        public FirstGlimpseMediaReadDto Item { get; }

        public string MediaId => Item.MediaId;
        public string ClientMediaId => Item.ClientMediaId;

        public string Einsatznummer => EmptyAsDash(Item.Einsatznummer);
        public string MediaType => EmptyAsDash(Item.MediaType.ToString());

        /// <summary>
        /// Compares the lower-cased enum text. Unknown types show their own text, or "-" if it is
        /// blank.
        /// </summary>
        public string MediaTypeDisplay => Item.MediaType.ToString().ToLowerInvariant() switch
        {
            "photo" => "Foto",
            "video" => "Video",
            "audio" => "Audio",
            _       => EmptyAsDash(Item.MediaType.ToString()),
        };

        public string MediaTypeIcon => Item.MediaType.ToString().ToLowerInvariant() switch
        {
            "photo" => "F",
            "video" => "V",
            "audio" => "A",
            _       => "M",
        };

        /// <summary>
        /// Falls back to the type name plus the shortened device ID, for example "Foto" followed by
        /// the first 18 characters of the device ID.
        /// </summary>
        public string Title =>
            string.IsNullOrWhiteSpace(Item.OriginalFilename)
                ? $"{MediaTypeDisplay} {ShortDeviceId}"
                : Item.OriginalFilename;

        public string DetailSubtitle =>
            $"{Einsatznummer} | {SourceDisplay} | {UploadedAtDisplay}";

        public string EinsatzAndSource =>
            $"{Einsatznummer} | {SourceDisplay} | {ShortDeviceId}";

        /// <summary>
        /// The driver is shown only when a vehicle ID is present, and is "-" if the name is blank.
        /// </summary>
        public string VehicleLine
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Item.FahrzeugId))
                    return $"{VehicleFilterLabel} | Fuehrer: {EmptyAsDash(Item.FahrzeugfuehrerName)}";

                return "Ohne Fahrzeugzuordnung";
            }
        }

        /// <summary>
        /// Joins Kennung and name with a space. It uses different fields and a different separator
        /// than BuildVehicleFilterLabel, so it need not match the picker text.
        /// </summary>
        public string VehicleFilterLabel
        {
            get
            {
                var parts = new[]
                    {
                        Item.FahrzeugKennung,
                        Item.FahrzeugName,
                    }
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .ToList();

                return parts.Count > 0
                    ? string.Join(" ", parts)
                    : EmptyAsDash(Item.FahrzeugId);
            }
        }

        public string ContentType => EmptyAsDash(Item.ContentType);
        public string OriginalFilename => EmptyAsDash(Item.OriginalFilename);
        public string StoredFilename => EmptyAsDash(Item.StoredFilename);
        public string SizeDisplay => FormatBytes(Item.SizeBytes);
        public string Sha256 => EmptyAsDash(Item.Sha256);

        public string CapturedAtDisplay => FormatUtc(Item.CapturedAtUtc);
        public string UploadedAtDisplay => FormatUtc(Item.UploadedAtUtc);

        public string DeviceId => EmptyAsDash(Item.DeviceId);

        /// <summary>
        /// IDs of up to 18 characters are shown whole. A 24-character ID becomes its first 18
        /// characters plus "...", 21 characters in all.
        /// </summary>
        public string ShortDeviceId =>
            string.IsNullOrWhiteSpace(Item.DeviceId)
                ? "-"
                : Item.DeviceId.Length <= 18
                    ? Item.DeviceId
                    : Item.DeviceId[..18] + "...";

        public string CreatedBy => EmptyAsDash(Item.CreatedBy);
        /// <summary>
        /// The marker case catches the value that SourceFilterValue returns for a blank source. The
        /// marker text is already lower case, so it survives ToLowerInvariant.
        /// </summary>
        public string SourceDisplay => SourceFilterValue.ToLowerInvariant() switch
        {
            "firebuddy-tablet" => "FireBuddy",
            "first-glimpse" => "First Glimpse",
            "felis" => "FELIS",
            NoVehicleFilterValue => "Ohne Quellenangabe",
            _ => SourceFilterValue,
        };
        public string SourceFilterValue
        {
            get
            {
                // The ?? operator falls back only on null, so an empty or blank SourceApp hides
                // ClientId and produces the marker value.
                var source = (Item.SourceApp ?? Item.ClientId ?? string.Empty).Trim();
                return string.IsNullOrWhiteSpace(source) ? NoVehicleFilterValue : source;
            }
        }

        /// <summary>
        /// Checks both fields independently, unlike SourceFilterValue, which prefers SourceApp.
        /// </summary>
        public bool IsFireBuddySource =>
            string.Equals(Item.SourceApp, "firebuddy-tablet", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Item.ClientId, "firebuddy-tablet", StringComparison.OrdinalIgnoreCase);

        public bool IsFirstGlimpseSource =>
            string.Equals(Item.SourceApp, "first-glimpse", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Item.ClientId, "first-glimpse", StringComparison.OrdinalIgnoreCase);

        public string ClientId => EmptyAsDash(Item.ClientId);

        public string FahrzeugId => EmptyAsDash(Item.FahrzeugId);
        public string FahrzeugKennung => EmptyAsDash(Item.FahrzeugKennung);
        public string FahrzeugName => EmptyAsDash(Item.FahrzeugName);
        public string FahrzeugfuehrerMitgliedId => EmptyAsDash(Item.FahrzeugfuehrerMitgliedId);
        public string FahrzeugfuehrerName => EmptyAsDash(Item.FahrzeugfuehrerName);

        public string SyncState => EmptyAsDash(Item.SyncState);
        public string DownloadUrl => EmptyAsDash(Item.DownloadUrl);
        /// <summary>
        /// A record counts as previewable if its type is photo or its content type is JPEG or PNG,
        /// so a non-photo record with a PNG content type is also downloaded for preview.
        /// </summary>
        public bool IsPreviewImage =>
            string.Equals(Item.MediaType.ToString(), "photo", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Item.ContentType, "image/jpeg", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Item.ContentType, "image/png", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A null coordinate fails the relational pattern, so missing values count as invalid, and
        /// NaN fails as well. An exact 0, 0 position counts as valid.
        /// </summary>
        public bool HasValidCoordinates =>
            Item.Latitude is >= -90 and <= 90 &&
            Item.Longitude is >= -180 and <= 180;

        public string GpsStatus
        {
            get
            {
                if (!HasValidCoordinates)
                    return "Keine Standortdaten vorhanden";

                // A null accuracy makes the comparison false, so the position is reported without
                // the low-accuracy note.
                return Item.AccuracyMeters > 100
                    ? "Position vorhanden - geringe Genauigkeit"
                    : "Position vorhanden";
            }
        }

        /// <summary>
        /// Shows up to seven decimals without trailing zeros. For example, 48.1234567891 becomes
        /// "48.1234568".
        /// </summary>
        public string LatitudeDisplay =>
            HasValidCoordinates ? Item.Latitude!.Value.ToString("0.#######", System.Globalization.CultureInfo.InvariantCulture) : "-";

        public string LongitudeDisplay =>
            HasValidCoordinates ? Item.Longitude!.Value.ToString("0.#######", System.Globalization.CultureInfo.InvariantCulture) : "-";

        /// <summary>
        /// Uses the current culture, so the decimal separator can differ from the coordinate text.
        /// For example, 12.345 gives "+/- 12.35 m" with a dot separator.
        /// </summary>
        public string AccuracyDisplay =>
            Item.AccuracyMeters is null ? "-" : $"+/- {Item.AccuracyMeters.Value:0.##} m";

        public string LocationTimestampDisplay =>
            Item.LocationTimestampUtc is null ? "-" : FormatUtc(Item.LocationTimestampUtc.Value);

        public string CoordinatesDisplay =>
            HasValidCoordinates ? $"{LatitudeDisplay}, {LongitudeDisplay}" : string.Empty;

        /// <summary>
        /// Converts to UTC first, so the offset stored in the value does not affect the text.
        /// </summary>
        private static string FormatUtc(DateTimeOffset value) => $"{value.UtcDateTime:yyyy-MM-dd HH:mm:ss} UTC";

        /// <summary>
        /// Uses binary units. For example, 1536 gives "1.5 KB" and 1048576 gives "1.0 MB". Values
        /// under 1024, including negative ones, are printed as raw bytes.
        /// </summary>
        private static string FormatBytes(long sizeBytes)
        {
            if (sizeBytes >= 1024 * 1024)
                return $"{sizeBytes / 1024d / 1024d:0.0} MB";

            if (sizeBytes >= 1024)
                return $"{sizeBytes / 1024d:0.0} KB";

            return $"{sizeBytes} B";
        }

        /// <summary>
        /// Also turns whitespace-only values into "-", so bindings never show an empty field.
        /// </summary>
        private static string EmptyAsDash(string? value)
            => string.IsNullOrWhiteSpace(value) ? "-" : value;
    }
}
