/*
 * Builds the item templates for three collection views in code: CvVorlagen gets a card built right
 * here, while the templates for CvVorlagenOv and CvMappingRules hand each row to a helper object
 * whose root is set to this view. InitializeComponent must run first, because the named collection
 * views exist only after it.
 */
using FireDB.Models;
namespace FireDB.Views;
public partial class View_DokumenteOrga : ContentView
{
	private readonly DataTemplate vorlagenTemplate;

	public View_DokumenteOrga()
	{
		InitializeComponent();
		// The factory runs for each item shown, so every card gets its own labels bound to that
		// item's DokumentVorlageInfo. A version of 3, for example, displays as "v3".
		vorlagenTemplate = new DataTemplate(() =>
		{
			var titel = new Label { FontAttributes = FontAttributes.Bold, LineBreakMode = LineBreakMode.TailTruncation };
			titel.SetBinding(Label.TextProperty, nameof(DokumentVorlageInfo.filename));

			var version = new Label { TextColor = Colors.Gray, VerticalTextAlignment = TextAlignment.Center };
			version.SetBinding(Label.TextProperty, nameof(DokumentVorlageInfo.version), stringFormat: "v{0}");
			Grid.SetColumn(version, 1);

			var aktiv = new Label { TextColor = Colors.DarkGreen, FontSize = 12 };
			aktiv.SetBinding(Label.TextProperty, nameof(DokumentVorlageInfo.active), stringFormat: "Aktiv: {0}");
			Grid.SetRow(aktiv, 1);
			Grid.SetColumnSpan(aktiv, 2);

			var border = new Border
			{
				Padding = 10,
				Margin = new Thickness(0, 0, 0, 10),
				BackgroundColor = Colors.White,
				Content = new Grid
				{
					RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Auto } },
					ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star }, new ColumnDefinition { Width = GridLength.Auto } },
					ColumnSpacing = 8,
					Children = { titel, version, aktiv }
				}
			};
			// SetDynamicResource lets the card's stroke follow later changes to the "Gray200"
			// resource.
			border.SetDynamicResource(Border.StrokeProperty, "Gray200");
			return border;
		});
		CvVorlagen.ItemTemplate = vorlagenTemplate;
		CvVorlagenOv.ItemTemplate = new DataTemplate(() => new VorlageRowAccessors { root = this }.LoadDataTemplate());
		CvMappingRules.ItemTemplate = new DataTemplate(() => new MappingRuleRowTemplate { root = this }.LoadDataTemplate());
	}
}
