using FireDB.Models;
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls.Shapes;

namespace FireDB.Views;

public partial class View_JFDienst : ContentView
{
    private sealed class DienstForm
    {
        public required View_JFDienst Owner { get; init; }
        public required Entry betreff { get; init; }
        public required Picker gruppenart { get; init; }
        public required Entry anzahl { get; init; }
        public required DatePicker datum { get; init; }
        public required TimePicker startZeit { get; init; }
        public required TimePicker endZeit { get; init; }
        public required Picker ort { get; init; }
        public CollectionView? serviceList { get; set; }

        // Fills the form the same way LehrgangForm.Fill does for courses.
        public void Fill(JfDienstDienstReadDto? item)
        {
            betreff.Text = item?.betreff ?? "";
            gruppenart.SelectedIndex = string.Equals(item?.gruppenart, "Kinderfeuerwehr", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            anzahl.Text = item?.anzahl_teilnehmer?.ToString() ?? "";
            datum.Date = TryParseDate(item?.datum, out DateTime parsedDate) ? parsedDate : DateTime.Today;
            startZeit.Time = TimeSpan.TryParse(item?.start_time, out TimeSpan ts) ? ts : new TimeSpan(0, 1, 0);
            endZeit.Time = TimeSpan.TryParse(item?.end_time, out TimeSpan te) ? te : new TimeSpan(23, 59, 0);
            ort.SelectedIndex = string.Equals(item?.ort, "Extern", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        }

        public void OnServiceSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Owner._selectedDienst = e.CurrentSelection.OfType<JfDienstDienstReadDto>().FirstOrDefault();
            Fill(Owner._selectedDienst);
        }

        public void OnNewClicked(object sender, EventArgs e)
        {
            Owner._selectedDienst = null;
            if (serviceList != null) serviceList.SelectedItem = null;
            Fill(null);
        }

        public async void OnSaveClicked(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(betreff.Text)) {
                await Owner._mainPage.DisplayAlert("JF-Dienst", "Bitte einen Betreff eingeben.", "OK");
                return;
            }

            // If no location is chosen, "Wache" is assumed. A station location always sends a null
            // address; any other location reuses the address stored on the selected record.
            string selectedOrt = ort.SelectedItem?.ToString() ?? "Wache";

            JfDienstDienstUpdateDto dto = new() {
                betreff = betreff.Text.Trim(),
                datum = datum.Date?.ToString("yyyy-MM-dd"),
                start_time = startZeit.Time?.ToString(@"hh\:mm\:ss"),
                end_time = endZeit.Time?.ToString(@"hh\:mm\:ss"),
                gruppenart = gruppenart.SelectedItem?.ToString() ?? "Jugendfeuerwehr",
                anzahl_teilnehmer = int.TryParse(anzahl.Text, out int n) ? n : null,
                ort = selectedOrt,
                adresse = string.Equals(selectedOrt, "Wache", StringComparison.OrdinalIgnoreCase)
                    ? null
                    : Owner._selectedDienst?.adresse,
            };

            // With no selected record a new one is created; otherwise the selected id is updated.
            // The returned record becomes the selection, so a second save updates instead of
            // creating a duplicate.
            JfDienstDienstReadDto result = Owner._selectedDienst == null
                ? await Owner._store.CreateDienstAsync(dto)
                : await Owner._store.UpdateDienstAsync(Owner._selectedDienst.dienst_id, dto);

            Owner._selectedDienst = result;

            await Owner.LoadAsync();
        }

        public async void OnFahrzeugOverlayClicked(object sender, EventArgs e) =>
            await Owner.ShowFahrzeugOverlayAsync(JfPlanungsart.Dienst);

        public async void OnMaterialOverlayClicked(object sender, EventArgs e) =>
            await Owner.ShowMaterialOverlayAsync(JfPlanungsart.Dienst);
    }

    private sealed class LehrgangForm
    {
        public required View_JFDienst Owner { get; init; }
        public required Entry betreff { get; init; }
        public required Picker gruppenart { get; init; }
        public required Entry anzahl { get; init; }
        public required DatePicker datum { get; init; }
        public required TimePicker startZeit { get; init; }
        public required TimePicker endZeit { get; init; }
        public required Picker ort { get; init; }
        public required CollectionView courseList { get; init; }

        public void Fill(JfDienstLehrgangReadDto? item)
        {
            betreff.Text = item?.betreff ?? "";
            // Only "Kinderfeuerwehr" selects index 1 and anything else falls back to index 0, so
            // the picker's item order must match these values.
            gruppenart.SelectedIndex = string.Equals(item?.gruppenart, "Kinderfeuerwehr", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            anzahl.Text = item?.anzahl_teilnehmer?.ToString() ?? "";
            datum.Date = TryParseDate(item?.datum, out DateTime parsedDate) ? parsedDate : DateTime.Today;
            // An empty form defaults to 00:01 to 23:59 and today's date.
            startZeit.Time = TimeSpan.TryParse(item?.start_time, out TimeSpan ts) ? ts : new TimeSpan(0, 1, 0);
            endZeit.Time = TimeSpan.TryParse(item?.end_time, out TimeSpan te) ? te : new TimeSpan(23, 59, 0);
            // Only "Extern" maps to index 1; every other value, including null, selects the first
            // entry.
            ort.SelectedIndex = string.Equals(item?.ort, "Extern", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        }

        public void OnCourseSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Owner._selectedLehrgang = e.CurrentSelection.OfType<JfDienstLehrgangReadDto>().FirstOrDefault();
            Fill(Owner._selectedLehrgang);
        }

        public void OnNewClicked(object sender, EventArgs e)
        {
            // Clearing the selection is what makes the next save create a record instead of
            // updating one.
            Owner._selectedLehrgang = null;
            courseList.SelectedItem = null;
            Fill(null);
        }

        public async void OnSaveClicked(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(betreff.Text)) {
                await Owner._mainPage.DisplayAlert("JF-Lehrgang", "Bitte einen Betreff eingeben.", "OK");
                return;
            }

            string selectedOrt = ort.SelectedItem?.ToString() ?? "Wache";

            JfDienstLehrgangUpdateDto dto = new() {
                betreff = betreff.Text.Trim(),
                datum = datum.Date?.ToString("yyyy-MM-dd"),
                start_time = startZeit.Time?.ToString(@"hh\:mm\:ss"),
                end_time = endZeit.Time?.ToString(@"hh\:mm\:ss"),
                gruppenart = gruppenart.SelectedItem?.ToString() ?? "Jugendfeuerwehr",
                anzahl_teilnehmer = int.TryParse(anzahl.Text, out int n) ? n : null,
                ort = selectedOrt,
                adresse = string.Equals(selectedOrt, "Wache", StringComparison.OrdinalIgnoreCase)
                    ? null
                    : Owner._selectedLehrgang?.adresse,
            };

            JfDienstLehrgangReadDto result = Owner._selectedLehrgang == null
                ? await Owner._store.CreateLehrgangAsync(dto)
                : await Owner._store.UpdateLehrgangAsync(Owner._selectedLehrgang.lehrgang_id, dto);

            Owner._selectedLehrgang = result;

            await Owner.LoadAsync();
        }

        public async void OnFahrzeugOverlayClicked(object sender, EventArgs e) =>
            await Owner.ShowFahrzeugOverlayAsync(JfPlanungsart.Lehrgang);

        public async void OnMaterialOverlayClicked(object sender, EventArgs e) =>
            await Owner.ShowMaterialOverlayAsync(JfPlanungsart.Lehrgang);
    }

#if SECOND_COPY
    private async Task ShowMaterialOverlayAsync(JfPlanungsart planungsart)
    {
        using CancellationTokenSource cts = new(TimeSpan.FromSeconds(2));
        // The server is queried by planning type only, with no id and no date, so the amounts
        // cover all appointments of that type.
        string typ = planungsart == JfPlanungsart.Dienst ? "dienst" : "lehrgang";
        IReadOnlyDictionary<int, int> awayMaterial;
        try {
            awayMaterial = await _store.GetAwayMaterialAmountsAsync(source_id: null, source_type: typ, datum: null, cancellationToken: cts.Token);
        }
        catch (OperationCanceledException) {
            return;
        }

        List<JfPlanungTermin> events = [];
        if (planungsart == JfPlanungsart.Dienst) {
            if (_selectedDienst != null) {
                events.Add(new JfPlanungTermin {
                    id = _selectedDienst.dienst_id.ToString(),
                    title = $"{_selectedDienst.betreff} · {_selectedDienst.datum} {_selectedDienst.start_time}"
                });
            }
        }
        else if (_selectedLehrgang != null) {
            events.Add(new JfPlanungTermin {
                id = _selectedLehrgang.lehrgang_id.ToString(),
                title = $"{_selectedLehrgang.betreff} · {_selectedLehrgang.datum} {_selectedLehrgang.start_time}"
            });
        }

        // Keeps the page's current appointment if it is among the offered ones; otherwise the
        // first one is used. The result is null when nothing is selected on the page.
        string? selectedTermId = events.FirstOrDefault(x => x.id == _selectedEvent?.id)?.id ?? events.FirstOrDefault()?.id;

        DatePicker startDate = new();
        TimePicker startTime = new();
        DatePicker endDate = new();
        TimePicker endTime = new();
        Entry anzahl = new() { Placeholder = "Anzahl", Keyboard = Keyboard.Numeric };
        MaterialVerleihGegenstandReadDto? selectedItem = null;
        JfPlanungTermin? selectedEvent = null;

        Button save = new() { Text = "Speichern" };

        void UpdateSaveState()
        {
            // The amount must parse, be at least 1 and not exceed the item's stock. With a stock
            // of 5, "5" passes, while "6", "0" and "abc" keep the save button disabled.
            bool hasValidAmount =
                int.TryParse(anzahl.Text, out int amount)
                && amount > 0
                && selectedItem != null
                && amount <= selectedItem.anzahl;

            // Equal start and end instants count as valid, so a zero-length booking can still be
            // saved; only an end strictly before the start disables saving.
            bool isStartBeforeEnd = endDate.Date?.Add(endTime.Time ?? TimeSpan.Zero) >= startDate.Date?.Add(startTime.Time ?? TimeSpan.Zero);

            // The date, time and amount inputs only unlock once both an item with stock above zero
            // and an appointment are chosen. Until then save stays disabled whatever the other
            // checks say.
            bool isItemSelected = selectedItem != null 
                && selectedItem.anzahl > 0
                && selectedEvent != null;

            startDate.IsEnabled = isItemSelected;
            startTime.IsEnabled = isItemSelected;
            endDate.IsEnabled = isItemSelected;
            endTime.IsEnabled = isItemSelected;
            anzahl.IsEnabled = isItemSelected;
            save.IsEnabled = isItemSelected && hasValidAmount && isStartBeforeEnd;
        }

        anzahl.TextChanged += (_, __) => UpdateSaveState();

        Entry search = new() { Placeholder = "suchen", Text = string.Empty };
        List<MaterialVerleihGegenstandReadDto> allItems;
        try {
            allItems = (await _store.GetMaterialAsync(cts.Token)).ToList();
        }
        catch (OperationCanceledException) {
            return;
        }
        ObservableCollection<MaterialVerleihGegenstandReadDto> filteredItems = new(allItems);

        Button openAddMaterialPopup = new() { Text = "Ausrüstungsgegenstände anlegen" };
        openAddMaterialPopup.Clicked += (_, __) => _mainPage.PushView(new View_MaterialVerleih(_mainPage));

        HorizontalStackLayout searchRow = new() {
            Spacing = 8,
            Children =
            {
                new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 4, Children = { new Label { Text = "Suche", VerticalOptions = LayoutOptions.Center }, search } },
                openAddMaterialPopup
            }
        };

        void ApplySearchFilter()
        {
            // A null search text becomes empty. An empty term matches every item, so clearing the
            // box restores the full list.
            string term = (search.Text ?? string.Empty).Trim();

            // Items match by designation, article number or owner text. A null field simply fails
            // to match, and the result is sorted by designation.
            List<MaterialVerleihGegenstandReadDto> result = allItems
                .Where(item =>
                    string.IsNullOrWhiteSpace(term) ||
                    (item.bezeichnung?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false) == true ||
                    (item.artikelnummer?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false) == true ||
                    (item.BesitzerText?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false) == true)
                .OrderBy(x => x.bezeichnung)
                .ToList();

            // The bound collection is refilled in place rather than replaced, so the list keeps
            // the same items source instance.
            filteredItems.Clear();
            foreach (MaterialVerleihGegenstandReadDto item in result)
                filteredItems.Add(item);
        }

        search.TextChanged += (_, __) => ApplySearchFilter();

        CollectionView materialList = new() {
            SelectionMode = SelectionMode.Single,
            ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical) { ItemSpacing = 6 },

            ItemsSource = filteredItems,

            ItemTemplate = new DataTemplate(() =>
            {
                Border root = new() {
                    Stroke = Color.FromArgb("#E5E7EB"),
                    Padding = new Thickness(8),
                    StrokeShape = new RoundRectangle { CornerRadius = 8 }
                };

                Grid grid = new() {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = GridLength.Star },
                        new ColumnDefinition { Width = GridLength.Auto },
                        new ColumnDefinition { Width = GridLength.Auto },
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
                    RowSpacing = 4
                };

                Label name = new() { FontAttributes = FontAttributes.Bold };
                Label besitzer = new() {
                    FontSize = 11,
                    TextColor = Color.FromArgb("#6B7280")   // gedaempftes Grau
                };
                Label artikelnummer = new() {
                    FontSize = 12,
                    TextColor = Color.FromArgb("#1F2937")
                };

                Entry anzahl = new() { WidthRequest = 60 };
                Button add = new() { Text = "+", WidthRequest = 40, HeightRequest = 38 };
                Button remove = new() { Text = "–", WidthRequest = 40, HeightRequest = 38 };
                Button addBig = new() { Text = "+", WidthRequest = 40, HeightRequest = 38 };
                Button removeBig = new() { Text = "–", WidthRequest = 40, HeightRequest = 38 };
                Label bestand = new() { FontAttributes = FontAttributes.Italic };

                name.SetBinding(Label.TextProperty, nameof(MaterialVerleihGegenstandReadDto.bezeichnung));
                artikelnummer.SetBinding(Label.TextProperty, nameof(MaterialVerleihGegenstandReadDto.artikelnummer));
                besitzer.SetBinding(Label.TextProperty, nameof(MaterialVerleihGegenstandReadDto.BesitzerText));
                bestand.SetBinding(Label.TextProperty, nameof(MaterialVerleihGegenstandReadDto.anzahl), stringFormat: "Bestand: {0}");

                Grid.SetColumn(artikelnummer, 1);
                Grid.SetRow(besitzer, 1);
                Grid.SetColumnSpan(besitzer, 3);

                Grid.SetColumn(removeBig, 0);
                Grid.SetColumn(remove, 1);
                Grid.SetColumn(anzahl, 2);
                Grid.SetColumn(add, 3);
                Grid.SetColumn(addBig, 4);
                Grid.SetColumn(bestand, 5);

                grid.Add(name, 0, 0);
                grid.Add(artikelnummer);
                grid.Add(besitzer);
                grid.Add(removeBig);
                grid.Add(remove);
                grid.Add(anzahl);
                grid.Add(add);
                grid.Add(addBig);
                grid.Add(bestand);

                remove.Clicked += (_, __) => {
                    // An empty or non-numeric count is treated as 1 here. The step to 0 is then
                    // refused, so the field is left as it is.
                    if (!int.TryParse(anzahl.Text, out int current))
                        current = 1;

                    int dec = current - 1;

                    // The count never drops below 1 through this button. At 1 the click is ignored
                    // rather than clamped.
                    if (dec <= 0)
                        return;

                    anzahl.Text = dec.ToString();
                };

                add.Clicked += (_, __) => {
                    // Unlike the other three buttons, an unparseable count starts from 0 here. A
                    // first "+" on an empty field therefore yields 1.
                    if (!int.TryParse(anzahl.Text, out int current))
                        current = 0;

                    int inc = current + 1;

                    // The stock is read back from the label text, with the "Bestand:" prefix
                    // removed case-insensitively. For example "Bestand: 12" gives 12. A missing or
                    // unparseable label gives 0, which blocks every increment.
                    int stock = (bestand.Text ?? "0")
                        .Replace("Bestand:", string.Empty, StringComparison.OrdinalIgnoreCase)
                        .Trim() is string s && int.TryParse(s, out int parsed) ? parsed : 0;

                    if (inc > stock)
                        return;

                    anzahl.Text = inc.ToString();
                };

                removeBig.Clicked += (_, __) => {
                    if (!int.TryParse(anzahl.Text, out int current))
                        current = 1;

                    // With a step of 10, counts of 10 or less are left unchanged instead of
                    // clamped to 1. From 15 the result is 5, while from 8 the result would be -2
                    // and is refused.
                    int dec = current - 10;

                    if (dec <= 0)
                        return;

                    anzahl.Text = dec.ToString();
                };

                addBig.Clicked += (_, __) => {
                    if (!int.TryParse(anzahl.Text, out int current))
                        current = 1;

                    // An unparseable count is treated as 1, so the first click yields 11. The
                    // click is ignored if that exceeds the stock.
                    int inc = current + 10;

                    int stock = (bestand.Text ?? "0")
                        .Replace("Bestand:", string.Empty, StringComparison.OrdinalIgnoreCase)
                        .Trim() is string s && int.TryParse(s, out int parsed) ? parsed : 0;

                    if (inc > stock)
                        return;

                    anzahl.Text = inc.ToString();
                };

                root.Content = grid;

                return root;
            })
        };

        materialList.SelectionChanged += (_, e) => {
            MaterialVerleihGegenstandReadDto? picked = e.CurrentSelection.OfType<MaterialVerleihGegenstandReadDto>().FirstOrDefault();

            // An item with no stock cannot stay selected. The list selection is cleared, which
            // raises this handler again with no item, and the save state is recomputed.
            if (picked != null && picked.anzahl <= 0) {
                selectedItem = null;
                materialList.SelectedItem = null;
            }
            else {
                selectedItem = picked;

                // Each new item selection resets the planned amount to 1. Any amount typed for the
                // previous item is discarded.
                if (selectedItem != null)
                    anzahl.Text = "1"; // default
            }

            UpdateSaveState();
        };

        CollectionView eventList = new() {
            SelectionMode = SelectionMode.Single,
            ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical) { ItemSpacing = 6 },
            ItemsSource = events,
            ItemTemplate = new DataTemplate(() =>
            {
                Border root = new() {
                    Stroke = Color.FromArgb("#E5E7EB"),
                    Padding = new Thickness(8),
                    StrokeShape = new RoundRectangle { CornerRadius = 8 }
                };

                Grid grid = new() {
                    ColumnDefinitions = {
                        new ColumnDefinition { Width = GridLength.Star },
                    },
                    RowSpacing = 4
                };

                Label title = new() { FontAttributes = FontAttributes.Bold };
                grid.Add(title, 0, 0);

                root.Content = grid;
                return root;
            })
        };

        void ApplySelectionForEvent(JfPlanungTermin? item)
        {
            selectedEvent = item;
            if (item != null && TryParseDate(item.datum, out var funkDate)) {
                // The appointment's date fills both start and end, so a booking initially spans
                // one day. Missing times fall back to 00:01 to 23:59, the same defaults the course
                // form uses.
                startDate.Date = funkDate;
                endDate.Date = funkDate;
                startTime.Time = TimeSpan.TryParse(item.start_time, out var ts) ? ts : new TimeSpan(0, 1, 0);
                endTime.Time = TimeSpan.TryParse(item.end_time, out var te) ? te : new TimeSpan(23, 59, 0);
            }
            UpdateSaveState();
        }

        eventList.SelectionChanged += (_, e) => ApplySelectionForEvent(e.CurrentSelection.OfType<JfPlanungTermin>().FirstOrDefault());

        VerticalStackLayout evListOrConfirm(List<JfPlanungTermin> events, string? selectedTermId)
        {
            JfPlanungTermin? konkretTermin = events.FirstOrDefault(x => x.id == selectedTermId);

            // With exactly one offered appointment that matches the chosen id, it is only shown as
            // a label. No list is built, so no selection event fires for it; it is applied here.
            if (events.Count == 1 && konkretTermin != null) {
                Label termin = new Label { Text = $"{konkretTermin.title}" };
                ApplySelectionForEvent(konkretTermin);
                return new VerticalStackLayout { Spacing = 12, Children = { termin } };
            }

            return new VerticalStackLayout {
                Spacing = 12,
                Children =
                {
                    new Label
                    {
                        // This branch is also reached with zero appointments, which shows the
                        // plural heading over an empty list.
                        Text = events.Count == 1 ? "Termin" : "Termine",
                        FontAttributes = FontAttributes.Bold
                    },
                    eventList
                }
            };
        }

        // Places the amount entry and save button in the second and third columns of the row, with
        // the label in the first.
        Grid.SetColumn(anzahl, 1);
        Grid.SetColumn(save, 2);

        await ShowOverlayAsync("Ausrüstungsgegenstände",
            content: new ScrollView
            {
                Content = new VerticalStackLayout {
                    Padding = 12,
                    Spacing = 12,
                    Children =
                    {
                        evListOrConfirm(events, selectedTermId),

                        new Grid {
                            ColumnDefinitions =
                            {
                                new ColumnDefinition { Width = GridLength.Star },
                                new ColumnDefinition { Width = GridLength.Star }
                            },
                            RowSpacing = 12,
                            Children =

                                {
                                    new VerticalStackLayout {
                                            Spacing = 6,
                                            Children =
                                            {
                                                new Label { Text = "vorhandene Ausrüstungsgegenstände", FontAttributes = FontAttributes.Bold },
                                                searchRow,
                                                materialList
                                            }
                                        },

                                        new VerticalStackLayout {
                                            Spacing = 6,
                                            Children =
                                            {
                                                new Label { Text = "Planung", FontAttributes = FontAttributes.Bold },
                                                new Label { Text = "Start (Beginn)" },
                                                new HorizontalStackLayout { Spacing = 8, Children = { startDate, startTime } },
                                                new Label { Text = "Ende" },
                                                new HorizontalStackLayout { Spacing = 8, Children = { endDate, endTime } },
                                                new Grid {
                                                    ColumnDefinitions =
                                                    {
                                                        new ColumnDefinition { Width = GridLength.Star },
                                                        new ColumnDefinition { Width = GridLength.Star },
                                                        new ColumnDefinition { Width = GridLength.Star },
                                                    },
                                                    Children =
                                                    {

                                                        new Label { Text = "Anzahl:"},
                                                        anzahl,
                                                        save
                                                    }
                                                }
                                            }
                                        },
                                    }
                        }
                    }
                }
            },
            buttonText: "Schließen");
    }
#endif
}
