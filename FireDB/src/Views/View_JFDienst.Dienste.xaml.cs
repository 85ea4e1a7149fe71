/*
 * Builds two near-identical editing panes of this view, one for Dienste and one for Lehrgänge,
 * each with a form card on top and a list card plus a button column beneath it. Each method
 * creates its own fresh input controls and hands them to a helper form object (DienstForm or
 * LehrgangForm). It then wires the list's selection and every button to that object's handlers, so
 * after construction the form object is what links list, fields and buttons. The list binds to the
 * view's shared collection and starts on the view's currently selected item. The two methods
 * differ mainly in when the form object is created and filled.
 */
namespace FireDB.Views;

public partial class View_JFDienst : ContentView
{
	/// <summary>Erstellt und befüllt den Dienste-Bereich</summary>
	private View BuildDiensteContent()
	{
		// === Formular-Felder ===
		var betreff = EntryField();
		// The group type picker offers two fixed entries and starts on the first, so it always has
		// a selection before any entry is loaded.
		var gruppenart = new Picker
		{
			ItemsSource = new[] { "Jugendfeuerwehr", "Kinderfeuerwehr" },
			SelectedIndex = 0
		};
		// The participant count is a plain text entry; Keyboard.Numeric only requests a numeric
		// on-screen keyboard.
		var anzahl = EntryField();
		anzahl.Keyboard = Keyboard.Numeric;
		// The date starts at today and is shown as two-digit day, month and year, for example
		// 05.03.24.
		var datum = new DatePicker { Date = DateTime.Today, Format = "dd.MM.yy" };
		// The defaults 00:01 and 23:59 span almost the whole day and are what the fields show
		// unless Fill sets other times.
		var startZeit = new TimePicker { Time = new TimeSpan(0, 1, 0), Format = "HH:mm" };
		var endZeit = new TimePicker { Time = new TimeSpan(23, 59, 0), Format = "HH:mm" };
		var ort = new Picker
		{
			ItemsSource = new[] { "Wache", "Extern" },
			SelectedIndex = 0
		};

		// === Felder für markierten Dienst befüllen ===
		var form = new DienstForm { Owner = this, betreff = betreff, gruppenart = gruppenart, anzahl = anzahl, datum = datum, startZeit = startZeit, endZeit = endZeit, ort = ort };
		// Fill runs right after the controls are handed to the form and before the list or buttons
		// exist, so the fields show the selected Dienst when the pane first appears.
		form.Fill(_selectedDienst);

		// === Aktions-Buttons ===
		var save = new Button { Text = "Speichern", Style = TryGetStyle(StyleActionPrimary), HorizontalOptions = LayoutOptions.Fill, HeightRequest = 44 };
		// "Neu" uses the inline style while "Speichern" uses the primary action style; both
		// stretch across the button column at a height of 44.
		var neu = new Button { Text = "Neu", Style = TryGetStyle(StyleInlineButton), HorizontalOptions = LayoutOptions.Fill, HeightRequest = 44 };

		// === Formular zusammenstellen ===
		var formGrid = new Grid { ColumnSpacing = 12, RowSpacing = 8 };
		formGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		formGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

		// Zeile: Betreff, Gruppenart, Anzahl (12-Spalten-Raster)
		for (int i = 0; i < 12; i++)
			formGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
		// The three top-row fields start at columns 0, 5 and 9 with spans of 5, 4 and 3, which
		// together fill all 12 star columns.
		AddFormField(formGrid, "Betreff", betreff, 0, 0, 5);
		AddFormField(formGrid, "Gruppenart", gruppenart, 0, 5, 4);
		AddFormField(formGrid, "Anzahl Teilnehmer", anzahl, 0, 9, 3);

		// Datum, Zeiten, Ort
		var datumGrid = new Grid { ColumnSpacing = 4 };
		// The date column is sized to its picker, and the three star columns share the remaining
		// width equally between start time, end time and place.
		datumGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		datumGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
		datumGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
		datumGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
		AddFormField(datumGrid, "Datum", datum, 0, 0, 1);
		AddFormField(datumGrid, "Start-Zeit", startZeit, 0, 1, 1);
		AddFormField(datumGrid, "End-Zeit", endZeit, 0, 2, 1);
		AddFormField(datumGrid, "Ort", ort, 0, 3, 1);

		// In row 1 and spanning all 12 columns, the nested date grid sits under the top row at
		// full form width, independent of the 12-column split above it.
		Grid.SetRow(datumGrid, 1);
		Grid.SetColumnSpan(datumGrid, 12);
		formGrid.Children.Add(datumGrid);

		// === Liste der Dienste ===
		var serviceList = new CollectionView
		{
			ItemsSource = _dienste,
			SelectionMode = SelectionMode.Single,
			SelectedItem = _selectedDienst,
			EmptyView = new Label
			{
				Text = "Keine Dienste angelegt.",
				TextColor = MutedText,
				HorizontalTextAlignment = TextAlignment.Center,
				VerticalTextAlignment = TextAlignment.Center
			},
			ItemTemplate = new DataTemplate(() => BuildDienstCard())
		};

		// === Events ===
		form.serviceList = serviceList;
		// SelectedItem was already set in the initializer before this handler is attached, so that
		// initial selection does not raise OnServiceSelectionChanged.
		serviceList.SelectionChanged += form.OnServiceSelectionChanged;
		neu.Clicked += form.OnNewClicked;
		save.Clicked += form.OnSaveClicked;

		// === Zusätzliche Aktionen ===
		var fzPlan = CreateActionButton("Fahrzeug planen");
		// The vehicle and material planning buttons are also routed to handlers on the form object
		// rather than to methods of the view.
		fzPlan.Clicked += form.OnFahrzeugOverlayClicked;
		var matPlan = CreateActionButton("Material planen");
		matPlan.Clicked += form.OnMaterialOverlayClicked;

		// === Buttons unten rechts ===
		var buttonsStack = new VerticalStackLayout { Spacing = 10 };
		// The order of adding sets the on-screen order from top to bottom: new, save, then the two
		// planning buttons.
		buttonsStack.Children.Add(neu);
		buttonsStack.Children.Add(save);
		buttonsStack.Children.Add(fzPlan);
		buttonsStack.Children.Add(matPlan);

		// === 2-Spalten-Struktur: 11:4 (Liste links, Buttons rechts) ===
		var mainGrid = new Grid
		{
			ColumnDefinitions =
			{
				new ColumnDefinition { Width = new GridLength(11, GridUnitType.Star) },
				new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) }
			},
			ColumnSpacing = 8
		};
		// With no column set, the list card stays in column 0; for a width of 758, the 8 units of
		// spacing leave 750, which the 11:4 stars split into 550 for the list and 200 for the
		// buttons.
		mainGrid.Children.Add(Card(serviceList, 10));
		var buttonsCard = Card(buttonsStack, 12);
		Grid.SetColumn(buttonsCard, 1);
		mainGrid.Children.Add(buttonsCard);

		// === Formular oben, Liste und Buttons darunter ===
		var root = new Grid
		{
			RowDefinitions =
			{
				new RowDefinition { Height = GridLength.Auto },
				new RowDefinition { Height = GridLength.Star }
			},
			RowSpacing = 10,
			Padding = new Thickness(8, 0, 0, 0)
		};
		// The form card takes the Auto row 0 at its natural height, and the star row 1 gives the
		// list and buttons all the remaining height.
		root.Children.Add(Card(formGrid, 12));
		Grid.SetRow(mainGrid, 1);
		root.Children.Add(mainGrid);
		return root;
	}

	/// <summary>Erstellt und befüllt den Lehrgänge-Bereich</summary>
	private View BuildLehrgaengeContent()
	{
		// === Formular-Felder ===
		var betreff = EntryField();
		// The Lehrgänge pane uses the same controls, defaults and layout as the Dienste pane.
		var gruppenart = new Picker
		{
			ItemsSource = new[] { "Jugendfeuerwehr", "Kinderfeuerwehr" },
			SelectedIndex = 0
		};
		var anzahl = EntryField();
		anzahl.Keyboard = Keyboard.Numeric;
		// As in the Dienste pane, the date defaults to today and the times default to 00:01 and
		// 23:59.
		var datum = new DatePicker { Date = DateTime.Today, Format = "dd.MM.yy" };
		var startZeit = new TimePicker { Time = new TimeSpan(0, 1, 0), Format = "HH:mm" };
		var endZeit = new TimePicker { Time = new TimeSpan(23, 59, 0), Format = "HH:mm" };
		var ort = new Picker
		{
			ItemsSource = new[] { "Wache", "Extern" },
			SelectedIndex = 0
		};


		// === Aktions-Buttons ===
		var save = new Button { Text = "Speichern", Style = TryGetStyle(StyleActionPrimary), HorizontalOptions = LayoutOptions.Fill, HeightRequest = 44 };
		var neu = new Button { Text = "Neu", Style = TryGetStyle(StyleInlineButton), HorizontalOptions = LayoutOptions.Fill, HeightRequest = 44 };

		// === Formular zusammenstellen ===
		var formGrid = new Grid { ColumnSpacing = 12, RowSpacing = 8 };
		formGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		formGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

		// Zeile: Betreff, Gruppenart, Anzahl (12-Spalten-Raster)
		for (int i = 0; i < 12; i++)
			formGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
		AddFormField(formGrid, "Betreff", betreff, 0, 0, 5);
		AddFormField(formGrid, "Gruppenart", gruppenart, 0, 5, 4);
		AddFormField(formGrid, "Anzahl Teilnehmer", anzahl, 0, 9, 3);

		// Datum, Zeiten, Ort
		var datumGrid = new Grid { ColumnSpacing = 4 };
		datumGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		datumGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
		datumGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
		datumGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
		AddFormField(datumGrid, "Datum", datum, 0, 0, 1);
		AddFormField(datumGrid, "Start-Zeit", startZeit, 0, 1, 1);
		AddFormField(datumGrid, "End-Zeit", endZeit, 0, 2, 1);
		AddFormField(datumGrid, "Ort", ort, 0, 3, 1);

		Grid.SetRow(datumGrid, 1);
		Grid.SetColumnSpan(datumGrid, 12);
		formGrid.Children.Add(datumGrid);

		// === Liste der Lehrgänge ===
		var courseList = new CollectionView
		{
			ItemsSource = _lehrgaenge,
			SelectionMode = SelectionMode.Single,
			SelectedItem = _selectedLehrgang,
			EmptyView = new Label
			{
				Text = "Keine Lehrgänge angelegt.",
				TextColor = MutedText,
				HorizontalTextAlignment = TextAlignment.Center,
				VerticalTextAlignment = TextAlignment.Center
			},
			ItemTemplate = new DataTemplate(() => BuildLehrgangCard())
		};

		// === Events ===
		var form = new LehrgangForm { Owner = this, betreff = betreff, gruppenart = gruppenart, anzahl = anzahl, datum = datum, startZeit = startZeit, endZeit = endZeit, ort = ort, courseList = courseList };
		// === Felder für markierten Lehrgang befüllen ===
		form.Fill(_selectedLehrgang);
		// Here the form object is created after the list, so courseList is passed in its
		// initializer and Fill runs only once the list exists, unlike the Dienste pane where Fill
		// runs before the list is built.
		courseList.SelectionChanged += form.OnCourseSelectionChanged;
		neu.Clicked += form.OnNewClicked;
		save.Clicked += form.OnSaveClicked;

		// === Zusätzliche Aktionen ===
		var fzPlan = CreateActionButton("Fahrzeug planen");
		fzPlan.Clicked += form.OnFahrzeugOverlayClicked;
		var matPlan = CreateActionButton("Material planen");
		matPlan.Clicked += form.OnMaterialOverlayClicked;

		// === Buttons unten rechts ===
		var buttonsStack = new VerticalStackLayout { Spacing = 10 };
		buttonsStack.Children.Add(neu);
		buttonsStack.Children.Add(save);
		buttonsStack.Children.Add(fzPlan);
		buttonsStack.Children.Add(matPlan);

		// === 2-Spalten-Struktur: 11:4 (Liste links, Buttons rechts) ===
		var mainGrid = new Grid
		{
			ColumnDefinitions =
			{
				new ColumnDefinition { Width = new GridLength(11, GridUnitType.Star) },
				new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) }
			},
			ColumnSpacing = 8
		};
		// The list card again takes column 0 and the 11 of 15 star parts of the width.
		mainGrid.Children.Add(Card(courseList, 10));
		var buttonsCard = Card(buttonsStack, 12);
		Grid.SetColumn(buttonsCard, 1);
		mainGrid.Children.Add(buttonsCard);

		// === Formular oben, Liste und Buttons darunter ===
		var root = new Grid
		{
			RowDefinitions =
			{
				new RowDefinition { Height = GridLength.Auto },
				new RowDefinition { Height = GridLength.Star }
			},
			RowSpacing = 10,
			Padding = new Thickness(8, 0, 0, 0)
		};
		root.Children.Add(Card(formGrid, 12));
		Grid.SetRow(mainGrid, 1);
		// As above, the list and buttons fill the star row below the form card, and the root grid
		// is returned for the caller to place.
		root.Children.Add(mainGrid);
		return root;
	}
}
