/*
 * Shows the documentation entries of one incident as a filtered, paged list with a detail pane,
 * and lets the user delete the selected entry. The constructor builds the controls and fixed
 * filter options. When the view is loaded, incidents and vehicles are read from the two stores
 * into pickers and a vehicle lookup. The refresh and load-more buttons both go through LoadAsync,
 * which queries the API client, appends rows to the bound collection, and keeps a cursor plus a
 * fingerprint of the filters so the next call either continues or restarts. Selecting a row builds
 * a detail grid from the entry's fields and its structured JSON, where names are looked up under
 * several property names in turn.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using FireDB.Client.Api;
using FireDB.Client.Http;
using FireDB.Models;
using FireDB.Services;
using FireDB.Shared.DTOs.Platform;

namespace FireDB.Views;

public sealed class View_EinsatzDokumentation : ContentView
{
    /// <summary>
    /// Sent as Limit on every request. A page can still show fewer rows, because the GPS-only
    /// filter drops entries on the client after the page arrives.
    /// </summary>
    private const int PageSize = 100;

    private readonly MainPage mainPage;
    private readonly IncidentDocumentationApiClient client;
    private readonly IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto> einsatzStore;
    private readonly IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto> fahrzeugStore;

    private readonly Picker einsatzPicker;
    private readonly Picker eventTypePicker;
    private readonly Picker eventCategoryPicker;
    private readonly Picker sourcePicker;
    private readonly Picker vehiclePicker;
    private readonly Entry memberEntry;
    private readonly CheckBox gpsOnlyCheck;
    private readonly CheckBox mediaOnlyCheck;
    private readonly Picker sortPicker;
    private readonly Label statusLabel;
    private readonly CollectionView listView;
    private readonly ScrollView detailScroll;

    /// <summary>
    /// Set while the filter pickers are being filled. LoadFiltersAsync returns at once when it is
    /// already set, so a second Loaded event during an unfinished fill does not start a parallel
    /// one.
    /// </summary>
    private bool loadingFilters;
    /// <summary>
    /// Opaque paging cursor from the last successful response. Null or blank means the server has
    /// no further pages; it is set to null on a reset so the first request carries no cursor.
    /// </summary>
    private string? nextCursor;
    /// <summary>
    /// Filter fingerprint of the rows currently shown. LoadAsync compares it with the current
    /// controls to decide whether a load-more request may continue or must restart.
    /// </summary>
    private string? loadedQueryKey;
    /// <summary>
    /// Keyed by fahrzeug_id, ignoring case. It is filled by LoadFiltersAsync and read when rows are
    /// created and details are built. If two vehicles have ids that differ only in case, the later
    /// one wins.
    /// </summary>
    private readonly Dictionary<string, FahrzeugReadDto> vehiclesById = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set by the list's selection handler and read by DeleteSelectedAsync. It is cleared after a
    /// successful delete.
    /// </summary>
    private IncidentDocumentationRow? selectedRow;

    public View_EinsatzDokumentation(
        MainPage mainPage,
        IncidentDocumentationApiClient client,
        IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto> einsatzStore,
        IDataStoreStringId<FahrzeugReadDto, FahrzeugCreateDto, FahrzeugUpdateDto> fahrzeugStore)
    {
        // Every dependency is required, so a null argument fails here rather than on the first
        // click or load.
        this.mainPage = mainPage ?? throw new ArgumentNullException(nameof(mainPage));
        this.client = client ?? throw new ArgumentNullException(nameof(client));
        this.einsatzStore = einsatzStore ?? throw new ArgumentNullException(nameof(einsatzStore));
        this.fahrzeugStore = fahrzeugStore ?? throw new ArgumentNullException(nameof(fahrzeugStore));

        einsatzPicker = new Picker { Title = "Einsatz auswählen", BackgroundColor = Colors.White };
        eventTypePicker = new Picker { Title = "Ereignistyp", BackgroundColor = Colors.White };
        eventCategoryPicker = new Picker { Title = "Kategorie", BackgroundColor = Colors.White };
        sourcePicker = new Picker { Title = "Quelle", BackgroundColor = Colors.White };
        vehiclePicker = new Picker { Title = "Fahrzeug", BackgroundColor = Colors.White };
        memberEntry = new Entry { Placeholder = "Mitglied-ID", BackgroundColor = Colors.White };
        gpsOnlyCheck = new CheckBox();
        mediaOnlyCheck = new CheckBox();
        sortPicker = new Picker { Title = "Sortierung", BackgroundColor = Colors.White };
        statusLabel = new Label { Text = "Bitte einen Einsatz auswählen.", FontSize = 13, Opacity = 0.75 };
        listView = new CollectionView { SelectionMode = SelectionMode.Single };
        detailScroll = new ScrollView();

        BindingContext = this;
        // Order matters: the layout places the controls created above, and the static filters must
        // have their items before the first load can read SelectedItem.
        BuildLayout();
        InitializeStaticFilters();
        // Incidents and vehicles are fetched only once the view is loaded. Selecting the first
        // incident there does not itself load entries; the user starts that with the refresh
        // button.
        Loaded += async (_, _) => await LoadFiltersAsync();
    }

    /// <summary>
    /// Bound as the list's ItemsSource. Rows added or cleared here appear in the list immediately.
    /// The property initializer runs before the constructor body, so BuildLayout can already use
    /// it.
    /// </summary>
    private ObservableCollection<IncidentDocumentationRow> Rows { get; } = new();

    private void BuildLayout()
    {
        BackgroundColor = Color.FromArgb("#500000");

        listView.ItemsSource = Rows;
        listView.ItemTemplate = BuildTemplate();
        listView.SelectionChanged += ListView_SelectionChanged;
        detailScroll.Content = new Label { Text = "Bitte einen Eintrag auswählen.", Margin = 20, TextColor = Colors.Black };

        var refreshButton = new Button { Text = "Aktualisieren" };
        // TryGetStyle gives null when the resource key is missing, which leaves the button with
        // its default look.
        refreshButton.Style = TryGetStyle("PaneButton");
        // Refresh always reloads from the first page with the current filters.
        refreshButton.Clicked += async (_, _) => await LoadAsync(reset: true);

        var loadMoreButton = new Button { Text = "Weitere laden" };
        loadMoreButton.Style = TryGetStyle("PaneButton");
        // Asks for the next page; LoadAsync turns this into a full reload when the filters differ
        // from the loaded ones.
        loadMoreButton.Clicked += async (_, _) => await LoadAsync(reset: false);

        var deleteButton = new Button { Text = "Eintrag löschen" };
        // Falls back to the normal pane style when no danger style exists, and to null (default
        // look) when neither is defined.
        deleteButton.Style = TryGetStyle("PaneDangerButton") ?? TryGetStyle("PaneButton");
        deleteButton.Clicked += async (_, _) => await DeleteSelectedAsync();

        // Header card: a title and status row on top, then the filter and button grid in the row
        // below.
        var topFrame = new Frame
        {
            HasShadow = true,
            CornerRadius = 20,
            Padding = 14,
            BackgroundColor = Colors.NavajoWhite,
            Content = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
                },
                RowSpacing = 8,
                Children =
                {
                    new Grid
                    {
                        ColumnDefinitions =
                        {
                            new ColumnDefinition { Width = GridLength.Star },
                            new ColumnDefinition { Width = GridLength.Auto }
                        },
                        Children =
                        {
                            new VerticalStackLayout
                            {
                                Spacing = 2,
                                Children =
                                {
                                    new Label { Text = "Einsatzdokumentation", FontSize = 22, FontAttributes = FontAttributes.Bold, TextColor = Colors.Black },
                                    new Label { Text = "Read-only Explorer für technische Einsatzereignisse", FontSize = 13, Opacity = 0.72, TextColor = Colors.Black }
                                }
                            },
                            statusLabel
                        }
                    },
                    BuildFilterGrid(refreshButton, loadMoreButton, deleteButton)
                }
            }
        };
        ((Grid)((Grid)topFrame.Content).Children[0]).SetColumn(statusLabel, 1);
        ((Grid)topFrame.Content).SetRow(((Grid)topFrame.Content).Children[1], 1);

        // Splits the body into the entry list and the wider detail pane at a ratio of 1.35 to 2.1.
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1.35, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(2.1, GridUnitType.Star) }
            },
            ColumnSpacing = 10
        };
        // Add without a position puts the list card in column 0, row 0.
        grid.Add(new Frame
        {
            HasShadow = true,
            CornerRadius = 20,
            Padding = 0,
            BackgroundColor = Colors.NavajoWhite,
            Content = listView
        });
        // The detail card goes into column 1 of the same row.
        grid.Add(new Frame
        {
            HasShadow = true,
            CornerRadius = 20,
            Padding = 0,
            BackgroundColor = Colors.NavajoWhite,
            Content = detailScroll
        }, 1, 0);

        Content = new Grid
        {
            Padding = 10,
            RowSpacing = 10,
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star }
            },
            Children = { topFrame, grid }
        };

        // Moves the list/detail grid into the star-height row, so it takes all height left under
        // the header card.
        Grid.SetRow(grid, 1);
    }

    /// <summary>
    /// Ten columns by two rows. The top row holds the incident, type, category, source and vehicle
    /// pickers, the member entry, both checkboxes and refresh. The bottom row puts sort, load more
    /// and delete under the first three columns.
    /// </summary>
    private Grid BuildFilterGrid(Button refreshButton, Button loadMoreButton, Button deleteButton)
    {
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto }
            },
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto }
            },
            ColumnSpacing = 8,
            RowSpacing = 8
        };

        // Grid.Add(view, column, row) defaults to column 0 and row 0, so only the indexes that
        // differ are passed.
        grid.Add(einsatzPicker);
        grid.Add(eventTypePicker, 1);
        grid.Add(eventCategoryPicker, 2);
        grid.Add(sourcePicker, 3);
        grid.Add(vehiclePicker, 4);
        grid.Add(memberEntry, 5);
        grid.Add(new HorizontalStackLayout
        {
            Children =
            {
                gpsOnlyCheck,
                new Label { Text = "Nur GPS", TextColor = Colors.Black, VerticalTextAlignment = TextAlignment.Center }
            }
        }, 6);
        grid.Add(new HorizontalStackLayout
        {
            Children =
            {
                mediaOnlyCheck,
                new Label { Text = "Nur Medien", TextColor = Colors.Black, VerticalTextAlignment = TextAlignment.Center }
            }
        }, 7);
        grid.Add(refreshButton, 8);

        grid.Add(sortPicker, 0, 1);
        grid.Add(loadMoreButton, 1, 1);
        grid.Add(deleteButton, 2, 1);

        return grid;
    }

    /// <summary>
    /// Each item becomes a bordered card with three labels bound to computed properties of
    /// IncidentDocumentationRow. The binding context of each templated item is the row object
    /// itself.
    /// </summary>
    private static DataTemplate BuildTemplate()
    {
        return new DataTemplate(() =>
        {
            var title = new Label { FontSize = 15, FontAttributes = FontAttributes.Bold, TextColor = Colors.Black };
            title.SetBinding(Label.TextProperty, nameof(IncidentDocumentationRow.Title));
            var subtitle = new Label { FontSize = 12, TextColor = Colors.Black, Opacity = 0.78 };
            subtitle.SetBinding(Label.TextProperty, nameof(IncidentDocumentationRow.Subtitle));
            var meta = new Label { FontSize = 12, TextColor = Colors.Black, Opacity = 0.72 };
            meta.SetBinding(Label.TextProperty, nameof(IncidentDocumentationRow.MetaLine));
            return new Border
            {
                Margin = new Thickness(8, 6),
                Padding = 10,
                Stroke = Color.FromArgb("#C58A36"),
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
                BackgroundColor = Colors.White,
                Content = new VerticalStackLayout
                {
                    Spacing = 4,
                    Children = { title, subtitle, meta }
                }
            };
        });
    }

    /// <summary>
    /// The flag stays set while the items are assigned, so LoadFiltersAsync would return early if
    /// it ran during this method. Each list except sort starts with an "all" option whose null
    /// Value leaves that filter out of the query.
    /// </summary>
    private void InitializeStaticFilters()
    {
        loadingFilters = true;

        eventTypePicker.ItemsSource = Option.All("Alle Ereignistypen",
        [
            ("Einsatz angelegt", "incident_created"),
            ("Einsatz alarmiert", "incident_dispatched"),
            ("Einsatz angenommen", "incident_accepted"),
            ("Einsatz abgelehnt", "incident_rejected"),
            ("Einsatz abgeschlossen", "vehicle_incident_closed"),
            ("Fahrzeugstatus geändert", "vehicle_status_changed"),
            ("Mannschaft zugeordnet", "crew_assigned"),
            ("Nachricht", "message"),
            ("Medium hinzugefügt", "media_added"),
            ("Notiz", "note"),
            ("Korrektur", "correction")
        ]);
        // Option.All returns a List<Option>, so this match succeeds and the extra event types are
        // appended after the initial eleven.
        if (eventTypePicker.ItemsSource is IList<Option> typeOptions)
        {
            typeOptions.Add(new Option("Mannschaft geändert", "crew_changed"));
            typeOptions.Add(new Option("Mitglied hinzugefügt", "member_joined"));
            typeOptions.Add(new Option("Mitglied entfernt", "member_left"));
            typeOptions.Add(new Option("Nachricht gesendet", "message_sent"));
            typeOptions.Add(new Option("Aufnahme hochgeladen", "media_uploaded"));
            typeOptions.Add(new Option("Aufnahme bearbeitet", "media_edited"));
            typeOptions.Add(new Option("FELIS Rückmeldung", "felis_feedback"));
            typeOptions.Add(new Option("Journaleintrag", "journal_entry_created"));
            typeOptions.Add(new Option("Journal korrigiert", "journal_entry_corrected"));
            typeOptions.Add(new Option("Taktik-Karte gespeichert", "tactical_map_snapshot_created"));
            typeOptions.Add(new Option("Einsatzabschnitt erstellt", "incident_section_created"));
            typeOptions.Add(new Option("Einsatzabschnitt geändert", "incident_section_changed"));
        }
        eventCategoryPicker.ItemsSource = Option.All("Alle Kategorien",
        [
            ("System", "system"),
            ("Status", "status"),
            ("Personal", "personnel"),
            ("Kommunikation", "communication"),
            ("Medien", "media"),
            ("Standort", "location"),
            ("Taktik", "tactics"),
            ("Dokumentation", "documentation")
        ]);
        sourcePicker.ItemsSource = Option.All("Alle Quellen",
        [
            ("FireDB", "firedb"),
            ("FireBuddy", "firebuddy"),
            ("FELIS", "felis"),
            ("First Glimpse", "first-glimpse"),
            ("Server", "server")
        ]);
        // Sort has no "all" entry. Index 0 is "asc", which matches the "asc" fallback used when
        // building the query.
        sortPicker.ItemsSource = new[]
        {
            new Option("Älteste zuerst", "asc"),
            new Option("Neueste zuerst", "desc")
        };
        // The chained assignment sets all four pickers to index 0, which is the "all" option or
        // ascending order.
        eventTypePicker.SelectedIndex = eventCategoryPicker.SelectedIndex = sourcePicker.SelectedIndex = sortPicker.SelectedIndex = 0;

        loadingFilters = false;
    }

    /// <summary>
    /// Fills the incident and vehicle pickers and rebuilds the vehicle lookup. Store exceptions are
    /// not caught here; the finally block only resets the flag.
    /// </summary>
    private async Task LoadFiltersAsync()
    {
        if (loadingFilters) return;
        loadingFilters = true;
        try
        {
            // A null result from the store counts as empty. Incidents without an id are dropped,
            // because the id becomes the Option value and LoadAsync refuses to load when that
            // value is blank.
            var incidents = ((await einsatzStore.GetAllAsync()) ?? Enumerable.Empty<EinsatzReadDto>())
                .Where(x => !string.IsNullOrWhiteSpace(x.einsatz_id))
                .OrderByDescending(x => x.einsatznummer)
                .ToList();
            // Label format is "einsatznummer - einsatzschadenart einsatzort"; the value is
            // einsatz_id.
            einsatzPicker.ItemsSource = incidents.Select(x => new Option($"{x.einsatznummer} - {x.einsatzschadenart} {x.einsatzort}", x.einsatz_id)).ToList();
            // Preselects the first incident in the order above (highest einsatznummer first) only
            // when the list is not empty.
            if (einsatzPicker.ItemsSource?.Count > 0) einsatzPicker.SelectedIndex = 0;

            var vehicles = ((await fahrzeugStore.GetAllAsync()) ?? Enumerable.Empty<FahrzeugReadDto>())
                .Where(x => !string.IsNullOrWhiteSpace(x.fahrzeug_id))
                .OrderBy(x => x.fahrzeug_kennung)
                .ToList();
            // The lookup is cleared before refilling, so vehicles missing from the store are no
            // longer resolved by name.
            vehiclesById.Clear();
            foreach (var vehicle in vehicles) vehiclesById[vehicle.fahrzeug_id] = vehicle;
            // The leading "Alle Fahrzeuge" option has a null value, so the query then has no
            // VehicleId filter.
            vehiclePicker.ItemsSource = new[] { new Option("Alle Fahrzeuge", null) }.Concat(vehicles.Select(x => new Option(GetVehicleDisplayName(x), x.fahrzeug_id))).ToList();
            vehiclePicker.SelectedIndex = 0;
        }
        finally
        {
            loadingFilters = false;
        }
    }

    /// <summary>
    /// Builds a query from the filter controls, sends one page request for the selected incident,
    /// appends the returned rows and stores the cursor and filter key. The status label reports
    /// progress, the count and whether more pages exist.
    /// </summary>
    private async Task LoadAsync(bool reset)
    {
        // The incident comes from the picker at call time; if it or a filter changed since the
        // last load, "Weitere laden" starts clean like a reset.
        var incidentId = (einsatzPicker.SelectedItem as Option)?.Value;
        if (string.IsNullOrWhiteSpace(incidentId))
        {
            statusLabel.Text = "Bitte einen Einsatz auswählen.";
            return;
        }

        // The fingerprint joins incident, type, category, source, vehicle, trimmed member text,
        // media flag, GPS flag and sort with "|". For example, incident "E1" with type note and
        // nothing else set gives "E1|note|||||False|False|asc". The GPS flag is included even
        // though it is never sent, because it changes which rows are kept.
        var queryKey = $"{incidentId}|{(eventTypePicker.SelectedItem as Option)?.Value}|{(eventCategoryPicker.SelectedItem as Option)?.Value}|{(sourcePicker.SelectedItem as Option)?.Value}|{(vehiclePicker.SelectedItem as Option)?.Value}|{memberEntry.Text?.Trim()}|{mediaOnlyCheck.IsChecked}|{gpsOnlyCheck.IsChecked}|{(sortPicker.SelectedItem as Option)?.Value ?? "asc"}";
        // A load-more request with changed filters becomes a reset. The same happens while
        // loadedQueryKey is null, as on the first load. With unchanged filters and no cursor,
        // every page is already shown, so only the count is reported.
        if (!reset && queryKey != loadedQueryKey) reset = true;
        else if (!reset && string.IsNullOrWhiteSpace(nextCursor))
        {
            statusLabel.Text = $"{Rows.Count} Einträge geladen.";
            return;
        }

        try
        {
            statusLabel.Text = "Lade Einträge...";
            if (reset)
            {
                // Rows are cleared before the request. loadedQueryKey is set to null so that, if
                // the request then fails, the next load-more also restarts instead of appending to
                // an empty list.
                Rows.Clear();
                nextCursor = null;
                loadedQueryKey = null;
            }

            // HasMedia is only ever true or null: an unchecked box means "no media filter", not
            // "entries without media". The member id is trimmed and sent as null when blank.
            var query = new IncidentDocumentationQueryDto
            {
                EventType = (eventTypePicker.SelectedItem as Option)?.Value,
                EventCategory = (eventCategoryPicker.SelectedItem as Option)?.Value,
                SourceApp = (sourcePicker.SelectedItem as Option)?.Value,
                VehicleId = (vehiclePicker.SelectedItem as Option)?.Value,
                MemberId = string.IsNullOrWhiteSpace(memberEntry.Text) ? null : memberEntry.Text.Trim(),
                HasMedia = mediaOnlyCheck.IsChecked ? true : null,
                Limit = PageSize,
                Cursor = nextCursor,
                Sort = (sortPicker.SelectedItem as Option)?.Value ?? "asc"
            };
            var response = await client.GetForIncidentAsync(incidentId, query);
            foreach (var item in response.Items)
            {
                // GPS-only is applied here: entries missing either coordinate are skipped. A full
                // page can therefore add fewer rows, or none, while nextCursor still points to
                // more.
                if (gpsOnlyCheck.IsChecked && (item.Latitude is null || item.Longitude is null)) continue;
                // The vehicle name is resolved once, from the lookup as it is at this moment, and
                // stored in the row.
                Rows.Add(new IncidentDocumentationRow(item, ResolveVehicleDisplayName(item.VehicleId)));
            }

            // Cursor and key are stored only after a successful response, so a failed request
            // leaves the previous paging state in place (or the cleared state after a reset).
            nextCursor = response.NextCursor;
            loadedQueryKey = queryKey;
            // For example "37 Einträge geladen. Weitere vorhanden." when the response carried a
            // cursor.
            statusLabel.Text = $"{Rows.Count} Einträge geladen." + (string.IsNullOrWhiteSpace(nextCursor) ? "" : " Weitere vorhanden.");
            // The empty-state text replaces the detail pane only when no rows exist. Otherwise the
            // pane keeps whatever it showed before the load.
            if (Rows.Count == 0)
            {
                detailScroll.Content = new Label { Text = "Für diesen Einsatz sind noch keine Dokumentationseinträge vorhanden.", Margin = 20, TextColor = Colors.Black };
            }
        }
        catch (Exception ex)
        {
            // The mapped message goes both into the status label and into a modal alert.
            statusLabel.Text = ToUserError(ex);
            await mainPage.DisplayAlert("Einsatzdokumentation", statusLabel.Text, "OK");
        }
    }

    private void ListView_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Single selection mode, so the first item is the only one. A cleared selection gives null
        // and shows the placeholder text again.
        selectedRow = e.CurrentSelection.FirstOrDefault() as IncidentDocumentationRow;
        detailScroll.Content = selectedRow is null
            ? new Label { Text = "Bitte einen Eintrag auswählen.", Margin = 20, TextColor = Colors.Black }
            : BuildDetails(selectedRow.Item);
    }

    /// <summary>
    /// Requires a selected row and an explicit confirmation. It then deletes through the client and
    /// reloads the list from the first page.
    /// </summary>
    private async Task DeleteSelectedAsync()
    {
        if (selectedRow is null)
        {
            await mainPage.DisplayAlert("Einsatzdokumentation", "Bitte zuerst einen Eintrag auswählen.", "OK");
            return;
        }

        // The two-button DisplayAlert returns true only for the accept button "Löschen". Any other
        // choice ends here without a request.
        if (!await mainPage.DisplayAlert("Eintrag löschen", "Dieser Eintrag wird aus der normalen Einsatzdokumentationsansicht entfernt. Die Audit-Spur bleibt serverseitig erhalten.", "Löschen", "Abbrechen"))
        {
            return;
        }

        try
        {
            // Uses the incident id stored in the entry itself, not the incident currently chosen
            // in the picker. The fixed string is passed as the reason for the deletion.
            await client.DeleteEntryAsync(selectedRow.Item.IncidentId, selectedRow.Item.Id, "admin_deleted_from_firedb_ui");
            // The selection is cleared before the reload, so a later delete cannot reach a row
            // that is no longer listed.
            selectedRow = null;
            detailScroll.Content = new Label { Text = "Eintrag gelöscht.", Margin = 20, TextColor = Colors.Black };
            await LoadAsync(reset: true);
        }
        catch (Exception ex)
        {
            await mainPage.DisplayAlert("Einsatzdokumentation", ToUserError(ex), "OK");
        }
    }

    /// <summary>
    /// Builds a two-column label/value grid. Row definitions are added one at a time by AddSection
    /// and Add, which share the ref row counter so every label and value stay on the same row.
    /// </summary>
    private View BuildDetails(IncidentDocumentationEntryDto item)
    {
        var grid = new Grid
        {
            Padding = 16,
            RowSpacing = 6,
            ColumnSpacing = 10,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = 210 },
                new ColumnDefinition { Width = GridLength.Star }
            }
        };

        int row = 0;
        AddSection(grid, ref row, "Identifikation");
        Add(grid, ref row, "Einsatznummer", item.IncidentNumberSnapshot);
        // Shows the mapped label with the raw code, for example "Notiz (note)". An unmapped code
        // appears as "Unbekannt: x (x)".
        Add(grid, ref row, "Event Type", MapEventType(item.EventType) + " (" + item.EventType + ")");
        Add(grid, ref row, "Kategorie", item.EventCategory);
        AddSection(grid, ref row, "Quelle");
        Add(grid, ref row, "Source App", item.SourceApp);
        Add(grid, ref row, "Source Device", ResolveSourceDeviceDisplayName(item));
        Add(grid, ref row, "Created By", ResolveCreatedByDisplayName(item));
        AddSection(grid, ref row, "Zeit");
        // Detail times are shown in UTC, while the list title shows local time.
        Add(grid, ref row, "Created", FormatUtc(item.CreatedAt));
        Add(grid, ref row, "Updated", FormatUtc(item.UpdatedAt));
        AddSection(grid, ref row, "Zuordnungen");
        Add(grid, ref row, "Mitglied", ResolveMemberDisplayName(item));
        Add(grid, ref row, "Fahrzeug", ResolveVehicleDisplayName(item.VehicleId));
        AddSection(grid, ref row, "GPS");
        Add(grid, ref row, "GPS Status", item.GpsStatus);
        // Up to seven decimals with a '.' separator in every culture. A null coordinate becomes
        // "-" through Add.
        Add(grid, ref row, "Latitude", item.Latitude?.ToString("0.#######", CultureInfo.InvariantCulture));
        Add(grid, ref row, "Longitude", item.Longitude?.ToString("0.#######", CultureInfo.InvariantCulture));
        // Characters that are not number format specifiers are copied as they are, so 12.34 gives
        // "12.3 m" and 5 gives "5 m".
        Add(grid, ref row, "Accuracy", item.LocationAccuracyM?.ToString("0.# m", CultureInfo.InvariantCulture));
        AddSection(grid, ref row, "Inhalt");
        Add(grid, ref row, "Free Text", item.FreeText);
        // The message section appears for any message_ event type, or for any entry whose JSON
        // carries a message id.
        if (IsMessageEvent(item))
        {
            AddSection(grid, ref row, "Nachricht");
            // Each JSON helper tries the given names in order, and the first non-blank value wins.
            Add(grid, ref row, "Absender", JsonString(item.StructuredDataJson, "sender_display_name", "sender_name", "sender"));
            Add(grid, ref row, "Empfänger", JsonStringList(item.StructuredDataJson, "recipient_display_names", "recipients", "recipient_names"));
            // The send time falls back to OccurredAtUtc when the JSON has no parsable time. The
            // receive time has no fallback and shows "-".
            Add(grid, ref row, "Sendezeit", FormatJsonOrUtc(JsonString(item.StructuredDataJson, "sent_at_utc", "sentAtUtc"), item.OccurredAtUtc));
            Add(grid, ref row, "Empfangszeit", FormatJsonOrUtc(JsonString(item.StructuredDataJson, "received_at_utc", "displayed_at_utc", "delivered_at_utc", "acknowledged_at_utc"), null));
        }

        return grid;
    }

    /// <summary>
    /// Adds a bold heading row that spans both columns and moves the counter past it.
    /// </summary>
    private static void AddSection(Grid grid, ref int row, string title)
    {
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var label = new Label { Text = title, FontSize = 17, FontAttributes = FontAttributes.Bold, TextColor = Colors.Black, Margin = new Thickness(0, 12, 0, 2) };
        grid.Add(label, 0, row);
        Grid.SetColumnSpan(label, 2);
        row++;
    }

    /// <summary>
    /// Blank or null values are shown as "-" so every label has a visible value.
    /// </summary>
    private static void Add(Grid grid, ref int row, string name, string? value, bool monospace = false)
    {
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.Add(new Label { Text = name, FontAttributes = FontAttributes.Bold, TextColor = Colors.Black }, 0, row);
        grid.Add(new Label
        {
            Text = string.IsNullOrWhiteSpace(value) ? "-" : value,
            TextColor = Colors.Black,
            FontFamily = monospace ? "Consolas" : null,
            LineBreakMode = LineBreakMode.WordWrap
        }, 1, row);
        row++;
    }

    /// <summary>
    /// The JSON name takes precedence. If none is present, MemberId as text is used, and an empty
    /// result is shown as "-" by Add.
    /// </summary>
    private string ResolveMemberDisplayName(IncidentDocumentationEntryDto item)
    {
        var value = JsonString(item.StructuredDataJson, "mitglied_name", "member_name", "mitgliedName", "anzeigename");
        return !string.IsNullOrWhiteSpace(value) ? value : item.MemberId?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// A non-blank VehicleId always gives a non-empty name (known or "Unbekanntes Fahrzeug - ID
    /// …"), so the JSON names and SourceDeviceId are only used when the entry has no vehicle id.
    /// </summary>
    private string ResolveSourceDeviceDisplayName(IncidentDocumentationEntryDto item)
    {
        var vehicle = ResolveVehicleDisplayName(item.VehicleId);
        if (!string.IsNullOrWhiteSpace(vehicle)) return vehicle;
        var value = JsonString(item.StructuredDataJson, "source_device_display_name", "device_display_name", "fahrzeug_label", "fahrzeug_kennung", "sender_fahrzeug_kennung", "sender_display_name");
        return string.IsNullOrWhiteSpace(value) ? item.SourceDeviceId : value;
    }

    /// <summary>
    /// JSON display names take precedence; if none is present, CreatedByUserId as text is used, or
    /// empty.
    /// </summary>
    private static string ResolveCreatedByDisplayName(IncidentDocumentationEntryDto item)
    {
        var value = JsonString(item.StructuredDataJson, "created_by_display_name", "created_by", "sender_display_name", "acknowledged_by_display_name");
        return !string.IsNullOrWhiteSpace(value) ? value : item.CreatedByUserId?.ToString() ?? string.Empty;
    }

    private static bool IsMessageEvent(IncidentDocumentationEntryDto item)
    {
        // The prefix needs the underscore, so a plain "message" type counts only when its JSON has
        // message_id or messageId. The comparison ignores case.
        return item.EventType.StartsWith("message_", StringComparison.OrdinalIgnoreCase)
            || JsonString(item.StructuredDataJson, "message_id", "messageId").Length > 0;
    }

    /// <summary>
    /// Empty or unparsable text falls back to the given time, and a null fallback gives "-".
    /// AssumeUniversal reads a time without an offset as UTC rather than local time.
    /// </summary>
    private static string FormatJsonOrUtc(string value, DateTimeOffset? fallback)
        => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed)
            ? FormatUtc(parsed)
            : FormatUtc(fallback);

    /// <summary>
    /// Returns the first named property whose value is a non-blank string, number or boolean;
    /// numbers and booleans are converted to text. Objects, arrays and nulls are skipped and the
    /// next name is tried. An element that is missing or not an object gives an empty string.
    /// </summary>
    private static string JsonString(JsonElement element, params string[] names)
    {
        if (element.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return string.Empty;
        foreach (var name in names)
        {
            if (!TryGetJsonProperty(element, name, out var value)) continue;
            var text = value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : value.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False
                    ? value.ToString()
                    : null;
            if (!string.IsNullOrWhiteSpace(text)) return text;
        }
        return string.Empty;
    }

    /// <summary>
    /// An array yields its non-blank items joined with ", ", so ["A", "", "B"] gives "A, B".
    /// Non-string items use their JSON text. A plain string is also accepted. An empty array or
    /// blank string moves on to the next name.
    /// </summary>
    private static string JsonStringList(JsonElement element, params string[] names)
    {
        if (element.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return string.Empty;
        foreach (var name in names)
        {
            if (!TryGetJsonProperty(element, name, out var value)) continue;
            if (value.ValueKind == JsonValueKind.Array)
            {
                var items = value.EnumerateArray()
                    .Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() : x.ToString())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .ToList();
                if (items.Count > 0) return string.Join(", ", items);
            }
            if (value.ValueKind == JsonValueKind.String)
            {
                var text = value.GetString();
                if (!string.IsNullOrWhiteSpace(text)) return text;
            }
        }
        return string.Empty;
    }

    private static bool TryGetJsonProperty(JsonElement element, string name, out JsonElement property)
    {
        // JsonElement.TryGetProperty throws on anything but an object, so the kind is checked
        // first. Arrays, strings and undefined elements simply report "not found".
        if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out property)) return true;
        property = default;
        return false;
    }

    /// <summary>
    /// Indented serialization of the element. Undefined or null gives "keine Daten", and a
    /// serialization failure falls back to the element's own text.
    /// </summary>
    private static string PrettyJson(JsonElement element)
    {
        try
        {
            if (element.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return "keine Daten";
            return JsonSerializer.Serialize(element, new JsonSerializerOptions { WriteIndented = true });
        }
        catch { return element.ToString(); }
    }

    /// <summary>
    /// Exact, case-sensitive match on the code. It covers more codes than the type filter offers,
    /// and anything unknown is shown as "Unbekannt: " plus the code.
    /// </summary>
    private static string MapEventType(string value) => value switch
    {
        "incident_created" => "Einsatz angelegt",
        "incident_dispatched" => "Einsatz alarmiert",
        "incident_accepted" => "Einsatz angenommen",
        "incident_rejected" => "Einsatz abgelehnt",
        "vehicle_incident_closed" => "Einsatz abgeschlossen",
        "vehicle_status_changed" => "Fahrzeugstatus geändert",
        "crew_assigned" => "Mannschaft zugeordnet",
        "crew_changed" => "Mannschaft geändert",
        "member_joined" => "Mitglied hinzugefügt",
        "member_left" => "Mitglied entfernt",
        "message" => "Meldung",
        "message_sent" => "Nachricht gesendet",
        "message_received" => "Nachricht empfangen",
        "message_displayed" => "Nachricht angezeigt",
        "message_acknowledged" => "Nachricht quittiert",
        "media_added" => "Medium hinzugefügt",
        "media_uploaded" => "Aufnahme hochgeladen",
        "media_edited" => "Aufnahme bearbeitet",
        "note" => "Notiz",
        "felis_feedback" => "FELIS Rückmeldung",
        "journal_entry_created" => "Journaleintrag",
        "journal_entry_corrected" => "Journal korrigiert",
        "tactical_map_updated" => "Taktik-Karte aktualisiert",
        "tactical_map_snapshot_created" => "Taktik-Karte gespeichert",
        "incident_section_created" => "Einsatzabschnitt erstellt",
        "incident_section_changed" => "Einsatzabschnitt geändert",
        "incident_section_removed" => "Einsatzabschnitt entfernt",
        "vehicle_assigned_to_section" => "Fahrzeug Einsatzabschnitt zugeordnet",
        "vehicle_removed_from_section" => "Fahrzeug aus Einsatzabschnitt entfernt",
        "correction" => "Korrektur",
        "documentation_deleted" => "Dokumentation gelöscht",
        "system_event" => "Systemereignis",
        _ => "Unbekannt: " + value
    };

    /// <summary>
    /// Three outcomes: a blank id gives empty text, a known id gives the vehicle's display name,
    /// and an unknown id gives a placeholder that contains the id.
    /// </summary>
    private string ResolveVehicleDisplayName(string? vehicleId)
        => string.IsNullOrWhiteSpace(vehicleId)
            ? string.Empty
            : vehiclesById.TryGetValue(vehicleId, out var vehicle)
                ? GetVehicleDisplayName(vehicle)
                : $"Unbekanntes Fahrzeug - ID {vehicleId}";

    private static string GetVehicleDisplayName(FahrzeugReadDto vehicle)
    {
        // Blank parts are dropped, and parts equal apart from case are kept once in their first
        // position. Kennung "HLF 1", Klarname "hlf 1" and Typ "HLF" give "HLF 1 HLF".
        var parts = new[] { vehicle.fahrzeug_kennung, vehicle.fahrzeug_klarname, vehicle.fahrzeug_typ }
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return parts.Length == 0 ? $"Unbekanntes Fahrzeug - ID {vehicle.fahrzeug_id}" : string.Join(" ", parts);
    }

    /// <summary>
    /// Converts any offset to UTC before formatting, and shows "-" for null.
    /// </summary>
    private static string FormatUtc(DateTimeOffset? value)
        => value is null ? "-" : value.Value.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss 'UTC'");

    /// <summary>
    /// Unauthorized and Forbidden API errors get their own texts. Transport failures and
    /// cancellations, including HttpClient timeouts, map to their messages, and everything else
    /// gets the generic text.
    /// </summary>
    private static string ToUserError(Exception ex) => ex switch
    {
        ApiException { StatusCode: HttpStatusCode.Unauthorized } => "Login erforderlich.",
        ApiException { StatusCode: HttpStatusCode.Forbidden } => "Keine Berechtigung für Einsatzdokumentation.",
        HttpRequestException => "Server derzeit nicht erreichbar.",
        TaskCanceledException => "Anfrage abgebrochen.",
        _ => "Fehler beim Laden der Einsatzdokumentation."
    };

    /// <summary>
    /// Returns null when there is no current application, the key is missing, or the resource is
    /// not a Style.
    /// </summary>
    private static Style? TryGetStyle(string key)
        => Application.Current?.Resources.TryGetValue(key, out var style) == true ? style as Style : null;

    /// <summary>
    /// Picker item: the Picker shows ToString, which is the label. A null Value means "no filter"
    /// for that field.
    /// </summary>
    private sealed record Option(string Label, string? Value)
    {
        /// <summary>
        /// Puts the "all" entry with a null value first, followed by the given pairs in order.
        /// </summary>
        public static List<Option> All(string allLabel, IEnumerable<(string Label, string Value)> values)
        {
            var list = new List<Option> { new(allLabel, null) };
            list.AddRange(values.Select(v => new Option(v.Label, v.Value)));
            return list;
        }

        public override string ToString() => Label;
    }

    /// <summary>
    /// Wraps one entry together with the vehicle name resolved at load time. The list texts are
    /// computed each time they are read.
    /// </summary>
    private sealed class IncidentDocumentationRow
    {
        public IncidentDocumentationRow(IncidentDocumentationEntryDto item, string? vehicleDisplayName)
        {
            Item = item;
            VehicleDisplayName = vehicleDisplayName;
        }

        public IncidentDocumentationEntryDto Item { get; }
        public string? VehicleDisplayName { get; }
        /// <summary>
        /// Local time as day.month and hour:minute:second without a year, followed by the mapped
        /// event type.
        /// </summary>
        public string Title => $"{Item.OccurredAtUtc.LocalDateTime:dd.MM. HH:mm:ss} - {MapEventType(Item.EventType)}";
        public string Subtitle => string.IsNullOrWhiteSpace(VehicleDisplayName)
            ? Item.EventCategory + " | " + Item.SourceApp
            : $"{Item.EventCategory} | {Item.SourceApp} | Fahrzeug: {VehicleDisplayName}";
        /// <summary>
        /// Combines the text excerpt, the raw GPS status and "ja" or "nein" for media.
        /// </summary>
        public string MetaLine => $"{TextExcerpt} | GPS: {Item.GpsStatus} | Medien: {HasMedia}";

        private string TextExcerpt
        {
            get
            {
                // The summary is preferred over the free text. Longer text is cut to its first 70
                // characters plus "...", so a 71-character text loses one character.
                var value = string.IsNullOrWhiteSpace(Item.EventSummary) ? Item.FreeText : Item.EventSummary;
                if (string.IsNullOrWhiteSpace(value)) return "kein Freitext";
                return value.Length <= 70 ? value : value[..70] + "...";
            }
        }

        /// <summary>
        /// "ja" only for a non-empty JSON array; a missing, null or non-array value gives "nein".
        /// </summary>
        private string HasMedia => Item.MediaRefsJson.ValueKind == JsonValueKind.Array && Item.MediaRefsJson.GetArrayLength() > 0 ? "ja" : "nein";
    }
}
