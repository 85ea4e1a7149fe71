/*
 * Lets the user pick one Geraet and one Maske from two pickers and reports the chosen pair through
 * Picked. Each DTO is wrapped in a pick item carrying a label built from its id, optional barcode
 * and aktiv state. OK checks that both pickers have a selection, raises Picked and then closes.
 * Cancel closes without raising it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Views;
using FireDB.Models.AtemschutzModels;
using FireDB;

namespace FireDB.Views.Popups;

public partial class PAGeraetMaskePopup
{
    public ObservableCollection<GeraetPickItem> Geraete { get; } = new();
    public ObservableCollection<MaskePickItem> Masken { get; } = new();

    public event EventHandler<Tuple<PAGeraeteReadDto, PAMaskenReadDto>>? Picked;

    public PAGeraetMaskePopup(IEnumerable<PAGeraeteReadDto> geraete, IEnumerable<PAMaskenReadDto> masken)
    {
        InitializeComponent();

        // Inactive entries are still added and stay selectable; only their label marks them.
        foreach (var g in geraete)
            Geraete.Add(new GeraetPickItem(g, FormatGeraet(g), g.aktiv));

        foreach (var m in masken)
            Masken.Add(new MaskePickItem(m, FormatMaske(m), m.aktiv));

        PickerGeraet.ItemsSource = Geraete;
        PickerMaske.ItemsSource = Masken;

        BtnOk.Clicked += async (_, __) =>
        {
            // With either picker empty, an alert is shown and the popup stays open.
            if (PickerGeraet.SelectedItem is not GeraetPickItem gi || PickerMaske.SelectedItem is not MaskePickItem mi)
            {
                await ShowAlertAsync("Hinweis", "Bitte Gerät und Maske wählen.");
                return;
            }

            // Picked is raised before CloseAsync, so handlers get the pair while the popup is
            // still open.
            Picked?.Invoke(this, Tuple.Create(gi.Value, mi.Value));
            await CloseAsync();
        };
        BtnCancel.Clicked += async (_, __) => await CloseAsync();
    }

    private static string FormatGeraet(PAGeraeteReadDto g)
    {
        // For example, id "G1", barcode "123" and aktiv false give "G1 • 123 — NICHT
        // einsatzbereit"; a blank id becomes "?" and a blank barcode adds nothing.
        var id = string.IsNullOrWhiteSpace(g.pageraet_id) ? "?" : g.pageraet_id;
        var code = string.IsNullOrWhiteSpace(g.pageraetbarcode) ? "" : $" • {g.pageraetbarcode}";
        var state = g.aktiv ? "" : " — NICHT einsatzbereit";
        return $"{id}{code}{state}";
    }

    private static string FormatMaske(PAMaskenReadDto m)
    {
        var id = string.IsNullOrWhiteSpace(m.pa_maske_id) ? "?" : m.pa_maske_id;
        var code = string.IsNullOrWhiteSpace(m.pa_maskebarcode) ? "" : $" • {m.pa_maskebarcode}";
        var state = m.aktiv ? "" : " — NICHT einsatzbereit";
        return $"{id}{code}{state}";
    }

    private Page? GetHostingPage() => UiHost.GetHostPage(this);

    private async Task ShowAlertAsync(string title, string message, string accept = "OK")
    {
        var page = GetHostingPage();
        // With no hosting page the alert is skipped silently; otherwise DisplayAlert is sent
        // through the page's dispatcher when called off its thread.
        if (page is null) return;

        if (page.Dispatcher.IsDispatchRequired)
            await page.Dispatcher.DispatchAsync(() => page.DisplayAlert(title, message, accept));
        else
            await page.DisplayAlert(title, message, accept);
    }

    public class PickItem<T>
    {
        public T Value { get; }
        public string DisplayText { get; }
        public bool Aktiv { get; }

        public PickItem(T value, string displayText, bool aktiv)
        {
            Value = value;
            DisplayText = displayText;
            Aktiv = aktiv;
        }

        /// <summary>
        /// Returning the label here lets a picker that shows items through ToString display the
        /// formatted text.
        /// </summary>
        public override string ToString() => DisplayText;
    }

    public sealed class GeraetPickItem : PickItem<PAGeraeteReadDto>
    {
        public GeraetPickItem(PAGeraeteReadDto value, string displayText, bool aktiv) : base(value, displayText, aktiv)
        {
        }
    }

    public sealed class MaskePickItem : PickItem<PAMaskenReadDto>
    {
        public MaskePickItem(PAMaskenReadDto value, string displayText, bool aktiv) : base(value, displayText, aktiv)
        {
        }
    }
}
