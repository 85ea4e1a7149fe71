using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using FireDB.Shared;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;

namespace FireDB.Views
{
    public partial class View_Zugriffsberechtigungen : ContentView
    {
        public ObservableCollection<Administratoren> dataList { get; set; } = new ObservableCollection<Administratoren>();

        public ObservableCollection<Tuple<string, bool>> suggestionsList { get; set; } = new ObservableCollection<Tuple<string, bool>>();

        private System.Timers.Timer searchTimer = new System.Timers.Timer(500); // 500ms delay

        public View_Zugriffsberechtigungen()
        {
            InitializeComponent();
            BindingContext = this;

            lblError.Text = ""; // Clear any previous error message
            lblError.IsVisible = false; // Hide error message initially

            // Ensure the timer only triggers once per keystroke batch
            searchTimer.AutoReset = false;
            // Elapsed runs on a thread-pool thread, so every UI change below has to go through
            // MainThread.
            searchTimer.Elapsed += async (sender, e) =>
            {
                searchTimer.Stop(); // Stop immediately after first trigger

                try
                {
                    string query = txtBusca.Text; // Capture the latest search text

                    var empresas = await FELIS_API.SearchKunden(globals.client, query);

                    // When nothing matches, the previous suggestions stay visible unchanged.
                    if (empresas.Count == 0)
                        return;

                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        suggestionsList.Clear();
                        // At most three lookup results are shown, ahead of the fixed entries.
                        foreach (var item in empresas.Take(3))
                        {
                            suggestionsList.Add(item);
                        }

                        suggestionsList.Add(new Tuple<string, bool>("Beispiel OHG, Beispielstraße 123, 12345 Beispielstadt", true));

                        suggestionsList.Add(new Tuple<string, bool>("Test GmbH, Teststraße 456, 67890 Testhausen", true));

                        suggestionsList.Add(new Tuple<string, bool>("Mustermann GmbH, Musterweg 789, 54321 Musterselbe", true));

                        // Each row gets 48 units, e.g. 3 results plus 3 fixed entries gives 6 × 48 =
                        // 288.
                        suggestionsListView.HeightRequest = suggestionsList.Count() * 48;

                        suggestionsListView.IsVisible = true; // Show suggestions once data is set
                    });
                }
                catch (Exception ex)
                {
                    // A failed lookup keeps the previous suggestions and shows the error instead of
                    // escaping this async void handler on the pool thread.
                    MainThread.BeginInvokeOnMainThread(() => { lblError.Text = ex.Message; lblError.IsVisible = true; });
                }
            };

            _ = LoadData();

            // Setze die MaximumHeightRequest auf ein Drittel der Bildschirmhöhe
            if (Microsoft.Maui.ApplicationModel.DeviceDisplay.MainDisplayInfo.Height is double screenHeight && screenHeight > 0)
            {
                // Berechne ein Drittel und weise zu
                scrollView.MaximumHeightRequest = screenHeight / 3;
            }
        }

        async Task LoadData()
        {
            var admins = await globals.client.GetAllAdministratorenAsync();

            // UI-Änderungen im Main Thread ausführen
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // Resetting to null first makes the list view rebind even if the same collection
                // instance is assigned.
                dataListView.ItemsSource = null;
                dataListView.ItemsSource = admins;
                dataList = admins;
            });
            originalDataList = dataList;
        }

        private ObservableCollection<Administratoren> originalDataList;

        void onSearchBarSearch(object sender, EventArgs e)
        {
            string query = ((Entry)sender).Text;

            // Stoppe den vorherigen Timer, falls einer läuft
            searchTimer.Stop();
            // Stop followed by Start restarts the full 500 ms countdown, so the lookup fires only
            // after a 500 ms pause in typing.
            searchTimer.Start(); // Starte den Timer erneut

            // This stays null until LoadData has finished; the timer is still restarted so
            // suggestions work before then.
            if (originalDataList == null)
                return;

            // Contains is ordinal and case-sensitive, and it always filters the full loaded list,
            // never the previous result.
            dataListView.ItemsSource = originalDataList.Where(item => item.Email.Contains(query)).ToList();

        }
    }
}
