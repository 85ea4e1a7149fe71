/*
 * Lets the user edit a list of names in a popup and returns them as a JSON string array on save,
 * or null on cancel. FromJson parses the incoming JSON and passes it to the constructor, which
 * trims entries and skips blank ones. Items is the bound list. SummaryText is re-announced
 * whenever Items changes. Save trims the names, drops blanks and removes case-insensitive
 * duplicates before serializing.
 */
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using FireDB.ViewModels;
using System.Collections.ObjectModel;
using System.Text.Json;

namespace FireDB.Views.Popups;

public partial class GeraetefaecherPopup : Popup<string>
{
    // Backing model
    public ObservableCollection<GeraetefachItemVm> Items { get; } = new();

    // Summary für die Anzeige im Popup
    public string SummaryText => Items.Count == 0
        ? "Keine Gerätefächer vorhanden"
        : $"{Items.Count} Gerätefach{(Items.Count == 1 ? "" : "e")}";

    public GeraetefaecherPopup(IEnumerable<string>? existingNames)
    {
        InitializeComponent();
        // The popup is its own binding context, so the XAML binds to Items and SummaryText
        // directly.
        BindingContext = this;

        // Bestehende Namen laden
        if (existingNames is not null)
        {
            foreach (var n in existingNames)
            {
                // A null entry becomes an empty string and is skipped by the check below.
                var name = (n ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(name))
                    Items.Add(new GeraetefachItemVm { Name = name });
            }
        }
        // The CollectionChanged handler is attached only after loading, so the summary for the
        // loaded items is raised once here.
        OnPropertyChanged(nameof(SummaryText));

        Items.CollectionChanged += (_, __) =>
        {
            OnPropertyChanged(nameof(SummaryText));
        };
    }

    /// <summary>
    /// Factory: baut Popup aus JSON (["G1","G2"])
    /// </summary>
    public static GeraetefaecherPopup FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new GeraetefaecherPopup(null);

        try
        {
            // A JSON literal null yields null, which the constructor treats as empty. Malformed
            // JSON or non-string elements throw and fall to the catch.
            var arr = JsonSerializer.Deserialize<List<string>>(json);
            return new GeraetefaecherPopup(arr);
        }
        catch
        {
            return new GeraetefaecherPopup(null);
        }
    }

    private void BtnAdd_Clicked(object sender, EventArgs e)
    {
        // A new row starts blank and is dropped on save if left blank.
        Items.Add(new GeraetefachItemVm { Name = "" });
        OnPropertyChanged(nameof(SummaryText));
    }

    private void BtnDelete_Clicked(object sender, EventArgs e)
    {
        // The button's BindingContext is the row item from the item template.
        if (sender is Button b && b.BindingContext is GeraetefachItemVm vm)
        {
            Items.Remove(vm);
            OnPropertyChanged(nameof(SummaryText));
        }
    }

    private void BtnCancel_Clicked(object sender, EventArgs e)
    {
        // Cancel → ohne Ergebnis schließen
        Dispatcher.Dispatch(() => CloseAsync(null));
    }

    private void BtnSave_Clicked(object sender, EventArgs e)
    {
        // leere entfernen, Duplikate verhindern
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();

        foreach (var it in Items)
        {
            var name = (it.Name ?? "").Trim();
            if (string.IsNullOrWhiteSpace(name)) continue;
            // HashSet.Add returns false for a repeat, so the first spelling wins: "A", " a ", "B"
            // gives ["A","B"].
            if (set.Add(name)) result.Add(name);
        }

        // An empty list closes with "[]", so callers can tell "cleared" from Cancel's null.
        var json = JsonSerializer.Serialize(result);
        Dispatcher.Dispatch(() => CloseAsync(json));
    }
}
