/*
 * Builds the item views for the collection views on this screen. Each card is a stack of labels
 * bound by property name to the item in its binding context and wrapped by SelectableCard in a
 * rounded border. The border has a "Selected" visual state that the collection view switches on
 * when the item is selected. BuildSelectableErzieherList is the exception: it builds a whole
 * multi-select list whose selection is copied into _selectedErzieherIds, and it can take
 * preselected ids.
 */
using CommunityToolkit.Maui.Alerts;
using FireDB.Models;
using FireDB.Services;
using FireDB.Shared;
using FireDB.Views.Controls;
using FireDB.Views.Popups;
using System.Linq;

namespace FireDB.Views;

public partial class View_Brandschutzerziehung : ContentView
{
    /// <summary>
    /// Returns a multi-select list over _erzieher. After any change, _selectedErzieherIds holds the
    /// mitglied_id of each selected item. selectedIds preselects entries, and heightRequest
    /// defaults to MemberCardListHeight.
    /// </summary>
    private View BuildSelectableErzieherList(IReadOnlySet<string>? selectedIds = null, double heightRequest = MemberCardListHeight)
    {
        // The same _erzieher collection is the items source here and is also what selectedIds are
        // matched against below.
        var collectionView = new CollectionView
        {
            ItemsSource = _erzieher,
            ItemsLayout = CreateMemberCardItemsLayout(),
            SelectionMode = SelectionMode.Multiple,
            HeightRequest = heightRequest,
            EmptyView = EmptyLabel("Keine Brandschutzerzieher gefunden."),
            ItemTemplate = new DataTemplate(() =>
            {
                // A new card is made for each realized item, so the visual state groups below are
                // attached to each card separately.
                var card = new MemberIdCardView();
                // The "." path binds the whole item, not one of its properties, to the card's
                // Member property.
                card.SetBinding(MemberIdCardView.MemberProperty, ".");
                // CollectionView switches its item roots between the "Normal" and "Selected"
                // states of a group named "CommonStates". If the group or state names change,
                // selection no longer shows on the card.
                VisualStateManager.SetVisualStateGroups(card, new VisualStateGroupList
                {
                    new VisualStateGroup
                    {
                        Name = "CommonStates",
                        States =
                        {
                            new VisualState { Name = "Normal" },
                            new VisualState
                            {
                                Name = "Selected",
                                Setters =
                                {
                                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromArgb("#86EFAC") },
                                    new Setter { Property = Border.StrokeProperty, Value = Color.FromArgb("#2563EB") }
                                }
                            }
                        }
                    }
                });
                return card;
            })
        };

        // The handler is attached before SelectedItems is assigned below, so a preselection also
        // passes through it and fills _selectedErzieherIds.
        collectionView.SelectionChanged += (_, e) =>
        {
            // The id set is rebuilt from the full current selection instead of applying added or
            // removed items. A deselected card therefore drops out on the next change.
            _selectedErzieherIds.Clear();
            // OfType skips any selected object that is not a BrandschutzerziehungErzieherDto.
            foreach (var item in e.CurrentSelection.OfType<BrandschutzerziehungErzieherDto>())
            {
                _selectedErzieherIds.Add(item.mitglied_id);
            }
        };

        // With a null or empty selectedIds nothing is preselected, and _selectedErzieherIds is not
        // cleared here.
        if (selectedIds is not null && selectedIds.Count > 0)
        {
            // For example, with selectedIds {a, c} and items with ids a, b, c, items a and c start
            // selected. Ids with no matching item are ignored. Cast<object> matches the
            // object-typed SelectedItems list.
            collectionView.SelectedItems = _erzieher
                .Where(x => selectedIds.Contains(x.mitglied_id))
                .Cast<object>()
                .ToList();
        }

        return collectionView;
    }

    /// <summary>
    /// Card for a material loan on an event: name, loan start and return date.
    /// </summary>
    private View BuildEventMaterialLoanCard()
    {
        var title = new Label
        {
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            TextColor = PrimaryText,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        title.SetBinding(Label.TextProperty, nameof(BrandschutzerziehungMaterialAusleiheDto.AnzeigeText));

        var start = new Label { FontSize = 11, TextColor = MutedText, LineBreakMode = LineBreakMode.TailTruncation };
        // The stringFormat puts the bound start date after the "Ausleihe:" prefix.
        start.SetBinding(Label.TextProperty, nameof(BrandschutzerziehungMaterialAusleiheDto.AnzeigeStartDatum), stringFormat: "Ausleihe: {0}");

        var end = new Label { FontSize = 11, TextColor = MutedText, LineBreakMode = LineBreakMode.TailTruncation };
        end.SetBinding(Label.TextProperty, nameof(BrandschutzerziehungMaterialAusleiheDto.AnzeigeEndDatum), stringFormat: "Rückgabe: {0}");

        return SelectableCard(new VerticalStackLayout { Spacing = 2, Children = { title, start, end } });
    }

    /// <summary>
    /// Card for a handout on an event: display text and manufacturer line.
    /// </summary>
    private View BuildEventUnterlageCard()
    {
        var title = new Label
        {
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            TextColor = PrimaryText,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        title.SetBinding(Label.TextProperty, nameof(BrandschutzerziehungUnterlageVeranstaltungDto.AnzeigeText));

        var manufacturer = new Label { FontSize = 11, TextColor = MutedText, LineBreakMode = LineBreakMode.TailTruncation };
        // Bound to a BrandschutzerziehungUnterlageVeranstaltungDto member name, while the card displays event handout
        // items. This only resolves if the item in the binding context has a property called
        // hersteller.
        manufacturer.SetBinding(Label.TextProperty, nameof(BrandschutzerziehungUnterlageVeranstaltungDto.hersteller), stringFormat: "Hersteller: {0}");

        return SelectableCard(new VerticalStackLayout { Spacing = 2, Children = { title, manufacturer } });
    }

    /// <summary>
    /// Card for a vehicle reservation on an event: display text, start and end.
    /// </summary>
    private View BuildEventFahrzeugReservationCard()
    {
        var title = new Label
        {
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            TextColor = PrimaryText,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        title.SetBinding(Label.TextProperty, nameof(BrandschutzerziehungFahrzeugReservierungDto.AnzeigeText));

        var start = new Label { FontSize = 11, TextColor = MutedText, LineBreakMode = LineBreakMode.TailTruncation };
        start.SetBinding(Label.TextProperty, nameof(BrandschutzerziehungFahrzeugReservierungDto.AnzeigeStartDatum), stringFormat: "Start: {0}");

        var end = new Label { FontSize = 11, TextColor = MutedText, LineBreakMode = LineBreakMode.TailTruncation };
        end.SetBinding(Label.TextProperty, nameof(BrandschutzerziehungFahrzeugReservierungDto.AnzeigeEndDatum), stringFormat: "Ende: {0}");

        return SelectableCard(new VerticalStackLayout { Spacing = 2, Children = { title, start, end } });
    }

    /// <summary>
    /// Card for choosing a material item. It shows name, article number, available count and owner,
    /// and is highlighted when none is available.
    /// </summary>
    private View BuildMaterialSelectionCard()
    {
        var title = new Label
        {
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            TextColor = PrimaryText,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        title.SetBinding(Label.TextProperty, nameof(MaterialVerleihGegenstandReadDto.bezeichnung));

        var article = new Label { FontSize = 11, TextColor = MutedText, LineBreakMode = LineBreakMode.TailTruncation };
        article.SetBinding(Label.TextProperty, nameof(MaterialVerleihGegenstandReadDto.artikelnummer), stringFormat: "Artikelnummer: {0}");

        var quantity = new Label { FontSize = 11, TextColor = MutedText, LineBreakMode = LineBreakMode.TailTruncation };
        // The same anzahl value drives this label and the DataTrigger below.
        quantity.SetBinding(Label.TextProperty, nameof(MaterialVerleihGegenstandReadDto.anzahl), stringFormat: "Verfügbar: {0}");

        var owner = new Label { FontSize = 11, TextColor = MutedText, LineBreakMode = LineBreakMode.TailTruncation };
        // BesitzerText belongs to MaterialVerleihGegenstandReadDto, while the other labels
        // on this card use MaterialVerleihGegenstandReadDto names. The item needs to carry all of them.
        owner.SetBinding(Label.TextProperty, nameof(MaterialVerleihGegenstandReadDto.BesitzerText), stringFormat: "Besitzer: {0}");

        var content = new VerticalStackLayout { Spacing = 2, Children = { title, article, quantity, owner } };
        var card = SelectableCard(content);
        // When the bound anzahl equals 0, the trigger sets the conflict background and stroke on
        // the card. This marks items that have nothing available.
        card.Triggers.Add(new DataTrigger(typeof(Border))
        {
            Binding = new Binding(nameof(MaterialVerleihGegenstandReadDto.anzahl)),
            Value = 0,
            Setters =
            {
                new Setter { Property = VisualElement.BackgroundColorProperty, Value = ConflictBackground },
                new Setter { Property = Border.StrokeProperty, Value = ConflictBorder }
            }
        });

        return card;
    }

    /// <summary>
    /// Card for choosing a vehicle. Its colors come from the bound item rather than from fixed
    /// values.
    /// </summary>
    private View BuildFahrzeugSelectionCard()
    {
        var title = new Label
        {
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            TextColor = PrimaryText,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        // This path and the next are plain string literals, not nameof. A rename of the item's
        // properties is not caught at compile time, and the label just stays empty.
        title.SetBinding(Label.TextProperty, "fahrzeug_typ");

        var kenn = new Label { FontSize = 12, TextColor = MutedText, LineBreakMode = LineBreakMode.TailTruncation };
        kenn.SetBinding(Label.TextProperty, "fahrzeug_kennung", stringFormat: "Kennung: {0}");

        // The status line uses ConflictBorder as its text color regardless of the status value.
        var status = new Label { FontSize = 11, TextColor = ConflictBorder, LineBreakMode = LineBreakMode.TailTruncation };
        status.SetBinding(Label.TextProperty, nameof(BrandschutzerziehungFahrzeugPlanItem.StatusText));

        var card = SelectableCard(new VerticalStackLayout { Spacing = 2, Children = { title, kenn, status } });
        // Binding the background and stroke replaces the white background and BorderColor set by
        // SelectableCard. Each item can then show its own plan status through CardBackground and
        // CardStroke.
        card.SetBinding(VisualElement.BackgroundColorProperty, nameof(BrandschutzerziehungFahrzeugPlanItem.CardBackground));
        card.SetBinding(Border.StrokeProperty, nameof(BrandschutzerziehungFahrzeugPlanItem.CardStroke));
        return card;
    }

    /// <summary>
    /// Card for choosing an event. The date is shown above the subject, then the location.
    /// </summary>
    private View BuildEventSelectionCard()
    {
        var date = new Label { FontSize = 11, TextColor = MutedText, LineBreakMode = LineBreakMode.TailTruncation };
        date.SetBinding(Label.TextProperty, nameof(BrandschutzerziehungVeranstaltungReadDto.AnzeigeDatum));

        var title = new Label
        {
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            TextColor = PrimaryText,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        title.SetBinding(Label.TextProperty, nameof(BrandschutzerziehungVeranstaltungReadDto.betreff));

        var location = new Label { FontSize = 11, TextColor = MutedText, LineBreakMode = LineBreakMode.TailTruncation };
        location.SetBinding(Label.TextProperty, nameof(BrandschutzerziehungVeranstaltungReadDto.ort), stringFormat: "Ort: {0}");

        return SelectableCard(new VerticalStackLayout { Spacing = 2, Children = { date, title, location } });
    }

    /// <summary>
    /// Card for choosing a handout: display text, manufacturer and description.
    /// </summary>
    private View BuildUnterlageSelectionCard()
    {
        var title = new Label
        {
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            TextColor = PrimaryText,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        title.SetBinding(Label.TextProperty, nameof(BrandschutzerziehungUnterlageReadDto.AnzeigeText));

        var manufacturer = new Label { FontSize = 11, TextColor = MutedText, LineBreakMode = LineBreakMode.TailTruncation };
        manufacturer.SetBinding(Label.TextProperty, nameof(BrandschutzerziehungUnterlageReadDto.hersteller), stringFormat: "Hersteller: {0}");

        var description = new Label { FontSize = 11, TextColor = MutedText, LineBreakMode = LineBreakMode.TailTruncation };
        // The description has no prefix, and like the other lines it is cut at the end when too
        // long.
        description.SetBinding(Label.TextProperty, nameof(BrandschutzerziehungUnterlageReadDto.beschreibung));

        return SelectableCard(new VerticalStackLayout { Spacing = 2, Children = { title, manufacturer, description } });
    }

    /// <summary>
    /// Wraps the given content in the shared card frame: a rounded border with a bottom margin of
    /// 8, which spaces the cards in a list, and a "Selected" state. The returned border is the
    /// template root, so it is the element whose states the collection view changes.
    /// </summary>
    private View SelectableCard(View content)
    {
        var border = new Border
        {
            Margin = new Thickness(0, 0, 0, 8),
            Stroke = BorderColor,
            StrokeThickness = 1,
            BackgroundColor = Colors.White,
            Padding = new Thickness(10, 8),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
            Content = content
        };

        // "Normal" has no setters, so leaving the selected state returns the border to the values
        // set on it directly or by binding. "Selected" swaps in SelectedBackground and a blue
        // stroke.
        VisualStateManager.SetVisualStateGroups(border, new VisualStateGroupList
        {
            new VisualStateGroup
            {
                Name = "CommonStates",
                States =
                {
                    new VisualState { Name = "Normal" },
                    new VisualState
                    {
                        Name = "Selected",
                        Setters =
                        {
                            new Setter { Property = VisualElement.BackgroundColorProperty, Value = SelectedBackground },
                            new Setter { Property = Border.StrokeProperty, Value = Color.FromArgb("#2563EB") }
                        }
                    }
                }
            }
        });

        return border;
    }
}
