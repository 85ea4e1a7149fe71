/*
 * Builds, entirely in code, a three-column phone-book screen for areas (Bereiche) and their
 * contact records. LoadAsync fetches every area from RoteSeitenStore into _bereichDtos.
 * RenderBereiche turns that flat list into a collapsible tree using ebene and parent_id. Tapping a
 * node calls SelectBereichAsync, which refills the bound _kontakte collection with that area's
 * contacts, and picking a contact rebuilds the detail pane through RenderDetails. Creating,
 * renaming and deleting areas or contacts goes through nested popups; the view passes each popup
 * result to the store and then reloads the affected part. The tree and the detail pane are cleared
 * and rebuilt on every change rather than updated in place.
 */
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using FELIS.Module.Models;
using FireDB.Helpers;
using FireDB.Models;
using FireDB.Services;
using Microsoft.Maui.Controls;
using System.Collections;
using System.Collections.ObjectModel;
using System.Linq;

namespace FireDB.Views;

public partial class View_RoteSeiten : ContentView
{
    /// <summary>
    /// Resource keys that TryGetStyle looks up in the application resources. If a key is absent,
    /// the control gets a null Style and keeps its default look instead of failing.
    /// </summary>
    private const string StyleWorkAreaBorder = "QuavivelWorkAreaBorder";
    private const string StyleFieldEntry = "QuavivelFieldEntry";
    private const string StyleFieldEditor = "QuavivelFieldEditor";
    private const string StyleFieldPicker = "QuavivelFieldPicker";
    private const string StyleActionPrimary = "QuavivelActionButtonPrimary";
    private const string StyleActionSuccess = "QuavivelActionButtonSuccess";
    private const string StyleInlineButton = "QuavivelInlineButton";
    private const string StyleTreeRootButton = "QuavivelTreeRootButton";
    private const string StyleTreeChildItem = "QuavivelTreeChildItem";
    private const string StyleTreeChildLabel = "QuavivelTreeChildLabel";
    private const string StyleScrollHintRail = "QuavivelScrollHintRail";
    private const string StyleScrollHintLabel = "QuavivelScrollHintLabel";
    private const string StylePopupRootBorder = "QuavivelPopupRootBorder";
    private const string StylePopupFooter = "QuavivelPopupFooter";
    private const string StylePopupTitleLabel = "QuavivelPopupTitleLabel";
    private const string StylePopupActionPrimary = "QuavivelPopupActionPrimary";
    private const string StylePopupActionSecondary = "QuavivelPopupActionSecondary";

    /// <summary>
    /// Shared text and line colours, used by the view and by the nested popup classes.
    /// </summary>
    private static readonly Color MutedText = Color.FromArgb("#6B7280");
    private static readonly Color PrimaryText = Color.FromArgb("#111827");
    private static readonly Color TreeLineColor = Color.FromArgb("#374151");
    /// <summary>
    /// Used to show alerts and confirmation dialogs. The popups themselves are opened on the page
    /// returned by GetCurrentPage.
    /// </summary>
    private readonly MainPage _mainPage;
    private readonly RoteSeitenStore _store;
    /// <summary>
    /// Assigned once as the contact list's ItemsSource. It is always cleared and refilled and never
    /// replaced, so the binding keeps tracking it.
    /// </summary>
    private readonly ObservableCollection<RoteSeitenKontaktReadDto> _kontakte = new();
    /// <summary>
    /// Flat list of every area as returned by the store; the tree is derived from it on each
    /// render. LoadAsync replaces it with a new list, and the area popup receives the list that is
    /// current when it opens.
    /// </summary>
    private List<RoteSeitenBereichReadDto> _bereichDtos = new();
    /// <summary>
    /// Ids of expanded tree nodes, compared case-insensitively. Ids are only removed by
    /// ToggleExpanded, so the expansion state survives reloads.
    /// </summary>
    private readonly HashSet<string> _expandedBereiche = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Created by the Build* methods. Render methods null-check these fields so that a call made
    /// before the shell exists does nothing.
    /// </summary>
    private VerticalStackLayout _bereichTreeHost;
    private CollectionView _kontaktList;
    private Grid _detailHost;
    private Label _selectedBereichLabel;
    /// <summary>
    /// A DTO kept from an earlier load. LoadAsync looks it up again by bereich_id, because after a
    /// refresh the old object no longer matches the fetched list.
    /// </summary>
    private RoteSeitenBereichReadDto _selectedBereich;
    private RoteSeitenKontaktReadDto _selectedKontakt;

    /// <summary>
    /// Resolves the store from the service container and then delegates to the two-argument
    /// constructor.
    /// </summary>
    public View_RoteSeiten(MainPage mainPage)
        : this(mainPage, ServiceHelper.GetRequiredService<RoteSeitenStore>())
    {
    }

    public View_RoteSeiten(MainPage mainPage, RoteSeitenStore store)
    {
        // Must run before BuildShell, because BuildShell adds rows, columns and children to
        // RootGrid, which the XAML defines.
        InitializeComponent();
        _mainPage = mainPage ?? throw new ArgumentNullException(nameof(mainPage));
        _store = store ?? throw new ArgumentNullException(nameof(store));

        // The layout is built synchronously so the controls exist immediately. Data is fetched
        // later, on every Loaded event, so re-attaching the view fetches the data again.
        BuildShell();
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Lays out two rows: a header spanning all three columns, then the area tree (300 px), the
    /// contact list (390 px) and the detail card, which takes the remaining width.
    /// </summary>
    private void BuildShell()
    {
        RootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        RootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
        RootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        // Etwas breiter als zuvor, damit der Einrueckungszug im Baum vollstaendig sichtbar bleibt.
        RootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(390) });
        RootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        RootGrid.RowSpacing = 8;
        RootGrid.ColumnSpacing = 8;
        RootGrid.Padding = 0;
        RootGrid.BackgroundColor = Colors.Transparent;

        // The header is built first, because BuildHeader assigns _selectedBereichLabel, which
        // SelectBereichAsync and ClearSelection write to later.
        View header = BuildHeader();
        Grid.SetRow(header, 0);
        Grid.SetColumnSpan(header, 3);
        RootGrid.Children.Add(header);

        View bereiche = BuildBereichPanel();
        Grid.SetRow(bereiche, 1);
        Grid.SetColumn(bereiche, 0);
        RootGrid.Children.Add(bereiche);

        View kontakte = BuildKontaktPanel();
        Grid.SetRow(kontakte, 1);
        Grid.SetColumn(kontakte, 1);
        RootGrid.Children.Add(kontakte);

        // _detailHost must be assigned before RenderDetails(null) so that the pane starts with its
        // placeholder text rather than empty.
        _detailHost = new Grid();
        Border details = Card(_detailHost, 12);
        Grid.SetRow(details, 1);
        Grid.SetColumn(details, 2);
        RootGrid.Children.Add(details);
        RenderDetails(null);
    }

    /// <summary>
    /// Places title and subtitle on the left of the first row and the buttons on the right. The
    /// selected-area label spans both columns of the second row.
    /// </summary>
    private View BuildHeader()
    {
        Label title = new()
        {
            Text = "Rote Seiten",
            FontAttributes = FontAttributes.Bold,
            FontSize = 14,
            TextColor = PrimaryText,
            VerticalTextAlignment = TextAlignment.Center
        };

        Label subtitle = new()
        {
            Text = "Telefonbuch fuer externe Ansprechpartner und Organisationen",
            FontSize = 12,
            TextColor = MutedText
        };

        _selectedBereichLabel = new Label
        {
            Text = "Kein Bereich ausgewaehlt",
            FontAttributes = FontAttributes.Bold,
            FontSize = 14,
            TextColor = Color.FromArgb("#374151"),
            VerticalTextAlignment = TextAlignment.Center
        };

        // Both buttons go through CreateActionButton, so a second click is ignored while the
        // action runs. An exception that reaches the button handler is shown as an alert.
        Button refresh = CreateActionButton("Aktualisieren", StyleActionPrimary, LoadAsync);
        Button addBereich = CreateActionButton("Bereich anlegen", StyleActionSuccess, AddBereichAsync);

        HorizontalStackLayout actions = new() { Spacing = 8 };
        actions.Children.Add(refresh);
        actions.Children.Add(addBereich);

        Grid grid = new()
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto }
            },
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto }
            },
            RowSpacing = 2,
            ColumnSpacing = 12
        };

        grid.Children.Add(new VerticalStackLayout { Spacing = 2, Children = { title, subtitle } });
        Grid.SetColumn(actions, 1);
        grid.Children.Add(actions);
        Grid.SetRow(_selectedBereichLabel, 1);
        Grid.SetColumnSpan(_selectedBereichLabel, 2);
        grid.Children.Add(_selectedBereichLabel);

        return Card(grid, 12);
    }

    /// <summary>
    /// Builds the scrollable tree host. The 6 px right padding keeps the scroll bar off the tree
    /// items.
    /// </summary>
    private View BuildBereichPanel()
    {
        _bereichTreeHost = new VerticalStackLayout
        {
            Spacing = 0,
            Padding = new Thickness(0, 0, 6, 0)
        };
        // This runs while _bereichDtos is still empty, so the panel shows the "no areas" text
        // until the first LoadAsync finishes.
        RenderBereiche();

        // Rechts 6 px Luft, damit die Scroll-Leiste nicht an den Rand klebt
        ScrollView scroll = new()
        {
            Content = _bereichTreeHost,
            Orientation = ScrollOrientation.Vertical,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always
        };

        // The permanent arrow rail sits beside the scroll view and only signals that the content
        // scrolls.
        return Card(WrapWithPermanentScrollHint(scroll, "↕"), 10);
    }

    /// <summary>
    /// Builds the contact column: a title row with an add button, above a single-selection list of
    /// contact cards.
    /// </summary>
    private View BuildKontaktPanel()
    {
        Label kontakteTitle = new()
        {
            Text = "Datensaetze",
            FontAttributes = FontAttributes.Bold,
            FontSize = 18,
            TextColor = PrimaryText
        };

        Button addKontakt = CreateActionButton("Datensatz anlegen", StyleInlineButton, AddKontaktAsync);

        // The EmptyView text appears whenever _kontakte has no items, including before any area is
        // selected.
        _kontaktList = new CollectionView
        {
            ItemsSource = _kontakte,
            SelectionMode = SelectionMode.Single,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always,
            EmptyView = new Label
            {
                Text = "Im ausgewaehlten Bereich sind noch keine Datensaetze vorhanden.",
                TextColor = MutedText,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            },
            ItemTemplate = new DataTemplate(() =>
            {
                Label name = new()
                {
                    FontSize = 15,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = PrimaryText
                };
                // Bound by property-name string to the contact DTO. If display_name or
                // display_detail is renamed, the card shows blank text without an error.
                name.SetBinding(Label.TextProperty, "display_name");

                Label detail = new()
                {
                    FontSize = 12,
                    TextColor = MutedText,
                    LineBreakMode = LineBreakMode.TailTruncation
                };
                detail.SetBinding(Label.TextProperty, "display_detail");

                Grid inner = new()
                {
                    RowDefinitions =
                    {
                        new RowDefinition { Height = GridLength.Auto },
                        new RowDefinition { Height = GridLength.Auto }
                    },
                    Padding = 10
                };
                inner.Children.Add(name);
                Grid.SetRow(detail, 1);
                inner.Children.Add(detail);

                return new Border
                {
                    Margin = new Thickness(0, 0, 0, 8),
                    Stroke = Color.FromArgb("#E5E7EB"),
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
                    BackgroundColor = Colors.White,
                    Content = inner
                };
            })
        };
        // An empty selection, or a non-contact item, gives null, and RenderDetails(null) then
        // shows the placeholder again.
        _kontaktList.SelectionChanged += (_, e) =>
        {
            _selectedKontakt = e.CurrentSelection?.FirstOrDefault() as RoteSeitenKontaktReadDto;
            RenderDetails(_selectedKontakt);
        };

        Grid top = new()
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto }
            },
            ColumnSpacing = 8
        };
        top.Children.Add(kontakteTitle);
        Grid.SetColumn(addKontakt, 1);
        top.Children.Add(addKontakt);

        Grid grid = new()
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star }
            },
            RowSpacing = 10
        };
        grid.Children.Add(top);
        Grid.SetRow(_kontaktList, 1);
        grid.Children.Add(_kontaktList);

        return Card(grid, 10);
    }

    /// <summary>
    /// Reloads the area list, opens all root nodes, redraws the tree and restores the previous area
    /// selection by id. Any exception, including one from SelectBereichAsync, is caught here and
    /// shown as an alert rather than passed on.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            _bereichDtos = await _store.GetBereicheAsync();

            // Standardmaessig alle Ebene-1-Wurzeln ausklappen, damit der Nutzer sofort
            // sieht, welche Unterbereiche es gibt.
            foreach (RoteSeitenBereichReadDto root in _bereichDtos.Where(x => x.ebene == 1))
            {
                _expandedBereiche.Add(root.bereich_id);
            }

            RenderBereiche();

            // When nothing was selected, nothing is reselected, and the contact list and detail
            // pane keep whatever they showed.
            if (_selectedBereich is not null)
            {
                RoteSeitenBereichReadDto selected = _bereichDtos.FirstOrDefault(x =>
                    x.bereich_id == _selectedBereich.bereich_id);

                if (selected is not null)
                {
                    // Reselecting fetches that area's contacts again and resets the selected
                    // contact. The detail pane therefore always returns to its placeholder after a
                    // refresh.
                    await SelectBereichAsync(selected);
                }
                else
                {
                    // The previously selected area no longer exists in the fresh list, for example
                    // after it was deleted, so the list and header are reset.
                    ClearSelection();
                }
            }
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Rote Seiten", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Rebuilds the whole tree from _bereichDtos. Only areas reachable from an ebene-1 root through
    /// parent_id links appear; any other area is not drawn.
    /// </summary>
    private void RenderBereiche()
    {
        if (_bereichTreeHost is null)
            return;

        _bereichTreeHost.Children.Clear();

        // Roots are ordered by sortierung, and ties are broken by name. ChildrenOf uses the same
        // order for every level.
        List<RoteSeitenBereichReadDto> roots = _bereichDtos
            .Where(x => x.ebene == 1)
            .OrderBy(x => x.sortierung)
            .ThenBy(x => x.name)
            .ToList();

        if (roots.Count == 0)
        {
            _bereichTreeHost.Children.Add(new Label
            {
                Text = "Noch keine Bereiche angelegt.",
                TextColor = MutedText,
                FontSize = 13,
                HorizontalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 16, 0, 0)
            });
            return;
        }

        foreach (RoteSeitenBereichReadDto root in roots)
        {
            _bereichTreeHost.Children.Add(CreateTreeRootButton(root));

            // A collapsed root adds only its own button; none of its descendants are rendered.
            if (!_expandedBereiche.Contains(root.bereich_id))
                continue;

            List<RoteSeitenBereichReadDto> children = ChildrenOf(root).ToList();
            for (int i = 0; i < children.Count; i++)
            {
                // The isLast flag tells the row to draw its vertical connector fainter for the
                // last sibling.
                AddTreeChildRecursive(children[i], level: 1, isLast: i == children.Count - 1);
            }
        }
    }

    /// <summary>
    /// Adds a row for the node, then walks depth-first through its expanded children, so each
    /// subtree directly follows its parent row.
    /// </summary>
    private void AddTreeChildRecursive(RoteSeitenBereichReadDto bereich, int level, bool isLast)
    {
        _bereichTreeHost?.Children.Add(CreateTreeChildRow(bereich, level, isLast));

        if (!_expandedBereiche.Contains(bereich.bereich_id))
            return;

        List<RoteSeitenBereichReadDto> children = ChildrenOf(bereich).ToList();
        for (int i = 0; i < children.Count; i++)
        {
            // The indent level is capped at 2. A child of a root is drawn at 10 px, a grandchild
            // at 20 px, and anything deeper also stays at 20 px.
            AddTreeChildRecursive(children[i], level: Math.Min(level + 1, 2), isLast: i == children.Count - 1);
        }
    }

    /// <summary>
    /// Scans the full list on every call and returns a lazy, ordered sequence. Each enumeration
    /// therefore scans again; callers that index into it call ToList first.
    /// </summary>
    private IEnumerable<RoteSeitenBereichReadDto> ChildrenOf(RoteSeitenBereichReadDto parent)
    {
        return _bereichDtos
            .Where(x => x.parent_id == parent.bereich_id)
            .OrderBy(x => x.sortierung)
            .ThenBy(x => x.name);
    }

    /// <summary>
    /// Renders a root node as a tinted, 36 px high bordered label. Its prefix is "v" when expanded,
    /// "&gt;" when collapsed with children, and "-" when it has no children.
    /// </summary>
    private View CreateTreeRootButton(RoteSeitenBereichReadDto bereich)
    {
        bool hasChildren = ChildrenOf(bereich).Any();
        bool expanded = _expandedBereiche.Contains(bereich.bereich_id);
        string indicator = hasChildren ? (expanded ? "v" : ">") : "-";
        // The contact count is shown only when it is above zero. For example, an expanded root
        // named A with children and 3 contacts reads "v  A (3)".
        string kontaktInfo = bereich.kontakt_count > 0 ? $" ({bereich.kontakt_count})" : string.Empty;

        Label label = new()
        {
            Text = $"{indicator}  {bereich.name}{kontaktInfo}",
            Style = TryGetStyle(StyleTreeChildLabel),
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Start,
            HorizontalTextAlignment = TextAlignment.Start,
            VerticalOptions = LayoutOptions.Center,
            VerticalTextAlignment = TextAlignment.Center
        };

        Border root = new()
        {
            BackgroundColor = Color.FromArgb("#FFF3D6"),
            Stroke = Color.FromArgb("#D1D5DB"),
            StrokeThickness = 1,
            Padding = new Thickness(10, 6),
            HeightRequest = 36,
            HorizontalOptions = LayoutOptions.Fill,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
            Content = label
        };

        // hasChildren is captured when the row is built, which is fine because the tree is rebuilt
        // after every tap. The order is: animate, toggle, load the contacts, then redraw so the
        // arrow matches the new state.
        EventHandler<TappedEventArgs> onTap = async (_, _) =>
        {
            try
            {
                await AnimateTapElementAsync(root);
                if (hasChildren)
                {
                    // A root without children only gets selected, since expanding it would show
                    // nothing.
                    ToggleExpanded(bereich);
                }
                await SelectBereichAsync(bereich);
                // The redraw replaces the border that was just tapped, so nothing may hold on to
                // it after this call.
                RenderBereiche();
            }
            catch (Exception ex)
            {
                await _mainPage.DisplayAlert("Rote Seiten", ex.Message, "OK");
            }
        };

        TapGestureRecognizer tap = new();
        tap.Tapped += onTap;
        root.GestureRecognizers.Add(tap);
        return root;
    }

    /// <summary>
    /// Renders a non-root node as a four-column grid row. The first three columns draw the indent
    /// and the tree connectors; the last holds the tappable item.
    /// </summary>
    private View CreateTreeChildRow(RoteSeitenBereichReadDto bereich, int level, bool isLast)
    {
        bool hasChildren = ChildrenOf(bereich).Any();
        bool expanded = _expandedBereiche.Contains(bereich.bereich_id);
        // Unlike roots, a childless node has no marker. Expandable nodes get "v " or "> " in front
        // of the name.
        string indicator = hasChildren ? (expanded ? "v " : "> ") : string.Empty;
        string kontaktInfo = bereich.kontakt_count > 0 ? $" ({bereich.kontakt_count})" : string.Empty;

        Label label = new()
        {
            Text = $"{indicator}{bereich.name}{kontaktInfo}",
            Style = TryGetStyle(StyleTreeChildLabel),
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Start,
            HorizontalTextAlignment = TextAlignment.Start,
            VerticalOptions = LayoutOptions.Center,
            VerticalTextAlignment = TextAlignment.Center
        };

        Border itemBorder = new()
        {
            Style = TryGetStyle(StyleTreeChildItem),
            Content = label
        };

        // Follows the same sequence as the root handler: animate, toggle only if there are
        // children, select, then redraw the tree.
        EventHandler<TappedEventArgs> onTap = async (_, _) =>
        {
            await AnimateTapElementAsync(itemBorder);
            if (hasChildren)
            {
                ToggleExpanded(bereich);
            }
            await SelectBereichAsync(bereich);
            RenderBereiche();
        };

        TapGestureRecognizer tap = new();
        tap.Tapped += onTap;
        itemBorder.GestureRecognizers.Add(tap);

        // Vier Spalten: [Einrueckung][vertikaler Strich][horizontaler Ast][Item]
        // Die Ebene steuert die Einrueckung, der Strich verbindet alle Sibling-Items.
        Grid row = new() { HeightRequest = 36 };

        // With these widths the item starts after level*10 + 16 + 14 px. That is 40 px at level 1
        // and 50 px at level 2.
        const double levelIndent = 10;
        const double verticalGap = 16;
        const double horizontalGap = 14;

        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(level * levelIndent) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(verticalGap) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(horizontalGap) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        row.ColumnSpacing = 0;
        row.RowSpacing = 0;

        // Einrueckung ist leer, nur Abstandsspalte
        row.Children.Add(new BoxView { Opacity = 0 });

        // The 2 px line fills the full row height in every row, so consecutive siblings form one
        // continuous line. The last sibling keeps full height and only gets lower opacity.
        BoxView verticalLine = new()
        {
            WidthRequest = 2,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Fill,
            Color = TreeLineColor,
            Opacity = isLast ? 0.55 : 0.75
        };
        Grid.SetColumn(verticalLine, 1);
        row.Children.Add(verticalLine);

        // The horizontal branch is vertically centred, joining the vertical line to the middle of
        // the item.
        BoxView horizontalBranch = new()
        {
            HeightRequest = 2,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Center,
            Color = TreeLineColor,
            Opacity = 0.75
        };
        Grid.SetColumn(horizontalBranch, 2);
        row.Children.Add(horizontalBranch);

        Grid.SetColumn(itemBorder, 3);
        row.Children.Add(itemBorder);

        return row;
    }

    /// <summary>
    /// HashSet.Add returns false when the id is already present, so this single call flips the
    /// state: add if collapsed, remove if expanded.
    /// </summary>
    private void ToggleExpanded(RoteSeitenBereichReadDto bereich)
    {
        if (!_expandedBereiche.Add(bereich.bereich_id))
        {
            _expandedBereiche.Remove(bereich.bereich_id);
        }
    }

    /// <summary>
    /// The area and header label are set first. Then the contacts are fetched, sorted by last name
    /// and then first name, and loaded. Any previously selected contact is dropped.
    /// </summary>
    private async Task SelectBereichAsync(RoteSeitenBereichReadDto node)
    {
        _selectedBereich = node;
        if (_selectedBereichLabel is not null)
        {
            _selectedBereichLabel.Text = $"Bereich: {node.name}";
        }

        // Errors from the store are not caught here; they reach the calling handler or LoadAsync,
        // which shows them.
        List<RoteSeitenKontaktReadDto> items = await _store.GetKontakteAsync(node.bereich_id);
        // The collection is cleared and refilled item by item, so the same instance stays bound to
        // the list.
        _kontakte.Clear();
        foreach (RoteSeitenKontaktReadDto item in items
                     .OrderBy(x => x.nachname)
                     .ThenBy(x => x.vorname))
            _kontakte.Add(item);

        // The contacts were replaced, so the old contact selection is stale. The pane falls back
        // to its placeholder.
        _selectedKontakt = null;
        RenderDetails(null);
    }

    /// <summary>
    /// Resets the area selection, the contact list, the header text and the detail pane. The area
    /// tree itself is left unchanged.
    /// </summary>
    private void ClearSelection()
    {
        _selectedBereich = null;
        _kontakte.Clear();
        if (_selectedBereichLabel is not null)
        {
            _selectedBereichLabel.Text = "Kein Bereich ausgewaehlt";
        }
        RenderDetails(null);
    }

    /// <summary>
    /// Opens the area popup and carries out the returned Create, Update or Delete against the
    /// store, then reloads. Store exceptions pass up to the button handler, which shows an alert.
    /// </summary>
    private async Task AddBereichAsync()
    {
        Page page = GetCurrentPage();
        if (page is null)
            return;

        CommunityToolkit.Maui.Core.IPopupResult<RoteSeitenBereichPopupResult> popupResult = await page.ShowPopupAsync<RoteSeitenBereichPopupResult>(new RoteSeitenBereichPopup(_bereichDtos));
        // Tapping outside the popup cancels without any store call and without a reload.
        if (popupResult.WasDismissedByTappingOutsideOfPopup)
            return;

        RoteSeitenBereichPopupResult action = popupResult.Result;
        // The popup's Cancel button closes with null, which ends the method here as well.
        if (action is null)
            return;

        // Each case needs its payload. A result missing the payload matches no case, so no store
        // call is made, but the reload below still runs.
        switch (action.Kind)
        {
            case RoteSeitenBereichPopupAction.Create when action.Create is not null:
                await _store.CreateBereichAsync(action.Create);
                break;

            case RoteSeitenBereichPopupAction.Update when action.BereichId is not null && action.Update is not null:
                await _store.UpdateBereichAsync(action.BereichId, action.Update);
                break;

            case RoteSeitenBereichPopupAction.Delete when action.BereichId is not null:
                await _store.DeleteBereichAsync(action.BereichId);
                // Clearing right away stops the contact pane from showing records of an area that
                // no longer exists. LoadAsync would also clear it when the id is missing.
                if (_selectedBereich?.bereich_id == action.BereichId)
                    ClearSelection();
                break;
        }

        // Reloads after every accepted result, so that the tree, its contact counts and the
        // popup's next list of areas reflect the change.
        await LoadAsync();
    }

    /// <summary>
    /// Creates a contact in the currently selected area. Without a selection it only shows a hint.
    /// </summary>
    private async Task AddKontaktAsync()
    {
        if (_selectedBereich is null)
        {
            await _mainPage.DisplayAlert("Datensatz anlegen", "Bitte zuerst einen Bereich auswaehlen.", "OK");
            return;
        }

        Page page = GetCurrentPage();
        if (page is null)
            return;

        // The new contact is bound to the selected area's id. A null record means the popup opens
        // empty, in create mode.
        RoteSeitenKontaktPopup popup = new(_selectedBereich.bereich_id, null);
        CommunityToolkit.Maui.Core.IPopupResult<RoteSeitenKontaktCreateDto> popupResult = await page.ShowPopupAsync<RoteSeitenKontaktCreateDto>(popup);
        if (popupResult.WasDismissedByTappingOutsideOfPopup)
            return;

        RoteSeitenKontaktCreateDto dto = popupResult.Result;
        if (dto is null)
            return;

        await _store.CreateKontaktAsync(dto);
        // Reselecting reloads the contact list, so the new record appears in sorted order. The
        // tree's counts stay as they were at the last LoadAsync.
        await SelectBereichAsync(_selectedBereich);
    }

    /// <summary>
    /// Reuses the create popup, prefilled from the record, then copies its create DTO field by
    /// field into an update DTO. A field added to the DTOs must also be mapped here and in the
    /// popup's Save.
    /// </summary>
    private async Task EditKontaktAsync(RoteSeitenKontaktReadDto kontakt)
    {
        Page page = GetCurrentPage();
        if (page is null)
            return;

        // The area id comes from the record itself, and the popup writes that id back into the
        // result, so an edit keeps the contact in its own area.
        RoteSeitenKontaktPopup popup = new(kontakt.bereich_id, kontakt);
        CommunityToolkit.Maui.Core.IPopupResult<RoteSeitenKontaktCreateDto> popupResult = await page.ShowPopupAsync<RoteSeitenKontaktCreateDto>(popup);
        if (popupResult.WasDismissedByTappingOutsideOfPopup)
            return;

        RoteSeitenKontaktCreateDto dto = popupResult.Result;
        if (dto is null)
            return;

        RoteSeitenKontaktUpdateDto update = new()
        {
            bereich_id = dto.bereich_id,
            organisation_firma = dto.organisation_firma,
            anrede = dto.anrede,
            vorname = dto.vorname,
            nachname = dto.nachname,
            geburtsdatum = dto.geburtsdatum,
            strasse_hausnummer = dto.strasse_hausnummer,
            plz = dto.plz,
            ort = dto.ort,
            funktion = dto.funktion,
            telefon_privat = dto.telefon_privat,
            telefon_arbeit = dto.telefon_arbeit,
            mobil_privat = dto.mobil_privat,
            mobil_arbeit = dto.mobil_arbeit,
            email_privat = dto.email_privat,
            email_arbeit = dto.email_arbeit,
            anmerkung_kontakt = dto.anmerkung_kontakt,
            prio_kontakt = dto.prio_kontakt,
            fachbereich = dto.fachbereich,
            alarmieren_ueber_ez = dto.alarmieren_ueber_ez,
            informationen = dto.informationen
        };

        // After the update the selected area's list is reloaded. This also clears the selected
        // contact, so the pane goes back to its placeholder.
        await _store.UpdateKontaktAsync(kontakt.kontakt_id, update);
        if (_selectedBereich is not null)
        {
            await SelectBereichAsync(_selectedBereich);
        }
    }

    /// <summary>
    /// DisplayAlert with two buttons returns true only for the accept button ("Loeschen"). Any
    /// other answer cancels.
    /// </summary>
    private async Task DeleteKontaktAsync(RoteSeitenKontaktReadDto kontakt)
    {
        bool answer = await _mainPage.DisplayAlert("Datensatz loeschen", $"{kontakt.display_name} wirklich loeschen?", "Loeschen", "Abbrechen");
        if (!answer)
            return;

        await _store.DeleteKontaktAsync(kontakt.kontakt_id);
        if (_selectedBereich is not null)
        {
            await SelectBereichAsync(_selectedBereich);
        }
    }

    /// <summary>
    /// Rebuilds the right-hand pane for one contact, or shows a placeholder for null. A read-only
    /// record gets an info label instead of the edit and delete buttons.
    /// </summary>
    private void RenderDetails(RoteSeitenKontaktReadDto kontakt)
    {
        if (_detailHost is null)
            return;

        _detailHost.Children.Clear();
        if (kontakt is null)
        {
            _detailHost.Children.Add(new Label
            {
                Text = "Datensatz auswaehlen oder neu anlegen.",
                TextColor = MutedText,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            });
            return;
        }

        // The lambdas capture this record, so the buttons act on the contact that was shown when
        // the pane was built.
        Button edit = CreateActionButton("Bearbeiten", StyleInlineButton, () => EditKontaktAsync(kontakt));
        Button delete = CreateActionButton("Loeschen", StyleInlineButton, () => DeleteKontaktAsync(kontakt));
        HorizontalStackLayout actions = new() { Spacing = 8 };
        if (kontakt.is_readonly)
        {
            actions.Children.Add(new Label
            {
                Text = "Live aus Mitglieder/QUAVIVEL",
                FontSize = 12,
                TextColor = MutedText,
                VerticalTextAlignment = TextAlignment.Center
            });
        }
        else
        {
            actions.Children.Add(edit);
            actions.Children.Add(delete);
        }

        // Opens a larger popup with every field, including first name, last name and the separate
        // address parts.
        Button detailsButton = new()
        {
            Text = "⤢",
            Style = TryGetStyle(StyleInlineButton),
            WidthRequest = 30,
            HeightRequest = 30,
            MinimumWidthRequest = 30,
            MinimumHeightRequest = 30,
            Padding = 0,
            FontSize = 14,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Start
        };

        detailsButton.Clicked += async (_, _) =>
        {
            await ShowKontaktDetailsPopupAsync(kontakt);
        };

        Grid topBar = new()
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto }
            },
            ColumnSpacing = 10
        };
        topBar.Children.Add(new VerticalStackLayout
        {
            Spacing = 3,
            Children =
            {
                new Label
                {
                    Text = kontakt.display_name,
                    FontSize = 24,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = PrimaryText
                },
                new Label
                {
                    Text = kontakt.display_detail,
                    FontSize = 13,
                    TextColor = MutedText
                },
                actions
            }
        });
        Grid.SetColumn(detailsButton, 1);
        topBar.Children.Add(detailsButton);

        // The address joins street, postcode and city with spaces, leaving out blank parts; if all
        // are blank, Detail shows "-". The birth date uses dd.MM.yyyy, and the alarm flag shows as
        // Ja, Nein or "-" when null.
        VerticalStackLayout stack = new()
        {
            Spacing = 12,
            Children =
            {
                topBar,
                BuildDetailSection("Stammdaten",
                    Detail("Organisation/Firma", kontakt.organisation_firma),
                    Detail("Anrede", kontakt.anrede),
                    Detail("Geburtsdatum", kontakt.geburtsdatum?.ToString("dd.MM.yyyy")),
                    Detail("Adresse",
                        string.Join(" ", new[] { kontakt.strasse_hausnummer, kontakt.plz, kontakt.ort }
                            .Where(x => !string.IsNullOrWhiteSpace(x)))),
                    Detail("Funktion", kontakt.funktion)),
                BuildDetailSection("Kontaktmoeglichkeiten",
                    Detail("Telefon Privat", kontakt.telefon_privat),
                    Detail("Telefon Arbeit", kontakt.telefon_arbeit),
                    Detail("Mobil Privat", kontakt.mobil_privat),
                    Detail("Mobil Arbeit", kontakt.mobil_arbeit),
                    Detail("Email privat", kontakt.email_privat),
                    Detail("Email Arbeit", kontakt.email_arbeit),
                    Detail("Prioritaet", kontakt.prio_kontakt),
                    Detail("Anmerkung", kontakt.anmerkung_kontakt)),
                BuildDetailSection("Weitere Daten",
                    Detail("Fachbereich", kontakt.fachbereich),
                    Detail("Alarmieren ueber EZ", kontakt.alarmieren_ueber_ez is null ? null : kontakt.alarmieren_ueber_ez.Value ? "Ja" : "Nein"),
                    Detail("Informationen", kontakt.informationen))
            }
        };

        _detailHost.Children.Add(new ScrollView { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Always });
    }

    /// <summary>
    /// Shows the read-only detail popup. Its result carries no data and is ignored.
    /// </summary>
    private async Task ShowKontaktDetailsPopupAsync(RoteSeitenKontaktReadDto kontakt)
    {
        Page page = GetCurrentPage();
        if (page is null)
            return;

        await page.ShowPopupAsync<object>(new RoteSeitenDetailPopup(kontakt));
    }

    /// <summary>
    /// Stacks a bold section title above the rows in the order given.
    /// </summary>
    private static View BuildDetailSection(string title, params View[] rows)
    {
        VerticalStackLayout section = new() { Spacing = 5 };
        section.Children.Add(new Label { Text = title, FontSize = 16, FontAttributes = FontAttributes.Bold, TextColor = PrimaryText });
        foreach (View row in rows)
            section.Children.Add(row);
        return section;
    }

    /// <summary>
    /// Renders "label: value" with the value cleaned. For example, ("Ort", "  Bonn ") gives "Ort:
    /// Bonn", and ("Ort", null) gives "Ort: -".
    /// </summary>
    private static View Detail(string label, string value)
        => new Label { Text = $"{label}: {Clean(value)}", FontSize = 13, TextColor = Color.FromArgb("#374151") };

    /// <summary>
    /// Blank or null values become "-"; all other values are trimmed.
    /// </summary>
    private static string Clean(string value)
        => !string.IsNullOrWhiteSpace(value) ? value.Trim() : "-";

    /// <summary>
    /// Wraps content in the shared work-area border with the given padding.
    /// </summary>
    private static Border Card(View content, double padding)
    {
        return new Border { Style = TryGetStyle(StyleWorkAreaBorder), Padding = padding, Content = content };
    }

    /// <summary>
    /// Wraps an async action so that the button is disabled while it runs, plays a short press
    /// animation, and shows any exception as an alert.
    /// </summary>
    private static Button CreateActionButton(string text, string styleKey, Func<Task> clickedAsync)
    {
        Button button = new()
        {
            Text = text,
            Style = TryGetStyle(styleKey)
        };

        // Button-Click mit Schutz gegen Mehrfachklicks und Klickfeedback-Animation
        button.Clicked += async (_, _) =>
        {
            // Clicks that arrive while a previous run is still in progress are ignored.
            if (!button.IsEnabled)
                return;

            try
            {
                button.IsEnabled = false;
                await AnimateButtonClickAsync(button);
                await clickedAsync();
            }
            catch (Exception ex)
            {
                // The alert goes to the button's own window page. If the button is not in a
                // window, the exception is dropped without a message.
                Page page = button.Window?.Page;
                if (page is not null)
                    await page.DisplayAlert("Rote Seiten", ex.Message, "OK");
            }
            finally
            {
                // Re-enabling in finally means a failed action never leaves the button locked.
                button.IsEnabled = true;
            }
        };

        return button;
    }

    /// <summary>
    /// Shrinks the button to 96 % in 70 ms and restores it in 90 ms; the action starts after the
    /// animation.
    /// </summary>
    private static async Task AnimateButtonClickAsync(Button button)
    {
        await button.ScaleTo(0.96, 70, Easing.CubicOut);
        await button.ScaleTo(1.0, 90, Easing.CubicIn);
    }

    /// <summary>
    /// A gentler press effect for tree rows: 98 % in 60 ms, then back to full size in 80 ms.
    /// </summary>
    private static async Task AnimateTapElementAsync(VisualElement element)
    {
        await element.ScaleTo(0.98, 60, Easing.CubicOut);
        await element.ScaleTo(1.0, 80, Easing.CubicIn);
    }

    /// <summary>
    /// Places the scroll view in a star column and a styled rail in an auto column. The rail shows
    /// up and down arrows at its ends and the hint text centred between them.
    /// </summary>
    private static View WrapWithPermanentScrollHint(ScrollView scroll, string hintText)
    {
        Label arrowUp = new()
        {
            Text = "▲",
            Style = TryGetStyle(StyleScrollHintLabel)
        };

        Label labelText = new()
        {
            Text = hintText,
            Style = TryGetStyle(StyleScrollHintLabel)
        };

        Label arrowDown = new()
        {
            Text = "▼",
            Style = TryGetStyle(StyleScrollHintLabel)
        };

        // Zentrierter Scrollbar-Hinweis innerhalb einer eigenen Schiene rechts neben der ScrollView
        Grid innerRail = new()
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star  },
                new RowDefinition { Height = GridLength.Auto }
            },
            Padding = new Thickness(0, 5)
        };

        innerRail.Children.Add(arrowUp);
        Grid.SetRow(labelText, 1);
        innerRail.Children.Add(labelText);
        Grid.SetRow(arrowDown, 2);
        innerRail.Children.Add(arrowDown);

        Border rail = new() { Style = TryGetStyle(StyleScrollHintRail), Content = innerRail };

        Grid wrapper = new()
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star  },
                new ColumnDefinition { Width = GridLength.Auto }
            },
            ColumnSpacing = 6
        };
        wrapper.Children.Add(scroll);
        Grid.SetColumn(rail, 1);
        wrapper.Children.Add(rail);

        return wrapper;
    }

    /// <summary>
    /// Returns the style for a key only when Application.Current exists, holds the key, and the
    /// value is a Style; in every other case it returns null.
    /// </summary>
    private static Style TryGetStyle(string key)
    {
        if (Application.Current?.Resources.TryGetValue(key, out object value) == true && value is Style style)
        {
            return style;
        }
        return null;
    }

    /// <summary>
    /// Right-aligns the given buttons in order, inside the shared footer border.
    /// </summary>
    private static View BuildPopupFooter(params Button[] buttons)
    {
        HorizontalStackLayout actions = new()
        {
            Spacing = 12,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center
        };

        foreach (Button button in buttons)
        {
            actions.Children.Add(button);
        }

        return new Border
        {
            Style = TryGetStyle(StylePopupFooter),
            Margin = new Thickness(0, 4, 0, 12),
            Content = actions
        };
    }

    /// <summary>
    /// Puts a small caption above an input. The contact popup defines its own Wrap with tighter
    /// spacing, which it uses instead of this one.
    /// </summary>
    private static View Wrap(string label, View input)
    {
        return new VerticalStackLayout { Spacing = 4, Children = { new Label { Text = label, FontSize = 12, TextColor = Color.FromArgb("#374151") }, input } };
    }

    /// <summary>
    /// Prefers this view's window. When the view is not attached to one, it falls back to the first
    /// application window, and returns null only if neither exists.
    /// </summary>
    private Page GetCurrentPage()
    {
        Page page = Window?.Page;
        if (page is null)
        {
            Application app = Application.Current;
            if (app is null)
                return null;

            Window window = app.Windows.FirstOrDefault();
            if (window is null)
                return null;

            page = window.Page;
        }
        return page;
    }

    /// <summary>
    /// Kind decides which members matter: Create carries the create DTO, Update needs BereichId and
    /// the update DTO, and Delete needs only BereichId.
    /// </summary>
    private sealed class RoteSeitenBereichPopupResult
    {
        public RoteSeitenBereichPopupAction Kind { get; init; }
        public string BereichId { get; init; }
        public RoteSeitenBereichCreateDto Create { get; init; }
        public RoteSeitenBereichUpdateDto Update { get; init; }
    }

    private enum RoteSeitenBereichPopupAction
    {
        Create = 0,
        Update = 1,
        Delete = 2
    }

    /// <summary>
    /// Combines a form for a new area with a list of existing areas. Tapping an existing area
    /// offers rename or delete, and either path closes the popup with a matching result.
    /// </summary>
    private sealed class RoteSeitenBereichPopup : Popup<RoteSeitenBereichPopupResult>
    {
        private readonly Entry _name;
        private readonly Picker _level;
        private readonly Picker _parent;
        /// <summary>
        /// Only read here, to fill the parent picker and the list of existing areas.
        /// </summary>
        private readonly List<RoteSeitenBereichReadDto> _bereiche;

        public RoteSeitenBereichPopup(List<RoteSeitenBereichReadDto> bereiche)
        {
            _name = new Entry
            {
                Placeholder = "Bereichsname",
                Style = TryGetStyle(StyleFieldEntry)
            };
            // Offers levels 1 to 3, with level 1 selected at start.
            _level = new Picker
            {
                Title = "Ebene",
                ItemsSource = new List<int> { 1, 2, 3 },
                SelectedIndex = 0,
                Style = TryGetStyle(StyleFieldPicker)
            };
            _parent = new Picker { Title = "Uebergeordneter Bereich", Style = TryGetStyle(StyleFieldPicker) };
            _bereiche = bereiche;

            CanBeDismissedByTappingOutsideOfPopup = true;

            // The handler is attached before the first refresh, so every later level change also
            // refills the parent picker. The first call sets up the level-1 state.
            _level.SelectedIndexChanged += (_, _) => RefreshParentPicker();
            RefreshParentPicker();

            Content = BuildContent();
        }

        private View BuildContent()
        {
            Label title = new() { Text = "Bereich anlegen", Style = TryGetStyle(StylePopupTitleLabel) };

            VerticalStackLayout form = new()
            {
                Spacing = 10,
                Children =
                {
                    Wrap("Bereichsname", _name),
                    Wrap("Ebene", _level),
                    Wrap("Uebergeordneter Bereich", _parent)
                }
            };

            Label existingTitle = new()
            {
                Text = "Vorhandene Bereiche",
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                TextColor = PrimaryText,
                Margin = new Thickness(0, 8, 0, 0)
            };

            View existingList = BuildExistingBereicheList();

            VerticalStackLayout root = new()
            {
                Spacing = 12,
                Children =
                {
                    form,
                    existingTitle,
                    existingList
                }
            };

            ScrollView scroll = new()
            {
                Content = root,
                VerticalScrollBarVisibility = ScrollBarVisibility.Always,
                Padding = new Thickness(0, 0, 10, 0)
            };

            Button cancel = new()
            {
                Text = "Abbrechen",
                Style = TryGetStyle(StylePopupActionSecondary)
            };
            // Closing with null tells AddBereichAsync that nothing is to be done. The close is
            // queued through the dispatcher instead of being awaited inside the click handler.
            cancel.Clicked += (_, _) => Dispatcher.Dispatch(async () => await CloseAsync(null));

            Button save = new()
            {
                Text = "Speichern",
                Style = TryGetStyle(StylePopupActionPrimary)
            };
            save.Clicked += (_, _) => Save();

            View footer = BuildPopupFooter(cancel, save);

            // A fixed 620×560 layout: the title, a scrolling body, and the footer pinned at the
            // bottom.
            Grid container = new()
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star },
                    new RowDefinition { Height = GridLength.Auto }
                },
                RowSpacing = 12,
                WidthRequest = 620,
                HeightRequest = 560
            };

            container.Children.Add(title);
            Grid.SetRow(scroll, 1);
            container.Children.Add(scroll);
            Grid.SetRow(footer, 2);
            container.Children.Add(footer);

            return new Border { Style = TryGetStyle(StylePopupRootBorder), Content = container };
        }

        /// <summary>
        /// Lists the areas in tree order, or shows a short note when there are none.
        /// </summary>
        private View BuildExistingBereicheList()
        {
            VerticalStackLayout list = new() { Spacing = 0 };

            List<RoteSeitenBereichReadDto> flattened = FlattenForPopup(_bereiche).ToList();

            if (flattened.Count == 0)
            {
                list.Children.Add(new Label
                {
                    Text = "Noch keine Bereiche angelegt.",
                    FontSize = 12,
                    TextColor = MutedText
                });
                return list;
            }

            foreach (RoteSeitenBereichReadDto bereich in flattened)
            {
                list.Children.Add(CreateExistingBereichRow(bereich));
            }

            return list;
        }

        private View CreateExistingBereichRow(RoteSeitenBereichReadDto bereich)
        {
            // Indents four spaces per level below 1. For example, ebene 3 gives 8 spaces, and
            // ebene 1 or lower gives none.
            string indent = new(' ', Math.Max(0, bereich.ebene - 1) * 4);
            Label label = new()
            {
                Text = $"{indent}{bereich.name}",
                Style = TryGetStyle(StyleTreeChildLabel),
                LineBreakMode = LineBreakMode.TailTruncation
            };

            Border row = new()
            {
                Style = TryGetStyle(StyleTreeChildItem),
                Margin = new Thickness(0, 0, 0, 6),
                Content = label
            };

            TapGestureRecognizer tap = new();
            // Passes the row along, so that the tapped row plays the press animation before the
            // action sheet opens.
            tap.Tapped += async (_, _) => await ShowBereichActionsAsync(bereich, row);
            row.GestureRecognizers.Add(tap);
            return row;
        }

        /// <summary>
        /// Asks whether to rename or delete the tapped area. It closes the popup with an Update or
        /// Delete result only after a valid new name or a confirmation.
        /// </summary>
        private async Task ShowBereichActionsAsync(RoteSeitenBereichReadDto bereich, VisualElement row)
        {
            await AnimateTapElementAsync(row);

            // Dialogs open on the first window's page, not on this popup.
            Page page = CurrentPage();
            if (page is null)
                return;

            // The code compares the returned string with the button texts, so the text of a button
            // and of its comparison must change together. The cancel text or a dismissal matches
            // neither, and nothing happens.
            string action = await page.DisplayActionSheet(bereich.name, "Abbrechen", null, "Bearbeiten", "Löschen");
            if (action == "Bearbeiten")
            {
                string newName = await page.DisplayPromptAsync(
                    "Bereich bearbeiten",
                    "Neuer Name",
                    accept: "OK",
                    cancel: "Cancel",
                    initialValue: bereich.name,
                    maxLength: 120,
                    keyboard: Keyboard.Text);

                // Cancelling the prompt yields null. A blank name, or a name equal to the current
                // one, leaves the popup open without a result.
                newName = newName?.Trim();
                if (string.IsNullOrWhiteSpace(newName) || string.Equals(newName, bereich.name, StringComparison.Ordinal))
                    return;

                Dispatcher.Dispatch(async () =>
                {
                    // An update carries only the new name; the level and parent of the area are
                    // left as they are.
                    await CloseAsync(new RoteSeitenBereichPopupResult
                    {
                        Kind = RoteSeitenBereichPopupAction.Update,
                        BereichId = bereich.bereich_id,
                        Update = new RoteSeitenBereichUpdateDto { name = newName }
                    });
                });
            }
            else if (action == "Löschen")
            {
                bool confirm = await page.DisplayAlert(
                    "Bereich löschen",
                    $"Bereich '{bereich.name}' wirklich löschen?",
                    "Löschen",
                    "Abbrechen");
                if (!confirm)
                    return;

                Dispatcher.Dispatch(async () =>
                {
                    await CloseAsync(new RoteSeitenBereichPopupResult
                    {
                        Kind = RoteSeitenBereichPopupAction.Delete,
                        BereichId = bereich.bereich_id
                    });
                });
            }
        }

        /// <summary>
        /// Yields roots, then each root's children, then their children, each group ordered by
        /// sortierung and name. Areas more than two steps below a root, or without a chain to one,
        /// are not listed.
        /// </summary>
        private static IEnumerable<RoteSeitenBereichReadDto> FlattenForPopup(List<RoteSeitenBereichReadDto> source)
        {
            foreach (RoteSeitenBereichReadDto top in source
                         .Where(x => x.ebene == 1)
                         .OrderBy(x => x.sortierung)
                         .ThenBy(x => x.name))
            {
                yield return top;

                foreach (RoteSeitenBereichReadDto child in source
                             .Where(x => x.parent_id == top.bereich_id)
                             .OrderBy(x => x.sortierung)
                             .ThenBy(x => x.name))
                {
                    yield return child;

                    foreach (RoteSeitenBereichReadDto grand in source
                                 .Where(x => x.parent_id == child.bereich_id)
                                 .OrderBy(x => x.sortierung)
                                 .ThenBy(x => x.name))
                    {
                        yield return grand;
                    }
                }
            }
        }

        /// <summary>
        /// Uses the first application window; it returns null when there is no application or no
        /// window.
        /// </summary>
        private static Page CurrentPage()
        {
            Application app = Application.Current;
            if (app is null)
                return null;

            Window window = app.Windows.FirstOrDefault();
            return window?.Page;
        }

        /// <summary>
        /// Offers level-1 areas as parents for level 2 and level-2 areas for level 3. For level 1
        /// the list is empty and the picker is disabled.
        /// </summary>
        private void RefreshParentPicker()
        {
            int level = _level.SelectedItem is int selected ? selected : 1;
            _parent.IsEnabled = level > 1;
            _parent.ItemsSource = level switch
            {
                2 => _bereiche.Where(x => x.ebene == 1).OrderBy(x => x.name).ToList(),
                3 => _bereiche.Where(x => x.ebene == 2).OrderBy(x => x.name).ToList(),
                _ => new List<RoteSeitenBereichReadDto>()
            };

            // Shows each area by its name property.
            _parent.ItemDisplayBinding = new Binding("name");
            // Picks the first candidate so that Save has a parent by default. For example,
            // choosing level 3 when no level-2 area exists leaves the index at -1, and Save then
            // refuses.
            _parent.SelectedIndex = _parent.ItemsSource is ICollection items && items.Count > 0 ? 0 : -1;
        }

        /// <summary>
        /// Checks the input and closes with a Create result. A blank name, or a level above 1
        /// without a parent, makes it return silently, leaving the popup open.
        /// </summary>
        private void Save()
        {
            string name = (_name.Text ?? "").Trim();
            int level = _level.SelectedItem is int selected ? selected : 1;
            // For level 1 the picker list is empty, so this is null, and the created area gets a
            // null parent_id.
            var parent = _parent.SelectedItem as RoteSeitenBereichReadDto;

            if (string.IsNullOrWhiteSpace(name))
                return;

            if (level > 1 && parent is null)
                return;

            Dispatcher.Dispatch(async () =>
            {
                await CloseAsync(new RoteSeitenBereichPopupResult
                {
                    Kind = RoteSeitenBereichPopupAction.Create,
                    Create = new RoteSeitenBereichCreateDto
                    {
                        name = name,
                        ebene = level,
                        parent_id = parent?.bereich_id
                    }
                });
            });
        }
    }

    /// <summary>
    /// Serves for both creating and editing. It always returns a create DTO, which EditKontaktAsync
    /// converts into an update.
    /// </summary>
    private sealed class RoteSeitenKontaktPopup : Popup<RoteSeitenKontaktCreateDto>
    {
        /// <summary>
        /// Choices for the priority field; the selected text itself is stored in prio_kontakt.
        /// </summary>
        private static readonly string[] PrioOptions = ["Telefon Privat", "Telefon Arbeit", "Mobil Privat", "Mobil Arbeit", "Email Privat", "Email Arbeit"];
        /// <summary>
        /// Written into every saved DTO, so the popup never moves a contact to another area.
        /// </summary>
        private readonly string _bereichId;
        /// <summary>
        /// Input controls keyed by DTO property name. Save reads them back with literal keys, which
        /// must match the nameof names used when the form is built.
        /// </summary>
        private readonly Dictionary<string, View> _fields = new();

        public RoteSeitenKontaktPopup(string bereichId, RoteSeitenKontaktReadDto kontakt)
        {
            _bereichId = bereichId;
            CanBeDismissedByTappingOutsideOfPopup = true;
            Content = BuildContent(kontakt);
        }

        private View BuildContent(RoteSeitenKontaktReadDto kontakt)
        {
            Label title = new() { Text = kontakt is null ? "Datensatz anlegen" : "Datensatz bearbeiten", Style = TryGetStyle(StylePopupTitleLabel) };
            // nameof is resolved at compile time and never dereferences kontakt, so the form also
            // builds in create mode where kontakt is null. The birth date is a text entry in
            // dd.MM.yyyy that ParseDate reads back.
            VerticalStackLayout form = new()
            {
                Spacing = 14,
                Padding = new Thickness(0, 0, 4, 10),
                Children =
                {
                    Section("Stammdaten",
                        Entry("Organisation/Firma", nameof(kontakt.organisation_firma), kontakt?.organisation_firma),
                        Entry("Anrede", nameof(kontakt.anrede), kontakt?.anrede),
                        Entry("Vorname *", nameof(kontakt.vorname), kontakt?.vorname),
                        Entry("Nachname *", nameof(kontakt.nachname), kontakt?.nachname),
                        Entry("Geburtsdatum (TT.MM.JJJJ)", nameof(kontakt.geburtsdatum), kontakt?.geburtsdatum?.ToString("dd.MM.yyyy")),
                        Entry("Strasse, Hausnummer", nameof(kontakt.strasse_hausnummer), kontakt?.strasse_hausnummer),
                        Entry("PLZ", nameof(kontakt.plz), kontakt?.plz),
                        Entry("Ort", nameof(kontakt.ort), kontakt?.ort),
                        Entry("Funktion", nameof(kontakt.funktion), kontakt?.funktion)),
                    Section("Kontaktmoeglichkeiten",
                        Entry("Telefon Privat", nameof(kontakt.telefon_privat), kontakt?.telefon_privat),
                        Entry("Telefon Arbeit", nameof(kontakt.telefon_arbeit), kontakt?.telefon_arbeit),
                        Entry("Mobil Privat", nameof(kontakt.mobil_privat), kontakt?.mobil_privat),
                        Entry("Mobil Arbeit", nameof(kontakt.mobil_arbeit), kontakt?.mobil_arbeit),
                        Entry("Email Privat", nameof(kontakt.email_privat), kontakt?.email_privat),
                        Entry("Email Arbeit", nameof(kontakt.email_arbeit), kontakt?.email_arbeit),
                        Memo("Anmerkung zu Kontakt", nameof(kontakt.anmerkung_kontakt), kontakt?.anmerkung_kontakt, 84),
                        Picker("Prio Kontakt", nameof(kontakt.prio_kontakt), PrioOptions, kontakt?.prio_kontakt)),
                    Section("Weitere Daten",
                        Entry("Fachbereich", nameof(kontakt.fachbereich), kontakt?.fachbereich),
                        Picker("Alarmieren ueber EZ", nameof(kontakt.alarmieren_ueber_ez), new[] { "Ja", "Nein" }, kontakt?.alarmieren_ueber_ez == true ? "Ja" : kontakt?.alarmieren_ueber_ez == false ? "Nein" : null),
                        Memo("Informationen", nameof(kontakt.informationen), kontakt?.informationen, 140))
                }
            };
            // Only the form scrolls; the title and the footer stay fixed.
            ScrollView formScroll = new()
            {
                Content = form,
                Orientation = ScrollOrientation.Vertical,
                VerticalScrollBarVisibility = ScrollBarVisibility.Always,
                Padding = new Thickness(0, 0, 10, 0)
            };

            Button cancel = new()
            {
                Text = "Abbrechen",
                Style = TryGetStyle(StylePopupActionSecondary)
            };
            // A null result makes the calling method return without saving.
            cancel.Clicked += (_, _) => Dispatcher.Dispatch(async () => await CloseAsync(null));

            Button save = new()
            {
                Text = "Speichern",
                Style = TryGetStyle(StylePopupActionPrimary)
            };
            save.Clicked += (_, _) => Save();

            View footer = BuildPopupFooter(cancel, save);

            // A fixed 980×620 layout with the same three rows as the area popup.
            Grid container = new()
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star },
                    new RowDefinition { Height = GridLength.Auto }
                },
                RowSpacing = 12,
                WidthRequest = 980,
                HeightRequest = 620
            };
            container.Children.Add(title);
            Grid.SetRow(formScroll, 1);
            container.Children.Add(formScroll);
            Grid.SetRow(footer, 2);
            container.Children.Add(footer);
            return new Border { Style = TryGetStyle(StylePopupRootBorder), Content = container };
        }

        /// <summary>
        /// Places the fields row by row in two columns (row i/2, column i%2), adding rows as
        /// needed. The nine master-data fields fill five rows, with the last row holding only a
        /// left-hand field.
        /// </summary>
        private View Section(string title, params View[] children)
        {
            Grid grid = new() { ColumnSpacing = 14, RowSpacing = 12 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            for (int i = 0; i < children.Length; i++)
            {
                int row = i / 2;
                if (grid.RowDefinitions.Count <= row)
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(children[i], row);
                Grid.SetColumn(children[i], i % 2);
                grid.Children.Add(children[i]);
            }
            VerticalStackLayout stack = new() { Spacing = 7 };
            stack.Children.Add(new Label { Text = title, FontAttributes = FontAttributes.Bold, FontSize = 16, TextColor = PrimaryText });
            stack.Children.Add(grid);
            return stack;
        }

        /// <summary>
        /// Registers the entry under key, so a later registration with the same key would replace
        /// it in _fields.
        /// </summary>
        private View Entry(string label, string key, string value)
        {
            Entry entry = new() { Placeholder = label, Text = value, Style = TryGetStyle(StyleFieldEntry) };
            _fields[key] = entry;
            return Wrap(label, entry);
        }

        /// <summary>
        /// Registers a date picker under key, set to today's date when no value is given.
        /// </summary>
        private View DateEntry(string label, string key, DateTime? value)
        {
            DatePicker picker = new()
            {
                Date = value ?? DateTime.Today
            };
            picker.IsEnabled = true;
            _fields[key] = picker;
            return Wrap(label, picker);
        }

        /// <summary>
        /// The editor starts at the given minimum height and grows as text is added.
        /// </summary>
        private View Memo(string label, string key, string value, double height)
        {
            Editor editor = new() { Placeholder = label, Text = value, Style = TryGetStyle(StyleFieldEditor), MinimumHeightRequest = height, AutoSize = EditorAutoSizeOption.TextChanges };
            _fields[key] = editor;
            return Wrap(label, editor);
        }

        /// <summary>
        /// Preselects the option that matches the stored value, ignoring case. A value with no
        /// match leaves the picker without a selection, and Text then returns null for it.
        /// </summary>
        private View Picker(string label, string key, IEnumerable<string> values, string selected)
        {
            Picker picker = new() { Title = label, ItemsSource = values.ToList(), Style = TryGetStyle(StyleFieldPicker) };
            if (!string.IsNullOrWhiteSpace(selected))
                picker.SelectedItem = picker.ItemsSource.Cast<string>().FirstOrDefault(x => string.Equals(x, selected, StringComparison.OrdinalIgnoreCase));
            _fields[key] = picker;
            return Wrap(label, picker);
        }

        private static View Wrap(string label, View input)
        {
            return new VerticalStackLayout { Spacing = 3, Children = { new Label { Text = label, FontSize = 12, TextColor = Color.FromArgb("#374151") }, input } };
        }

        /// <summary>
        /// Reads every field into a create DTO. Both name fields must be non-blank, otherwise the
        /// method returns and the popup stays open.
        /// </summary>
        private void Save()
        {
            // The alarm picker text is mapped to true, false or null. Name fields fall back to ""
            // so the check below sees a string instead of null.
            RoteSeitenKontaktCreateDto dto = new()
            {
                bereich_id = _bereichId,
                organisation_firma = Text("organisation_firma"),
                anrede = Text("anrede"),
                vorname = Text("vorname") ?? "",
                nachname = Text("nachname") ?? "",
                geburtsdatum = ParseDate(Text("geburtsdatum")),
                strasse_hausnummer = Text("strasse_hausnummer"),
                plz = Text("plz"),
                ort = Text("ort"),
                funktion = Text("funktion"),
                telefon_privat = Text("telefon_privat"),
                telefon_arbeit = Text("telefon_arbeit"),
                mobil_privat = Text("mobil_privat"),
                mobil_arbeit = Text("mobil_arbeit"),
                email_privat = Text("email_privat"),
                email_arbeit = Text("email_arbeit"),
                anmerkung_kontakt = Text("anmerkung_kontakt"),
                prio_kontakt = Text("prio_kontakt"),
                fachbereich = Text("fachbereich"),
                alarmieren_ueber_ez = Text("alarmieren_ueber_ez") switch { "Ja" => true, "Nein" => false, _ => null },
                informationen = Text("informationen")
            };
            if (string.IsNullOrWhiteSpace(dto.vorname) || string.IsNullOrWhiteSpace(dto.nachname))
                return;
            // Closing goes through the dispatcher like the other popup buttons; the caller
            // receives this DTO as the popup result.
            Dispatcher.Dispatch(async () => await CloseAsync(dto));
        }

        /// <summary>
        /// Returns the trimmed text of an entry or editor, or the selected picker item. It returns
        /// null for a missing key, a blank value or any other control type.
        /// </summary>
        private string Text(string key)
        {
            if (!_fields.TryGetValue(key, out View control))
                return null;

            string value = control switch
            {
                Entry entry => entry.Text,
                Editor editor => editor.Text,
                Picker picker => picker.SelectedItem?.ToString(),
                _ => null
            };
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        private static DateTime? ParseDate(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            // The date is parsed as German, matching the TT.MM.JJJJ pattern shown in the label,
            // whatever the device culture. Text that cannot be parsed silently becomes null, and
            // the time part is dropped.
            return DateTime.TryParse(value, System.Globalization.CultureInfo.GetCultureInfo("de-DE"), System.Globalization.DateTimeStyles.None, out DateTime parsed) ? parsed.Date : null;
        }
    }

    /// <summary>
    /// A read-only view of one contact, with a single close button. It lists first name, last name
    /// and each address part separately.
    /// </summary>
    private sealed class RoteSeitenDetailPopup : Popup<object>
    {
        private readonly RoteSeitenKontaktReadDto _kontakt;

        public RoteSeitenDetailPopup(RoteSeitenKontaktReadDto kontakt)
        {
            _kontakt = kontakt;
            CanBeDismissedByTappingOutsideOfPopup = true;
            Content = BuildContent();
        }

        private View BuildContent()
        {
            Label title = new() { Text = _kontakt.display_name, Style = TryGetStyle(StylePopupTitleLabel) };
            VerticalStackLayout stack = new()
            {
                Spacing = 12,
                Padding = new Thickness(0, 0, 4, 10),
                Children =
                {
                    new Label { Text = _kontakt.display_detail, FontSize = 13, TextColor = MutedText },
                    BuildDetailSection("Stammdaten",
                        Detail("Organisation/Firma", _kontakt.organisation_firma),
                        Detail("Anrede", _kontakt.anrede),
                        Detail("Vorname", _kontakt.vorname),
                        Detail("Nachname", _kontakt.nachname),
                        Detail("Geburtsdatum", _kontakt.geburtsdatum?.ToString("dd.MM.yyyy")),
                        Detail("Strasse, Hausnummer", _kontakt.strasse_hausnummer),
                        Detail("PLZ", _kontakt.plz),
                        Detail("Ort", _kontakt.ort),
                        Detail("Funktion", _kontakt.funktion)),
                    BuildDetailSection("Kontaktmoeglichkeiten",
                        Detail("Telefon Privat", _kontakt.telefon_privat),
                        Detail("Telefon Arbeit", _kontakt.telefon_arbeit),
                        Detail("Mobil Privat", _kontakt.mobil_privat),
                        Detail("Mobil Arbeit", _kontakt.mobil_arbeit),
                        Detail("Email privat", _kontakt.email_privat),
                        Detail("Email Arbeit", _kontakt.email_arbeit),
                        Detail("Prioritaet", _kontakt.prio_kontakt),
                        Detail("Anmerkung", _kontakt.anmerkung_kontakt)),
                    BuildDetailSection("Weitere Daten",
                        Detail("Fachbereich", _kontakt.fachbereich),
                        Detail("Alarmieren ueber EZ", _kontakt.alarmieren_ueber_ez is null ? null : _kontakt.alarmieren_ueber_ez.Value ? "Ja" : "Nein"),
                        Detail("Informationen", _kontakt.informationen))
                }
            };

            ScrollView scroll = new()
            {
                Content = stack,
                VerticalScrollBarVisibility = ScrollBarVisibility.Always,
                Padding = new Thickness(0, 0, 10, 0)
            };

            Button cancel = new()
            {
                Text = "Schliessen",
                Style = TryGetStyle(StylePopupActionSecondary)
            };
            // The popup's object result is null and nothing reads it.
            cancel.Clicked += (_, _) => Dispatcher.Dispatch(async () => await CloseAsync(null));

            View footer = BuildPopupFooter(cancel);

            // Fixed at 820×620: the title, the scrolling details, and the footer.
            Grid container = new()
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star },
                    new RowDefinition { Height = GridLength.Auto }
                },
                RowSpacing = 12,
                WidthRequest = 820,
                HeightRequest = 620
            };

            container.Children.Add(title);
            Grid.SetRow(scroll, 1);
            container.Children.Add(scroll);
            Grid.SetRow(footer, 2);
            container.Children.Add(footer);

            return new Border { Style = TryGetStyle(StylePopupRootBorder), Content = container };
        }
    }
}
