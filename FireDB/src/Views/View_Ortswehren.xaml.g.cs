#pragma warning disable
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace FireDB.Views;

partial class View_Ortswehren : ContentView
{
	private WebView MapWebView, MapWebViewFullscreen;
	private Label LblCount;
	private RefreshView RefreshOrtswehr;
	private CollectionView ListOrtswehr;
	private Grid CreateOverlay, EditOverlay, MapFullscreenOverlay, BusyOverlay;
	private Entry EntryCreateName, EntryCreateStrasse, EntryCreatePlz, EntryCreateOrt, EntryEditStrasse, EntryEditPlz, EntryEditOrt;
	private Button BtnAbbrechen;

	[global::System.Diagnostics.CodeAnalysis.MemberNotNull("MapWebView")]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull("LblCount")]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull("RefreshOrtswehr")]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull("ListOrtswehr")]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull("CreateOverlay")]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull("EntryCreateName")]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull("EntryCreateStrasse")]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull("EntryCreatePlz")]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull("EntryCreateOrt")]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull("EditOverlay")]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull("EntryEditStrasse")]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull("EntryEditPlz")]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull("EntryEditOrt")]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull("BtnAbbrechen")]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull("MapFullscreenOverlay")]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull("MapWebViewFullscreen")]
	[global::System.Diagnostics.CodeAnalysis.MemberNotNull("BusyOverlay")]
	private void InitializeComponent()
	{
		Label TitleLabel(string text)
		{
			return new Label { Text = text, FontSize = 18, FontAttributes = FontAttributes.Bold };
		}

		Label FormTitle(string text)
		{
			var label = TitleLabel(text);
			Grid.SetRow(label, 0);
			Grid.SetColumnSpan(label, 2);
			return label;
		}

		Label FieldLabel(string text, int row)
		{
			var label = new Label { Text = text, VerticalTextAlignment = TextAlignment.Center };
			Grid.SetRow(label, row);
			Grid.SetColumn(label, 0);
			return label;
		}

		Border FieldBorder(Entry entry, int row, int column)
		{
			var border = new Border
			{
				StrokeThickness = 1,
				StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(12, 12, 12, 12) },
				Content = new Grid { Padding = new Thickness(12, 8), Children = { entry } }
			};
			border.SetDynamicResource(Border.StrokeProperty, "Gray200");
			Grid.SetRow(border, row);
			Grid.SetColumn(border, column);
			return border;
		}

		Border MapBorder(View content)
		{
			var border = new Border
			{
				Margin = new Thickness(16, 0, 16, 16),
				StrokeThickness = 1,
				StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(16, 16, 16, 16) },
				Content = content
			};
			border.SetDynamicResource(Border.StrokeProperty, "Gray200");
			Grid.SetRow(border, 1);
			return border;
		}

		Frame PaneFrame(View content, int column)
		{
			var frame = new Frame
			{
				Margin = new Thickness(10, 10, 10, 10),
				HasShadow = true,
				CornerRadius = 20,
				Padding = new Thickness(0),
				BackgroundColor = Colors.NavajoWhite,
				Content = content
			};
			Grid.SetRow(frame, 0);
			Grid.SetColumn(frame, column);
			return frame;
		}

		Grid FormGrid()
		{
			return new Grid
			{
				RowDefinitions =
				{
					new RowDefinition(GridLength.Auto),
					new RowDefinition(GridLength.Auto),
					new RowDefinition(GridLength.Auto),
					new RowDefinition(GridLength.Auto),
					new RowDefinition(GridLength.Auto)
				},
				ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
				RowSpacing = 12,
				ColumnSpacing = 12
			};
		}

		Grid ButtonRow(Button cancel, Button save)
		{
			Grid.SetColumn(save, 1);
			var grid = new Grid
			{
				ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
				ColumnSpacing = 12,
				Margin = new Thickness(0, 6, 0, 0),
				Children = { cancel, save }
			};
			Grid.SetRow(grid, 4);
			Grid.SetColumnSpan(grid, 2);
			return grid;
		}

		Frame FormFrame(View content)
		{
			var frame = new Frame
			{
				Margin = new Thickness(20),
				CornerRadius = 20,
				Padding = new Thickness(16),
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.Center,
				WidthRequest = 520,
				HasShadow = true,
				Content = content
			};
			frame.SetDynamicResource(VisualElement.BackgroundColorProperty, "CardBackgroundColor");
			return frame;
		}

		Grid Overlay(float alpha)
		{
			var grid = new Grid
			{
				IsVisible = false,
				BackgroundColor = new Color(0f, 0f, 0f, alpha)
			};
			Grid.SetRow(grid, 0);
			Grid.SetColumnSpan(grid, 2);
			return grid;
		}

		this.SetDynamicResource(VisualElement.BackgroundColorProperty, "PageBackgroundColor");
		Loaded += ContentView_Loaded;

		var backgroundStart = new GradientStop { Offset = 0f };
		backgroundStart.SetDynamicResource(GradientStop.ColorProperty, "SecondaryColor");
		var backgroundEnd = new GradientStop { Offset = 1f };
		backgroundEnd.SetDynamicResource(GradientStop.ColorProperty, "PageBackgroundColor");
		Background = new LinearGradientBrush
		{
			StartPoint = new Point(0, 0),
			EndPoint = new Point(1, 1),
			GradientStops = { backgroundStart, backgroundEnd }
		};

		var rootGrid = new Grid
		{
			Padding = new Thickness(0),
			RowDefinitions = { new RowDefinition(GridLength.Star) },
			ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) }
		};

		// Map pane
		var reloadButton = new Button { Text = "Karte neu laden" };
		reloadButton.SetDynamicResource(VisualElement.StyleProperty, "PaneButton");
		Grid.SetColumn(reloadButton, 1);
		reloadButton.Clicked += BtnReloadMap_Clicked;

		var mapHeader = new Grid
		{
			Padding = new Thickness(16),
			ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
			ColumnSpacing = 10,
			Children = { TitleLabel("Standorte der Ortswehren"), reloadButton }
		};

		MapWebView = new WebView();
		MapWebView.Navigated += MapWebView_Navigated;
		var mapTap = new TapGestureRecognizer();
		mapTap.Tapped += MapContainer_Tapped;
		var mapContainer = new Grid { Children = { MapWebView } };
		mapContainer.GestureRecognizers.Add(mapTap);

		var mapGrid = new Grid
		{
			RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
			Children = { mapHeader, MapBorder(mapContainer) }
		};
		rootGrid.Children.Add(PaneFrame(mapGrid, 0));

		// List pane
		var newEntryButton = new Button { Text = "Neuer Eintrag" };
		newEntryButton.SetDynamicResource(VisualElement.StyleProperty, "PaneButton");
		Grid.SetColumn(newEntryButton, 1);
		newEntryButton.Clicked += BtnNewEntry_Clicked;

		LblCount = new Label { Text = "", Opacity = 0.7, VerticalTextAlignment = TextAlignment.Center };
		Grid.SetColumn(LblCount, 2);

		var listHeader = new Grid
		{
			Padding = new Thickness(16),
			ColumnDefinitions =
			{
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Auto),
				new ColumnDefinition(GridLength.Auto)
			},
			ColumnSpacing = 10,
			Children = { TitleLabel("Vorhandene Ortswehren"), newEntryButton, LblCount }
		};

		ListOrtswehr = new CollectionView
		{
			SelectionMode = SelectionMode.None,
			ItemsLayout = LinearItemsLayout.Vertical,
			Margin = new Thickness(10, 0, 10, 10)
		};
		RefreshOrtswehr = new RefreshView { Content = ListOrtswehr };
		Grid.SetRow(RefreshOrtswehr, 1);
		RefreshOrtswehr.Refreshing += RefreshOrtswehr_Refreshing;

		var listGrid = new Grid
		{
			RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
			Children = { listHeader, RefreshOrtswehr }
		};
		var listFrame = PaneFrame(listGrid, 1);

		ListOrtswehr.ItemTemplate = BuildDataTemplate();
		rootGrid.Children.Add(listFrame);

		// Create overlay
		EntryCreateName = new Entry { Placeholder = "z. B. FF Beispielstadt" };
		EntryCreateStrasse = new Entry { Placeholder = "z. B. Musterstraße 1" };
		EntryCreatePlz = new Entry { Keyboard = Keyboard.Numeric, Placeholder = "12345" };
		EntryCreateOrt = new Entry { Placeholder = "z. B. Beispielstadt" };

		var createPlzOrt = new Grid
		{
			ColumnDefinitions = { new ColumnDefinition(new GridLength(120)), new ColumnDefinition(GridLength.Star) },
			ColumnSpacing = 12,
			Children = { FieldBorder(EntryCreatePlz, 0, 0), FieldBorder(EntryCreateOrt, 0, 1) }
		};
		Grid.SetRow(createPlzOrt, 3);
		Grid.SetColumn(createPlzOrt, 1);

		var createCancelButton = new Button { Text = "Abbrechen" };
		createCancelButton.Clicked += BtnCreateCancel_Clicked;
		var createSaveButton = new Button { Text = "Speichern" };
		createSaveButton.Clicked += BtnCreateSave_Clicked;

		var createForm = FormGrid();
		createForm.Children.Add(FormTitle("Neue Ortswehr anlegen"));
		createForm.Children.Add(FieldLabel("Ortswehr", 1));
		createForm.Children.Add(FieldBorder(EntryCreateName, 1, 1));
		createForm.Children.Add(FieldLabel("Straße", 2));
		createForm.Children.Add(FieldBorder(EntryCreateStrasse, 2, 1));
		createForm.Children.Add(FieldLabel("PLZ / Ort", 3));
		createForm.Children.Add(createPlzOrt);
		createForm.Children.Add(ButtonRow(createCancelButton, createSaveButton));

		CreateOverlay = Overlay(0.4f);
		CreateOverlay.Children.Add(FormFrame(createForm));
		rootGrid.Children.Add(CreateOverlay);

		// Edit overlay
		EntryEditStrasse = new Entry { Placeholder = "z. B. Musterstraße 1" };
		EntryEditPlz = new Entry { Keyboard = Keyboard.Numeric, Placeholder = "z. B. 12345" };
		EntryEditOrt = new Entry { Placeholder = "z. B. Beispielstadt" };

		BtnAbbrechen = new Button { Text = "Abbrechen" };
		BtnAbbrechen.Clicked += BtnEditCancel_Clicked;
		var editSaveButton = new Button { Text = "Speichern" };
		editSaveButton.Clicked += BtnEditSave_Clicked;

		var editForm = FormGrid();
		editForm.Children.Add(FormTitle("Ortswehr bearbeiten"));
		editForm.Children.Add(FieldLabel("Straße", 1));
		editForm.Children.Add(FieldBorder(EntryEditStrasse, 1, 1));
		editForm.Children.Add(FieldLabel("PLZ", 2));
		editForm.Children.Add(FieldBorder(EntryEditPlz, 2, 1));
		editForm.Children.Add(FieldLabel("Ort", 3));
		editForm.Children.Add(FieldBorder(EntryEditOrt, 3, 1));
		editForm.Children.Add(ButtonRow(BtnAbbrechen, editSaveButton));

		EditOverlay = Overlay(0.4f);
		EditOverlay.Children.Add(FormFrame(editForm));
		rootGrid.Children.Add(EditOverlay);

		// Fullscreen map overlay
		var fullscreenTitle = TitleLabel("Standorte der Ortswehren");
		fullscreenTitle.VerticalTextAlignment = TextAlignment.Center;

		var closeFullscreenButton = new ImageButton
		{
			Source = ImageSource.FromFile("icon_no.png"),
			WidthRequest = 34,
			HeightRequest = 34,
			BackgroundColor = Colors.Transparent
		};
		Grid.SetColumn(closeFullscreenButton, 1);
		closeFullscreenButton.Clicked += BtnCloseFullscreenMap_Clicked;

		var fullscreenHeader = new Grid
		{
			Padding = new Thickness(12),
			ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
			Children = { fullscreenTitle, closeFullscreenButton }
		};

		MapWebViewFullscreen = new WebView();
		MapWebViewFullscreen.Navigated += MapWebViewFullscreen_Navigated;

		var fullscreenFrame = new Frame
		{
			Margin = new Thickness(20),
			CornerRadius = 20,
			Padding = new Thickness(0),
			HasShadow = true,
			Content = new Grid
			{
				RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
				Children = { fullscreenHeader, MapBorder(MapWebViewFullscreen) }
			}
		};
		fullscreenFrame.SetDynamicResource(VisualElement.BackgroundColorProperty, "CardBackgroundColor");

		MapFullscreenOverlay = Overlay(0.8f);
		MapFullscreenOverlay.Children.Add(fullscreenFrame);
		rootGrid.Children.Add(MapFullscreenOverlay);

		// Busy overlay
		BusyOverlay = Overlay(0.4f);
		BusyOverlay.Children.Add(new ActivityIndicator
		{
			IsRunning = true,
			IsVisible = true,
			VerticalOptions = LayoutOptions.Center,
			HorizontalOptions = LayoutOptions.Center
		});
		rootGrid.Children.Add(BusyOverlay);

		Content = rootGrid;
	}
}
