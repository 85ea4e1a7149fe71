/*
 * Code-behind that tracks whether an overlay is open and binds the shared home.Funkmelder
 * collection to a view model and a table. It also lets an AI service condense that collection. The
 * filter handler serializes the entries into a prompt and parses the reply into FMElement items.
 * It keeps the first item per trimmed organisation name, cleans its group name and refills
 * home.Funkmelder in place. The constructor's CollectionChanged handler then updates placeholder
 * visibility on each change.
 */
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using FireDB.Models;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace FireDB.Views;

public partial class View_FunkmelderOrga : ContentView, IOverlayAware
{
    private bool _isOverlayActive = false;

    public bool IsOverlayActive
    {
        get => _isOverlayActive;
        set
        {
            // Skipping equal values avoids PropertyChanged notifications when nothing changed.
            if (_isOverlayActive == value)
                return;

            _isOverlayActive = value;
            // No argument is passed, so the caller's member name, IsOverlayActive, becomes the
            // property name.
            OnPropertyChanged();
        }
    }

    private void OnOverlayOpened(object? sender, EventArgs e)
    {
        IsOverlayActive = true;
    }

    private void OnOverlayClosed(object? sender, EventArgs e)
    {
        IsOverlayActive = false;
    }

    /// <summary>
    /// Sends a prompt with the current entries to the AI service and refills home.Funkmelder with one cleaned entry
    /// per distinct organisation name.
    /// </summary>
    private async void FilterOrgaKiClicked(object? sender, TappedEventArgs e)
    {
        await ShowKiToastAsync("Gruppen mit KI filtern …");

        // Shows the message when the binding context isn't this view model, its list is null, or
        // it is empty; otherwise items holds the list.
        if ((BindingContext as FireDB.ViewModels.VM_View_FunkmelderView)?.Funkmelder is not { Count: > 0 } items)
        {
            await ShowKiToastAsync("Keine Funkmelder vorhanden, KI hat nichts zu filtern.");
            return;
        }

        var prompt =
            "Gib zurück ein JSON Array mit jedem gefundenen Element. " +
            "Mit diese Format: [{\"org_name\":\"string\",\"short\":\"string\",\"ort\":\"string\",\"id\":\"string\"}]" +
            "Wenn möglich, erstelle eine Kurzbezeichnung (short) bitte so kurz möglich." +
            Environment.NewLine +
            "Daten: " + JsonSerializer.Serialize(items) +
            Environment.NewLine +
            "Antworte nur mit einem JSON Array, kein Markdown, kein Text außen herum.";

        IReadOnlyList<FMElement>? result;
        try
        {
            // Only the AI call is guarded; the reply must deserialize into a list of FMElement.
            result = await FireDB.KIAvatarService
                .I.PromptCustomAsync<List<FMElement>>(prompt);
        }
        catch (Exception ex)
        {
            // The error goes to the first window's page; with no window or page it is dropped
            // silently.
            var page = Application.Current?.Windows.FirstOrDefault()?.Page;
            if (page is not null)
                await page.DisplayAlert("KI-Fehler", ex.Message, "OK");
            return;
        }

        if (result is null)
        {
            await ShowKiToastAsync("Keine Gruppen-Vorschläge gefunden.");
            return;
        }

        // Keyed by trimmed organisation name only, so the first suggestion per name wins and later
        // ones are ignored.
        var map = new Dictionary<string, FMElement>();

        foreach (var d in result)
        {
            var name = (d.org_name ?? string.Empty).Trim();
            // Skipping blank names also keeps Replace(name, "") below from getting an empty search
            // string, which string.Replace rejects.
            if (name.Length == 0)
                continue;

            var shortCode = (d.gruppe_short ?? string.Empty).Trim();
            var ort = (d.ort ?? string.Empty).Trim();

            var key = $"{name}";

            if (!map.ContainsKey(key))
            {
                // Example: name "FF Nord", group "FF Nord/ABC Zug", short "ABC" gives "/ABC Zug",
                // then "ABC Zug", then " Zug"; the loop below yields "Zug".
                var groupName = (d.gruppe_name ?? string.Empty).Trim().Replace(name, "")
                                                                .Replace("/", "");
                // Guarded because Replace with an empty search string throws.
                if (shortCode.Length > 0)
                    groupName = groupName.Replace(shortCode, "");

                // org_id is reset to 0 for every rebuilt entry, while gruppe_id is carried over
                // from the reply.
                var dirty = new FMElement
                {
                    org_id = 0,
                    org_name = name,
                    gruppe_name = groupName,
                    gruppe_short = shortCode,
                    ort = ort,
                    gruppe_id = d.gruppe_id
                };

                // Punkte und Leerzeichen am Anfang entfernen
                while (dirty.gruppe_name.StartsWith('.') || dirty.gruppe_name.StartsWith(' '))
                    dirty.gruppe_name = dirty.gruppe_name[1..];

                map[key] = dirty;
            }
        }

        // Edits the existing collection in place so all bindings see the change.
        home.Funkmelder.Clear();
        // Clear and each Add raise CollectionChanged, so the placeholder turns visible and then
        // hidden again as entries arrive.
        foreach (var f in map.Values)
            home.Funkmelder.Add(f);
    }

    public View_FunkmelderOrga()
    {
        InitializeComponent();

        var vm = new FireDB.ViewModels.VM_View_FunkmelderView
        {
            Funkmelder = home.Funkmelder,
        };

        // Runs only on changes, so the initial contents never set the placeholder here.
        vm.Funkmelder.CollectionChanged += (_, __) =>
        {
            // komplette Abfrage gegen alle Gruppen laufen lassen
            var query = vm.Funkmelder.Select(a => a.gruppe_name).ToList() ?? [];

            vm.PlaceholderVisible = query.Count == 0;
        };

        this.BindingContext = vm;

        // State_Height is tableSize times one more than the tableState count, e.g. 3 entries at
        // size 40 give 160.
        tableView.BindingContext = new
        {
            State = tableState,
            Tables = home.Funkmelder,
            State_Height = tableSize /* Height */ * (tableState.Count + 1),
        };

        AddFM.Tapped += async (s, e) =>
        {
            this.home.AddEmpty();
        };

        (this.BindingContext as FireDB.ViewModels.VM_View_FunkmelderView).Funkmelder = home.Funkmelder;
    }

    /// <summary>
    /// Prefixes the message with a robot emoji and shows it as a short toast, awaited by callers.
    /// </summary>
    private async Task ShowKiToastAsync(string message)
    {
        var text = $"🤖 {message}";
        var toast = Toast.Make(text, ToastDuration.Short);
        await toast.Show();
    }

    private async void BtnKaskadiere_Clicked(object? sender, EventArgs e)
    {
    }

    private void LbxWidget_Clicked(object? sender, TappedEventArgs e)
    {
    }
}
