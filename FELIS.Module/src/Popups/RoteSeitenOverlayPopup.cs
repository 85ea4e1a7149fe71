/*
 * Builds a full-window overlay with three panes: a tree of Bereich entries, a list of Kontakt
 * records, and a detail card from which a phone call can be started. The constructor builds the
 * whole view tree once and keeps the controls it later refreshes in fields. It then starts
 * LoadAsync without awaiting it, which fills _bereiche and _alleKontakte from the store, expands
 * the root entries and selects a first Bereich. Every later refresh reads only those two in-memory
 * lists: tapping a tree row toggles it, selects that Bereich and rebuilds the tree, while three or
 * more search characters filter Kontakte across all Bereiche. Closing is only signalled through
 * CloseRequested, so the host has to remove the overlay itself.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using FELIS.Module.Models;
using FELIS.Module.Services;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace FELIS.Module.Popups;

public sealed class RoteSeitenOverlayPopup : ContentView
{
    /// <summary>
    /// Keys looked up through TryGetStyle in the application resources; when a key is missing the
    /// control gets a null Style and keeps only its explicitly set properties.
    /// </summary>
    private const string StyleWorkAreaBorder = "QuavivelWorkAreaBorder";
    private const string StyleFieldEntry = "QuavivelFieldEntry";
    private const string StyleInlineButton = "QuavivelInlineButton";
    private const string StyleTreeChildItem = "QuavivelTreeChildItem";
    private const string StyleTreeChildLabel = "QuavivelTreeChildLabel";
    private const string StylePopupRootBorder = "QuavivelPopupRootBorder";
    private const string StylePopupFooter = "QuavivelPopupFooter";
    private const string StylePopupTitleLabel = "QuavivelPopupTitleLabel";
    private const string StylePopupActionSecondary = "QuavivelPopupActionSecondary";

    private static readonly Color MutedText = Color.FromArgb("#6B7280");
    private static readonly Color PrimaryText = Color.FromArgb("#111827");
    private static readonly Color TreeLineColor = Color.FromArgb("#374151");

    private readonly FelisRoteSeitenStore _store;
    private readonly IFelisTelefonDialer _telefonDialer;
    /// <summary>
    /// ItemsSource of the Kontakt list; ShowKontakte clears and refills this same instance, so the
    /// binding never has to be replaced.
    /// </summary>
    private readonly ObservableCollection<RoteSeitenKontaktReadDto> _sichtbareKontakte = [];
    /// <summary>
    /// Ids of Bereiche whose children are drawn. It compares case-insensitively, whereas ChildrenOf
    /// and CountForBereich compare ids with the case-sensitive == operator.
    /// </summary>
    private readonly HashSet<string> _expandedBereiche = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled once by LoadAsync; until then the tree, search and counts all work on empty lists.
    /// </summary>
    private List<RoteSeitenBereichReadDto> _bereiche = [];
    private List<RoteSeitenKontaktReadDto> _alleKontakte = [];
    /// <summary>
    /// Kept so that shortening the search text below three characters falls back to this Bereich's
    /// Kontakte.
    /// </summary>
    private RoteSeitenBereichReadDto? _selectedBereich;
    private RoteSeitenKontaktReadDto? _selectedKontakt;
    /// <summary>
    /// These control fields are set while BuildContent runs; the null checks in the render methods
    /// cover calls made before they exist.
    /// </summary>
    private Entry? _searchEntry;
    private Label? _statusLabel;
    private VerticalStackLayout? _bereichTreeHost;
    private Grid? _detailHost;
    private CollectionView? _kontaktList;

    /// <summary>
    /// Content is built before LoadAsync starts, so the fields that LoadAsync and its callees touch
    /// are already assigned. LoadAsync catches its own exceptions and reports them in the status
    /// label, which is why its task is discarded.
    /// </summary>
    public RoteSeitenOverlayPopup(FelisRoteSeitenStore store, IFelisTelefonDialer telefonDialer)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _telefonDialer = telefonDialer ?? throw new ArgumentNullException(nameof(telefonDialer));
        HorizontalOptions = LayoutOptions.Fill;
        VerticalOptions = LayoutOptions.Fill;
        BackgroundColor = Color.FromArgb("#AA000000");
        // Lets the overlay itself take input instead of passing it through to the views
        // underneath.
        InputTransparent = false;
        Content = BuildOverlayContent();
        _ = LoadAsync();
    }

    public event EventHandler? CloseRequested;

    /// <summary>
    /// Wraps the fixed-size card in a Grid so that it is centred inside the full-window overlay.
    /// </summary>
    private View BuildOverlayContent()
    {
        var content = BuildContent();
        content.HorizontalOptions = LayoutOptions.Center;
        content.VerticalOptions = LayoutOptions.Center;

        return new Grid
        {
            Children = { content }
        };
    }

    private Border BuildContent()
    {
        _searchEntry = new Entry
        {
            Placeholder = "Suche ab 3 Zeichen: Name, Funktion, Organisation, Kontakt...",
            Style = TryGetStyle(StyleFieldEntry),
            HeightRequest = 42,
            ClearButtonVisibility = ClearButtonVisibility.WhileEditing
        };
        // Each keystroke reruns ApplySearch over all Kontakte. It also fires when SelectBereich
        // resets the text.
        _searchEntry.TextChanged += (_, e) => ApplySearch(e.NewTextValue);

        _statusLabel = new Label
        {
            Text = "Rote Seiten werden geladen...",
            FontSize = 12,
            TextColor = MutedText,
            VerticalTextAlignment = TextAlignment.Center
        };

        var toolbar = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto }
            },
            ColumnSpacing = 12
        };
        toolbar.Children.Add(new VerticalStackLayout
        {
            Spacing = 3,
            Children =
            {
                new Label { Text = "Rote Seiten", Style = TryGetStyle(StylePopupTitleLabel), TextColor = PrimaryText },
                _statusLabel
            }
        });

        var closeButton = new Button
        {
            Text = "Schliessen",
            Style = TryGetStyle(StylePopupActionSecondary),
            HeightRequest = 36,
            Padding = new Thickness(14, 0)
        };
        closeButton.Clicked += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);
        Grid.SetColumn(closeButton, 1);
        toolbar.Children.Add(closeButton);

        // Rows are search box, panes and footer; columns are a fixed 300 for the tree, a fixed 390
        // for the list, and the remaining width for details.
        var body = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star },
                new RowDefinition { Height = GridLength.Auto }
            },
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(300) },
                new ColumnDefinition { Width = new GridLength(390) },
                new ColumnDefinition { Width = GridLength.Star }
            },
            RowSpacing = 8,
            ColumnSpacing = 8,
            Padding = 0,
            BackgroundColor = Colors.Transparent
        };

        Grid.SetColumnSpan(_searchEntry, 3);
        body.Children.Add(_searchEntry);

        var bereichPanel = BuildBereichPanel();
        Grid.SetRow(bereichPanel, 1);
        body.Children.Add(bereichPanel);

        var kontaktPanel = BuildKontaktPanel();
        Grid.SetRow(kontaktPanel, 1);
        Grid.SetColumn(kontaktPanel, 1);
        body.Children.Add(kontaktPanel);

        // _detailHost is assigned inline so that RenderDetails(null) just below can place the
        // placeholder text into it.
        var detailCard = Card(_detailHost = new Grid(), 12);
        Grid.SetRow(detailCard, 1);
        Grid.SetColumn(detailCard, 2);
        body.Children.Add(detailCard);
        RenderDetails(null);

        var footer = new Border
        {
            Style = TryGetStyle(StylePopupFooter),
            Padding = new Thickness(10, 8),
            Content = new Label
            {
                Text = "Suche durchsucht alle Attribute der Datensaetze. Treffer koennen direkt angeklickt werden.",
                FontSize = 12,
                TextColor = MutedText,
                VerticalTextAlignment = TextAlignment.Center
            }
        };
        Grid.SetRow(footer, 2);
        Grid.SetColumnSpan(footer, 3);
        body.Children.Add(footer);

        var root = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star }
            },
            RowSpacing = 10
        };
        root.Children.Add(toolbar);
        Grid.SetRow(body, 1);
        root.Children.Add(body);

        // The card has a fixed size of 1320 by 760; the outer Grid only centres it.
        return new Border
        {
            Style = TryGetStyle(StylePopupRootBorder),
            StrokeShape = new RoundRectangle { CornerRadius = 14 },
            Padding = 14,
            WidthRequest = 1320,
            HeightRequest = 760,
            Content = root
        };
    }

    private View BuildBereichPanel()
    {
        _bereichTreeHost = new VerticalStackLayout
        {
            Spacing = 5,
            Padding = new Thickness(0, 0, 4, 0)
        };

        var grid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star }
            },
            RowSpacing = 8
        };
        grid.Children.Add(new Label { Text = "Bereiche", FontSize = 16, FontAttributes = FontAttributes.Bold, TextColor = PrimaryText });
        // The scroll view keeps the tree usable once the expanded rows exceed the panel height.
        grid.Children.Add(new ScrollView { Content = _bereichTreeHost, VerticalScrollBarVisibility = ScrollBarVisibility.Always }.AssignGridRow(1));
        return Card(grid, 10);
    }

    private View BuildKontaktPanel()
    {
        // Each item is a small card bound to display_name and display_detail; only one Kontakt can
        // be selected at a time.
        _kontaktList = new CollectionView
        {
            ItemsSource = _sichtbareKontakte,
            SelectionMode = SelectionMode.Single,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always,
            ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical)
            {
                ItemSpacing = 6
            },
            ItemTemplate = new DataTemplate(() =>
            {
                var name = new Label
                {
                    FontAttributes = FontAttributes.Bold,
                    FontSize = 13,
                    TextColor = PrimaryText,
                    LineBreakMode = LineBreakMode.TailTruncation
                };
                name.SetBinding(Label.TextProperty, nameof(RoteSeitenKontaktReadDto.display_name));

                var detail = new Label
                {
                    FontSize = 11,
                    TextColor = MutedText,
                    LineBreakMode = LineBreakMode.TailTruncation
                };
                detail.SetBinding(Label.TextProperty, nameof(RoteSeitenKontaktReadDto.display_detail));

                return new Border
                {
                    BackgroundColor = Colors.White,
                    Stroke = Color.FromArgb("#E5E7EB"),
                    StrokeThickness = 1,
                    StrokeShape = new RoundRectangle { CornerRadius = 6 },
                    Padding = new Thickness(10, 7),
                    Content = new VerticalStackLayout
                    {
                        Spacing = 2,
                        Children = { name, detail }
                    }
                };
            })
        };
        // When the selection is cleared, CurrentSelection holds no item, so the cast yields null
        // and the detail pane falls back to its placeholder.
        _kontaktList.SelectionChanged += (_, e) =>
        {
            _selectedKontakt = e.CurrentSelection?.FirstOrDefault() as RoteSeitenKontaktReadDto;
            RenderDetails(_selectedKontakt);
        };

        var grid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star }
            },
            RowSpacing = 8
        };
        grid.Children.Add(new Label { Text = "Datensaetze", FontSize = 16, FontAttributes = FontAttributes.Bold, TextColor = PrimaryText });
        grid.Children.Add(_kontaktList.AssignGridRow(1));
        return Card(grid, 10);
    }

    /// <summary>
    /// Bereiche and Kontakte are fetched one after the other. If the second fetch throws, _bereiche
    /// is already replaced but nothing is rendered, and the status label shows the exception
    /// message.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            var bereiche = await _store.GetBereicheAsync();
            _bereiche = bereiche;
            _alleKontakte = await _store.GetKontakteAsync();
            // Every root starts expanded, so the first level of children is visible; deeper
            // entries start collapsed.
            foreach (var root in Roots())
            {
                _expandedBereiche.Add(root.bereich_id);
            }
            RenderBereiche();
            if (_bereiche.Count > 0)
            {
                // The initial choice uses ebene, then sortierung, then name, whereas Roots orders
                // without ebene. For example, an ebene 0 entry with sortierung 5 is chosen over an
                // ebene 1 entry with sortierung 1.
                SelectBereich(_bereiche.OrderBy(x => x.ebene).ThenBy(x => x.sortierung).ThenBy(x => x.name).First());
            }
            else
            {
                SetStatus("Keine Bereiche vorhanden.");
            }
        }
        catch (Exception ex)
        {
            SetStatus("Rote Seiten konnten nicht geladen werden: " + ex.Message);
        }
    }

    /// <summary>
    /// Rebuilds the whole tree from scratch on every call. It walks the roots in order and,
    /// depth-first, the children of each expanded entry, passing isLast per sibling group so the
    /// connector lines can mark the final child.
    /// </summary>
    private void RenderBereiche()
    {
        if (_bereichTreeHost is null) return;

        _bereichTreeHost.Children.Clear();
        var roots = Roots().ToList();
        if (roots.Count == 0)
        {
            _bereichTreeHost.Children.Add(new Label { Text = "Keine Bereiche angelegt.", TextColor = MutedText, FontSize = 12 });
            return;
        }

        foreach (var root in roots)
        {
            _bereichTreeHost.Children.Add(CreateTreeRootButton(root));
            if (_expandedBereiche.Contains(root.bereich_id))
            {
                var childItems = ChildrenOf(root).ToList();
                for (var index = 0; index < childItems.Count; index++)
                {
                    AddTreeChildRecursive(childItems[index], 1, index == childItems.Count - 1);
                }
            }
        }
    }

    /// <summary>
    /// Depth is capped with Math.Min, so indentation grows to level 2 and then stays there: level 1
    /// indents 10, and level 2 and deeper indent 20. Recursion follows parent_id links and descends
    /// only through expanded entries.
    /// </summary>
    private void AddTreeChildRecursive(RoteSeitenBereichReadDto bereich, int level, bool isLast)
    {
        _bereichTreeHost?.Children.Add(CreateTreeChildRow(bereich, level, isLast));
        if (!_expandedBereiche.Contains(bereich.bereich_id))
        {
            return;
        }

        var children = ChildrenOf(bereich).ToList();
        for (var index = 0; index < children.Count; index++)
        {
            AddTreeChildRecursive(children[index], Math.Min(level + 1, 2), index == children.Count - 1);
        }
    }

    /// <summary>
    /// An entry is a root when its parent_id is blank or its ebene is 1 or less, so an ebene 1
    /// entry is treated as a root even when it names a parent.
    /// </summary>
    private IEnumerable<RoteSeitenBereichReadDto> Roots() => _bereiche
        .Where(x => string.IsNullOrWhiteSpace(x.parent_id) || x.ebene <= 1)
        .OrderBy(x => x.sortierung)
        .ThenBy(x => x.name);

    /// <summary>
    /// Matches parent_id against the parent's id with an exact, case-sensitive comparison, ordered
    /// like the roots by sortierung and then name.
    /// </summary>
    private IEnumerable<RoteSeitenBereichReadDto> ChildrenOf(RoteSeitenBereichReadDto parent) => _bereiche
        .Where(x => x.parent_id == parent.bereich_id)
        .OrderBy(x => x.sortierung)
        .ThenBy(x => x.name);

    /// <summary>
    /// The prefix shows state: "v" for expanded, "&gt;" for collapsed, "-" for no children. The
    /// count covers only Kontakte assigned directly to this Bereich and is left out when zero,
    /// giving for example "v  Name (4)".
    /// </summary>
    private View CreateTreeRootButton(RoteSeitenBereichReadDto bereich)
    {
        var hasChildren = ChildrenOf(bereich).Any();
        var expanded = _expandedBereiche.Contains(bereich.bereich_id);
        var prefix = hasChildren ? (expanded ? "v" : ">") : "-";
        var count = CountForBereich(bereich.bereich_id);
        var text = prefix + "  " + bereich.name + (count > 0 ? $" ({count})" : string.Empty);

        var label = new Label
        {
            Text = text,
            Style = TryGetStyle(StyleTreeChildLabel),
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Start,
            HorizontalTextAlignment = TextAlignment.Start,
            VerticalOptions = LayoutOptions.Center,
            VerticalTextAlignment = TextAlignment.Center
        };

        var border = new Border
        {
            BackgroundColor = Color.FromArgb("#FFF3D6"),
            Stroke = Color.FromArgb("#D1D5DB"),
            StrokeThickness = 1,
            Padding = new Thickness(10, 6),
            HeightRequest = 36,
            HorizontalOptions = LayoutOptions.Fill,
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            Content = label
        };
        var tap = new TapGestureRecognizer();
        // Expansion toggles only when the entry has children. The tree is rebuilt after selecting,
        // so the new prefix and expansion become visible; the captured hasChildren is fresh
        // because every tap rebuilds all rows.
        tap.Tapped += (_, _) =>
        {
            if (hasChildren) ToggleExpanded(bereich);
            SelectBereich(bereich);
            RenderBereiche();
        };
        border.GestureRecognizers.Add(tap);
        return border;
    }

    /// <summary>
    /// Same prefix and count rule as the root rows, but with no marker for leaves. The row is a
    /// four-column grid: indentation of level times 10, a 16-wide vertical connector, a 14-wide
    /// horizontal stub, and the tappable label.
    /// </summary>
    private View CreateTreeChildRow(RoteSeitenBereichReadDto bereich, int level, bool isLast)
    {
        var hasChildren = ChildrenOf(bereich).Any();
        var expanded = _expandedBereiche.Contains(bereich.bereich_id);
        var prefix = hasChildren ? (expanded ? "v " : "> ") : string.Empty;
        var count = CountForBereich(bereich.bereich_id);
        var label = new Label
        {
            Text = prefix + bereich.name + (count > 0 ? $" ({count})" : string.Empty),
            Style = TryGetStyle(StyleTreeChildLabel),
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Start,
            HorizontalTextAlignment = TextAlignment.Start,
            VerticalOptions = LayoutOptions.Center,
            VerticalTextAlignment = TextAlignment.Center
        };

        var innerBorder = new Border
        {
            Style = TryGetStyle(StyleTreeChildItem),
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            Content = label
        };
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) =>
        {
            if (hasChildren) ToggleExpanded(bereich);
            SelectBereich(bereich);
            RenderBereiche();
        };
        innerBorder.GestureRecognizers.Add(tap);

        var grid = new Grid
        {
            HeightRequest = 36,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(level * 10) },
                new ColumnDefinition { Width = 16 },
                new ColumnDefinition { Width = 14 },
                new ColumnDefinition { Width = GridLength.Star }
            },
            ColumnSpacing = 0,
            RowSpacing = 0
        };

        // An invisible BoxView occupies the indentation column.
        grid.Children.Add(new BoxView { Opacity = 0 });
        // The vertical connector of the last sibling is drawn fainter (0.55 instead of 0.75).
        var verticalLine = new BoxView
        {
            WidthRequest = 2,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Fill,
            Color = TreeLineColor,
            Opacity = isLast ? 0.55 : 0.75
        };
        Grid.SetColumn(verticalLine, 1);
        grid.Children.Add(verticalLine);

        var horizontalLine = new BoxView
        {
            HeightRequest = 2,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Center,
            Color = TreeLineColor,
            Opacity = 0.75
        };
        Grid.SetColumn(horizontalLine, 2);
        grid.Children.Add(horizontalLine);

        Grid.SetColumn(innerBorder, 3);
        grid.Children.Add(innerBorder);
        return grid;
    }

    private void ToggleExpanded(RoteSeitenBereichReadDto bereich)
    {
        // HashSet.Add returns false when the id is already present, so a failed add means the
        // entry was expanded and gets collapsed.
        if (!_expandedBereiche.Add(bereich.bereich_id))
        {
            _expandedBereiche.Remove(bereich.bereich_id);
        }
    }

    /// <summary>
    /// Order matters here. Clearing the search text can fire ApplySearch, which uses the
    /// already-updated _selectedBereich and sets its own status. The ShowKontakte and SetStatus
    /// calls that follow then overwrite that result with the Bereich view.
    /// </summary>
    private void SelectBereich(RoteSeitenBereichReadDto bereich)
    {
        _selectedBereich = bereich;
        _searchEntry?.SetValue(Entry.TextProperty, "");
        ShowKontakte(_alleKontakte.Where(x => x.bereich_id == bereich.bereich_id));
        SetStatus("Bereich: " + bereich.name);
        RenderDetails(null);
    }

    /// <summary>
    /// The text is trimmed before its length is checked, so "ab " counts as "ab" (length 2) and
    /// shows the selected Bereich's Kontakte. From three characters on, the search covers all
    /// Kontakte regardless of the selected Bereich.
    /// </summary>
    private void ApplySearch(string? text)
    {
        var query = (text ?? string.Empty).Trim();
        if (query.Length < 3)
        {
            if (_selectedBereich is not null)
            {
                ShowKontakte(_alleKontakte.Where(x => x.bereich_id == _selectedBereich.bereich_id));
            }
            else
            {
                _sichtbareKontakte.Clear();
            }
            // Empty text and too-short text get different hints.
            SetStatus(query.Length == 0 ? "Bereich auswaehlen oder Suchbegriff eingeben." : "Suche startet ab 3 Zeichen.");
            return;
        }

        var matches = _alleKontakte
            .Where(x => MatchesSearch(x, query))
            .ToList();
        ShowKontakte(matches);
        SetStatus($"{matches.Count} Treffer fuer '{query}'.");
    }

    /// <summary>
    /// Orders by nachname and then vorname before refilling the bound collection, then clears both
    /// the list selection and _selectedKontakt so that no stale record stays selected.
    /// </summary>
    private void ShowKontakte(IEnumerable<RoteSeitenKontaktReadDto> kontakte)
    {
        _sichtbareKontakte.Clear();
        foreach (var kontakt in kontakte.OrderBy(x => x.nachname).ThenBy(x => x.vorname))
        {
            _sichtbareKontakte.Add(kontakt);
        }
        if (_kontaktList is not null)
        {
            _kontaktList.SelectedItem = null;
        }
        _selectedKontakt = null;
    }

    /// <summary>
    /// Joins every non-blank field with single spaces and tests for a case-insensitive substring,
    /// so a match can span neighbouring fields. For example, vorname "Anna" and nachname "Berg"
    /// join to "Anna Berg", which matches "na Be". display_name and display_detail are not
    /// searched.
    /// </summary>
    private static bool MatchesSearch(RoteSeitenKontaktReadDto kontakt, string query)
    {
        var fields = new[]
        {
            kontakt.organisation_firma,
            kontakt.anrede,
            kontakt.vorname,
            kontakt.nachname,
            kontakt.geburtsdatum?.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("de-DE")),
            kontakt.strasse_hausnummer,
            kontakt.plz,
            kontakt.ort,
            kontakt.funktion,
            kontakt.telefon_privat,
            kontakt.telefon_arbeit,
            kontakt.mobil_privat,
            kontakt.mobil_arbeit,
            kontakt.email_privat,
            kontakt.email_arbeit,
            kontakt.anmerkung_kontakt,
            kontakt.prio_kontakt,
            kontakt.fachbereich,
            kontakt.alarmieren_ueber_ez.HasValue ? (kontakt.alarmieren_ueber_ez.Value ? "Ja" : "Nein") : null,
            kontakt.informationen
        };
        return string.Join(" ", fields
            .Where(x => !string.IsNullOrWhiteSpace(x)))
            .Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A linear scan over all Kontakte, run for every drawn tree row on each rebuild.
    /// </summary>
    private int CountForBereich(string bereichId) => _alleKontakte.Count(x => x.bereich_id == bereichId);

    /// <summary>
    /// Clears the pane and rebuilds it for the given Kontakt; null shows only the placeholder text.
    /// </summary>
    private void RenderDetails(RoteSeitenKontaktReadDto? kontakt)
    {
        if (_detailHost is null) return;

        _detailHost.Children.Clear();
        if (kontakt is null)
        {
            _detailHost.Children.Add(new Label
            {
                Text = "Datensatz auswaehlen.",
                TextColor = MutedText,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            });
            return;
        }

        var content = new VerticalStackLayout { Spacing = 12 };
        content.Children.Add(new VerticalStackLayout
        {
            Spacing = 3,
            Children =
            {
                new Label { Text = kontakt.display_name, FontSize = 24, FontAttributes = FontAttributes.Bold, TextColor = PrimaryText },
                new Label { Text = kontakt.display_detail, FontSize = 13, TextColor = MutedText }
            }
        });

        content.Children.Add(BuildDetailSection("Stammdaten",
            Detail("Organisation/Firma", kontakt.organisation_firma),
            Detail("Anrede", kontakt.anrede),
            Detail("Geburtsdatum", kontakt.geburtsdatum?.ToString("dd.MM.yyyy")),
            Detail("Adresse", string.Join(" ", new[] { kontakt.strasse_hausnummer, kontakt.plz, kontakt.ort }.Where(x => !string.IsNullOrWhiteSpace(x)))),
            Detail("Funktion", kontakt.funktion)));
        // Phone fields get a call button; email, priority and remark rows are plain text.
        content.Children.Add(BuildDetailSection("Kontaktmoeglichkeiten",
            DetailWithCall("Telefon Arbeit", kontakt.telefon_arbeit, kontakt),
            DetailWithCall("Telefon Privat", kontakt.telefon_privat, kontakt),
            DetailWithCall("Mobil Arbeit", kontakt.mobil_arbeit, kontakt),
            DetailWithCall("Mobil Privat", kontakt.mobil_privat, kontakt),
            Detail("Email privat", kontakt.email_privat),
            Detail("Email Arbeit", kontakt.email_arbeit),
            Detail("Prioritaet", kontakt.prio_kontakt),
            Detail("Anmerkung", kontakt.anmerkung_kontakt)));
        content.Children.Add(BuildDetailSection("Weitere Daten",
            Detail("Fachbereich", kontakt.fachbereich),
            Detail("Alarmieren ueber EZ", kontakt.alarmieren_ueber_ez.HasValue ? (kontakt.alarmieren_ueber_ez.Value ? "Ja" : "Nein") : null),
            Detail("Informationen", kontakt.informationen)));

        _detailHost.Children.Add(new ScrollView { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Always });
    }

    /// <summary>
    /// Stacks the rows under a bold title in the order they are passed.
    /// </summary>
    private static View BuildDetailSection(string title, params View[] rows)
    {
        var section = new VerticalStackLayout { Spacing = 5 };
        section.Children.Add(new Label
        {
            Text = title,
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            TextColor = PrimaryText
        });
        foreach (var row in rows)
        {
            section.Children.Add(row);
        }
        return section;
    }

    /// <summary>
    /// Blank values are shown as "-", so every field row appears even when empty.
    /// </summary>
    private static View Detail(string label, string? value) => new Label
    {
        Text = label + ": " + Clean(value),
        FontSize = 13,
        TextColor = Color.FromArgb("#374151")
    };

    /// <summary>
    /// The call button is disabled and dimmed when the value is blank. Its handler captures the
    /// label, the raw value and the button, so DialKontaktNumberAsync can report and re-enable the
    /// right control.
    /// </summary>
    private View DetailWithCall(string label, string? value, RoteSeitenKontaktReadDto kontakt)
    {
        var hasValue = !string.IsNullOrWhiteSpace(value);
        var textLabel = new Label
        {
            Text = label + ": " + Clean(value),
            FontSize = 13,
            TextColor = Color.FromArgb("#374151"),
            VerticalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.TailTruncation
        };

        var call = new ImageButton
        {
            Source = "call_icon.png",
            WidthRequest = 28,
            HeightRequest = 28,
            MinimumWidthRequest = 28,
            MinimumHeightRequest = 28,
            Padding = new Thickness(3),
            BackgroundColor = Colors.Transparent,
            IsEnabled = hasValue,
            Opacity = hasValue ? 1 : 0.25,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center
        };
        call.Clicked += async (_, _) => await DialKontaktNumberAsync(kontakt, label, value, call);

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto }
            },
            ColumnSpacing = 8
        };
        grid.Children.Add(textLabel);
        grid.Children.Add(call.AssignGridColumn(1));
        return grid;
    }

    /// <summary>
    /// Repeats the blank check before dialing; in that case the method returns before the try, so
    /// the button state is left untouched.
    /// </summary>
    private async Task DialKontaktNumberAsync(RoteSeitenKontaktReadDto kontakt, string feldname, string? nummer, ImageButton button)
    {
        if (string.IsNullOrWhiteSpace(nummer))
        {
            SetStatus(feldname + ": keine Telefonnummer hinterlegt.");
            return;
        }

        try
        {
            // Disabling the button stops repeated taps while the dial is pending; finally
            // re-enables it after success or failure.
            button.IsEnabled = false;
            SetStatus($"Waehle {feldname} fuer {kontakt.display_name}...");
            // Passes the raw number plus a text built from the display name and field label to the
            // dialer.
            var result = await _telefonDialer.DialAsync(nummer, "FELIS RoteSeiten: " + kontakt.display_name + " / " + feldname);
            // The device name is appended only when the result carries one, for example giving the
            // message followed by " ueber " and the device name.
            var deviceText = string.IsNullOrWhiteSpace(result.DeviceName) ? string.Empty : " ueber " + result.DeviceName;
            SetStatus(result.Message + deviceText);
        }
        catch (Exception ex)
        {
            SetStatus("Anruf konnte nicht gestartet werden: " + ex.Message);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Blank or null becomes "-"; any other value is trimmed.
    /// </summary>
    private static string Clean(string? value) => string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();

    /// <summary>
    /// All three panes share this bordered card style and differ only in padding.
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
    /// Does nothing while the status label does not exist.
    /// </summary>
    private void SetStatus(string text)
    {
        if (_statusLabel is not null) _statusLabel.Text = text;
    }

    /// <summary>
    /// Looks only in the application-level resources. It returns null when there is no current
    /// application, the key is missing, or the stored value is not a Style.
    /// </summary>
    private static Style? TryGetStyle(string key)
    {
        return Application.Current?.Resources.TryGetValue(key, out var value) == true
            ? value as Style
            : null;
    }
}
