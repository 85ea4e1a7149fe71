/*
 * Builds the whole view in code rather than markup: it registers a display converter and three
 * Entry styles as resources, then assembles a header, three component cards and two hidden
 * overlays into a two-row root grid. One local factory builds all three cards, so they differ only
 * in icons, converter parameter, detail rows and handlers. Both overlays span both rows and are
 * added after the cards, so they draw on top of them.
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using FireDB.Converters;

namespace FireDB.Views
{
    public partial class View_PAGeraet_bauen : ContentView, IOverlayAware
    {
        // -----------------------------------------------------------------
        //  Benannte Elemente
        // -----------------------------------------------------------------

        private Entry EntryConfigScan;
        /// <summary>
        /// Read-only, so the device ID is shown but cannot be typed.
        /// </summary>
        private Entry EntryPaId;
        private Button BtnTopAction;
        /// <summary>
        /// Starts disabled.
        /// </summary>
        private Button BtnFinalize;
        /// <summary>
        /// All three state labels start hidden.
        /// </summary>
        private Label LblPaReady;
        private Label LblPaIncomplete;
        private Label LblPaInactive;
        /// <summary>
        /// 18 by 18 with corner radius 9, so each dot renders as a circle.
        /// </summary>
        private Border DotGreen;
        private Border DotYellow;
        private Border DotRed;

        /// <summary>
        /// Items are shown through the shared converter with parameter "flasche"; the other two
        /// pickers use their own parameters.
        /// </summary>
        private Picker PickerFlasche;
        private Entry EntryFlascheBarcode;
        private Label LblFlascheLastCheck;
        private Label LblFlascheLastChecker;
        private Label LblFlascheNextCheck;
        private Label LblFlaschePruefdruck;
        private Label LblFlascheFuelldruck;
        private Label LblFlascheZustand;
        private Label LblFlascheStatus;
        /// <summary>
        /// Mount and unmount buttons start disabled with white text.
        /// </summary>
        private Button BtnFlascheMount;
        private Button BtnFlascheUnmount;

        private Picker PickerGrundgeraet;
        private Entry EntryGrundgeraetBarcode;
        private Label LblGgLastCheck;
        private Label LblGgLastChecker;
        private Label LblGgNextCheck;
        private Label LblGgPruefdruck;
        private Label LblGgZustand;
        private Label LblGgStatus;
        private Button BtnGrundgeraetMount;
        private Button BtnGrundgeraetUnmount;

        private Picker PickerLungenautomat;
        private Entry EntryLungenautomatBarcode;
        private Label LblLaLastCheck;
        private Label LblLaLastChecker;
        private Label LblLaNextCheck;
        private Label LblLaPruefdruck;
        private Label LblLaZustand;
        private Label LblLaStatus;
        private Button BtnLungenautomatMount;
        private Button BtnLungenautomatUnmount;

        private Border SearchPanel;
        private Entry EntrySearch;
        /// <summary>
        /// Single selection; shows LblSearchEmpty when there are no items.
        /// </summary>
        private CollectionView ListPaResults;
        private Label LblSearchEmpty;

        private Border FinalizePanel;
        private Label LblFinalizeTitle;
        private Label LblFinalizeHint;
        private Label LblMetaLastCheck;
        private DatePicker DpMetaNextCheck;
        private Entry EntryMetaLastChecker;
        /// <summary>
        /// Items are displayed by their ortswehr_name property.
        /// </summary>
        private Picker PickerMetaOrtswehr;
        private Button BtnFinalizeConfirm;

        // -----------------------------------------------------------------
        //  Layout
        // -----------------------------------------------------------------

        private void InitializeComponent()
        {
            var compDisp = new ComponentDisplayConverter();
            Resources.Add("CompDisp", compDisp);

            var fixedEntry = new Style(typeof(Entry));
            fixedEntry.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 40d });
            fixedEntry.Setters.Add(new Setter { Property = VisualElement.MinimumHeightRequestProperty, Value = 40d });
            fixedEntry.Setters.Add(new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center });
            fixedEntry.Setters.Add(new Setter { Property = Entry.FontAutoScalingEnabledProperty, Value = false });
            fixedEntry.Setters.Add(new Setter { Property = InputView.MaxLengthProperty, Value = 256 });
            fixedEntry.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.ForestGreen });
            Resources.Add("FixedEntry", fixedEntry);

            var fixedBarcodeEntry = new Style(typeof(Entry)) { BasedOn = fixedEntry };
            fixedBarcodeEntry.Setters.Add(new Setter { Property = VisualElement.WidthRequestProperty, Value = 260d });
            fixedBarcodeEntry.Setters.Add(new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.Center });
            Resources.Add("FixedBarcodeEntry", fixedBarcodeEntry);

            var fixedScanEntry = new Style(typeof(Entry)) { BasedOn = fixedEntry };
            fixedScanEntry.Setters.Add(new Setter { Property = VisualElement.WidthRequestProperty, Value = 250d });
            fixedScanEntry.Setters.Add(new Setter { Property = VisualElement.MinimumWidthRequestProperty, Value = 250d });
            fixedScanEntry.Setters.Add(new Setter { Property = VisualElement.MaximumWidthRequestProperty, Value = 250d });
            fixedScanEntry.Setters.Add(new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.Start });
            Resources.Add("FixedScanEntry", fixedScanEntry);

            Button CreatePaneButton(string styleKey, string text, EventHandler clicked)
            {
                var button = new Button { Text = text };
                button.SetDynamicResource(VisualElement.StyleProperty, styleKey);
                button.Clicked += clicked;
                return button;
            }

            Button CreateGreenButton(string text, EventHandler clicked)
            {
                var button = CreatePaneButton("PaneButtonGreen", text, clicked);
                button.IsEnabled = false;
                button.TextColor = Colors.White;
                return button;
            }

            Label CreateStateLabel(string text, Color color) => new Label
            {
                Text = text,
                TextColor = color,
                FontAttributes = FontAttributes.Bold,
                IsVisible = false,
                Margin = new Thickness(8, 0, 0, 0)
            };

            Border CreateDot() => new Border
            {
                WidthRequest = 18,
                HeightRequest = 18,
                Padding = new Thickness(0),
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(9) }
            };

            Label CreateStatusLabel() => new Label
            {
                Text = "",
                IsVisible = false,
                TextColor = Color.FromArgb("#2E7D32"),
                FontAttributes = FontAttributes.Bold
            };

            Grid CreateDetailsGrid(params (string Caption, Label Value)[] rows)
            {
                var grid = new Grid
                {
                    ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
                    ColumnSpacing = 8,
                    RowSpacing = 6
                };
                for (int i = 0; i < rows.Length; i++)
                {
                    grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                    grid.Add(new Label { Text = rows[i].Caption }, 0, i);
                    grid.Add(rows[i].Value, 1, i);
                }
                return grid;
            }

            Border CreateComponentCard(string iconFile, Picker picker, string converterParameter, EventHandler pickerChanged,
                string rawImageFile, Entry barcodeEntry, string barcodePlaceholder, EventHandler barcodeCompleted,
                Grid details, Label statusLabel, Button mountButton, Button unmountButton)
            {
                var cardGrid = new Grid
                {
                    RowSpacing = 10,
                    RowDefinitions =
                    {
                        new RowDefinition(GridLength.Auto),
                        new RowDefinition(GridLength.Auto),
                        new RowDefinition(GridLength.Auto),
                        new RowDefinition(GridLength.Auto),
                        new RowDefinition(GridLength.Auto),
                        new RowDefinition(GridLength.Star),
                        new RowDefinition(GridLength.Auto)
                    }
                };

                cardGrid.Add(new Image
                {
                    Source = ImageSource.FromFile(iconFile),
                    HeightRequest = 36,
                    HorizontalOptions = LayoutOptions.Center
                }, 0, 0);

                picker.BackgroundColor = Colors.White;
                picker.SelectedIndexChanged += pickerChanged;
                picker.ItemDisplayBinding = new Binding(".", converter: compDisp, converterParameter: converterParameter);
                var pickerRow = new Grid
                {
                    ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                    ColumnSpacing = 8
                };
                pickerRow.Add(picker, 0, 0);
                cardGrid.Add(pickerRow, 0, 1);

                barcodeEntry.Style = fixedBarcodeEntry;
                barcodeEntry.Placeholder = barcodePlaceholder;
                barcodeEntry.Completed += barcodeCompleted;
                var barcodeRow = new HorizontalStackLayout
                {
                    Children =
                    {
                        new Image { Source = ImageSource.FromFile(rawImageFile), HeightRequest = 40 },
                        barcodeEntry
                    }
                };
                cardGrid.Add(barcodeRow, 0, 2);

                cardGrid.Add(details, 0, 3);
                cardGrid.Add(statusLabel, 0, 4);

                var buttonRow = new HorizontalStackLayout
                {
                    Spacing = 6,
                    HorizontalOptions = LayoutOptions.Center,
                    Children = { mountButton, unmountButton }
                };
                cardGrid.Add(buttonRow, 0, 6);

                var card = new Border
                {
                    StrokeThickness = 1,
                    Padding = new Thickness(12),
                    BackgroundColor = Colors.NavajoWhite,
                    Content = cardGrid
                };
                card.SetAppTheme<Brush>(Border.StrokeProperty,
                    new SolidColorBrush(Color.FromArgb("#E5E5E5")),
                    new SolidColorBrush(Color.FromArgb("#333")));
                return card;
            }

            Border CreateOverlay(View content)
            {
                var dialog = new Border
                {
                    Padding = new Thickness(16),
                    StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(8) },
                    Shadow = new Shadow { Opacity = 0.35f, Radius = 8f, Offset = new Point(0, 2) },
                    Content = content
                };
                dialog.SetAppTheme<Brush>(VisualElement.BackgroundProperty,
                    new SolidColorBrush(Color.FromArgb("#FFFFFF")),
                    new SolidColorBrush(Color.FromArgb("#1E1E1E")));

                var overlay = new Border
                {
                    IsVisible = false,
                    BackgroundColor = Color.FromArgb("#80000000"),
                    Padding = new Thickness(24),
                    Content = dialog
                };
                Grid.SetRowSpan(overlay, 2);
                return overlay;
            }

            // -----------------------------------------------------------------
            //  Kopfzeile
            // -----------------------------------------------------------------

            EntryConfigScan = new Entry
            {
                Style = fixedScanEntry,
                Placeholder = "PA- oder Komponenten-Barcode scannen",
                ReturnType = ReturnType.Go
            };
            EntryConfigScan.Completed += EntryConfigScan_Completed;

            EntryPaId = new Entry
            {
                WidthRequest = 80,
                Placeholder = "Geräte ID",
                TextColor = Colors.DarkGray,
                IsReadOnly = true,
                HorizontalTextAlignment = TextAlignment.Center
            };

            BtnTopAction = CreatePaneButton("PaneButton", "Gerät montieren", BtnTopAction_Clicked);
            BtnFinalize = CreatePaneButton("PaneButton", "Speichern", BtnFinalize_Clicked);
            BtnFinalize.IsEnabled = false;
            var btnSearch = CreatePaneButton("PaneButton", "Suchen", BtnSearch_Clicked);

            var headerActions = new HorizontalStackLayout
            {
                Spacing = 8,
                VerticalOptions = LayoutOptions.Center,
                Children = { EntryConfigScan, EntryPaId, BtnTopAction, BtnFinalize, btnSearch }
            };

            LblPaReady = CreateStateLabel("Einsatzbereit", Colors.Green);
            LblPaIncomplete = CreateStateLabel("Unvollständig", Color.FromArgb("#E6A700"));
            LblPaInactive = CreateStateLabel("Verbraucht", Colors.Red);
            DotGreen = CreateDot();
            DotYellow = CreateDot();
            DotRed = CreateDot();

            var headerStatus = new HorizontalStackLayout
            {
                Spacing = 6,
                VerticalOptions = LayoutOptions.Center,
                Children = { LblPaReady, LblPaIncomplete, LblPaInactive, DotGreen, DotYellow, DotRed }
            };

            var header = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 12,
                Padding = new Thickness(8),
                BackgroundColor = Colors.NavajoWhite
            };
            header.Add(new Image
            {
                Source = ImageSource.FromFile("pageraetfzgzuweisung.png"),
                HeightRequest = 40,
                VerticalOptions = LayoutOptions.Center
            }, 0, 0);
            header.Add(headerActions, 1, 0);
            header.Add(headerStatus, 2, 0);

            // -----------------------------------------------------------------
            //  Komponenten: Flasche, Grundgerät, Lungenautomat
            // -----------------------------------------------------------------

            PickerFlasche = new Picker();
            EntryFlascheBarcode = new Entry();
            LblFlascheLastCheck = new Label();
            LblFlascheLastChecker = new Label();
            LblFlascheNextCheck = new Label();
            LblFlaschePruefdruck = new Label();
            LblFlascheFuelldruck = new Label();
            LblFlascheZustand = new Label();
            LblFlascheStatus = CreateStatusLabel();
            BtnFlascheMount = CreateGreenButton("Montieren", BtnFlascheMount_Clicked);
            BtnFlascheUnmount = CreateGreenButton("Demontieren", BtnFlascheUnmount_Clicked);

            var cardFlasche = CreateComponentCard("icon_flasche.png", PickerFlasche, "flasche", PickerFlasche_SelectedIndexChanged,
                "paflasche_raw.png", EntryFlascheBarcode, "Flaschen-Barcode scannen/eingeben", EntryFlascheBarcode_Completed,
                CreateDetailsGrid(
                    ("Last-Check:", LblFlascheLastCheck),
                    ("Last-Checker:", LblFlascheLastChecker),
                    ("Next-Check:", LblFlascheNextCheck),
                    ("Prüfdruck:", LblFlaschePruefdruck),
                    ("Fülldruck:", LblFlascheFuelldruck),
                    ("Zustand:", LblFlascheZustand)),
                LblFlascheStatus, BtnFlascheMount, BtnFlascheUnmount);

            PickerGrundgeraet = new Picker();
            EntryGrundgeraetBarcode = new Entry();
            LblGgLastCheck = new Label();
            LblGgLastChecker = new Label();
            LblGgNextCheck = new Label();
            LblGgPruefdruck = new Label();
            LblGgZustand = new Label();
            LblGgStatus = CreateStatusLabel();
            BtnGrundgeraetMount = CreateGreenButton("Montieren", BtnGrundgeraetMount_Clicked);
            BtnGrundgeraetUnmount = CreateGreenButton("Demontieren", BtnGrundgeraetUnmount_Clicked);

            var cardGrundgeraet = CreateComponentCard("icon_grundgeraet.png", PickerGrundgeraet, "grundgeraet", PickerGrundgeraet_SelectedIndexChanged,
                "grundgeraet_raw.png", EntryGrundgeraetBarcode, "Grundgerät-Barcode scannen/eingeben", EntryGrundgeraetBarcode_Completed,
                CreateDetailsGrid(
                    ("Last-Check:", LblGgLastCheck),
                    ("Last-Checker:", LblGgLastChecker),
                    ("Next-Check:", LblGgNextCheck),
                    ("Prüfdruck:", LblGgPruefdruck),
                    ("Zustand:", LblGgZustand)),
                LblGgStatus, BtnGrundgeraetMount, BtnGrundgeraetUnmount);

            PickerLungenautomat = new Picker();
            EntryLungenautomatBarcode = new Entry();
            LblLaLastCheck = new Label();
            LblLaLastChecker = new Label();
            LblLaNextCheck = new Label();
            LblLaPruefdruck = new Label();
            LblLaZustand = new Label();
            LblLaStatus = CreateStatusLabel();
            BtnLungenautomatMount = CreateGreenButton("Montieren", BtnLungenautomatMount_Clicked);
            BtnLungenautomatUnmount = CreateGreenButton("Demontieren", BtnLungenautomatUnmount_Clicked);

            var cardLungenautomat = CreateComponentCard("icon_lungenautomat.png", PickerLungenautomat, "lungenautomat", PickerLungenautomat_SelectedIndexChanged,
                "lungenautomat_raw.png", EntryLungenautomatBarcode, "Lungenautomat-Barcode scannen/eingeben", EntryLungenautomatBarcode_Completed,
                CreateDetailsGrid(
                    ("Last-Check:", LblLaLastCheck),
                    ("Last-Checker:", LblLaLastChecker),
                    ("Next-Check:", LblLaNextCheck),
                    ("Prüfdruck:", LblLaPruefdruck),
                    ("Zustand:", LblLaZustand)),
                LblLaStatus, BtnLungenautomatMount, BtnLungenautomatUnmount);

            var components = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star)
                },
                ColumnSpacing = 12
            };
            components.Add(cardFlasche, 0, 0);
            components.Add(cardGrundgeraet, 1, 0);
            components.Add(cardLungenautomat, 2, 0);

            // -----------------------------------------------------------------
            //  Suche-Overlay
            // -----------------------------------------------------------------

            EntrySearch = new Entry
            {
                Style = fixedEntry,
                Placeholder = "ID oder Barcode...",
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            var btnSearchConfirm = new Button { Text = "Los" };
            btnSearchConfirm.Clicked += BtnSearchConfirm_Clicked;
            var btnSearchClose = new Button { Text = "Schließen" };
            btnSearchClose.Clicked += BtnSearchClose_Clicked;

            var searchHeader = new HorizontalStackLayout
            {
                Spacing = 8,
                VerticalOptions = LayoutOptions.Center,
                Children =
                {
                    new Label
                    {
                        Text = "PA-Gerät suchen",
                        FontAttributes = FontAttributes.Bold,
                        FontSize = 18,
                        VerticalOptions = LayoutOptions.Center
                    },
                    EntrySearch,
                    btnSearchConfirm,
                    btnSearchClose
                }
            };

            LblSearchEmpty = new Label
            {
                Text = "Keine Treffer",
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Opacity = 0.7
            };

            ListPaResults = new CollectionView
            {
                SelectionMode = SelectionMode.Single,
                HeightRequest = 320,
                EmptyView = LblSearchEmpty,
                ItemTemplate = new DataTemplate(new PaDeviceRowTemplate(this).LoadDataTemplate)
            };
            ListPaResults.SelectionChanged += ListPaResults_SelectionChanged;

            SearchPanel = CreateOverlay(new VerticalStackLayout
            {
                Spacing = 12,
                Children = { searchHeader, ListPaResults }
            });

            // -----------------------------------------------------------------
            //  Abschluss-Dialog
            // -----------------------------------------------------------------

            LblFinalizeTitle = new Label
            {
                Text = "PA-Konfiguration speichern",
                FontAttributes = FontAttributes.Bold,
                FontSize = 18
            };
            LblFinalizeHint = new Label
            {
                Text = "Bitte Angaben prüfen/ergänzen. Last-Check und Next-Check werden automatisch gesetzt.",
                Opacity = 0.75
            };

            LblMetaLastCheck = new Label();
            DpMetaNextCheck = new DatePicker { Format = "dd.MM.yyyy" };
            EntryMetaLastChecker = new Entry { Placeholder = "Name" };
            PickerMetaOrtswehr = new Picker { ItemDisplayBinding = new Binding("ortswehr_name") };
            PickerMetaOrtswehr.SelectedIndexChanged += PickerMetaOrtswehr_SelectedIndexChanged;

            var metaGrid = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)
                },
                ColumnSpacing = 10,
                RowSpacing = 8
            };
            metaGrid.Add(new Label { Text = "Last-Check:" }, 0, 0);
            metaGrid.Add(LblMetaLastCheck, 1, 0);
            metaGrid.Add(new Label { Text = "Next-Check:" }, 0, 1);
            metaGrid.Add(DpMetaNextCheck, 1, 1);
            metaGrid.Add(new Label { Text = "Last-Checker:" }, 0, 2);
            metaGrid.Add(EntryMetaLastChecker, 1, 2);
            metaGrid.Add(new Label { Text = "Ortswehr:" }, 0, 3);
            metaGrid.Add(PickerMetaOrtswehr, 1, 3);

            var btnFinalizeCancel = new Button { Text = "Abbrechen" };
            btnFinalizeCancel.Clicked += BtnFinalizeCancel_Clicked;
            BtnFinalizeConfirm = new Button { Text = "Bestätigen" };
            BtnFinalizeConfirm.Clicked += BtnFinalizeConfirm_Clicked;

            var finalizeButtons = new HorizontalStackLayout
            {
                Spacing = 10,
                HorizontalOptions = LayoutOptions.End,
                Children = { btnFinalizeCancel, BtnFinalizeConfirm }
            };

            FinalizePanel = CreateOverlay(new VerticalStackLayout
            {
                Spacing = 14,
                Children = { LblFinalizeTitle, LblFinalizeHint, metaGrid, finalizeButtons }
            });

            // -----------------------------------------------------------------
            //  Wurzel
            // -----------------------------------------------------------------

            var root = new Grid
            {
                RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
                ColumnDefinitions = { new ColumnDefinition(GridLength.Star) },
                Padding = new Thickness(12),
                RowSpacing = 12
            };
            root.Add(header, 0, 0);
            root.Add(components, 0, 1);
            root.Add(SearchPanel, 0, 0);
            root.Add(FinalizePanel, 0, 0);

            Content = root;
        }
    }
}
