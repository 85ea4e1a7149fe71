/*
 * Builds the AAO screen in code: a sidebar, a toolbar, filters, two bound row lists and an action
 * bar, all bound by property name and wired to click handlers, with colors from dynamic resources.
 */
using FireDB.Controls;
using Microsoft.Maui.Controls.Internals;

namespace FireDB.Views;

public partial class View_AAO : ContentView
{
    private Picker AaoPicker;

    public View_AAO()
    {
        InitializeComponent();
    }

    private void Trace(string viewModelMethod, string action, string message = null)
    {
        // Traces are dropped while viewModel is null.
        viewModel?.WriteViewTrace("View_AAO", viewModelMethod, action, message);
    }

    protected override void OnParentSet()
    {
        base.OnParentSet();
        Trace(nameof(OnParentSet), "OnParentSet", Parent == null ? "loesen" : "anbinden");
    }

    private static Microsoft.Maui.Graphics.Color Resource(string key, Microsoft.Maui.Graphics.Color fallback)
    {
        // Returns fallback when there is no current application or no entry under key.
        return Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue(key, out var value) == true
            ? (Microsoft.Maui.Graphics.Color)value
            : fallback;
    }

    private void InitializeComponent()
    {
        SetDynamicResource(BackgroundColorProperty, "FullscreenWindowBackground");

        var labelStyle = new Style(typeof(Label));
        labelStyle.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = new DynamicResource("FullscreenSurfaceForeground") });
        Resources.Add(labelStyle);

        var pickerStyle = new Style(typeof(Picker));
        pickerStyle.Setters.Add(new Setter { Property = MinimumHeightRequestProperty, Value = 48d });
        pickerStyle.Setters.Add(new Setter { Property = VerticalOptionsProperty, Value = LayoutOptions.Center });
        Resources.Add(pickerStyle);

        var navStyle = new Style(typeof(LeftAlignedButton));
        navStyle.Setters.Add(new Setter { Property = BackgroundColorProperty, Value = Microsoft.Maui.Graphics.Colors.Transparent });
        navStyle.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = new DynamicResource("FullscreenNavigationForeground") });
        navStyle.Setters.Add(new Setter { Property = HorizontalOptionsProperty, Value = LayoutOptions.Fill });
        navStyle.Setters.Add(new Setter { Property = Button.PaddingProperty, Value = new Thickness(16, 0) });
        Resources.Add("Nav", navStyle);

        var primaryStyle = new Style(typeof(Button));
        primaryStyle.Setters.Add(new Setter { Property = BackgroundColorProperty, Value = new DynamicResource("FullscreenPrimaryAccent") });
        primaryStyle.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = new DynamicResource("FullscreenPrimaryAccentForeground") });
        Resources.Add("Primary", primaryStyle);

        var secondaryStyle = new Style(typeof(Button));
        secondaryStyle.Setters.Add(new Setter { Property = BackgroundColorProperty, Value = new DynamicResource("FullscreenSecondaryActionBackground") });
        secondaryStyle.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = new DynamicResource("FullscreenSecondaryActionForeground") });
        secondaryStyle.Setters.Add(new Setter { Property = Button.BorderColorProperty, Value = new DynamicResource("FullscreenSecondaryActionBorder") });
        secondaryStyle.Setters.Add(new Setter { Property = Button.BorderWidthProperty, Value = 1d });
        Resources.Add("Secondary", secondaryStyle);

        TButton Wire<TButton>(TButton button, string text, Style style, EventHandler clicked, string parameter = null) where TButton : Button
        {
            button.Text = text;
            button.Style = style;
            button.Clicked += clicked;
            if (parameter != null)
                button.CommandParameter = parameter;
            return button;
        }

        Border SurfaceBorder()
        {
            var border = new Border();
            border.SetDynamicResource(BackgroundColorProperty, "FullscreenSurfaceBackground");
            border.SetDynamicResource(Border.StrokeProperty, "FullscreenSurfaceBorder");
            return border;
        }

        Picker FilterPicker(string itemsPath, string selectedPath, int column)
        {
            var picker = new Picker();
            Grid.SetColumn(picker, column);
            picker.SetBinding(Picker.ItemsSourceProperty, itemsPath);
            picker.SetBinding(Picker.SelectedItemProperty, selectedPath);
            return picker;
        }

        Picker LookupPicker(string itemsPath, string selectedPath, string title)
        {
            var picker = new Picker();
            picker.SetBinding(Picker.ItemsSourceProperty, itemsPath);
            picker.SetBinding(Picker.SelectedItemProperty, selectedPath);
            picker.ItemDisplayBinding = new Binding("Name");
            picker.Title = title;
            return picker;
        }

        var rootGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(new GridLength(205)),
                new ColumnDefinition(GridLength.Star)
            }
        };

        // Seitenleiste
        var sidebar = new Grid
        {
            Padding = new Thickness(14, 18),
            RowDefinitions = new RowDefinitionCollection
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            }
        };
        sidebar.SetDynamicResource(BackgroundColorProperty, "FullscreenNavigationBackground");

        sidebar.Children.Add(new Image
        {
            Source = ImageSource.FromFile("fire_db_blank.png"),
            HeightRequest = 64,
            WidthRequest = 140,
            Aspect = Aspect.AspectFit,
            HorizontalOptions = LayoutOptions.Start
        });

        var navScroll = new ScrollView { Margin = new Thickness(0, 24, 0, 0) };
        Grid.SetRow(navScroll, 1);
        var navStack = new VerticalStackLayout { Spacing = 6 };

        var overviewCaption = new Label { Text = "ÜBERSICHT", FontSize = 11, FontAttributes = FontAttributes.Bold };
        overviewCaption.SetDynamicResource(Label.TextColorProperty, "FullscreenNavigationForeground");
        navStack.Children.Add(overviewCaption);

        var overviewNav = Wire(new LeftAlignedButton(), "⌂  Übersicht", navStyle, Overview_Clicked);
        overviewNav.SetDynamicResource(BackgroundColorProperty, "FullscreenNavigationSelectedBackground");
        navStack.Children.Add(overviewNav);
        navStack.Children.Add(Wire(new LeftAlignedButton(), "▦  Matrix konfigurieren", navStyle, Matrix_Clicked));

        var configurationCaption = new Label { Text = "KONFIGURATION", Margin = new Thickness(0, 18, 0, 0), FontSize = 11, FontAttributes = FontAttributes.Bold };
        configurationCaption.SetDynamicResource(Label.TextColorProperty, "FullscreenNavigationForeground");
        navStack.Children.Add(configurationCaption);

        navStack.Children.Add(Wire(new LeftAlignedButton(), "◈  Schadenarten", navStyle, Catalog_Clicked, "Schadenarten"));
        navStack.Children.Add(Wire(new LeftAlignedButton(), "◷  Zeiträume", navStyle, Catalog_Clicked, "Zeiträume"));
        navStack.Children.Add(Wire(new LeftAlignedButton(), "⌖  Geltungsbereiche", navStyle, Catalog_Clicked, "Geltungsbereiche"));
        navStack.Children.Add(Wire(new LeftAlignedButton(), "▣  Besondere Orte", navStyle, Catalog_Clicked, "Besondere Einsatzorte"));
        navStack.Children.Add(Wire(new LeftAlignedButton(), "♟  Stärke", navStyle, Catalog_Clicked, "Stärke"));
        navStack.Children.Add(Wire(new LeftAlignedButton(), "✓  Qualifikationen", navStyle, Catalog_Clicked, "Qualifikationsprofile"));
        navStack.Children.Add(Wire(new LeftAlignedButton(), "↻  Ausfälle & Ersatz", navStyle, Outage_Clicked));
        navStack.Children.Add(Wire(new LeftAlignedButton(), "◴  Versionen", navStyle, Versions_Clicked));

        navScroll.Content = navStack;
        sidebar.Children.Add(navScroll);

        var connectionStack = new VerticalStackLayout();
        Grid.SetRow(connectionStack, 2);
        var connectionLabel = new Label { Text = "● Verbindung: Online", FontSize = 11 };
        connectionLabel.SetDynamicResource(Label.TextColorProperty, "FullscreenNavigationForeground");
        connectionStack.Children.Add(connectionLabel);
        var apiLabel = new Label { Text = "API: backend.example:8000", FontSize = 10 };
        apiLabel.SetDynamicResource(Label.TextColorProperty, "FullscreenNavigationForeground");
        connectionStack.Children.Add(apiLabel);
        sidebar.Children.Add(connectionStack);

        rootGrid.Children.Add(sidebar);

        // Hauptbereich
        var mainGrid = new Grid
        {
            RowDefinitions = new RowDefinitionCollection
            {
                new RowDefinition(new GridLength(116)),
                new RowDefinition(new GridLength(48)),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(new GridLength(58))
            }
        };
        Grid.SetColumn(mainGrid, 1);

        var headerGrid = new Grid
        {
            Padding = new Thickness(18, 9),
            RowDefinitions = new RowDefinitionCollection
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)
            },
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            }
        };
        headerGrid.SetDynamicResource(BackgroundColorProperty, "FullscreenSurfaceBackground");

        var titleStack = new VerticalStackLayout();
        titleStack.Children.Add(new Label { Text = "Alarm- und Ausrückeordnung (AAO)", FontSize = 22, FontAttributes = FontAttributes.Bold });
        var statusLabel = new Label { FontSize = 11 };
        statusLabel.SetBinding(Label.TextProperty, "StatusText");
        titleStack.Children.Add(statusLabel);
        headerGrid.Children.Add(titleStack);

        var liveLabel = new Label { Text = "● LIVE", FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center };
        Grid.SetColumn(liveLabel, 1);
        liveLabel.SetDynamicResource(Label.TextColorProperty, "FullscreenStatusSuccess");
        headerGrid.Children.Add(liveLabel);

        var aaoImage = new Image
        {
            Source = ImageSource.FromFile("btn_aao.png"),
            HeightRequest = 46,
            WidthRequest = 58,
            Margin = new Thickness(16, 0, 0, 0)
        };
        Grid.SetColumn(aaoImage, 2);
        headerGrid.Children.Add(aaoImage);

        var toolbarGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 8,
            Margin = new Thickness(0, 7, 0, 0)
        };
        Grid.SetRow(toolbarGrid, 1);
        Grid.SetColumnSpan(toolbarGrid, 3);

        toolbarGrid.Children.Add(new Label { Text = "AAO", FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center });

        AaoPicker = new Picker();
        Grid.SetColumn(AaoPicker, 1);
        AaoPicker.SetBinding(Picker.ItemsSourceProperty, "Aaos");
        AaoPicker.ItemDisplayBinding = new Binding("DisplayText");
        AaoPicker.SetBinding(Picker.SelectedItemProperty, "SelectedAao");
        AaoPicker.SelectedIndexChanged += AaoPicker_Changed;
        AaoPicker.AutomationId = "AAO_Selector";
        toolbarGrid.Children.Add(AaoPicker);

        var createButton = Wire(new Button(), "＋ Neue AAO", primaryStyle, CreateAao_Clicked);
        Grid.SetColumn(createButton, 2);
        toolbarGrid.Children.Add(createButton);

        var manageButton = Wire(new Button(), "Verwalten", secondaryStyle, ManageAao_Clicked);
        Grid.SetColumn(manageButton, 3);
        toolbarGrid.Children.Add(manageButton);

        var validateButton = Wire(new Button(), "Prüfen", secondaryStyle, Validate_Clicked);
        Grid.SetColumn(validateButton, 4);
        toolbarGrid.Children.Add(validateButton);

        var publishButton = Wire(new Button(), "Veröffentlichen", primaryStyle, Publish_Clicked);
        Grid.SetColumn(publishButton, 5);
        toolbarGrid.Children.Add(publishButton);

        var settingsButton = Wire(new Button(), "⚙ Einstellungen", secondaryStyle, Settings_Clicked);
        Grid.SetColumn(settingsButton, 6);
        settingsButton.AutomationId = "AAO_Settings";
        toolbarGrid.Children.Add(settingsButton);

        headerGrid.Children.Add(toolbarGrid);
        mainGrid.Children.Add(headerGrid);

        var tabScroll = new ScrollView { Orientation = ScrollOrientation.Horizontal };
        Grid.SetRow(tabScroll, 1);
        tabScroll.SetDynamicResource(BackgroundColorProperty, "FullscreenSurfaceBackground");
        var tabStack = new HorizontalStackLayout { Padding = new Thickness(12, 0) };
        tabStack.Children.Add(Wire(new Button(), "⌂ Übersicht", secondaryStyle, Overview_Clicked));
        tabStack.Children.Add(Wire(new Button(), "▦ Matrix konfigurieren", secondaryStyle, Matrix_Clicked));
        tabStack.Children.Add(Wire(new Button(), "◈ Schadenarten", secondaryStyle, Catalog_Clicked, "Schadenarten"));
        tabStack.Children.Add(Wire(new Button(), "◷ Zeiträume", secondaryStyle, Catalog_Clicked, "Zeiträume"));
        tabStack.Children.Add(Wire(new Button(), "⌖ Geltungsbereiche", secondaryStyle, Catalog_Clicked, "Geltungsbereiche"));
        tabStack.Children.Add(Wire(new Button(), "◴ Versionen", secondaryStyle, Versions_Clicked));
        tabScroll.Content = tabStack;
        mainGrid.Children.Add(tabScroll);

        var filterBorder = SurfaceBorder();
        filterBorder.Margin = new Thickness(14, 10);
        filterBorder.Padding = new Thickness(10);
        Grid.SetRow(filterBorder, 2);

        var filterGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(new GridLength(2, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 8
        };

        var quickSearch = new SearchBar
        {
            Placeholder = "Schadenart, Fahrzeug, Qualifikation …",
            AutomationId = "AAO_QuickSearch"
        };
        quickSearch.SetBinding(SearchBar.TextProperty, "QuickSearch");
        filterGrid.Children.Add(quickSearch);

        filterGrid.Children.Add(FilterPicker("CategoryFilters", "CategoryFilter", 1));
        filterGrid.Children.Add(FilterPicker("ScopeFilters", "ScopeFilter", 2));
        filterGrid.Children.Add(FilterPicker("DisplayFilters", "DisplayFilter", 3));

        var refreshButton = Wire(new Button(), "↻ Aktualisieren", secondaryStyle, Refresh_Clicked);
        Grid.SetColumn(refreshButton, 4);
        filterGrid.Children.Add(refreshButton);

        var printButton = Wire(new Button(), "▣ Drucken", primaryStyle, Print_Clicked);
        Grid.SetColumn(printButton, 5);
        filterGrid.Children.Add(printButton);

        filterBorder.Content = filterGrid;
        mainGrid.Children.Add(filterBorder);

        var contentGrid = new Grid
        {
            Margin = new Thickness(14, 0),
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(270))
            },
            ColumnSpacing = 12
        };
        Grid.SetRow(contentGrid, 3);

        var matrixGrid = new Grid
        {
            RowDefinitions = new RowDefinitionCollection
            {
                new RowDefinition(new GridLength(2, GridUnitType.Star)),
                new RowDefinition(GridLength.Star)
            },
            RowSpacing = 12
        };

        // Standard-Matrix
        var standardBorder = SurfaceBorder();
        var standardGrid = new Grid
        {
            RowDefinitions = new RowDefinitionCollection
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)
            }
        };

        var standardHeader = new Grid { Padding = new Thickness(12, 8) };
        standardHeader.SetDynamicResource(BackgroundColorProperty, "FullscreenHeaderBackground");
        var standardTitle = new Label { Text = "AAO – Standard (Alle Orte)", FontAttributes = FontAttributes.Bold };
        standardTitle.SetDynamicResource(Label.TextColorProperty, "FullscreenHeaderForeground");
        standardHeader.Children.Add(standardTitle);
        standardGrid.Children.Add(standardHeader);

        var columnHeader = new Grid
        {
            Padding = new Thickness(10, 7),
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(4, GridUnitType.Star))
            }
        };
        Grid.SetRow(columnHeader, 1);
        columnHeader.SetDynamicResource(BackgroundColorProperty, "FullscreenNeutralBackground");
        columnHeader.Children.Add(new Label { Text = "Schadenart", FontAttributes = FontAttributes.Bold });
        var categoryHeader = new Label { Text = "Kategorie", FontAttributes = FontAttributes.Bold };
        Grid.SetColumn(categoryHeader, 1);
        columnHeader.Children.Add(categoryHeader);
        var timeHeader = new Label { Text = "Zeitraum", FontAttributes = FontAttributes.Bold };
        Grid.SetColumn(timeHeader, 2);
        columnHeader.Children.Add(timeHeader);
        var resourcesHeader = new Label { Text = "Fahrzeuge · Stärke · Mindestqualifikation", FontAttributes = FontAttributes.Bold };
        Grid.SetColumn(resourcesHeader, 3);
        columnHeader.Children.Add(resourcesHeader);
        standardGrid.Children.Add(columnHeader);

        var standardScroll = new ScrollView { Orientation = ScrollOrientation.Vertical };
        Grid.SetRow(standardScroll, 2);
        var standardRows = new VerticalStackLayout();
        standardRows.SetBinding(BindableLayout.ItemsSourceProperty, "StandardRows");
        BindableLayout.SetItemTemplate(standardRows, new DataTemplate(new NameScopeHolder().LoadDataTemplate));
        standardScroll.Content = standardRows;
        standardGrid.Children.Add(standardScroll);

        standardBorder.Content = standardGrid;
        matrixGrid.Children.Add(standardBorder);

        // Besondere Orte
        var specialBorder = SurfaceBorder();
        Grid.SetRow(specialBorder, 1);
        var specialGrid = new Grid
        {
            RowDefinitions = new RowDefinitionCollection
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)
            }
        };

        var specialHeader = new Grid { Padding = new Thickness(12, 8) };
        specialHeader.SetDynamicResource(BackgroundColorProperty, "FullscreenHeaderBackground");
        var specialTitle = new Label { Text = "AAO – Besondere Orte / Gebäude", FontAttributes = FontAttributes.Bold };
        specialTitle.SetDynamicResource(Label.TextColorProperty, "FullscreenHeaderForeground");
        specialHeader.Children.Add(specialTitle);
        specialGrid.Children.Add(specialHeader);

        var specialScroll = new ScrollView { Orientation = ScrollOrientation.Vertical };
        Grid.SetRow(specialScroll, 1);
        var specialRows = new VerticalStackLayout();
        specialRows.SetBinding(BindableLayout.ItemsSourceProperty, "SpecialRows");
        BindableLayout.SetItemTemplate(specialRows, new DataTemplate(new NameScopeHolder().LoadDataTemplate));
        specialScroll.Content = specialRows;
        specialGrid.Children.Add(specialScroll);

        specialBorder.Content = specialGrid;
        matrixGrid.Children.Add(specialBorder);

        contentGrid.Children.Add(matrixGrid);

        // Rechte Spalte
        var sideScroll = new ScrollView();
        Grid.SetColumn(sideScroll, 1);
        var sideStack = new VerticalStackLayout { Spacing = 12 };

        var lookupBorder = SurfaceBorder();
        lookupBorder.Padding = new Thickness(12);
        var lookupStack = new VerticalStackLayout { Spacing = 8 };
        lookupStack.Children.Add(new Label { Text = "SUCHE NACH EINZELNEM EINTRAG", FontAttributes = FontAttributes.Bold });
        lookupStack.Children.Add(LookupPicker("DamageTypes", "SelectedDamageType", "Schadenart"));
        lookupStack.Children.Add(LookupPicker("TimeProfiles", "SelectedTimeProfile", "Zeitraum (optional)"));
        lookupStack.Children.Add(LookupPicker("Scopes", "SelectedScope", "Geltungsbereich (optional)"));
        lookupStack.Children.Add(LookupPicker("Locations", "SelectedLocation", "Ort/Gebäude (optional)"));
        lookupStack.Children.Add(Wire(new Button(), "AAO anzeigen", primaryStyle, Search_Clicked));
        lookupBorder.Content = lookupStack;
        sideStack.Children.Add(lookupBorder);

        var infoBorder = SurfaceBorder();
        infoBorder.Padding = new Thickness(12);
        var infoStack = new VerticalStackLayout { Spacing = 6 };
        infoStack.Children.Add(new Label { Text = "AKTUELLE INFORMATIONEN", FontAttributes = FontAttributes.Bold });
        var selectedAaoLabel = new Label { FontAttributes = FontAttributes.Bold };
        selectedAaoLabel.SetBinding(Label.TextProperty, "SelectedAaoText");
        infoStack.Children.Add(selectedAaoLabel);
        var selectedStatusLabel = new Label();
        selectedStatusLabel.SetBinding(Label.TextProperty, "SelectedAaoStatus");
        infoStack.Children.Add(selectedStatusLabel);
        var infoStatusLabel = new Label();
        infoStatusLabel.SetBinding(Label.TextProperty, "StatusText");
        infoStack.Children.Add(infoStatusLabel);
        infoStack.Children.Add(Wire(new Button(), "Neue Version", primaryStyle, NewVersion_Clicked));
        infoStack.Children.Add(Wire(new Button(), "Versionsverlauf / Vergleich", secondaryStyle, Versions_Clicked));
        infoBorder.Content = infoStack;
        sideStack.Children.Add(infoBorder);

        sideScroll.Content = sideStack;
        contentGrid.Children.Add(sideScroll);

        mainGrid.Children.Add(contentGrid);

        // Aktionsleiste
        var actionScroll = new ScrollView { Orientation = ScrollOrientation.Horizontal };
        Grid.SetRow(actionScroll, 4);
        actionScroll.SetDynamicResource(BackgroundColorProperty, "FullscreenSurfaceBackground");
        var actionStack = new HorizontalStackLayout { Padding = new Thickness(14, 8), Spacing = 8 };
        actionStack.Children.Add(Wire(new Button(), "AAO anlegen", primaryStyle, CreateAao_Clicked));
        actionStack.Children.Add(Wire(new Button(), "Schadenart hinzufügen", secondaryStyle, Catalog_Clicked, "Schadenarten"));
        actionStack.Children.Add(Wire(new Button(), "Zeitraum hinzufügen", secondaryStyle, Catalog_Clicked, "Zeiträume"));
        actionStack.Children.Add(Wire(new Button(), "Geltungsbereich hinzufügen", secondaryStyle, Catalog_Clicked, "Geltungsbereiche"));
        actionStack.Children.Add(Wire(new Button(), "Regel hinzufügen", primaryStyle, AddRule_Clicked));
        actionStack.Children.Add(Wire(new Button(), "Position hinzufügen", secondaryStyle, AddPosition_Clicked));
        actionScroll.Content = actionStack;
        mainGrid.Children.Add(actionScroll);

        rootGrid.Children.Add(mainGrid);

        Content = rootGrid;
    }
}
