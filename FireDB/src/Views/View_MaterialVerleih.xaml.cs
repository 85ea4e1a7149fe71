/*
 * Builds the whole material-lending screen in code: a header with counters and actions, a list of
 * items, and a detail panel for the selected item. LoadAsync fetches all items from
 * MaterialVerleihStore and refills the bound collection, keeping the selection by gegenstand_id
 * where it can. Each change runs through the same loop: a popup or confirm dialog, then a store
 * call, then LoadAsync, then RenderDetails. Store errors are shown as alerts. GegenstandPopup
 * collects item data as a create DTO. AusleihePopup collects one planned loan. Popup results that
 * are null or come from tapping outside are ignored.
 */
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using FireDB.Helpers;
using FireDB.Models;
using FireDB.Services;
using FireDB.Views.Popups;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;
using System.Collections.ObjectModel;
using System.Globalization;

namespace FireDB.Views;

public partial class View_MaterialVerleih : ContentView
{
    /// <summary>
    /// Resource keys read through TryGetStyle; a key missing from the application resources yields
    /// a null style, so the control keeps its default look.
    /// </summary>
    private const string StyleWorkAreaBorder = "QuavivelWorkAreaBorder";
    private const string StyleFieldEntry = "QuavivelFieldEntry";
    private const string StyleFieldPicker = "QuavivelFieldPicker";
    private const string StyleActionPrimary = "QuavivelActionButtonPrimary";
    private const string StyleActionSuccess = "QuavivelActionButtonSuccess";
    private const string StylePopupRootBorder = "QuavivelPopupRootBorder";
    private const string StylePopupFooter = "QuavivelPopupFooter";
    private const string StylePopupTitleLabel = "QuavivelPopupTitleLabel";
    private const string StylePopupActionPrimary = "QuavivelPopupActionPrimary";
    private const string StylePopupActionSecondary = "QuavivelPopupActionSecondary";

    /// <summary>
    /// Shared text and border colours used both by this view and by the two nested popups.
    /// </summary>
    private static readonly Color MutedText = Color.FromArgb("#6B7280");
    private static readonly Color PrimaryText = Color.FromArgb("#111827");
    private static readonly Color SoftBorder = Color.FromArgb("#E5E7EB");

    private readonly MainPage _mainPage;
    private readonly MaterialVerleihStore _store;
    /// <summary>
    /// Bound once as the list's ItemsSource; LoadAsync clears and refills this same instance rather
    /// than assigning a new collection.
    /// </summary>
    private readonly ObservableCollection<MaterialVerleihGegenstandReadDto> _items = new();

    /// <summary>
    /// These four are set while the shell is built and after that by selection and reload;
    /// RenderDetails returns early while _detailHost is still null.
    /// </summary>
    private CollectionView _list;
    private Grid _detailHost;
    private Label _countLabel;
    private MaterialVerleihGegenstandReadDto _selected;

    /// <summary>
    /// Resolves the store from the service container and delegates to the main constructor.
    /// </summary>
    public View_MaterialVerleih(MainPage mainPage)
        : this(mainPage, ServiceHelper.GetRequiredService<MaterialVerleihStore>())
    {
    }

    public View_MaterialVerleih(MainPage mainPage, MaterialVerleihStore store)
    {
        // Must run first, because BuildShell adds rows, columns and children to RootGrid, which
        // comes from the XAML part of this class.
        InitializeComponent();
        _mainPage = mainPage ?? throw new ArgumentNullException(nameof(mainPage));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        BuildShell();
        // Data is fetched each time Loaded is raised, not in the constructor; until then the list
        // is empty and the detail panel shows its placeholder.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Lays out a 2×2 grid. The header spans both columns of row 0, the list fills the 390-wide
    /// left column of row 1, and the detail card fills the rest.
    /// </summary>
    private void BuildShell()
    {
        RootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        RootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
        RootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(390) });
        RootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        RootGrid.RowSpacing = 8;
        RootGrid.ColumnSpacing = 8;
        RootGrid.Padding = 0;
        RootGrid.BackgroundColor = Colors.Transparent;

        var header = BuildHeader();
        Grid.SetColumnSpan(header, 2);
        RootGrid.Children.Add(header);

        var list = BuildListPanel();
        Grid.SetRow(list, 1);
        RootGrid.Children.Add(list);

        // _detailHost has to exist before the RenderDetails(null) call below, or that call would
        // return without drawing the placeholder.
        _detailHost = new Grid();
        var details = Card(_detailHost, 10);
        Grid.SetRow(details, 1);
        Grid.SetColumn(details, 1);
        RootGrid.Children.Add(details);
        RenderDetails(null);
    }

    /// <summary>
    /// Header card: title with journal button, subtitle, the two global actions on the right, and
    /// the item count on a second row spanning both columns.
    /// </summary>
    private View BuildHeader()
    {
        var title = new Label
        {
            Text = "Materialverleih",
            FontAttributes = FontAttributes.Bold,
            FontSize = 15,
            TextColor = PrimaryText,
            VerticalTextAlignment = TextAlignment.Center
        };
        var journalButton = new ImageButton
        {
            Source = "journal.png",
            WidthRequest = 24,
            HeightRequest = 24,
            Padding = 2,
            BackgroundColor = Colors.Transparent,
            VerticalOptions = LayoutOptions.Center
        };
        ToolTipProperties.SetText(journalButton, "Journal \u00f6ffnen");
        // Opens the journal popup on _mainPage; this is the only action here that does not go
        // through CreateActionButton.
        journalButton.Clicked += async (_, _) => await OpenJournalAsync();

        var titleLayout = new HorizontalStackLayout { Spacing = 8, Children = { title, journalButton } };
        var subtitle = new Label
        {
            Text = "Gegenstaende und geplante Ausleihen verwalten",
            FontSize = 11,
            TextColor = MutedText
        };
        // Kept as a field because LoadAsync rewrites its text after each reload, e.g. 3 loaded
        // items give "3 Gegenstaende".
        _countLabel = new Label
        {
            Text = "0 Gegenstaende",
            FontAttributes = FontAttributes.Bold,
            FontSize = 12,
            TextColor = Color.FromArgb("#374151")
        };

        // "Aktualisieren" reuses LoadAsync directly, so a manual refresh keeps the current
        // selection just like a reload after saving.
        var actions = new HorizontalStackLayout
        {
            Spacing = 8,
            Children =
            {
                CreateActionButton("Aktualisieren", StyleActionPrimary, LoadAsync),
                CreateActionButton("Gegenstand anlegen", StyleActionSuccess, AddAsync)
            }
        };

        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star }, new ColumnDefinition { Width = GridLength.Auto } },
            RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Auto } },
            RowSpacing = 2,
            ColumnSpacing = 12
        };
        grid.Children.Add(new VerticalStackLayout { Spacing = 2, Children = { titleLayout, subtitle } });
        Grid.SetColumn(actions, 1);
        grid.Children.Add(actions);
        Grid.SetRow(_countLabel, 1);
        Grid.SetColumnSpan(_countLabel, 2);
        grid.Children.Add(_countLabel);
        return Card(grid, 10);
    }

    private View BuildListPanel()
    {
        var title = new Label { Text = "Gegenstaende", FontAttributes = FontAttributes.Bold, FontSize = 16, TextColor = PrimaryText };
        // Single selection only; the empty view appears while _items has no entries, such as
        // before the first load or after the last item is deleted.
        _list = new CollectionView
        {
            ItemsSource = _items,
            SelectionMode = SelectionMode.Single,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always,
            EmptyView = new Label
            {
                Text = "Noch keine Gegenstaende angelegt.",
                TextColor = MutedText,
                FontSize = 12,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            },
            ItemTemplate = new DataTemplate(() =>
            {
                var name = new Label { FontSize = 14, FontAttributes = FontAttributes.Bold, TextColor = PrimaryText, LineBreakMode = LineBreakMode.TailTruncation };
                // Bindings are resolved by property name on each MaterialVerleihGegenstandReadDto
                // at runtime, so these strings must match the DTO's property names exactly.
                name.SetBinding(Label.TextProperty, "bezeichnung");
                var number = new Label { FontSize = 11, TextColor = MutedText, LineBreakMode = LineBreakMode.TailTruncation };
                // stringFormat puts the bound value into the text, e.g. artikelnummer "A-17" shows
                // as "Artikelnummer: A-17".
                number.SetBinding(Label.TextProperty, "artikelnummer", stringFormat: "Artikelnummer: {0}");
                var availability = new Label { FontSize = 11, TextColor = MutedText, LineBreakMode = LineBreakMode.TailTruncation };
                availability.SetBinding(Label.TextProperty, "VerfuegbarkeitText");
                var inner = new VerticalStackLayout { Spacing = 2, Children = { name, number, availability } };
                var frame = new Border
                {
                    Margin = new Thickness(0, 0, 0, 8),
                    Stroke = SoftBorder,
                    StrokeShape = new RoundRectangle { CornerRadius = 6 },
                    BackgroundColor = Colors.White,
                    Padding = 9,
                    Content = inner
                };
                return frame;
            })
        };
        // Keeps _selected in step with the list and redraws the detail panel; when the selection
        // is cleared, _selected becomes null and the placeholder is shown.
        _list.SelectionChanged += (_, e) =>
        {
            _selected = e.CurrentSelection?.FirstOrDefault() as MaterialVerleihGegenstandReadDto;
            RenderDetails(_selected);
        };

        var grid = new Grid
        {
            RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Star } },
            RowSpacing = 9
        };
        grid.Children.Add(title);
        Grid.SetRow(_list, 1);
        grid.Children.Add(_list);
        return Card(grid, 10);
    }

    /// <summary>
    /// Shows the shared journal for the "material-verleih" key. The three extra columns read the
    /// detail keys lend_to, lend_start_date and lend_end_date, the same names AusleihePopup puts
    /// into a planned loan.
    /// </summary>
    private async Task OpenJournalAsync()
    {
        var journalStore = ServiceHelper.GetRequiredService<JournalStore>();
        var popup = new JournalPopup(journalStore, "Journal Materialverleih", "material-verleih", new[]
        {
            new JournalCustomColumn { Header = "Ausleiher", DetailKey = "lend_to", Width = 1.25 },
            new JournalCustomColumn { Header = "Zeitraum-Start", DetailKey = "lend_start_date", Width = 1.15 },
            new JournalCustomColumn { Header = "Zeitraum-Ende", DetailKey = "lend_end_date", Width = 1.15 }
        });
        await _mainPage.ShowPopupAsync(popup);
    }

    /// <summary>
    /// Reloads every item, sorts by bezeichnung and restores the selection. Add, edit, plan and
    /// delete call it after a successful store call. It catches its own errors, so callers never
    /// see a failure from it.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            // The id is captured before anything changes, because clearing and refilling _items
            // can alter the list selection and, through the handler, _selected.
            var selectedId = _selected?.gegenstand_id;
            var items = await _store.GetAllAsync();
            _items.Clear();
            // Items are added one by one so the bound CollectionView sees each change on the same
            // collection instance.
            foreach (var item in items.OrderBy(x => x.bezeichnung))
                _items.Add(item);
            _countLabel.Text = $"{_items.Count} Gegenstaende";
            // Same id found again → that item; otherwise the first item; an empty list → null.
            // Example: after deleting the selected item, _selected is null, so the first remaining
            // item is chosen.
            _selected = _items.FirstOrDefault(x => x.gegenstand_id == selectedId) ?? _items.FirstOrDefault();
            if (_list != null)
                _list.SelectedItem = _selected;
            // Draws the details from _selected directly, so the panel matches the chosen item even
            // if no selection event follows.
            RenderDetails(_selected);
        }
        catch (Exception ex)
        {
            // Any failure of GetAllAsync lands here; the list keeps whatever state it had reached
            // before the exception.
            await _mainPage.DisplayAlert("Materialverleih", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Discards and rebuilds the whole detail panel for one item: header with availability and
    /// actions, loan list beside the price, date and owner, then the two detail sections. A null
    /// item shows only a hint text.
    /// </summary>
    private void RenderDetails(MaterialVerleihGegenstandReadDto item)
    {
        if (_detailHost == null)
            return;

        // Old children are removed first, so repeated calls never stack panels.
        _detailHost.Children.Clear();
        if (item == null)
        {
            _detailHost.Children.Add(new Label
            {
                Text = "Bitte einen Gegenstand auswaehlen oder neu anlegen.",
                TextColor = MutedText,
                FontSize = 12,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            });
            return;
        }

        var title = new Label { Text = item.bezeichnung, FontAttributes = FontAttributes.Bold, FontSize = 19, TextColor = PrimaryText };
        var number = new Label { Text = item.artikelnummer == null ? "Ohne Artikelnummer" : "Artikelnummer " + item.artikelnummer, FontSize = 12, TextColor = MutedText };
        // Each button captures this item instance, so the actions act on the item shown when the
        // panel was built, even if _selected changes later.
        var actions = new HorizontalStackLayout
        {
            Spacing = 8,
            Children =
            {
                CreateActionButton("Bearbeiten", StyleActionPrimary, () => EditAsync(item)),
                CreateActionButton("Ausleihe planen", StyleActionSuccess, () => PlanAusleiheAsync(item)),
                CreateActionButton("Loeschen", StyleActionPrimary, () => DeleteAsync(item))
            }
        };
        var header = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star }, new ColumnDefinition { Width = GridLength.Auto } },
            RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Auto } },
            ColumnSpacing = 12,
            RowSpacing = 8
        };
        header.Children.Add(new VerticalStackLayout { Spacing = 2, Children = { title, number } });
        var availability = BuildAvailabilityStatus(item);
        Grid.SetColumn(availability, 1);
        header.Children.Add(availability);
        Grid.SetRow(actions, 1);
        Grid.SetColumnSpan(actions, 2);
        header.Children.Add(actions);

        // Loans take the wider left column (1.25 to 1 star) and the three key figures sit on the
        // right.
        var middleRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star) }, new ColumnDefinition { Width = GridLength.Star } },
            ColumnSpacing = 12
        };
        middleRow.Children.Add(BuildAusleihenPanel(item));
        var stats = new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                Detail("Anschaffungspreis", FormatCurrency(item.anschaffungspreis)),
                Detail("Anschaffungsdatum", FormatDate(item.anschaffungsdatum)),
                Detail("Besitzer", item.BesitzerText)
            }
        };
        Grid.SetColumn(stats, 1);
        middleRow.Children.Add(stats);

        // Everything is wrapped in a ScrollView so long loan lists or narrow windows stay
        // reachable.
        var scrollContent = new VerticalStackLayout
        {
            Spacing = 15,
            Children =
            {
                header,
                middleRow,
                new VerticalStackLayout
                {
                    Spacing = 9,
                    Children =
                    {
                        DetailSection("Ausleihe",
                            Detail("Ausleihbar von", item.ausleihbar_von),
                            Detail("Leihgebuehr/Tag", FormatCurrency(item.leihgebuehr_tag)),
                            Detail("Leihgebuehr/Woche", FormatCurrency(item.leihgebuehr_woche)),
                            Detail("Lieferung", item.lieferung),
                            Detail("Selbstabholer", item.selbstabholer)),
                        DetailSection("Stammdaten",
                            Detail("Bezeichnung", item.bezeichnung),
                            Detail("Artikelnummer", item.artikelnummer),
                            Detail("Besitzer Sonstige", item.besitzer_sonstige))
                    }
                }
            }
        };
        _detailHost.Children.Add(new ScrollView { VerticalScrollBarVisibility = ScrollBarVisibility.Always, Content = scrollContent });
    }

    /// <summary>
    /// Availability is taken only from anzahl: greater than 0 gives a green dot and "Verfügbar",
    /// while 0 or a negative count gives a red dot and "Nicht verfügbar". The available flag is not
    /// read here.
    /// </summary>
    private static View BuildAvailabilityStatus(MaterialVerleihGegenstandReadDto item)
    {
        var available = item.anzahl > 0;
        var count = new Label
        {
            Text = $"Anzahl: {item.anzahl}",
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            TextColor = PrimaryText,
            VerticalTextAlignment = TextAlignment.Center
        };
        var indicator = new Ellipse
        {
            Fill = available ? Color.FromArgb("#16A34A") : Color.FromArgb("#DC2626"),
            Stroke = Color.FromArgb("#111827"),
            StrokeThickness = 1,
            WidthRequest = 14,
            HeightRequest = 14
        };
        var text = new Label
        {
            Text = available ? "Verfügbar" : "Nicht verfügbar",
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            TextColor = PrimaryText,
            VerticalTextAlignment = TextAlignment.Center
        };
        var layout = new HorizontalStackLayout
        {
            Spacing = 7,
            Children = { count, indicator, text }
        };
        return new Border
        {
            Stroke = SoftBorder,
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            BackgroundColor = Color.FromArgb("#F9FAFB"),
            Padding = new Thickness(9, 5),
            Content = layout
        };
    }

    private static MaterialVerleihAusleiheReadDto CurrentLoan(MaterialVerleihGegenstandReadDto item)
    {
        var now = DateTime.Now;
        return item.ausleihen
            .Where(loan => TryBuildDateTime(loan.lend_start_date, loan.lend_start_time, out var from)
                && TryBuildDateTime(loan.lend_end_date, loan.lend_end_time, out var to)
                && from <= now
                && now <= to)
            .OrderBy(loan => loan.lend_start_date)
            .ThenBy(loan => loan.lend_start_time)
            .FirstOrDefault();
    }

    /// <summary>
    /// Joins the date part of dateValue with the time span from timeValue, e.g. "2024-05-03" and
    /// "14:30:00" give 14:30 on that day. Both are parsed with the current culture, and if either
    /// part fails, false is returned with value left at default.
    /// </summary>
    private static bool TryBuildDateTime(string dateValue, string timeValue, out DateTime value)
    {
        value = default;
        if (!DateTime.TryParse(dateValue, out var date))
            return false;
        if (!TimeSpan.TryParse(timeValue, out var time))
            return false;
        value = date.Date.Add(time);
        return true;
    }

    /// <summary>
    /// Lists every loan of the item with a round delete button. When there are none, a single hint
    /// label takes the list's place.
    /// </summary>
    private View BuildAusleihenPanel(MaterialVerleihGegenstandReadDto item)
    {
        var stack = new VerticalStackLayout { Spacing = 6 };
        // Dates and times are compared as strings, which gives time order for texts written as
        // yyyy-MM-dd and hh:mm:ss, as AusleihePopup writes them.
        var loans = item.ausleihen.OrderBy(x => x.lend_start_date).ThenBy(x => x.lend_start_time).ToList();
        if (loans.Count == 0)
        {
            stack.Children.Add(new Label { Text = "Keine geplanten Ausleihen.", FontSize = 12, TextColor = MutedText });
        }
        foreach (var loan in loans)
        {
            var delete = new Button
            {
                Text = "X",
                FontSize = 11,
                FontAttributes = FontAttributes.Bold,
                TextColor = Colors.White,
                BackgroundColor = Color.FromArgb("#DC2626"),
                WidthRequest = 28,
                HeightRequest = 28,
                Padding = 0,
                CornerRadius = 14
            };
            // Each handler captures its own loan, so the X in a row deletes that row's loan.
            delete.Clicked += async (_, _) => await DeleteAusleiheAsync(loan);
            var row = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star }, new ColumnDefinition { Width = GridLength.Auto } },
                ColumnSpacing = 8
            };
            row.Children.Add(new VerticalStackLayout
            {
                Spacing = 1,
                Children =
                {
                    new Label { Text = loan.ZeitraumMitAnzahlText, FontSize = 12, FontAttributes = FontAttributes.Bold, TextColor = PrimaryText },
                    new Label { Text = loan.lend_to, FontSize = 11, TextColor = MutedText }
                }
            });
            Grid.SetColumn(delete, 1);
            row.Children.Add(delete);
            stack.Children.Add(new Border
            {
                Stroke = SoftBorder,
                StrokeShape = new RoundRectangle { CornerRadius = 6 },
                BackgroundColor = Colors.White,
                Padding = new Thickness(8, 6),
                Content = row
            });
        }

        return new Border
        {
            Stroke = Color.FromArgb("#D1D5DB"),
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            BackgroundColor = Color.FromArgb("#F9FAFB"),
            Padding = 10,
            Content = new VerticalStackLayout
            {
                Spacing = 8,
                Children =
                {
                    new Label { Text = "Geplante Ausleihen", FontSize = 14, FontAttributes = FontAttributes.Bold, TextColor = PrimaryText },
                    stack
                }
            }
        };
    }

    /// <summary>
    /// Opens an empty GegenstandPopup on the current window page and, if it returns a DTO, creates
    /// the item and reloads. The selection is left as it was, so the list stays on the previously
    /// selected item.
    /// </summary>
    private async Task AddAsync()
    {
        // Without an application window there is nowhere to show the popup, so the action silently
        // does nothing.
        var page = CurrentPage();
        if (page == null)
            return;
        var result = await page.ShowPopupAsync<MaterialVerleihGegenstandCreateDto>(new GegenstandPopup(null));
        // Cancel closes with null and an outside tap sets the dismissed flag; in both cases
        // nothing is saved.
        if (result.WasDismissedByTappingOutsideOfPopup || result.Result == null)
            return;
        try
        {
            await _store.CreateAsync(result.Result);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Gegenstand speichern", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Reuses GegenstandPopup prefilled with the item, then copies the returned create DTO field by
    /// field into an update DTO. A new form field therefore has to be added both in
    /// GegenstandPopup.Save and in this mapping.
    /// </summary>
    private async Task EditAsync(MaterialVerleihGegenstandReadDto item)
    {
        var page = CurrentPage();
        if (page == null)
            return;
        var result = await page.ShowPopupAsync<MaterialVerleihGegenstandCreateDto>(new GegenstandPopup(item));
        if (result.WasDismissedByTappingOutsideOfPopup || result.Result == null)
            return;
        try
        {
            var dto = result.Result;
            // The id always comes from the item the panel was built for, not from the popup
            // result, which carries no id.
            await _store.UpdateAsync(item.gegenstand_id, new MaterialVerleihGegenstandUpdateDto
            {
                bezeichnung = dto.bezeichnung,
                artikelnummer = dto.artikelnummer,
                anschaffungsdatum = dto.anschaffungsdatum,
                anschaffungspreis = dto.anschaffungspreis,
                ausleihbar_von = dto.ausleihbar_von,
                leihgebuehr_tag = dto.leihgebuehr_tag,
                leihgebuehr_woche = dto.leihgebuehr_woche,
                lieferung = dto.lieferung,
                selbstabholer = dto.selbstabholer,
                besitzer = dto.besitzer,
                besitzer_sonstige = dto.besitzer_sonstige,
                available = dto.available,
                lend_to = dto.lend_to,
                anzahl = dto.anzahl
            });
            // Setting _selected first makes LoadAsync pick up this item's id and reselect it after
            // the reload.
            _selected = item;
            await LoadAsync();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Gegenstand speichern", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Opens AusleihePopup for the item, sends the planned loan to the store, and reloads with the
    /// same item selected so its new loan appears in the panel.
    /// </summary>
    private async Task PlanAusleiheAsync(MaterialVerleihGegenstandReadDto item)
    {
        var page = CurrentPage();
        if (page == null)
            return;
        var result = await page.ShowPopupAsync<MaterialVerleihAusleiheCreateDto>(new AusleihePopup(item));
        if (result.WasDismissedByTappingOutsideOfPopup || result.Result == null)
            return;
        try
        {
            await _store.PlanAusleiheAsync(result.Result);
            _selected = item;
            await LoadAsync();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Ausleihe planen", ex.Message, "OK");
        }
    }

    private async Task DeleteAusleiheAsync(MaterialVerleihAusleiheReadDto loan)
    {
        // As in add and edit, store errors from the two delete actions are caught here and shown
        // as an alert.
        if (!await _mainPage.DisplayAlert("Ausleihe loeschen", $"Ausleihe '{loan.ZeitraumText}' wirklich loeschen?", "Loeschen", "Abbrechen"))
            return;
        try
        {
            // The loan is deleted by its ausleihe_id alone; the reload then redraws the item's
            // loan list without it.
            await _store.DeleteAusleiheAsync(loan.ausleihe_id);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Ausleihe loeschen", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Asks for confirmation by bezeichnung, deletes the item by id and reloads.
    /// </summary>
    private async Task DeleteAsync(MaterialVerleihGegenstandReadDto item)
    {
        if (!await _mainPage.DisplayAlert("Gegenstand loeschen", $"'{item.bezeichnung}' wirklich loeschen?", "Loeschen", "Abbrechen"))
            return;
        try
        {
            await _store.DeleteAsync(item.gegenstand_id);
            // Cleared so LoadAsync does not look for the deleted id and falls back to the first
            // remaining item.
            _selected = null;
            await LoadAsync();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Gegenstand loeschen", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Creates a styled button that runs an async action. A short press animation plays first, then
    /// the action.
    /// </summary>
    private Button CreateActionButton(string text, string styleKey, Func<Task> clickedAsync)
    {
        var button = new Button
        {
            Text = text,
            Style = TryGetStyle(styleKey),
            FontSize = 12
        };
        button.Clicked += async (_, _) =>
        {
            // A second click while the action is still running finds the button disabled and is
            // ignored.
            if (!button.IsEnabled)
                return;

            try
            {
                // Disabled before the animation, so even the 160 ms of scaling (70 down to 0.96,
                // 90 back to 1) cannot start a second run.
                button.IsEnabled = false;
                await button.ScaleTo(0.96, 70, Easing.CubicOut);
                await button.ScaleTo(1, 90, Easing.CubicIn);
                await clickedAsync();
            }
            finally
            {
                // Runs in finally, so the button is enabled again even when the action throws.
                button.IsEnabled = true;
            }
        };
        return button;
    }

    /// <summary>
    /// Wraps content in the work-area border style with the given padding; every main panel of the
    /// view uses it.
    /// </summary>
    private static Border Card(View content, double padding)
    {
        return new Border
        {
            Style = TryGetStyle(StyleWorkAreaBorder),
            Padding = padding,
            Content = content
        };
    }

    /// <summary>
    /// Places rows two per line: row i / 2, column i % 2. Five rows give positions (0,0) (0,1)
    /// (1,0) (1,1) (2,0), so the last one stands alone in the left column.
    /// </summary>
    private static View DetailSection(string title, params View[] rows)
    {
        var grid = new Grid { ColumnSpacing = 12, RowSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        for (var i = 0; i < rows.Length; i++)
        {
            var split = i / 2;
            // A new auto-height row definition is added only when the first child of a new line
            // arrives.
            if (grid.RowDefinitions.Count <= split)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(rows[i], split);
            Grid.SetColumn(rows[i], i % 2);
            grid.Children.Add(rows[i]);
        }
        return new VerticalStackLayout
        {
            Spacing = 6,
            Children =
            {
                new Label { Text = title, FontAttributes = FontAttributes.Bold, FontSize = 14, TextColor = PrimaryText },
                grid
            }
        };
    }

    /// <summary>
    /// One labelled value box; a null, empty or whitespace value is shown as "-".
    /// </summary>
    private static View Detail(string label, string value)
    {
        return new Border
        {
            Stroke = SoftBorder,
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            BackgroundColor = Colors.White,
            Padding = 8,
            Content = new VerticalStackLayout
            {
                Spacing = 1,
                Children =
                {
                    new Label { Text = label, FontSize = 10, TextColor = MutedText },
                    new Label { Text = string.IsNullOrWhiteSpace(value) ? "-" : value, FontSize = 12, TextColor = PrimaryText, FontAttributes = FontAttributes.Bold }
                }
            }
        };
    }

    /// <summary>
    /// Reformats any date text the current culture can parse as dd.MM.yyyy; text that does not
    /// parse is returned unchanged, and null stays null, which Detail shows as "-".
    /// </summary>
    private static string FormatDate(string raw)
    {
        return DateTime.TryParse(raw, out var parsed) ? parsed.ToString("dd.MM.yyyy") : raw;
    }

    /// <summary>
    /// Null stays null so Detail prints "-". The "0.00" format uses the current culture's decimal
    /// separator, e.g. 12.5 gives "12,50 EUR" under de-DE.
    /// </summary>
    private static string FormatCurrency(decimal? value)
    {
        return value == null ? null : $"{value.Value:0.00} EUR";
    }

    /// <summary>
    /// Popups for editing are shown on the first window's page; the journal and all alerts use
    /// _mainPage instead.
    /// </summary>
    private static Page CurrentPage()
    {
        var app = Application.Current;
        return app?.Windows.FirstOrDefault()?.Page;
    }

    /// <summary>
    /// Returns the resource only if it exists and is a Style; otherwise null, which leaves the
    /// control's default style in place.
    /// </summary>
    private static Style TryGetStyle(string key)
    {
        return Application.Current?.Resources.TryGetValue(key, out var value) == true
            ? value as Style
            : null;
    }

    /// <summary>
    /// Right-aligned footer row with the popup buttons in the given order; both popups pass cancel
    /// first, then the confirm button.
    /// </summary>
    private static View BuildPopupFooter(params Button[] buttons)
    {
        var actions = new HorizontalStackLayout { Spacing = 12, HorizontalOptions = LayoutOptions.End };
        foreach (var button in buttons)
            actions.Children.Add(button);
        return new Border
        {
            Style = TryGetStyle(StylePopupFooter),
            Margin = new Thickness(0, 4, 0, 12),
            Content = actions
        };
    }

    /// <summary>
    /// Form for creating or editing an item. A null item means create mode with defaults, otherwise
    /// fields are prefilled. Closing returns a create DTO, or null on cancel.
    /// </summary>
    private sealed class GegenstandPopup : Popup<MaterialVerleihGegenstandCreateDto>
    {
        private static readonly string[] AusleihbarOptions = { "Intern", "Intern und Extern" };
        private static readonly string[] JaNeinOptions = { "Ja", "Nein" };
        private static readonly string[] BesitzerOptions = { "Einsatzabteilung", "Ehrenabteilung", "Jugendfeuerwehr", "Kinderfeuerwehr", "Brandschutzerzieher", "Sonstige" };
        /// <summary>
        /// Maps DTO field names to their input controls; the builder methods fill it while the form
        /// is built, and Save, Text and the two state handlers read it back by the same keys.
        /// </summary>
        private readonly Dictionary<string, View> _fields = new();

        public GegenstandPopup(MaterialVerleihGegenstandReadDto item)
        {
            // Outside taps close the popup; the callers check WasDismissedByTappingOutsideOfPopup
            // and treat this like cancel.
            CanBeDismissedByTappingOutsideOfPopup = true;
            Content = BuildContent(item);
        }

        /// <summary>
        /// Builds four two-column sections of inputs, wires the two dependent fields, and adds a
        /// fixed 900×620 layout with a scrolling form and footer.
        /// </summary>
        private View BuildContent(MaterialVerleihGegenstandReadDto item)
        {
            var title = new Label { Text = item == null ? "Gegenstand anlegen" : "Gegenstand bearbeiten", Style = TryGetStyle(StylePopupTitleLabel) };
            var form = new VerticalStackLayout
            {
                Spacing = 12,
                Padding = new Thickness(0, 0, 4, 10),
                Children =
                {
                    Section("Stammdaten",
                        Entry("Bezeichnung *", "bezeichnung", item?.bezeichnung),
                        Entry("Artikelnummer", "artikelnummer", item?.artikelnummer),
                        Entry("Anzahl", "anzahl", item?.anzahl.ToString()),
                        DateEntry("Anschaffungsdatum", "anschaffungsdatum", item?.anschaffungsdatum),
                        Entry("Anschaffungspreis", "anschaffungspreis", item?.anschaffungspreis is decimal p ? p.ToString("0.00") : null)),
                    Section("Status",
                        Picker("Verfuegbar", "available", JaNeinOptions, item?.available == false ? "Nein" : "Ja"),
                        Entry("Verliehen an", "lend_to", item?.lend_to)),
                    Section("Ausleihe",
                        Picker("Ausleihbar von", "ausleihbar_von", AusleihbarOptions, item?.ausleihbar_von ?? "Intern"),
                        Entry("Leihgebuehr/Tag", "leihgebuehr_tag", item?.leihgebuehr_tag is decimal d ? d.ToString("0.00") : null),
                        Entry("Leihgebuehr/Woche", "leihgebuehr_woche", item?.leihgebuehr_woche is decimal w ? w.ToString("0.00") : null),
                        Picker("Lieferung", "lieferung", JaNeinOptions, item?.lieferung ?? "Nein"),
                        Picker("Selbstabholer", "selbstabholer", JaNeinOptions, item?.selbstabholer ?? "Ja")),
                    Section("Besitz",
                        Picker("Besitzer", "besitzer", BesitzerOptions, item?.besitzer ?? "Einsatzabteilung"),
                        Entry("Besitzer Sonstige", "besitzer_sonstige", item?.besitzer_sonstige))
                }
            };
            // The indexer finds these keys because the form above has already registered every
            // field; the handlers are wired and then run once so the start state matches the
            // preset values.
            if (_fields["besitzer"] is Picker ownerPicker)
            {
                ownerPicker.SelectedIndexChanged += (_, _) => UpdateSonstigeState();
                UpdateSonstigeState();
            }
            if (_fields["available"] is Picker availablePicker)
            {
                availablePicker.SelectedIndexChanged += (_, _) => UpdateLendToState();
                UpdateLendToState();
            }
            var scroll = new ScrollView { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Always, Padding = new Thickness(0, 0, 10, 0) };
            var cancel = new Button { Text = "Abbrechen", Style = TryGetStyle(StylePopupActionSecondary) };
            // The close is queued through the dispatcher; a null result tells the caller nothing
            // was entered.
            cancel.Clicked += (_, _) => Dispatcher.Dispatch(async () => await CloseAsync(null));
            var save = new Button { Text = "Speichern", Style = TryGetStyle(StylePopupActionPrimary) };
            // Save may return without closing, so the popup stays open when the name is missing.
            save.Clicked += (_, _) => Save();
            var grid = new Grid
            {
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Star }, new RowDefinition { Height = GridLength.Auto } },
                RowSpacing = 12,
                WidthRequest = 900,
                HeightRequest = 620
            };
            grid.Children.Add(title);
            Grid.SetRow(scroll, 1);
            grid.Children.Add(scroll);
            var footer = BuildPopupFooter(cancel, save);
            Grid.SetRow(footer, 2);
            grid.Children.Add(footer);
            return new Border { Style = TryGetStyle(StylePopupRootBorder), Content = grid };
        }

        /// <summary>
        /// Same two-per-line layout as DetailSection: child i goes to row i / 2, column i % 2.
        /// </summary>
        private View Section(string title, params View[] children)
        {
            var grid = new Grid { ColumnSpacing = 14, RowSpacing = 10 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            for (var i = 0; i < children.Length; i++)
            {
                var split = i / 2;
                if (grid.RowDefinitions.Count <= split)
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(children[i], split);
                Grid.SetColumn(children[i], i % 2);
                grid.Children.Add(children[i]);
            }
            return new VerticalStackLayout
            {
                Spacing = 6,
                Children =
                {
                    new Label { Text = title, FontAttributes = FontAttributes.Bold, FontSize = 14, TextColor = PrimaryText },
                    grid
                }
            };
        }

        /// <summary>
        /// Creates a text entry and registers it under key. Keys containing "preis", "gebuehr" or
        /// "anzahl" get a numeric keyboard; here that is anschaffungspreis, both fee fields and
        /// anzahl.
        /// </summary>
        private View Entry(string label, string key, string value)
        {
            var entry = new Entry { Placeholder = label, Text = value, Style = TryGetStyle(StyleFieldEntry), FontSize = 12 };
            if (key.Contains("preis", StringComparison.OrdinalIgnoreCase) || key.Contains("gebuehr", StringComparison.OrdinalIgnoreCase) || key.Contains("anzahl", StringComparison.OrdinalIgnoreCase))
                entry.Keyboard = Keyboard.Numeric;
            // A repeated key would replace the earlier control, so each key is used once in the
            // form.
            _fields[key] = entry;
            return Wrap(label, entry);
        }

        /// <summary>
        /// Registers a DatePicker under key, starting at the parsed stored date or today.
        /// </summary>
        private View DateEntry(string label, string key, string value)
        {
            var picker = new DatePicker
            {
                Date = DateTime.TryParse(value, out var parsed) ? parsed : DateTime.Today,
                FontSize = 12
            };
            _fields[key] = picker;
            return Wrap(label, picker);
        }

        /// <summary>
        /// Registers a picker with a copy of the options and selects the entry equal to selected,
        /// ignoring case; a value not in the list selects the first option. Example: stored "intern
        /// und extern" selects "Intern und Extern".
        /// </summary>
        private View Picker(string label, string key, IEnumerable<string> values, string selected)
        {
            var picker = new Picker { Title = label, ItemsSource = values.ToList(), Style = TryGetStyle(StyleFieldPicker), FontSize = 12 };
            picker.SelectedItem = picker.ItemsSource.Cast<string>().FirstOrDefault(x => string.Equals(x, selected, StringComparison.OrdinalIgnoreCase)) ?? picker.ItemsSource.Cast<string>().FirstOrDefault();
            _fields[key] = picker;
            return Wrap(label, picker);
        }

        /// <summary>
        /// Places a small caption label above the input control.
        /// </summary>
        private static View Wrap(string label, View input)
        {
            return new VerticalStackLayout
            {
                Spacing = 3,
                Children =
                {
                    new Label { Text = label, FontSize = 11, TextColor = Color.FromArgb("#374151") },
                    input
                }
            };
        }

        /// <summary>
        /// Enables "Besitzer Sonstige" only while the owner is "Sonstige"; any other owner clears
        /// and disables it. The initial call clears a stored value when the owner is not
        /// "Sonstige".
        /// </summary>
        private void UpdateSonstigeState()
        {
            if (!_fields.TryGetValue("besitzer", out var pickerView) || pickerView is not Picker picker)
                return;
            if (!_fields.TryGetValue("besitzer_sonstige", out var entryView) || entryView is not Entry entry)
                return;
            var isSonstige = string.Equals(picker.SelectedItem?.ToString(), "Sonstige", StringComparison.OrdinalIgnoreCase);
            entry.IsEnabled = isSonstige;
            if (!isSonstige)
                entry.Text = null;
        }

        /// <summary>
        /// The borrower field is editable only while "Verfuegbar" is not "Ja"; switching to "Ja"
        /// clears it.
        /// </summary>
        private void UpdateLendToState()
        {
            if (!_fields.TryGetValue("available", out var pickerView) || pickerView is not Picker picker)
                return;
            if (!_fields.TryGetValue("lend_to", out var lendToView) || lendToView is not Entry lendTo)
                return;
            var isAvailable = string.Equals(picker.SelectedItem?.ToString(), "Ja", StringComparison.OrdinalIgnoreCase);
            lendTo.IsEnabled = !isAvailable;
            if (isAvailable)
                lendTo.Text = null;
        }

        /// <summary>
        /// Reads every field back into a create DTO, applies the defaults for empty pickers, and
        /// closes with it. A blank Bezeichnung keeps the popup open without any message.
        /// </summary>
        private void Save()
        {
            // Only "Nein" means not available; an empty picker counts as available.
            var isAvailable = Text("available") != "Nein";
            var dto = new MaterialVerleihGegenstandCreateDto
            {
                bezeichnung = Text("bezeichnung") ?? "",
                artikelnummer = Text("artikelnummer"),
                anschaffungsdatum = DateText("anschaffungsdatum"),
                anschaffungspreis = Decimal("anschaffungspreis"),
                ausleihbar_von = Text("ausleihbar_von") ?? "Intern",
                leihgebuehr_tag = Decimal("leihgebuehr_tag"),
                leihgebuehr_woche = Decimal("leihgebuehr_woche"),
                lieferung = Text("lieferung") ?? "Nein",
                selbstabholer = Text("selbstabholer") ?? "Ja",
                besitzer = Text("besitzer") ?? "Einsatzabteilung",
                besitzer_sonstige = Text("besitzer_sonstige"),
                available = isAvailable,
                lend_to = isAvailable ? null : Text("lend_to"),
                anzahl = Int("anzahl") ?? 0
            };
            if (string.IsNullOrWhiteSpace(dto.bezeichnung))
                return;
            // Compared with exact case, matching the option text in BesitzerOptions.
            if (dto.besitzer != "Sonstige")
                dto.besitzer_sonstige = null;
            Dispatcher.Dispatch(async () => await CloseAsync(dto));
        }

        /// <summary>
        /// Reads an Entry's text or a Picker's selected item; unknown keys and blank values give
        /// null, and other values are trimmed.
        /// </summary>
        private string Text(string key)
        {
            if (!_fields.TryGetValue(key, out var view))
                return null;
            var value = view switch
            {
                Entry entry => entry.Text,
                Picker picker => picker.SelectedItem?.ToString(),
                _ => null
            };
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Writes the picked date as yyyy-MM-dd, or null if the key is not a DatePicker.
        /// </summary>
        private string DateText(string key)
        {
            return _fields.TryGetValue(key, out var view) && view is DatePicker picker ? picker.Date?.ToString("yyyy-MM-dd") : null;
        }

        /// <summary>
        /// Parses with the current culture and clamps at zero, e.g. "-3" gives 0 and "abc" gives
        /// null.
        /// </summary>
        private int? Int(string key)
        {
            return int.TryParse(Text(key), out var value) ? Math.Max(0, value) : null;
        }

        /// <summary>
        /// German format is tried first when the text has a comma, so "1.234,50" gives 1234.50. Otherwise or if that fails, spaces are
        /// removed and a comma becomes a point for an invariant parse. Text that still fails gives
        /// null, so a bad amount is saved as empty without any message.
        /// </summary>
        private decimal? Decimal(string key)
        {
            var raw = Text(key);
            if (string.IsNullOrWhiteSpace(raw))
                return null;
            // Currency marks are removed before parsing, e.g. "12,50 EUR" becomes "12,50" and "€
            // 8" becomes "8".
            raw = raw.Replace("EUR", "", StringComparison.OrdinalIgnoreCase).Replace("€", "").Trim();
            var culture = CultureInfo.GetCultureInfo("de-DE");
            if (raw.Contains(',') && decimal.TryParse(raw, NumberStyles.Number | NumberStyles.AllowThousands | NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowCurrencySymbol, culture, out var parsed))
                return parsed;
            var normalized = raw.Replace(" ", "").Replace(',', '.');
            // Example for the fallback: "12.5" has no comma and parses invariantly as 12.5; "1
            // 234,5" becomes "1234.5" if the German parse rejects it.
            return decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out parsed) ? parsed : null;
        }
    }

    /// <summary>
    /// Form for one planned loan of an item: borrower, count, and start and return date and time.
    /// It closes with a create DTO tied to the item's id, or with null on cancel.
    /// </summary>
    private sealed class AusleihePopup : Popup<MaterialVerleihAusleiheCreateDto>
    {
        private readonly MaterialVerleihGegenstandReadDto _item;
        private readonly Entry _lendTo;
        private readonly Entry _anzahlLend;
        private readonly DatePicker _startDate;
        private readonly TimePicker _startTime;
        private readonly DatePicker _endDate;
        private readonly TimePicker _endTime;

        /// <summary>
        /// The input controls are created before BuildContent, which places these same instances
        /// into the layout.
        /// </summary>
        public AusleihePopup(MaterialVerleihGegenstandReadDto item)
        {
            _item = item;
            _lendTo = new Entry { Placeholder = "Ausleiher", Style = TryGetStyle(StyleFieldEntry), FontSize = 12 };
            _anzahlLend = new Entry { Placeholder = "Anzahl", Text = "1", Keyboard = Keyboard.Numeric, Style = TryGetStyle(StyleFieldEntry), FontSize = 12 };
            _startDate = new DatePicker { Date = DateTime.Today, FontSize = 12 };
            // The start is preset to now and the return to two hours later; the seconds of the
            // current time stay in the preset time values.
            _startTime = new TimePicker { Time = DateTime.Now.TimeOfDay, Format = "HH:mm", FontSize = 12 };
            // The return date comes from now plus two hours, so at 23:00 it is preset to tomorrow
            // at 01:00, while the start date stays today.
            _endDate = new DatePicker { Date = DateTime.Now.AddHours(2).Date, FontSize = 12 };
            _endTime = new TimePicker { Time = DateTime.Now.AddHours(2).TimeOfDay, Format = "HH:mm", FontSize = 12 };
            CanBeDismissedByTappingOutsideOfPopup = true;
            Content = BuildContent();
        }

        /// <summary>
        /// Builds a fixed 640×420 layout: title with the item name, the form, and a footer with
        /// Abbrechen and Planen.
        /// </summary>
        private View BuildContent()
        {
            var title = new Label { Text = "Ausleihe planen - " + _item.bezeichnung, Style = TryGetStyle(StylePopupTitleLabel) };
            var form = new VerticalStackLayout
            {
                Spacing = 12,
                Children =
                {
                    Wrap("Ausleiher *", _lendTo),
                    Wrap($"Anzahl * (verfuegbar: {_item.anzahl})", _anzahlLend),
                    Section("Beginn", Wrap("Datum", _startDate), Wrap("Uhrzeit", _startTime)),
                    Section("Rueckgabe", Wrap("Datum", _endDate), Wrap("Uhrzeit", _endTime))
                }
            };
            var cancel = new Button { Text = "Abbrechen", Style = TryGetStyle(StylePopupActionSecondary) };
            cancel.Clicked += (_, _) => Dispatcher.Dispatch(async () => await CloseAsync(null));
            var save = new Button { Text = "Planen", Style = TryGetStyle(StylePopupActionPrimary) };
            save.Clicked += (_, _) => Save();
            var grid = new Grid
            {
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Star }, new RowDefinition { Height = GridLength.Auto } },
                RowSpacing = 12,
                WidthRequest = 640,
                HeightRequest = 420
            };
            grid.Children.Add(title);
            Grid.SetRow(form, 1);
            grid.Children.Add(form);
            var footer = BuildPopupFooter(cancel, save);
            Grid.SetRow(footer, 2);
            grid.Children.Add(footer);
            return new Border { Style = TryGetStyle(StylePopupRootBorder), Content = grid };
        }

        /// <summary>
        /// Puts each child in the column matching its index; the callers pass exactly two, date and
        /// time.
        /// </summary>
        private static View Section(string title, params View[] children)
        {
            var grid = new Grid { ColumnSpacing = 14 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            for (var i = 0; i < children.Length; i++)
            {
                Grid.SetColumn(children[i], i);
                grid.Children.Add(children[i]);
            }
            return new VerticalStackLayout
            {
                Spacing = 6,
                Children =
                {
                    new Label { Text = title, FontAttributes = FontAttributes.Bold, FontSize = 14, TextColor = PrimaryText },
                    grid
                }
            };
        }

        private static View Wrap(string label, View input)
        {
            return new VerticalStackLayout
            {
                Spacing = 3,
                Children =
                {
                    new Label { Text = label, FontSize = 11, TextColor = Color.FromArgb("#374151") },
                    input
                }
            };
        }

        /// <summary>
        /// Only the borrower is checked. A count that does not parse is sent as 1, and the end is
        /// not checked against the start.
        /// </summary>
        private void Save()
        {
            // Text is trimmed, so a borrower of only spaces counts as empty and the popup stays
            // open without a message.
            var lendTo = (_lendTo.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(lendTo))
                return;
            // Dates are written as yyyy-MM-dd and times as hh:mm:ss, with hh the 24-hour part of
            // the TimeSpan, e.g. 14:30 gives "14:30:00".
            Dispatcher.Dispatch(async () => await CloseAsync(new MaterialVerleihAusleiheCreateDto
            {
                gegenstand_id = _item.gegenstand_id,
                lend_to = lendTo,
                anzahl_lend = int.TryParse(_anzahlLend.Text, out var anzahl) ? anzahl : 1,
                lend_start_date = _startDate.Date?.ToString("yyyy-MM-dd"),
                lend_start_time = _startTime.Time?.ToString(@"hh\:mm\:ss"),
                lend_end_date = _endDate.Date?.ToString("yyyy-MM-dd"),
                lend_end_time = _endTime.Time?.ToString(@"hh\:mm\:ss")
            }));
        }
    }
}
