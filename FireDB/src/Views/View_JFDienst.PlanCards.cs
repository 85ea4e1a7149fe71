/*
 * Builds pieces of the JF-Dienst view: an overlay that summarises the selected event, and card
 * views for vehicle planning items, material items, event choices, event lists and service lists.
 * Each card builder is static and reads no data itself. It creates labels bound by property path
 * to whatever BindingContext the card later receives, wraps them in a rounded Border and attaches
 * a "Selected" visual state. Colours such as PrimaryText, MutedText, SelectedBackground and
 * ConflictBorder are shared members of the partial class. The overlay method depends on
 * _selectedVeranstaltung having been set beforehand.
 */
using FireDB.Models;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using System.Threading.Tasks;

namespace FireDB.Views;

public partial class View_JFDienst : ContentView
{
    /// <summary>
    /// Shows read-only facts about the currently selected event under the given title; title is
    /// used both as the overlay heading and inside the hint sentence, so "Material" would produce
    /// "Material wird fuer diese Veranstaltung separat gefuehrt.".
    /// </summary>
    private async Task ShowPlanningOverlayAsync(string title)
    {
	// With no selected event there is nothing to describe, so the user gets an alert and no
	// overlay is opened; the method then finishes without touching any view state.
	if (_selectedVeranstaltung == null)
        {
            await _mainPage.DisplayAlert("JF-Dienst", "Bitte zuerst eine Veranstaltung auswaehlen.", "OK");
            return;
        }

	// Content is built top to bottom in insertion order: the subject as heading, then date, then
	// group kind, then the muted hint label.
	var field = new VerticalStackLayout { Spacing = 8 };
	field.Children.Add(SectionTitle(_selectedVeranstaltung.betreff));
	field.Children.Add(Field("Datum", _selectedVeranstaltung.AnzeigeDatum));
	field.Children.Add(Field("Gruppenart", _selectedVeranstaltung.gruppenart));
	field.Children.Add(new Label { Text = $"{title} wird fuer diese Veranstaltung separat gefuehrt.", TextColor = MutedText, FontSize = 13 });
	// The fixed values 520 and 280 and a null final argument are passed through to ShowOverlay
	// unchanged.
	ShowOverlay(title, field, 520, 280, null);
    }

    /// <summary>
    /// Card for a vehicle planning item; unlike the other cards its background and border come
    /// entirely from the bound item, so the item decides its own normal and conflict colours.
    /// </summary>
    private static View BuildFahrzeugPlanCard()
    {
        var typLabel = new Label
        {
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            TextColor = PrimaryText,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        // A plain string path is not checked by the compiler, unlike the nameof paths below;
        // renaming the fahrzeug_typ property leaves this label empty without an error.
        typLabel.SetBinding(Label.TextProperty, "fahrzeug_typ");

        var kennungLabel = new Label
        {
            FontSize = 12,
            TextColor = MutedText,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        // The format wraps the bound value, so a kennung of "HLF 1" shows as "Kennung: HLF 1".
        kennungLabel.SetBinding(Label.TextProperty, new Binding("fahrzeug_kennung", stringFormat: "Kennung: {0}"));

        var statusLabel = new Label
        {
            FontSize = 11,
            TextColor = ConflictBorder,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        // The status text is always drawn in the conflict border colour, whatever the item state.
        statusLabel.SetBinding(Label.TextProperty, nameof(JfDienstFahrzeugPlanItem.StatusText));

        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 8),
            StrokeThickness = 1,
            Padding = new Thickness(10, 8),
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            Content = new VerticalStackLayout
            {
                Spacing = 2,
                Children =
                {
                    typLabel,
                    kennungLabel,
                    statusLabel
                }
            }
        };

        // No static Background or Stroke is set on this Border, so these two bindings are the only
        // source of its colours outside the Selected state.
        card.SetBinding(Border.BackgroundColorProperty, nameof(JfDienstFahrzeugPlanItem.CardBackground));
	    card.SetBinding(Border.StrokeProperty, nameof(JfDienstFahrzeugPlanItem.CardStroke));

        // The names matter: collection views switch an item's root element between the "Normal"
        // and "Selected" states. "Normal" has no setters, so leaving "Selected" removes the
        // selection colours and the previous values return.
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
                            new Setter { Property = VisualElement.BackgroundColorProperty, Value = SelectedBackground },
                            new Setter { Property = Border.StrokeProperty, Value = Color.FromArgb("#2563EB") }
                        }
                    }
                }
            }
        });

        return card;
    }

    /// <summary>
    /// Card for a lendable material item showing name, article number, available count and owner,
    /// with a warning look when nothing is left.
    /// </summary>
    private static View BuildMaterialPlanCard()
    {
        var bezeichnung = new Label
        {
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            TextColor = PrimaryText,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        // String path, not compile-checked; a renamed bezeichnung property silently yields an
        // empty title.
        bezeichnung.SetBinding(Label.TextProperty, "bezeichnung");

        var artikelnummer = new Label
        {
            FontSize = 11,
            TextColor = MutedText,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        artikelnummer.SetBinding(Label.TextProperty, new Binding("artikelnummer", stringFormat: "Artikelnummer: {0}"));

        var anzahl = new Label
        {
            FontSize = 11,
            TextColor = MutedText,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        // A bound count of 3 renders as "Verfügbar: 3".
        anzahl.SetBinding(Label.TextProperty, new Binding("anzahl", stringFormat: "Verfügbar: {0}"));

        var besitzer = new Label
        {
            FontSize = 11,
            TextColor = MutedText,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        // nameof only supplies the text "BesitzerText"; the binding still resolves against the
        // card's actual BindingContext at runtime.
        besitzer.SetBinding(Label.TextProperty, new Binding(nameof(MaterialVerleihGegenstandReadDto.BesitzerText), stringFormat: "Besitzer: {0}"));

        // White background and BorderColor stroke are the defaults that the zero-count trigger
        // below overrides while its condition holds.
        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 8),
            Stroke = BorderColor,
            StrokeThickness = 1,
            BackgroundColor = Colors.White,
            Padding = new Thickness(10, 8),
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            Content = new VerticalStackLayout
            {
                Spacing = 2,
                Children = { bezeichnung, artikelnummer, anzahl, besitzer }
            }
        };

        // Trigger: wenn anzahl = 0, gelbe Warnfarbe setzen
        card.Triggers.Add(new DataTrigger(typeof(Border))
        {
            Binding = new Binding("anzahl"),
            Value = 0,
            Setters =
            {
                new Setter { Property = VisualElement.BackgroundColorProperty, Value = ConflictBackground },
                new Setter { Property = Border.StrokeProperty, Value = ConflictBorder }
            }
        });

        // Same selection states as the other cards; while selected, the selected background and
        // the fixed blue-hex stroke are applied through the visual state manager.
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
                            new Setter { Property = VisualElement.BackgroundColorProperty, Value = SelectedBackground },
                            new Setter { Property = Border.StrokeProperty, Value = Color.FromArgb("#2563EB") }
                        }
                    }
                }
            }
        });

        return card;
    }

    /// <summary>
    /// Compact card for choosing an event in the vehicle context: date on top, bold subject, then a
    /// one-line detail text.
    /// </summary>
    private static View BuildFahrzeugEventSelectionCard()
    {
        var date = new Label
        {
            FontSize = 11,
            TextColor = MutedText,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        // The paths come from JfDienstVeranstaltungReadDto via nameof; the bound item must expose
        // properties with these exact names for the labels to fill.
        date.SetBinding(Label.TextProperty, nameof(JfDienstVeranstaltungReadDto.AnzeigeDatum));

        var subject = new Label
        {
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            TextColor = PrimaryText,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        subject.SetBinding(Label.TextProperty, nameof(JfDienstVeranstaltungReadDto.betreff));

        var details = new Label
        {
            FontSize = 11,
            TextColor = MutedText,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        details.SetBinding(Label.TextProperty, nameof(JfDienstVeranstaltungReadDto.AnzeigeDetails));

        // Static white background and BorderColor stroke; there is no trigger here, so every item
        // looks the same until it is selected.
        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 8),
            Stroke = BorderColor,
            StrokeThickness = 1,
            BackgroundColor = Colors.White,
            Padding = new Thickness(10, 8),
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            Content = new VerticalStackLayout
            {
                Spacing = 2,
                Children = { date, subject, details }
            }
        };

        // Only the "Selected" state changes the look; "Normal" is empty, so deselecting restores
        // the static colours.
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
                            new Setter { Property = VisualElement.BackgroundColorProperty, Value = SelectedBackground },
                            new Setter { Property = Border.StrokeProperty, Value = Color.FromArgb("#2563EB") }
                        }
                    }
                }
            }
        });

        return card;
    }

    /// <summary>
    /// Builds the same layout, bindings and selection states as BuildFahrzeugEventSelectionCard; a
    /// change meant for both event selection lists has to be made in both methods.
    /// </summary>
    private static View BuildPlanungTerminSelectionCard()
    {
        var date = new Label
        {
            FontSize = 11,
            TextColor = MutedText,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        date.SetBinding(Label.TextProperty, nameof(JfDienstVeranstaltungReadDto.AnzeigeDatum));

        var subject = new Label
        {
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            TextColor = PrimaryText,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        subject.SetBinding(Label.TextProperty, nameof(JfDienstVeranstaltungReadDto.betreff));

        var details = new Label
        {
            FontSize = 11,
            TextColor = MutedText,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        details.SetBinding(Label.TextProperty, nameof(JfDienstVeranstaltungReadDto.AnzeigeDetails));

        // Identical Border setup to the vehicle event selection card, so the two lists look the
        // same.
        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 8),
            Stroke = BorderColor,
            StrokeThickness = 1,
            BackgroundColor = Colors.White,
            Padding = new Thickness(10, 8),
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            Content = new VerticalStackLayout
            {
                Spacing = 2,
                Children = { date, subject, details }
            }
        };

        // Selection states for the termin list, matching the other cards so selection looks the
        // same across lists.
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
                            new Setter { Property = VisualElement.BackgroundColorProperty, Value = SelectedBackground },
                            new Setter { Property = Border.StrokeProperty, Value = Color.FromArgb("#2563EB") }
                        }
                    }
                }
            }
        });

        return card;
    }

    /// <summary>
    /// Card for the event list, laid out on a two-row grid with a marker row that reflects whether
    /// the event has a vehicle reservation.
    /// </summary>
    private static View BuildVeranstaltungCard()
    {
        // Date and subject set no LineBreakMode, unlike the detail label, which cuts off long text
        // at the end.
        var datum = new Label { FontSize = 11, TextColor = MutedText };
        datum.SetBinding(Label.TextProperty, nameof(JfDienstVeranstaltungReadDto.AnzeigeDatum));

        var subj = new Label { FontSize = 15, FontAttributes = FontAttributes.Bold, TextColor = PrimaryText };
        // Subject binds by string path rather than nameof, so it is not checked when the DTO
        // changes.
        subj.SetBinding(Label.TextProperty, "betreff");

        // subj is not added to the grid directly; it goes to BuildFahrzeugTitleRow together with
        // the name of the reservation flag, and the returned view is what the grid places.
        var fahrzeugDot = BuildFahrzeugTitleRow(subj, nameof(JfDienstVeranstaltungReadDto.HatFahrzeugreservierung));

        var detail = new Label { FontSize = 11, TextColor = MutedText, LineBreakMode = LineBreakMode.TailTruncation };
        detail.SetBinding(Label.TextProperty, nameof(JfDienstVeranstaltungReadDto.AnzeigeDetails));

        // Columns split the width one to two: with 300 units available the date column gets 100
        // and the detail column 200. Row heights are fixed at 24 and 34 rather than sized to
        // content.
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) }
            },
            RowDefinitions =
            {
                new RowDefinition { Height = new GridLength(24) },
                new RowDefinition { Height = new GridLength(34) }
            },
            RowSpacing = 4
        };

        // With no row or column set, the date sits in row 0, column 0.
        grid.Children.Add(datum);
        // The title row takes the whole second row by spanning both columns.
        Grid.SetRow(fahrzeugDot, 1);
        Grid.SetColumnSpan(fahrzeugDot, 2);
        grid.Children.Add(fahrzeugDot);
        // Detail stays in row 0 but moves to column 1, beside the date.
        Grid.SetColumn(detail, 1);
        grid.Children.Add(detail);

        // MinimumHeightRequest keeps the card at least 78 high; no StrokeThickness is set, so the
        // Border default applies.
        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 8),
            Padding = new Thickness(12, 8),
            MinimumHeightRequest = 78,
            Stroke = BorderColor,
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            BackgroundColor = Colors.White,
            Content = grid
        };
        
        // Shared selection styling; CollectionView selection drives the switch between these two
        // states.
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
                            new Setter { Property = VisualElement.BackgroundColorProperty, Value = SelectedBackground },
                            new Setter { Property = Border.StrokeProperty, Value = Color.FromArgb("#2563EB") }
                        }
                    }
                }
            }
        });

        return card;
    }

    /// <summary>
    /// Card for the service list; same grid as the event card, but the marker row also shows a
    /// Betreuer assignment and its display text.
    /// </summary>
    private static View BuildDienstCard()
    {
        var datum = new Label { FontSize = 11, TextColor = MutedText };
        datum.SetBinding(Label.TextProperty, nameof(JfDienstVeranstaltungReadDto.AnzeigeDatum));

        var subj = new Label { FontSize = 15, FontAttributes = FontAttributes.Bold, TextColor = PrimaryText };
        subj.SetBinding(Label.TextProperty, "betreff");

        // All four paths come from JfDienstDienstReadDto, while date and detail use
        // JfDienstVeranstaltungReadDto names; nameof yields only the member name, so a service
        // item must itself expose AnzeigeDatum and AnzeigeDetails.
        var markerRow = BuildDienstTitleRow(subj, nameof(JfDienstDienstReadDto.HatFahrzeugreservierung), nameof(JfDienstDienstReadDto.HatBetreuerZuordnung), nameof(JfDienstDienstReadDto.BetreuerAnzeige));

        var detail = new Label { FontSize = 11, TextColor = MutedText, LineBreakMode = LineBreakMode.TailTruncation };
        detail.SetBinding(Label.TextProperty, nameof(JfDienstVeranstaltungReadDto.AnzeigeDetails));

        // Children are added in the initializer before their grid positions are set; the positions
        // set below still take effect because the grid reads these attached values when it lays
        // out.
        var grid = new Grid
        {
            Children = { datum, markerRow, detail },
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) }
            },
            RowDefinitions =
            {
                new RowDefinition { Height = new GridLength(24) },
                new RowDefinition { Height = new GridLength(34) }
            },
            RowSpacing = 4
        };
        // Results in the same placement as the event card: date at row 0 column 0, detail at row 0
        // column 1, marker row across row 1.
        Grid.SetRow(markerRow, 1);
        Grid.SetColumnSpan(markerRow, 2);
        Grid.SetColumn(detail, 1);

        // Unlike the event card this sets StrokeThickness 1 explicitly; padding, minimum height
        // and corners match.
        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 8),
            Stroke = BorderColor,
            StrokeThickness = 1,
            BackgroundColor = Colors.White,
            Padding = new Thickness(12, 8),
            MinimumHeightRequest = 78,
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            Content = grid
        };

        // Same "Normal"/"Selected" pair as every other card here, so selected service cards get
        // the shared highlight.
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
                            new Setter { Property = VisualElement.BackgroundColorProperty, Value = SelectedBackground },
                            new Setter { Property = Border.StrokeProperty, Value = Color.FromArgb("#2563EB") }
                        }
                    }
                }
            }
        });

        return card;
    }
}
