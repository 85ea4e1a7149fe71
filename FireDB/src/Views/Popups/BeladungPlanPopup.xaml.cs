/*
 * Shows the load plan of one vehicle in a popup, with a compartment filter, per-item actions
 * (edit, move to or from the pool vehicle, delete), creation of new items and a picture of the
 * vehicle. The constructor wires up the UI and starts ReloadAsync. ReloadAsync loads the items
 * into _allItems, rebuilds the compartment picker, then ApplyFilter copies the matching items into
 * the bound _items collection. _selectedGeraetefach is the state shared by the picker, the filter
 * and the create dialog. Each successful change action ends in ReloadAsync, and the popup size
 * follows the host page's SizeChanged event until it closes.
 */
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using FireDB.Services;
using FireDB.Models;
using System.Collections.ObjectModel;
using System.Net.Http.Json;
using System.Text.Json;

namespace FireDB.Views.Popups;

public partial class BeladungPlanPopup : Popup<bool>
{
    /// <summary>
    /// Sizing knobs for ApplySizeNow: the popup takes these fractions of the host size minus
    /// padding, but never less than the minimum width and height.
    /// </summary>
    public double PopupWidthFactor { get; set; } = 0.80;
    public double PopupHeightFactor { get; set; } = 0.80;
    public double MinPopupWidth { get; set; } = 320;
    public double MinPopupHeight { get; set; } = 420;
    public double SafePadding { get; set; } = 24;

    private readonly MainPage _mainPage;
    private readonly Page _hostPage;
    private readonly IDataStoreStringId<BeladungItemReadDto, BeladungItemCreateDto, BeladungItemUpdateDto> _store;
    private readonly BeladungStore _beladung;
    private readonly FahrzeugReadDto _fahrzeug;
    private readonly string _poolId;

    /// <summary>
    /// _items is the filtered subset bound to the list view, while _allItems holds every loaded
    /// item of the vehicle, sorted by name.
    /// </summary>
    private readonly ObservableCollection<BeladungItemReadDto> _items = new();
    private readonly List<BeladungItemReadDto> _allItems = new();

    /// <summary>
    /// Null means no filter ("Alle"); otherwise it holds the picker's own spelling of the chosen
    /// compartment.
    /// </summary>
    private string? _selectedGeraetefach;
    /// <summary>
    /// Blocks a second item action from starting while an action sheet or edit popup from the first
    /// is still open.
    /// </summary>
    private bool _isBusy;

    public BeladungPlanPopup(
        MainPage mainPage,
        Page hostPage,
        IDataStoreStringId<BeladungItemReadDto, BeladungItemCreateDto, BeladungItemUpdateDto> store,
        FahrzeugReadDto fahrzeug,
        string poolId)
    {
        InitializeComponent();

        _mainPage = mainPage ?? throw new ArgumentNullException(nameof(mainPage));
        _hostPage = hostPage ?? throw new ArgumentNullException(nameof(hostPage));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _fahrzeug = fahrzeug ?? throw new ArgumentNullException(nameof(fahrzeug));
        _poolId = poolId ?? throw new ArgumentNullException(nameof(poolId));

        // The vehicle-specific calls (GetByFahrzeugAsync, MoveAsync, MoveToPoolAsync) exist only
        // on BeladungStore, so the generic store must also be that type; _store and _beladung
        // refer to the same object.
        _beladung = store as BeladungStore
            ?? throw new InvalidOperationException("BeladungPlanPopup braucht BeladungStore als Implementierung von IDataStoreStringId.");

        CvItems.ItemsSource = _items;

        LblTitle.Text = $"Beladeplan: {_fahrzeug.fahrzeug_typ}";
        // Runs before any items are loaded, so the picker already offers "Alle" plus the
        // compartments from the vehicle's JSON.
        InitOrRefreshGeraetefachPicker();

        // Size can only be applied once the popup is open; the picture is loaded after that.
        Opened += async (_, __) =>
        {
            ApplySizeNow();
            await LoadFahrzeugBildAsync();
        };

        if (_hostPage is not null)
            _hostPage.SizeChanged += Host_SizeChanged;

        // Removing the handler on close stops the host page from resizing a closed popup and from
        // keeping it referenced through the delegate.
        Closed += (_, __) =>
        {
            if (_hostPage is not null)
                _hostPage.SizeChanged -= Host_SizeChanged;
        };

        // The task is discarded, so the constructor returns before items arrive and any exception
        // thrown inside it is not surfaced here.
        _ = ReloadAsync();
    }

    private void Host_SizeChanged(object? sender, EventArgs e)
    {
        ApplySizeNow();
    }

    /// <summary>
    /// Falls back step by step: page size, then the window size, then the main display in pixels
    /// divided by density (e.g. 1080 px at density 2.625 gives about 411 units).
    /// </summary>
    private (double w, double h) GetHostSize()
    {
        double w = _hostPage.Width;
        double h = _hostPage.Height;

        if (w <= 0 || h <= 0)
        {
            var win = _hostPage.Window ?? Microsoft.Maui.Controls.Application.Current?.Windows?.FirstOrDefault();

            if (win is not null && win.Width > 0 && win.Height > 0)
            {
                w = win.Width;
                h = win.Height;
            }
        }

        if (w <= 0 || h <= 0)
        {
            var disp = Microsoft.Maui.Devices.DeviceDisplay.MainDisplayInfo;
            w = disp.Width / disp.Density;
            h = disp.Height / disp.Density;
        }

        return (w, h);
    }

    private void ApplySizeNow()
    {
        // Queued on the UI thread, so calls from the Opened and SizeChanged events apply the size
        // afterwards rather than inline.
        Dispatcher.Dispatch(() =>
        {
            var (w, h) = GetHostSize();

            // Example: a 1000x800 host with 24 padding gives 952x752, and factor 0.8 gives
            // 761.6x601.6; a 400x500 host gives 281.6x361.6, which the minimums raise to 320x420.
            w = Math.Max(0, w - (SafePadding * 2));
            h = Math.Max(0, h - (SafePadding * 2));

            var targetW = Math.Max(MinPopupWidth, w * PopupWidthFactor);
            var targetH = Math.Max(MinPopupHeight, h * PopupHeightFactor);

            PopupCard.WidthRequest = targetW;
            PopupCard.HeightRequest = targetH;

            LayoutRoot.HorizontalOptions = LayoutOptions.Fill;
            LayoutRoot.VerticalOptions = LayoutOptions.Fill;
            CvItems.HorizontalOptions = LayoutOptions.Fill;
            CvItems.VerticalOptions = LayoutOptions.Fill;
        });
    }

    /// <summary>
    /// Rebuilds _items from scratch; each item's compartment is trimmed and compared without case,
    /// and a missing compartment becomes empty, so it only shows when no filter is set.
    /// </summary>
    private void ApplyFilter()
    {
        _items.Clear();

        IEnumerable<BeladungItemReadDto> enm = _allItems;

        if (!string.IsNullOrWhiteSpace(_selectedGeraetefach))
        {
            var selected = _selectedGeraetefach!.Trim();

            enm = enm.Where(x =>
                string.Equals(
                    (x.beladung_geraetefach ?? "").Trim(),
                    selected,
                    StringComparison.OrdinalIgnoreCase));
        }

        foreach (var it in enm)
            _items.Add(it);
    }

    /// <summary>
    /// Clearing both lists first means the view is empty while the request runs, and stays empty
    /// when the vehicle has no id.
    /// </summary>
    private async Task ReloadAsync()
    {
        _items.Clear();
        _allItems.Clear();

        var fahrzeugId = _fahrzeug.fahrzeug_id ?? "";

        if (string.IsNullOrWhiteSpace(fahrzeugId))
            return;

        var list = await _beladung.GetByFahrzeugAsync(fahrzeugId);

        var ordered = list
            .OrderBy(x => x.beladung_name)
            .ToList();

        _allItems.AddRange(ordered);

        // The picker is rebuilt before filtering because it may reset _selectedGeraetefach to null
        // when the old compartment no longer exists, and the filter must use that result.
        InitOrRefreshGeraetefachPicker();
        ApplyFilter();
    }

    // =====================================================================
    // Picker füllen + evtl. altes Geraetefach aus _selectedGeraetefach anzeigen
    // =====================================================================
    private void InitOrRefreshGeraetefachPicker()
    {
        // Options keep the vehicle's JSON order, then append compartments found only on items
        // (sorted), deduplicated without case, e.g. vehicle ["G1","G2"] and items "g2","G3" give
        // Alle, G1, G2, G3.
        var oldSelected = _selectedGeraetefach; // <-- NICHT löschen (sonst flackert's zurück auf "alle")

        var fromFahrzeug = GetGeraetefaechersFromFahrzeug(_fahrzeug);
        var fromBeladung = GetGeraetefaechersFromBeladung(_allItems);

        var options = new List<string>();
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var x in fromFahrzeug)
            if (set.Add(x)) options.Add(x);

        foreach (var x in fromBeladung)
            if (set.Add(x)) options.Add(x);

        var pickerItems = new List<string> { "Alle" };
        pickerItems.AddRange(options);

        PickerGeraetefach.ItemsSource = pickerItems;

        // Wenn wir einen bisherigen Filter haben: anzeigen & weiter filtern
        if (!string.IsNullOrWhiteSpace(oldSelected))
        {
            var idx = pickerItems.FindIndex(x =>
                string.Equals(x, oldSelected, StringComparison.OrdinalIgnoreCase));

            if (idx >= 0)
            {
                PickerGeraetefach.SelectedIndex = idx;
                // Stores the picker's spelling, so "g2" kept from earlier becomes "G2".
                _selectedGeraetefach = pickerItems[idx]; // normalize original label
                return;
            }
        }

        // No previous filter, or it vanished: fall back to "Alle" at index 0 and clear the filter.
        PickerGeraetefach.SelectedIndex = 0;
        _selectedGeraetefach = null;
    }

    /// <summary>
    /// Trims each compartment, skips blanks, keeps the first spelling seen for a case-insensitive
    /// duplicate and returns the result sorted.
    /// </summary>
    private static List<string> GetGeraetefaechersFromBeladung(IEnumerable<BeladungItemReadDto> items)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<string>();

        foreach (var x in items)
        {
            var v = (x.beladung_geraetefach ?? "").Trim();
            if (string.IsNullOrWhiteSpace(v)) continue;

            if (set.Add(v))
                list.Add(v);
        }

        return list.OrderBy(x => x).ToList();
    }

    /// <summary>
    /// Expects a JSON array of strings; null JSON yields an empty list and any parse failure is
    /// swallowed into an empty list, so a bad value only hides those options.
    /// </summary>
    private static List<string> GetGeraetefaechersFromFahrzeug(FahrzeugReadDto f)
    {
        var raw = f.geraetefaecher_json;

        if (string.IsNullOrWhiteSpace(raw))
            return new List<string>();

        try
        {
            var arr = System.Text.Json.JsonSerializer.Deserialize<List<string>>(raw);

            arr ??= new List<string>();

            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var list = new List<string>();

            foreach (var x in arr)
            {
                var v = (x ?? "").Trim();
                if (string.IsNullOrWhiteSpace(v)) continue;

                if (set.Add(v))
                    list.Add(v);
            }

            return list;
        }
        catch
        {
            return new List<string>();
        }
    }

    /// <summary>
    /// Both "Alle" and an empty selection mean no filter.
    /// </summary>
    private void OnGeraetefachChanged(object sender, EventArgs e)
    {
        var selected = PickerGeraetefach.SelectedItem as string;

        if (string.IsNullOrWhiteSpace(selected) ||
            string.Equals(selected, "Alle", StringComparison.OrdinalIgnoreCase))
        {
            _selectedGeraetefach = null;
        }
        else
        {
            _selectedGeraetefach = selected;
        }

        ApplyFilter();
    }

    private async void OnItemSelected(object sender, SelectionChangedEventArgs e)
    {
        if (_isBusy) return;

        var item = e.CurrentSelection?.FirstOrDefault() as BeladungItemReadDto;
        // Clearing the selection at once lets the same item be tapped again and raise a new
        // selection change.
        CvItems.SelectedItem = null;
        if (item is null) return;

        try
        {
            _isBusy = true;

            // When the shown vehicle is the pool itself, the second button moves to a vehicle
            // instead of back to the pool.
            var inPool = string.Equals(_fahrzeug.fahrzeug_id, _poolId, StringComparison.OrdinalIgnoreCase);

            var action = await _hostPage.DisplayActionSheet(
                item.beladung_name,
                "Abbrechen",
                null,
                new[] { "Bearbeiten", inPool ? "Auf Fahrzeug..." : "Pool", "Loeschen" });

            // The action sheet returns the tapped label, so comparisons use the exact button
            // texts; cancel or dismiss matches none and just ends.
            if (action == "Bearbeiten")
            {
                await OpenEditAsync(item);
                return;
            }

            if (action == "Pool")
            {
                await _beladung.MoveToPoolAsync(item.beladung_id.ToString(), _poolId);
                await ReloadAsync();
                return;
            }

            if (action == "Auf Fahrzeug...")
            {
                await MoveFromPoolToVehicleAsync(item);
                return;
            }

            if (action == "Loeschen")
            {
                await DeleteItemAsync(item);
                return;
            }
        }
        catch (Exception ex)
        {
            // Errors from any action are shown as an alert, and the finally block still releases
            // _isBusy.
            await _hostPage.DisplayAlert("Beladung", "Fehler: " + ex.Message, "OK");
        }
        finally
        {
            _isBusy = false;
        }
    }

    /// <summary>
    /// Only the exact confirm label deletes; cancel or dismiss leaves the item and the list
    /// untouched.
    /// </summary>
    private async Task DeleteItemAsync(BeladungItemReadDto item)
    {
        var yes = await _hostPage.DisplayActionSheet(
            $"\"{item.beladung_name}\" wirklich loeschen?",
            "Abbrechen",
            null,
            "Ja, loeschen");

        if (yes != "Ja, loeschen") return;

        await _store.DeleteAsync(item.beladung_id.ToString());
        await ReloadAsync();
    }

    private async void OnNewClicked(object sender, EventArgs e)
    {
        // The compartment choices for the dialog are the picker entries without "Alle", and the
        // current filter is passed as the preselected compartment.
        var geraetefaechOptions =
            (PickerGeraetefach.ItemsSource as IEnumerable<string> ?? Enumerable.Empty<string>())
            .Where(x => !string.Equals(x, "Alle", StringComparison.OrdinalIgnoreCase))
            .ToList();

        var popup = BeladungEditPopup.ForCreate(
            _mainPage,
            _beladung,
            _fahrzeug.fahrzeug_id ?? "",
            geraetefaechOptions,
            _selectedGeraetefach);

        try
        {
            var saved = await ShowPopupBoolAsync(popup);
            if (saved) await ReloadAsync();
        }
        catch (Exception ex)
        {
            await _hostPage.DisplayAlert("Beladung", "Fehler: " + ex.Message, "OK");
        }
    }

    private async Task OpenEditAsync(BeladungItemReadDto dto)
    {
        var geraetefaechOptions =
            (PickerGeraetefach.ItemsSource as IEnumerable<string> ?? Enumerable.Empty<string>())
            .Where(x => !string.Equals(x, "Alle", StringComparison.OrdinalIgnoreCase))
            .ToList();

        var popup = BeladungEditPopup.ForEdit(_mainPage, _beladung, dto, geraetefaechOptions);

        var saved = await ShowPopupBoolAsync(popup);
        if (saved) await ReloadAsync();
    }

    private void OnCloseClicked(object sender, EventArgs e)
    {
        // Closes with false as the popup's result.
        Dispatcher.Dispatch(() => _ = CloseAsync(false));
    }

    /// <summary>
    /// Offers every vehicle from the API except the pool and those without an id, labelled "type
    /// [id]", then reads the id back from the last bracket pair, e.g. "HLF [17]" gives "17".
    /// </summary>
    private async Task MoveFromPoolToVehicleAsync(BeladungItemReadDto item)
    {
        var http = _mainPage.CreateApiClient();

        var all = await http.GetFromJsonAsync<List<FahrzeugReadDto>>("fahrzeug") ?? new();

        var options = all
            .Where(f => !string.IsNullOrWhiteSpace(f.fahrzeug_id) &&
                        !string.Equals(f.fahrzeug_id, _poolId, StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => f.fahrzeug_typ)
            .Select(f => $"{f.fahrzeug_typ} [{f.fahrzeug_id}]")
            .ToList();

        // A null response or a list holding only the pool leads here.
        if (options.Count == 0)
        {
            await _hostPage.DisplayAlert("Beladung", "Keine Fahrzeuge gefunden.", "OK");
            return;
        }

        var choice = await _hostPage.DisplayActionSheet(
            "Auf welches Fahrzeug verschieben?",
            "Abbrechen",
            null,
            options.ToArray());

        if (choice == "Abbrechen" || string.IsNullOrWhiteSpace(choice))
            return;

        var open = choice.LastIndexOf('[');
        var close = choice.LastIndexOf(']');
        if (open < 0 || close <= open) return;

        var targetFahrzeugId = choice.Substring(open + 1, close - open - 1).Trim();
        if (string.IsNullOrWhiteSpace(targetFahrzeugId)) return;

        await _beladung.MoveAsync(item.beladung_id.ToString(), targetFahrzeugId);
        await ReloadAsync();
    }

    /// <summary>
    /// Reads the popup result by reflection: a property named Result, else Value, and returns true
    /// only when it holds a bool true; a null result or anything else counts as not saved.
    /// </summary>
    private async Task<bool> ShowPopupBoolAsync(Popup<bool> popup)
    {
        var result = await _hostPage.ShowPopupAsync(popup);
        if (result is null) return false;

        var t = result.GetType();
        var rp = t.GetProperty("Result") ?? t.GetProperty("Value");
        if (rp is not null)
        {
            var val = rp.GetValue(result);
            if (val is bool b) return b;
        }

        return false;
    }

    /// <summary>
    /// Asks the API which of three picture slots are filled, shows the lowest filled slot and its
    /// stored name, and reports every outcome, errors included, in the label instead of an alert.
    /// </summary>
    private async Task LoadFahrzeugBildAsync()
    {
        try
        {
            var fzgId = _fahrzeug.fahrzeug_id ?? "";
            if (string.IsNullOrWhiteSpace(fzgId))
            {
                ImgFahrzeug.Source = null;
                LblBildInfo.Text = "Kein Fahrzeug gewählt";
                return;
            }

            var http = _mainPage.CreateApiClient();

            var status = await http.GetFromJsonAsync<FahrzeugBilderStatusDto>($"fahrzeug/{fzgId}/bilder");
            if (status is null)
            {
                ImgFahrzeug.Source = null;
                LblBildInfo.Text = "Status: null";
                return;
            }

            int? chosen =
                status.slot1 ? 1 :
                status.slot2 ? 2 :
                status.slot3 ? 3 : null;

            if (chosen is null)
            {
                ImgFahrzeug.Source = null;
                LblBildInfo.Text = "Kein Bild vorhanden";
                return;
            }

            // The picture URI is resolved relative to the client's base address, with the local
            // host as fallback when none is set.
            var baseUri = http.BaseAddress ?? new Uri("http://localhost/");
            var imgUri = new Uri(baseUri, $"fahrzeug/{fzgId}/bilder/{chosen.Value}");

            // Caching is off so a replaced picture in the same slot is fetched again.
            ImgFahrzeug.Source = new UriImageSource
            {
                Uri = imgUri,
                CachingEnabled = false,
                CacheValidity = TimeSpan.Zero
            };

            var chosenPath =
                chosen.Value == 1 ? status.path1 :
                chosen.Value == 2 ? status.path2 :
                status.path3;

            LblBildInfo.Text = $"Slot {chosen.Value}: {chosenPath ?? "(ohne Name)"}";
        }
        catch (Exception ex)
        {
            ImgFahrzeug.Source = null;
            LblBildInfo.Text = "Fehler: " + ex.Message;
        }
    }

    /// <summary>
    /// Deserialized from the picture status response: one flag per slot saying whether it holds a
    /// picture, and the stored name of each slot.
    /// </summary>
    private sealed class FahrzeugBilderStatusDto
    {
        public bool slot1 { get; set; }
        public bool slot2 { get; set; }
        public bool slot3 { get; set; }

        public string? path1 { get; set; }
        public string? path2 { get; set; }
        public string? path3 { get; set; }
    }
}
