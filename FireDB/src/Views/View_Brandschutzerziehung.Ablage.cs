using FireDB.Models;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FireDB.Views;

public partial class View_Brandschutzerziehung
{
	/// <summary>
	/// Loads both lists before any UI is built. If either load throws, only an alert is shown and
	/// no overlay opens, so the rest of the method always has both lists.
	/// </summary>
	private async void ShowUnterlagenOverlay()
	{
    List<BrandschutzerziehungUnterlageReadDto> allItems;
    List<BrandschutzerziehungVeranstaltungReadDto> allEvents;

    try
    {
        allItems = await _store.GetUnterlagenAsync();
        allEvents = await _store.GetAlleVeranstaltungenAsync();
    }
    catch (Exception ex)
    {
        await _mainPage.DisplayAlert("Unterlagen", ex.Message, "OK");
        return;
    }

#if SECOND_COPY
    BrandschutzerziehungUnterlageReadDto? selectedItem = null;
    BrandschutzerziehungVeranstaltungReadDto? selectedEvent = null;
#endif
    // The list shows filteredItems, sorted by typ and then name. allItems stays the full set that
    // the search filter rebuilds from, so the two must not be swapped.
    var filteredItems = new System.Collections.ObjectModel.ObservableCollection<BrandschutzerziehungUnterlageReadDto>(
        allItems.OrderBy(x => x.typ).ThenBy(x => x.name));
    // Events are sorted by datum and then betreff. This collection is also passed to the assign
    // action so that action can update the shown events.
    var orderedEvents = new System.Collections.ObjectModel.ObservableCollection<BrandschutzerziehungVeranstaltungReadDto>(
        allEvents.OrderBy(x => x.datum).ThenBy(x => x.betreff));

    var search = EntryField();
    search.Placeholder = "Unterlagen suchen";

    var typ = EntryField();
    var name = EntryField();
    var hersteller = EntryField();
    var bestand = EntryField();
    bestand.Keyboard = Keyboard.Numeric;
    var beschreibung = new Editor
    {
        BackgroundColor = Colors.White,
        TextColor = PrimaryText,
        HeightRequest = 86,
        MaxLength = 300,
        AutoSize = EditorAutoSizeOption.Disabled
    };

    var zuordnungAnzahl = EntryField();
    zuordnungAnzahl.Placeholder = "Anzahl";
    zuordnungAnzahl.Keyboard = Keyboard.Numeric;
    zuordnungAnzahl.Text = "1";
    zuordnungAnzahl.WidthRequest = 55;

    var bestandsAnzahl = EntryField();
    bestandsAnzahl.Placeholder = "Anzahl";
    bestandsAnzahl.Keyboard = Keyboard.Numeric;
    bestandsAnzahl.Text = "1";
    bestandsAnzahl.WidthRequest = 55;

    var save = new Button { Text = "Speichern", Style = TryGetStyle(StylePopupPrimary) };
    var create = new Button { Text = "Neu", Style = TryGetStyle(StylePopupSecondary) };
    var deleteItem = new Button
    {
        Text = "Löschen",
        Style = TryGetStyle(StylePopupSecondary),
        BackgroundColor = Color.FromArgb("#B91C1C"),
        IsEnabled = false
    };
    var assign = new Button { Text = "Veranstaltung zuordnen", Style = TryGetStyle(StylePopupPrimary), IsEnabled = false };
    var consume = new Button { Text = "Eigenverbrauch", Style = TryGetStyle(StylePopupSecondary), IsEnabled = false };
    var refill = new Button { Text = "Auffüllen", Style = TryGetStyle(StylePopupSecondary), IsEnabled = false };

#if SECOND_COPY
    var itemList = new CollectionView
    {
        ItemsSource = filteredItems,
        SelectionMode = SelectionMode.Single,
        HeightRequest = 250,
        EmptyView = EmptyLabel("Keine Unterlagen gefunden."),
        ItemTemplate = new DataTemplate(() =>
        {
            var titleLabel = new Label { FontSize = 12, FontAttributes = FontAttributes.Bold, TextColor = PrimaryText, LineBreakMode = LineBreakMode.TailTruncation };
            var subtitleLabel = new Label { FontSize = 12, TextColor = MutedText, LineBreakMode = LineBreakMode.TailTruncation };
            var bestandLabel = new Label { FontSize = 12, FontAttributes = FontAttributes.Bold, TextColor = PrimaryText, HorizontalTextAlignment = TextAlignment.End, HorizontalOptions = LayoutOptions.End };

            return Border(new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 10,
                Children =
                {
                    new VerticalStackLayout
                    {
                        Spacing = 4,
                        Children =
                        {
                            titleLabel,
                            subtitleLabel
                        }
                    },
                    new VerticalStackLayout
                    {
                        Spacing = 4,
                        Children =
                        {
                            bestandLabel
                        }
                    }.Apply(layout => Grid.SetColumn(layout, 1))
                }
            }.Apply(grid =>
            {
                titleLabel.SetBinding(Label.TextProperty, "name");
                // The binding path "." hands the whole item to the converter, so the caption can
                // combine several fields.
                subtitleLabel.SetBinding(Label.TextProperty, new Binding(".", converter: new BrandschutzerziehungUnterlageCaptionConverter()));
                bestandLabel.SetBinding(Label.TextProperty, "bestand");
            }), topMargin: 0);
        })
    };

    // Every change of selection refills the form from the selected item, or clears it when nothing
    // is selected. The stock amount goes back to "1" so a consume or refill amount from an earlier
    // item is not reused.
    itemList.SelectionChanged += (_, _) =>
    {
        selectedItem = itemList.SelectedItem as BrandschutzerziehungUnterlageReadDto;
        typ.Text = selectedItem?.typ;
        name.Text = selectedItem?.name;
        hersteller.Text = selectedItem?.hersteller;
        beschreibung.Text = selectedItem?.beschreibung;
        bestand.Text = selectedItem?.bestand.ToString();
        bestandsAnzahl.Text = "1";
        SetFormEnabled(selectedItem != null);
        deleteItem.IsEnabled = selectedItem != null;
        // Assigning needs both an item and an event. The same check runs in the event list
        // handler, so either selection order enables the button.
        assign.IsEnabled = selectedItem != null && selectedEvent != null;
        consume.IsEnabled = selectedItem != null;
        refill.IsEnabled = selectedItem != null;
    };

    var eventList = new CollectionView
    {
        ItemsSource = orderedEvents,
        SelectionMode = SelectionMode.Single,
        HeightRequest = 250,
        EmptyView = EmptyLabel("Keine Veranstaltungen gefunden."),
        ItemTemplate = new DataTemplate(() =>
        {
            var label = new Label
            {
                FontSize = 13,
                TextColor = PrimaryText,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            var icon = new Label
            {
                FontSize = 14,
                TextColor = PrimaryText,
                VerticalOptions = LayoutOptions.Center
            };
            // The checkbox is disabled because it only displays istAbgeschlossen and is not meant
            // to be changed here.
            var completedCheckbox = new CheckBox
            {
                IsEnabled = false,
                VerticalOptions = LayoutOptions.Center
            };

            return Border(new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 10,
                Children =
                {
                    label,
                    icon.Apply(x => Grid.SetColumn(x, 1)),
                    completedCheckbox.Apply(x => Grid.SetColumn(x, 2))
                }
            }.Apply(grid =>
            {
                // The whole event is given to the caption converter. The icon depends only on
                // istWiederholung.
                label.SetBinding(Label.TextProperty, new Binding(".", converter: new BrandschutzerziehungVeranstaltungCaptionConverter()));
                icon.SetBinding(Label.TextProperty, new Binding("istWiederholung", converter: new BrandschutzerziehungDetailRepeatConverter()));
                icon.TextColor = MutedText;
                completedCheckbox.SetBinding(CheckBox.IsCheckedProperty, "istAbgeschlossen");
            }), topMargin: 0);
        })
    };

    // Each event selection creates a new details header button, enabled only while an event is
    // selected, and opens the details overlay for that selection.
    eventList.SelectionChanged += async (_, _) =>
    {
        selectedEvent = eventList.SelectedItem as BrandschutzerziehungVeranstaltungReadDto;
        assign.IsEnabled = selectedItem != null && selectedEvent != null;
        var detailHeader = HeaderIconButton("external-link", "Details", () => { }, "#E0F2FE", "#BAE6FD", "#1D4ED8");
        detailHeader.IsEnabled = selectedEvent != null;
        await ShowSelectedMaterialEventDetailsOverlay(selectedEvent, detailHeader, logListHeight: 320, logListTopMargin: -4, logListOffsetX: 12);
    };

    // Runs on every keystroke and matches the search text against typ, name, hersteller and
    // beschreibung.
    search.TextChanged += (_, e) => Filter(filteredItems, allItems, e.NewTextValue, x => x.typ, x => x.name, x => x.hersteller, x => x.beschreibung);
    create.Clicked += async (_, _) =>
    {
        WizardBestandResetron.Connection = App.Client;
        await NavigateWizardBestandAsync();
    };
    // The save, delete, assign and stock actions get getter and setter lambdas instead of the
    // current value. That way each click works on the selection at click time and can replace it.
    save.Clicked += async (_, _) => await SaveMaterial(true, () => selectedItem, v => selectedItem = v, typ, name, hersteller, bestand, beschreibung, ShowPlaceholderOverlay);
    deleteItem.Clicked += async (_, _) => await DeleteMaterialWithConfirmation(() => selectedItem, v => selectedItem = v);
    assign.Clicked += async (_, _) => await AssignMaterialToEvent(() => selectedItem, () => selectedEvent, zuordnungAnzahl, allItems, allEvents, filteredItems, orderedEvents);
    consume.Clicked += async (_, _) => await AdjustMaterialStock(() => selectedItem, bestandsAnzahl, hersteller, name, typ, bestand, true, allItems, filteredItems);
    refill.Clicked += async (_, _)  => await AdjustMaterialStock(() => selectedItem, bestandsAnzahl, hersteller, name, typ, bestand, false, allItems, filteredItems);
#else
    // The list, its handlers and the actions work on the overlay's state (UnterlagenOverlayState, in
    // .OverlayState; handlers in .UnterlagenHandlers/.UnterlagenBewegung).
    var state = new UnterlagenOverlayState
    {
        view = this, search = search, typ = typ, name = name, hersteller = hersteller, bestand = bestand, beschreibung = beschreibung,
        deleteItem = deleteItem, assign = assign, consume = consume, refill = refill, zuordnungAnzahl = zuordnungAnzahl, bestandsAnzahl = bestandsAnzahl,
        allItems = allItems, filteredItems = filteredItems, allEvents = allEvents, orderedEvents = orderedEvents
    };
    var itemList = new CollectionView
    {
        ItemsSource = filteredItems,
        SelectionMode = SelectionMode.Single,
        HeightRequest = 250,
        EmptyView = EmptyLabel("Keine Unterlagen gefunden."),
        ItemTemplate = new DataTemplate(state.CreateUnterlageTemplate)
    };
    state.itemList = itemList;
    itemList.SelectionChanged += state.OnItemSelectionChanged;
    var eventList = new CollectionView
    {
        ItemsSource = orderedEvents,
        SelectionMode = SelectionMode.Single,
        HeightRequest = 250,
        EmptyView = EmptyLabel("Keine Veranstaltungen gefunden."),
        ItemTemplate = new DataTemplate(state.CreateEventMovementsTemplate)
    };
    eventList.SelectionChanged += state.OnVeranstaltungSelectionChanged;
    search.TextChanged += (_, _) => state.ApplyFilter();
    create.Clicked += state.OnNew;
    save.Clicked += state.OnCreateOrUpdate;
    deleteItem.Clicked += state.OnDelete;
    assign.Clicked += state.OnAssignToEvent;
    consume.Clicked += state.OnMarkConsumed;
    refill.Clicked += state.OnRefill;
    state.ClearDetails();
#endif

    var grid = new Grid
    {
        ColumnDefinitions =
        {
            new ColumnDefinition { Width = GridLength.Star },
            new ColumnDefinition { Width = GridLength.Star }
        },
        ColumnSpacing = 12,
        Children =
        {
            new VerticalStackLayout { Spacing = 8, Children = { SectionTitle("Unterlagen"), search, itemList } },
            new VerticalStackLayout { Spacing = 8, Children = { SectionTitle("Veranstaltung"), eventList } }.Apply(layout =>
            {
                Grid.SetColumn(layout, 1);
            })
        }
    };

    var formGrid = new Grid
    {
        ColumnDefinitions =
        {
            new ColumnDefinition { Width = new GridLength(220) },
            new ColumnDefinition { Width = new GridLength(220) },
            new ColumnDefinition { Width = new GridLength(220) },
            new ColumnDefinition { Width = new GridLength(220) }
        },
        RowDefinitions =
        {
            new RowDefinition { Height = GridLength.Auto }
        },
        ColumnSpacing = 12,
        RowSpacing = 8
    };

    AddFormField(formGrid, "Typ", typ, 0, 0);
    AddFormField(formGrid, "Name", name, 0, 1);
    AddFormField(formGrid, "Hersteller", hersteller, 0, 2);
    AddFormField(formGrid, "Anzahl", bestand, 0, 3);

    var eventActions = new HorizontalStackLayout
    {
        Spacing = 10,
        Children =
        {
            zuordnungAnzahl,
            assign
        }
    };

    var buttonsRow1 = new HorizontalStackLayout
    {
        Spacing = 10,
        Children =
        {
            create,
            save,
            deleteItem
        }
    };

    var stockActions = new HorizontalStackLayout
    {
        Spacing = 10,
        Children =
        {
            bestandsAnzahl,
            consume,
            refill
        }
    };

    var editContent = new VerticalStackLayout
    {
        Spacing = 12,
        Children =
        {
            grid,
            SectionTitle("Unterlage bearbeiten"),
            formGrid,
            new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(520) },
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                ColumnSpacing = 12,
                Children =
                {
                    new VerticalStackLayout
                    {
                        Spacing = 8,
                        Children =
                        {
                            new VerticalStackLayout
                            {
                                Spacing = 3,
                                Children =
                                {
                                    new Label { Text = "Bemerkung", FontSize = 12, TextColor = MutedText },
                                    beschreibung
                                }
                            }
                        }
                    },
                    new VerticalStackLayout
                    {
                        Spacing = 8,
                        VerticalOptions = LayoutOptions.Start,
                        Children =
                        {
                            eventActions,
                            stockActions
                        }
                    }.Apply(layout =>
                    {
                        Grid.SetColumn(layout, 1);
                    })
                }
            }
        }
    };

#if SECOND_COPY
    // The form starts enabled before any selection. After that, each selection change sets it from
    // whether an item is selected.
    SetFormEnabled(true);
#endif

    // Scrolling is turned off because both lists have a fixed height of 250 and scroll on their
    // own. The create, save and delete buttons go into the left part of the footer.
    ShowOverlay(
        "Unterlagen",
        editContent,
        null,
        width: 1120,
        height: 700,
        closeText: "Schließen",
        footerLeft: buttonsRow1,
        useScroll: false);
	}

	private void ShowPlaceholderOverlay(string title)
	{
    var content = new VerticalStackLayout
    {
        Spacing = 8,
        Children =
        {
            SectionTitle(title),
            new Label { Text = "Dieser Bereich wird in einem nächsten Schritt aufgebaut.", TextColor = MutedText, FontSize = 14 }
        }
    };

    ShowOverlay(title, content, null);
	}

	/// <summary>
	/// Shows one modal card over a dimmed backdrop. The card has a title row, content and a footer
	/// with a divider.
	/// </summary>
	private void ShowOverlay(
		string title,
		View content,
		Button? primaryAction,
		Button? leadingAction = null,
		double width = MemberCardPopupWidth,
		double? height = null,
		View? headerAside = null,
		double headerAsideOffset = 0,
		string closeText = "Abbrechen",
		View? footerLeft = null,
		bool useScroll = true)
	{
    // Only one overlay can exist at a time. Any overlay already shown is removed before the new
    // one is built.
    CloseOverlay();

    // With no explicit height, the card takes 80 % of the available height.
    var heightValue = height ?? GetOverlayHeight();

    _overlay = new Grid
    {
        BackgroundColor = Color.FromRgba(0, 0, 0, 0.35),
        Padding = 36,
        ZIndex = 90
    };

    var closeButton = new Button { Text = closeText, Style = TryGetStyle(StylePopupSecondary) };
    closeButton.Clicked += (_, _) => CloseOverlay();

    var overlayButtons = new HorizontalStackLayout
    {
        Spacing = 10,
        HorizontalOptions = LayoutOptions.End,
        Children = { closeButton }
    };

    if (leadingAction is not null)
        overlayButtons.Children.Add(leadingAction);
    if (primaryAction is not null)
        overlayButtons.Children.Add(primaryAction);

    var footerRight = new Grid
    {
        ColumnDefinitions =
        {
            new ColumnDefinition { Width = GridLength.Star },
            new ColumnDefinition { Width = GridLength.Auto }
        }
    };

    // footerLeft takes the star column and fills the space left of the fixed-width button group.
    if (footerLeft is not null)
        footerRight.Children.Add(footerLeft);

    Grid.SetColumn(overlayButtons, 1);
    footerRight.Children.Add(overlayButtons);

    var footer = new VerticalStackLayout
    {
        Spacing = 10,
        Children =
        {
            new BoxView
            {
                HeightRequest = 1,
                BackgroundColor = BorderColor,
                HorizontalOptions = LayoutOptions.Fill
            },
            footerRight
        }
    };

    // With useScroll false, the content has to fit the star row on its own. Nothing clips or
    // scrolls it.
    View scrollableContent = useScroll
        ? new ScrollView
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always
        }
        : content;

    // Row 0 holds the title, row 1 the content (star, so it takes the remaining height) and row 2
    // the footer.
    scrollableContent.Apply(x => Grid.SetRow(x, 1));
    footer.Apply(x => Grid.SetRow(x, 2));

    var overlayContent = new Grid
    {
        RowDefinitions =
        {
            new RowDefinition { Height = GridLength.Auto },
            new RowDefinition { Height = GridLength.Star },
            new RowDefinition { Height = GridLength.Auto },
        },
        RowSpacing = 12,
        Children =
        {
            new Grid
            {
                Children =
                {
                    new Label
                    {
                        Text = title,
                        FontSize = 20,
                        FontAttributes = FontAttributes.Bold,
                        TextColor = PrimaryText
                    }
                }
            }.Apply(grid =>
            {
                if (headerAside is not null)
                {
                    // headerAside shares the title's grid cell, so it sits on top of the title.
                    // The left margin shifts it right by headerAsideOffset so it clears the title
                    // text.
                    headerAside.Margin = new Thickness(headerAsideOffset, 0, 0, 0);
                    grid.Children.Add(headerAside);
                }
            }),
            scrollableContent,
            footer
        }
    };

    // HeightRequest and MaximumHeightRequest are the same, so the card has a fixed height whatever
    // its content.
    var card = new Border
    {
        BackgroundColor = Color.FromArgb("#FFF7ED"),
        Stroke = EventBorder,
        StrokeThickness = 1,
        Padding = 14,
        HorizontalOptions = LayoutOptions.Center,
        VerticalOptions = LayoutOptions.Center,
        WidthRequest = width,
        HeightRequest = heightValue,
        MaximumHeightRequest = heightValue,
        StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
        Content = overlayContent
    };

    _overlay.Children.Add(card);

    // The host is stored so that CloseOverlay removes the overlay from the same layout it was
    // added to.
    _overlayHost = GetOverlayHost();
    // The overlay spans every row and column of a grid host so the backdrop covers the whole host.
    // Math.Max(1, …) is there because a grid with no definitions still has one implicit row and
    // column, and a span of 0 is not allowed.
    if (_overlayHost is Grid overlayHostGrid)
    {
        Grid.SetRow(_overlay, 0);
        Grid.SetColumn(_overlay, 0);
        Grid.SetRowSpan(_overlay, Math.Max(1, overlayHostGrid.RowDefinitions.Count));
        Grid.SetColumnSpan(_overlay, Math.Max(1, overlayHostGrid.ColumnDefinitions.Count));
    }

    _overlayHost.Children.Add(_overlay);
	}

	/// <summary>
	/// Tries three sources in order: the page height, then the first window's height, then the main
	/// display. The first two are only used when they are greater than 0, which rules out the case
	/// where layout has not run yet.
	/// </summary>
	private double GetOverlayHeight()
	{
    if (_mainPage.Height > 0)
        return _mainPage.Height * 0.8;

    var reenterHeight = Application.Current?.Windows.FirstOrDefault()?.Height;
    if (reenterHeight is > 0)
        return Application.Current!.Windows.First().Height * 0.8;

    // Display size is in physical pixels and is divided by density to get device-independent
    // units. For example, 2160 / 1.5 = 1440, and 80 % of that gives 1152.
    var mainDisplayHeight = DeviceDisplay.MainDisplayInfo;
    return (mainDisplayHeight.Height / mainDisplayHeight.Density) * 0.8;
	}

	/// <summary>
	/// Uses the page content when it is a Layout and falls back to RootGrid otherwise.
	/// </summary>
	private Layout GetOverlayHost()
	{
    return _mainPage.Content as Layout
        ?? RootGrid;
	}

	private static GridItemsLayout CreateMemberCardItemsLayout()
	{
      return new GridItemsLayout(3, ItemsLayoutOrientation.Vertical)
      {
        HorizontalItemSpacing = 20,
        VerticalItemSpacing = 16
      };
	}

	/// <summary>
	/// Calling this with no overlay open does nothing. The fallback to RootGrid matches the
	/// fallback in GetOverlayHost.
	/// </summary>
	private void CloseOverlay()
	{
    if (_overlay is null)
        return;

    (_overlayHost ?? RootGrid).Children.Remove(_overlay);
    // Both fields are cleared so a second call is a no-op and the next ShowOverlay starts fresh.
    _overlay = null;
    _overlayHost = null;
	}

}

static class ViewApplyExtensions
{
    /// <summary>
    /// Runs the action on the view and returns it, so a view can be set up inline while a layout is built.
    /// </summary>
    public static T Apply<T>(this T target, Action<T> action)
    {
        action(target);
        return target;
    }
}
