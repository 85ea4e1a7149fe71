using System.Text.Json;
using FireDB.Client;
using FireDB.Services;
using Microsoft.Maui.Controls;

using System.ComponentModel;
using System.Net.Http.Json;
using FireDB.Shared;

namespace FireDB.Views;

public partial class View_FunkmelderOrga : ContentView, IOverlayAware
{
#if SECOND_COPY
    /// <summary>
    /// Row model holding only display strings. Its properties raise no change notifications, so
    /// rows must be replaced, not edited, to refresh the list.
    /// </summary>
    private sealed class AssignMemberRow
    {
        public int Id { get; set; }
        public string DisplayName { get; set; } = "";
        public string Dienstgrad { get; set; } = "";
        public string ortswehr_name { get; set; } = "";
    }
#endif

    /// <summary>
    /// Builds each row of the member-assignment list as three stacked labels: name, rank and
    /// station. The factory lambda runs once per realised item, so every row gets its own labels.
    /// </summary>
    private static DataTemplate CreateAssignMemberTemplate()
    {
        return new DataTemplate(() =>
        {
            var nameLabel = new Label();
            // The lambda bindings are typed to AssignMemberRow, so they only resolve when the
            // item's binding context is an AssignMemberRow.
            nameLabel.SetBinding(Label.TextProperty, static (AssignMemberRow row) => row.DisplayName);

            var rankLabel = new Label();
            rankLabel.SetBinding(Label.TextProperty, static (AssignMemberRow row) => row.Dienstgrad);

            var stationLabel = new Label();
            stationLabel.SetBinding(Label.TextProperty, static (AssignMemberRow row) => row.ortswehr_name);

            return new VerticalStackLayout
            {
                Children = { nameLabel, rankLabel, stationLabel }
            };
        });
    }
}
