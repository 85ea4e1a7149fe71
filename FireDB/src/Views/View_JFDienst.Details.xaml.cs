/*
 * Builds the detail views of this ContentView in code. There are card and title-row builders for
 * Lehrgang and Dienst entries, plus the member detail area. The card builders only set bindings by
 * property name, so their text and icon visibility come from whatever BindingContext the created
 * view receives. RenderDetails fills two host layouts, _detailsHost and _actionsHost, for one
 * member, and the betreuerOnly flag picks the content of both. Details get either the read-only
 * Ausbildung checkbox grid or the guardian cards. The right panel gets a different button set and
 * either has a Lehrgänge list or leaves it out.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using FireDB.Helpers;
using FireDB.Models;

namespace FireDB.Views;

public partial class View_JFDienst : ContentView
{
    /// <summary>
    /// Creates one Lehrgang card as a two-row grid. The date label sits in row 0 column 0 and the
    /// details label in row 0 column 1. The title row spans both columns in row 1, so the title
    /// appears below the date.
    /// </summary>
    private static View BuildLehrgangCard()
    {
        var title = new Label
        {
            FontSize = 15,
            FontAttributes = FontAttributes.Bold,
            TextColor = PrimaryText
        };
        title.SetBinding(Label.TextProperty, nameof(JfDienstLehrgangReadDto.betreff));

        // The vehicle icon in the title row is shown only while the bound HatFahrzeugreservierung
        // is true.
        var titleRow = BuildFahrzeugTitleRow(title, nameof(JfDienstLehrgangReadDto.HatFahrzeugreservierung));

        var dateLabel = new Label
        {
            FontSize = 11,
            TextColor = MutedText
        };
        dateLabel.SetBinding(Label.TextProperty, nameof(JfDienstLehrgangReadDto.AnzeigeDatum));

        var detailsLabel = new Label
        {
            FontSize = 11,
            TextColor = MutedText,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        detailsLabel.SetBinding(Label.TextProperty, nameof(JfDienstLehrgangReadDto.AnzeigeDetails));

        // The fixed row heights match the minimum height set below: 24 + 4 spacing + 34 = 62, plus
        // 8 + 8 vertical padding gives 78.
        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 8),
            Stroke = BorderColor,
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
            BackgroundColor = Colors.White,
            Padding = new Thickness(12, 8),
            Content = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(24) },
                    new RowDefinition { Height = new GridLength(34) }
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) }
                },
                Children =
                {
                    dateLabel,
                    titleRow,
                    detailsLabel
                },
                RowSpacing = 4
            }
        };
        // The card's labels are added without attached properties, so they default to row 0 and
        // column 0. These calls move only the title row and the details label, which is why the
        // date label stays at row 0 column 0.
        Grid.SetRow(titleRow, 1);
        Grid.SetColumnSpan(titleRow, 2);
        Grid.SetColumn(detailsLabel, 1);

        card.MinimumHeightRequest = 78;
        // The group and state names have to be exactly "CommonStates" and "Selected", because that
        // is the pair MAUI's selection handling switches. Renaming them would leave selected cards
        // without the blue stroke and highlight background.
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
                            new Setter { Property = BackgroundColorProperty, Value = SelectedBackground },
                            new Setter { Property = Border.StrokeProperty, Value = Color.FromArgb("#2563EB") }
                        }
                    }
                }
            }
        });
        return card;
    }

    /// <summary>
    /// Places the title in a star column and the vehicle icon in an auto column. While the icon is
    /// hidden its column takes no width, so the title gets the whole row. The icon starts hidden
    /// until the binding on visibilityBindingPath supplies a value.
    /// </summary>
    private static View BuildFahrzeugTitleRow(Label title, string visibilityBindingPath)
    {
        var vehicleImage = new Image
        {
            Source = "maschinist_lf.png",
            WidthRequest = 24,
            HeightRequest = 24,
            Aspect = Aspect.AspectFit,
            VerticalOptions = LayoutOptions.Center,
            IsVisible = false
        };
        vehicleImage.SetBinding(VisualElement.IsVisibleProperty, visibilityBindingPath);

        var row = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto }
            },
            ColumnSpacing = 6,
            HorizontalOptions = LayoutOptions.Fill
        };
        row.Children.Add(title);
        Grid.SetColumn(vehicleImage, 1);
        row.Children.Add(vehicleImage);
        return row;
    }

    /// <summary>
    /// A wider form of the Fahrzeug title row. After the title come the vehicle icon, a helmet icon
    /// and a supervisor name, each in its own auto column. The helmet and the name share one
    /// visibility path, so they appear and disappear together.
    /// </summary>
    private static View BuildDienstTitleRow(Label title, string vehicleVisibilityBindingPath, string supervisorVisibilityBindingPath, string supervisorTextBindingPath)
    {
        // This changes the label passed in by the caller. Truncation is needed here because up to
        // three auto columns can narrow the star column that holds the title.
        title.LineBreakMode = LineBreakMode.TailTruncation;

        var vehicleImage = new Image
        {
            Source = "maschinist_lf.png",
            WidthRequest = 24,
            HeightRequest = 24,
            Aspect = Aspect.AspectFit,
            VerticalOptions = LayoutOptions.Center,
            IsVisible = false
        };
        vehicleImage.SetBinding(VisualElement.IsVisibleProperty, vehicleVisibilityBindingPath);

        var supervisorImage = new Image
        {
            Source = "helm_gf.png",
            WidthRequest = 24,
            HeightRequest = 24,
            Aspect = Aspect.AspectFit,
            VerticalOptions = LayoutOptions.Center,
            IsVisible = false
        };
        supervisorImage.SetBinding(VisualElement.IsVisibleProperty, supervisorVisibilityBindingPath);

        // The 150 width cap keeps a long supervisor name from taking the room the title needs.
        // Longer names are cut off at the end.
        var supervisorLabel = new Label
        {
            FontSize = 11,
            TextColor = MutedText,
            VerticalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaximumWidthRequest = 150,
            IsVisible = false
        };
        supervisorLabel.SetBinding(Label.TextProperty, supervisorTextBindingPath);
        supervisorLabel.SetBinding(VisualElement.IsVisibleProperty, supervisorVisibilityBindingPath);

        var row = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto }
            },
            ColumnSpacing = 6
        };
        row.Children.Add(title);
        Grid.SetColumn(vehicleImage, 1);
        row.Children.Add(vehicleImage);
        Grid.SetColumn(supervisorImage, 2);
        row.Children.Add(supervisorImage);
        Grid.SetColumn(supervisorLabel, 3);
        row.Children.Add(supervisorLabel);
        return row;
    }

    /// <summary>
    /// Rebuilds both hosts for one member, so each call replaces whatever an earlier call showed. A
    /// null member gets a centred placeholder and no action panel.
    /// </summary>
    private void RenderDetails(JfMitgliedReadDto? mitglied, bool betreuerOnly)
    {
        // Clearing runs before the null check, so if only one host exists, that host is still
        // emptied before the early return.
        _detailsHost?.Children.Clear();
        _actionsHost?.Children.Clear();
        if (_detailsHost == null || _actionsHost == null)
        {
            return;
        }

        if (mitglied == null)
        {
            _detailsHost.Children.Add(new Label
            {
                Text = "Bitte ein Mitglied auswaehlen.",
                TextColor = MutedText,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            });
            return;
        }

        var details = new VerticalStackLayout { Spacing = 8 };
        details.Children.Add(SectionTitle("Mitglied"));
        details.Children.Add(BuildMemberAttributeGrid(mitglied));

        if (betreuerOnly)
        {
            details.Children.Add(SectionTitle("Ausbildungen"));
            details.Children.Add(BuildAusbildungCheckboxGrid(mitglied));
        }
        else
        {
            details.Children.Add(SectionTitle("Erziehungsberechtigte"));
            // This reads angehoerige.Count directly, so the list must not be null. An empty list
            // shows a hint text instead of cards.
            if (mitglied.angehoerige.Count == 0)
            {
                details.Children.Add(new Label
                {
                    Text = "Keine Erziehungsberechtigten hinterlegt.",
                    TextColor = MutedText,
                    FontSize = 12
                });
            }
            else
            {
                foreach (var angehoeriger in mitglied.angehoerige)
                {
                    details.Children.Add(AngehoerigeCard(angehoeriger));
                }
            }
        }

        // The scroll bar is always visible, which signals scrollable content even when the
        // guardian list is short.
        _detailsHost.Children.Add(new ScrollView
        {
            Content = details,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always
        });

        _actionsHost.Children.Add(BuildRightPanel(mitglied, betreuerOnly));
    }

    /// <summary>
    /// Lays out a 4×2 grid. Row 0 holds GEBURT, GESCHLECHT and ORTSTEIL, with ORTSTEIL spanning
    /// columns 2–3. Row 1 holds STRASSE, HAUSNUMMER, PLZ and ORT.
    /// </summary>
    private static View BuildMemberAttributeGrid(JfMitgliedReadDto mitglied)
    {
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star }
            },
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto }
            },
            ColumnSpacing = 8,
            RowSpacing = 8
        };

        AddField(grid, Field("GEBURT", DateDisplay.Format(mitglied.geburt)), 0, 0);
        AddField(grid, Field("GESCHLECHT", mitglied.geschlecht), 0, 1);
        var ortsteilField = Field("ORTSTEIL", mitglied.ortsteil);
        AddField(grid, ortsteilField, 0, 2);
        // ColumnSpan is an attached property, so setting it after the view was added still takes
        // effect.
        Grid.SetColumnSpan(ortsteilField, 2);
        AddField(grid, Field("STRASSE", mitglied.strasse), 1, 0);
        AddField(grid, Field("HAUSNUMMER", mitglied.hausnr), 1, 1);
        AddField(grid, Field("PLZ", mitglied.plz), 1, 2);
        AddField(grid, Field("ORT", mitglied.ort), 1, 3);
        return grid;
    }

    /// <summary>
    /// Sets the row and column attached properties before adding the view, so the grid places it
    /// directly.
    /// </summary>
    private static void AddField(Grid grid, View view, int row, int column)
    {
        Grid.SetRow(view, row);
        Grid.SetColumn(view, column);
        grid.Children.Add(view);
    }

    /// <summary>
    /// Shows every entry of AusbildungChoices as a disabled checkbox. An entry is ticked when the
    /// member's ausbildungen contain it.
    /// </summary>
    private static View BuildAusbildungCheckboxGrid(JfMitgliedReadDto mitglied)
    {
        // The set compares case-insensitively, so "abc" ticks the choice "ABC". Duplicates in the
        // list collapse into one entry. The HashSet constructor throws if ausbildungen is null.
        var selected = new HashSet<string>(mitglied.ausbildungen, StringComparer.OrdinalIgnoreCase);

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star }
            },
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto }
            },
            ColumnSpacing = 10,
            RowSpacing = 4,
            Margin = new Thickness(0, 2, 0, 4)
        };

        for (var i = 0; i < AusbildungChoices.Length; i++)
        {
            var text = AusbildungChoices[i];
            var choice = ReadOnlyChoiceCheckBox(text, selected.Contains(text));
            // Fills the grid row by row, three per row. For example, index 4 goes to row 4 / 3 = 1
            // and column 4 % 3 = 1.
            Grid.SetRow(choice, i / 3);
            Grid.SetColumn(choice, i % 3);
            grid.Children.Add(choice);
        }

        return grid;
    }

    /// <summary>
    /// The checkbox is disabled, so it only shows the state and cannot change it. The 34-wide first
    /// column matches the checkbox's width request so the label lines up next to it.
    /// </summary>
    private static View ReadOnlyChoiceCheckBox(string text, bool isChecked)
    {
        var checkBox = new CheckBox
        {
            IsChecked = isChecked,
            IsEnabled = false,
            WidthRequest = 34,
            HeightRequest = 28,
            MinimumWidthRequest = 34,
            VerticalOptions = LayoutOptions.Center
        };

        var label = new Label
        {
            Text = text,
            FontSize = 12,
            TextColor = PrimaryText,
            VerticalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.TailTruncation
        };

        var row = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(34) },
                new ColumnDefinition { Width = GridLength.Star }
            },
            ColumnSpacing = 4
        };
        row.Children.Add(checkBox);
        Grid.SetColumn(label, 1);
        row.Children.Add(label);
        return row;
    }

    /// <summary>
    /// Row 0 holds the action buttons at their natural height, and row 1 takes the remaining height
    /// for the Lehrgänge list.
    /// </summary>
    private View BuildRightPanel(JfMitgliedReadDto mitglied, bool betreuerOnly)
    {
        var panel = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star }
            },
            RowSpacing = 12
        };

        var actions = new VerticalStackLayout { Spacing = 10 };
        // "Dienst zuweisen" appears for Betreuer, or when the member's abteilung equals
        // "Jugendfeuerwehr" ignoring case. A null abteilung makes string.Equals return false, so
        // the button is left out.
        if (betreuerOnly || string.Equals(mitglied.abteilung, "Jugendfeuerwehr", StringComparison.OrdinalIgnoreCase))
        {
            var dienstZuweisenButton = CreateActionButton("Dienst zuweisen");
            // The handler captures this member and flag, so the overlay opens for the member that
            // was rendered when the button was built.
            dienstZuweisenButton.Clicked += async (_, _) => await ShowDienstZuweisenOverlayAsync(mitglied, betreuerOnly);
            actions.Children.Add(dienstZuweisenButton);
        }
        actions.Children.Add(CreateActionButton("Veranstaltung zuweisen"));
        actions.Children.Add(CreateActionButton("Einverständniserklärungen"));
        panel.Children.Add(actions);

        // For Betreuer, row 1 of the panel stays empty.
        if (!betreuerOnly)
        {
            var lehrgaengeList = BuildLehrgaengeList(mitglied);
            Grid.SetRow(lehrgaengeList, 1);
            panel.Children.Add(lehrgaengeList);
        }

        return panel;
    }

}
