/*
 * Shows a list of participant snapshot records in a popup, copying them into a bindable collection
 * and closing on a button click.
 */
using CommunityToolkit.Maui.Views;
using FireDB.Models;
using System.Collections.ObjectModel;

namespace FireDB.Views.Popups;

public partial class EinsatzberichtTeilnehmerPopup : Popup
{
	public ObservableCollection<EinsatzberichtTeilnehmerSnapshotDto> Items { get; }
		= new ObservableCollection<EinsatzberichtTeilnehmerSnapshotDto>();

	public EinsatzberichtTeilnehmerPopup(IList<EinsatzberichtTeilnehmerSnapshotDto> teilnehmer)
	{
		InitializeComponent();

		// A null list leaves the popup empty instead of throwing.
		if (teilnehmer != null)
		{
			foreach (var t in teilnehmer)
			{
				Items.Add(t);
			}
		}

		// The XAML binds to Items on this instance.
		BindingContext = this;
	}

	private async void OnCloseClicked(object sender, EventArgs e)
	{
		await CloseAsync();
	}
}
