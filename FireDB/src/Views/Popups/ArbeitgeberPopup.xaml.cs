/*
 * Popup for editing an Arbeitgeber's name, street, postal code and town, prefilled by the
 * constructor; accepting closes it with an ArbeitgeberData result, cancelling closes it with null.
 */
using CommunityToolkit.Maui.Views;

namespace FireDB.Views.Popups;

public partial class ArbeitgeberPopup : Popup<ArbeitgeberData>
{
	public ArbeitgeberPopup(string? name, string? strasse, int? plz, string? ort)
	{
		InitializeComponent();

		AgNameEntry.Text = name ?? string.Empty;
		AgStrasseEntry.Text = strasse ?? string.Empty;
		AgPlzEntry.Text = plz?.ToString() ?? string.Empty;
		AgOrtEntry.Text = ort ?? string.Empty;
	}

	private void Abbrechen_Clicked(object? sender, EventArgs e)
	{
		Dispatcher.Dispatch(async () =>
		{
			await CloseAsync(null);
		});
	}

	private void Uebernehmen_Clicked(object? sender, EventArgs e)
	{
		int? plz = null;

		// A blank or non-numeric postal code such as "12a" leaves plz null instead of failing; "
		// 12345 " is trimmed and parsed to 12345.
		if (!string.IsNullOrWhiteSpace(AgPlzEntry.Text) &&
			int.TryParse(AgPlzEntry.Text.Trim(), out var p))
		{
			plz = p;
		}

		var result = new ArbeitgeberData(
			AgNameEntry.Text?.Trim(),
			AgStrasseEntry.Text?.Trim(),
			plz,
			AgOrtEntry.Text?.Trim());

		Dispatcher.Dispatch(async () =>
		{
			await CloseAsync(result);
		});
	}
}
