/*
 * Shows a read-only popup that lists snapshot records of used PA devices as a five-column table,
 * built entirely in code. The constructor copies the given records into an observable collection,
 * and a CollectionView uses it as its item source. A header grid labels the columns, and an item
 * template builds a row grid with the same column layout for each record. The close button closes
 * the popup through the toolkit's asynchronous CloseAsync.
 */
using CommunityToolkit.Maui.Views;
using FireDB.Models;
using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace FireDB.Views.Popups;

public class EinsatzberichtPAPopup : Popup
{
    /// <summary>
    /// The list is filled once in the constructor. Because it is observable and is the
    /// CollectionView's item source, later Add or Remove calls on it update the table.
    /// </summary>
    public ObservableCollection<EinsatzberichtPaSnapshotDto> Items { get; } = new();

    public EinsatzberichtPAPopup(IEnumerable<EinsatzberichtPaSnapshotDto> items)
    {
        // The sequence is enumerated once. An empty sequence gives a table with only the header
        // row. A null argument throws here, before any layout is built.
        foreach (var x in items)
            Items.Add(x);

        BindingContext = this;

        var closeButton = new Button
        {
            Text = "Schließen",
            HorizontalOptions = LayoutOptions.End
        };
        closeButton.Clicked += OnCloseClicked;

        Content = new VerticalStackLayout
        {
            Padding = 20,
            Spacing = 12,
            WidthRequest = 640,
            Children =
            {
                new Label
                {
                    Text = "Genutzte PA-Geräte (Snapshot)",
                    FontSize = 20,
                    FontAttributes = FontAttributes.Bold
                },

                new CollectionView
                {
                    Margin=0,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    ItemsSource = Items,
                    Header = new Grid
                    {
                        ColumnDefinitions =
                        {
                            new ColumnDefinition{ Width=new GridLength(2,GridUnitType.Star) },
                            new ColumnDefinition{ Width=new GridLength(2,GridUnitType.Star) },
                            new ColumnDefinition{ Width=GridLength.Auto },
                            new ColumnDefinition{ Width=GridLength.Auto },
                            new ColumnDefinition{ Width=GridLength.Auto }
                        },
                        Padding = new Thickness(4, 2),
                        Margin = new Thickness(0, 0, 0, 4),
                        Children =
                        {
                            InColumn(new Label{ Text="Vorname", FontAttributes=FontAttributes.Bold }, 0),
                            InColumn(new Label{ Text="Nachname", FontAttributes=FontAttributes.Bold }, 1),
                            InColumn(new Label{ Text="Gerät-ID", FontAttributes=FontAttributes.Bold }, 2),
                            InColumn(new Label{ Text="Maske-ID", FontAttributes=FontAttributes.Bold }, 3),
                            InColumn(new Label{ Text="Zeitpunkt", FontAttributes=FontAttributes.Bold }, 4)
                        }
                    },
                    ItemTemplate = new DataTemplate(() =>
                    {
                        // These column definitions repeat the header's. Two star columns, each
                        // weighted 2, split the leftover width equally, and three Auto columns fit
                        // their content. A column added or moved here must also be changed in the
                        // header.
                        var g = new Grid
                        {
                            ColumnDefinitions =
                            {
                                new ColumnDefinition{ Width=new GridLength(2,GridUnitType.Star) },
                                new ColumnDefinition{ Width=new GridLength(2,GridUnitType.Star) },
                                new ColumnDefinition{ Width=GridLength.Auto },
                                new ColumnDefinition{ Width=GridLength.Auto },
                                new ColumnDefinition{ Width=GridLength.Auto }
                            },
                            Padding = new Thickness(4, 2)
                        };

                        // NoWrap keeps every row to a single line, so long names do not make rows
                        // taller.
                        var vorname = new Label { LineBreakMode = LineBreakMode.NoWrap };
                        // The binding path is resolved at runtime against the row's record, which
                        // the CollectionView sets as each row's binding context. Using nameof
                        // means a renamed DTO property fails at compile time instead of leaving an
                        // empty cell.
                        vorname.SetBinding(Label.TextProperty, nameof(EinsatzberichtPaSnapshotDto.mitglied_vorname));
                        g.Add(vorname, 0);

                        var nachname = new Label { LineBreakMode = LineBreakMode.NoWrap };
                        nachname.SetBinding(Label.TextProperty, nameof(EinsatzberichtPaSnapshotDto.mitglied_nachname));
                        g.Add(nachname, 1);

                        var geraet = new Label { LineBreakMode = LineBreakMode.NoWrap };
                        geraet.SetBinding(Label.TextProperty, nameof(EinsatzberichtPaSnapshotDto.pageraet_id));
                        g.Add(geraet, 2);

                        var maske = new Label { LineBreakMode = LineBreakMode.NoWrap };
                        maske.SetBinding(Label.TextProperty, nameof(EinsatzberichtPaSnapshotDto.pa_maske_id));
                        g.Add(maske, 3);

                        var zeitpunkt = new Label { LineBreakMode = LineBreakMode.NoWrap };
                        // The format shows day.month.year and a 24-hour hour:minute, so seconds
                        // are dropped from the display.
                        zeitpunkt.SetBinding(Label.TextProperty, nameof(EinsatzberichtPaSnapshotDto.created_at), stringFormat: "{0:dd.MM.yyyy HH:mm}");
                        g.Add(zeitpunkt, 4);

                        return g;
                    })
                },

                closeButton
            }
        };
    }

    /// <summary>
    /// Sets the Grid.Column attached property and returns the same view, so it can sit inline in a
    /// collection initializer. Column indexes are zero-based.
    /// </summary>
    private static T InColumn<T>(T view, int column) where T : BindableObject
    {
        Grid.SetColumn(view, column);
        return view;
    }

    /// <summary>
    /// An async void handler is the usual shape for event handlers. CloseAsync is awaited so that
    /// the close runs inside the handler.
    /// </summary>
    private async void OnCloseClicked(object sender, EventArgs e)
    {
        await CloseAsync();
    }
}
