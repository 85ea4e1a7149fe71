/*
 * Holds the dashboard's sections, each a title with its own tile collection, and the selected
 * index that picks whose tiles CurrentThumbnails exposes. Each tile pairs an icon with a factory
 * that builds its content view on demand. The constructor seeds an empty vehicle section and a
 * fixed second section. ShowFahrzeuge later refills the first section in place, so views bound to
 * that collection see the changes.
 */
using FireDB.Views;
using Microsoft.Maui.Controls;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FireDB;

public class DashboardVm : INotifyPropertyChanged
{
    /// <summary>
    /// Shared collection that nothing ever fills, returned when the index points outside Sections,
    /// so bindings get an empty list rather than null or an exception.
    /// </summary>
    private static readonly ObservableCollection<ThumbVm> _empty = new();

    private int _selectedIndex;
    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            if (_selectedIndex == value) return;
            _selectedIndex = value;
            OnPropertyChanged();
            // CurrentThumbnails is derived from the index, so it is announced too; without this a
            // bound list would keep showing the old section's tiles.
            OnPropertyChanged(nameof(CurrentThumbnails));
        }
    }

    public ObservableCollection<SectionVm> Sections { get; } = new();

    public ObservableCollection<ThumbVm> CurrentThumbnails
    {
        get
        {
            // Example: with two sections, index 2 or -1 yields the empty list, while index 1
            // yields the second section's own collection.
            if (_selectedIndex < 0 || _selectedIndex >= Sections.Count)
                return _empty;
            return Sections[_selectedIndex].Thumbnails;
        }
    }

    public DashboardVm()
    {
        // Each tile holds a factory instead of a finished view, so an info card is built only when
        // it is requested, and is built again on every call. The vehicles' tiles are the stored
        // vehicles (ShowFahrzeuge); until they are loaded the section is empty.
        Sections.Add(new SectionVm("Fahrzeuge", Array.Empty<ThumbVm>()));

        Sections.Add(new SectionVm(
            "Einsätze",
            new[]
            {
                new ThumbVm("inc1.png", () => ViewFactories.ImageCentered("inc1.png")),
                new ThumbVm("inc2.png", () => ViewFactories.TextCentered("Einsatzliste")),
                new ThumbVm("inc3.png", () => ViewFactories.TextCentered("Auswertung"))
            }));

        // The field already starts at 0, so this returns at the equality check and raises no
        // event; index 0 already maps to the vehicle section.
        SelectedIndex = 0;
    }

    /// <summary>One tile per vehicle: its type and name, call sign, plate, inspection date and whether it is in service.</summary>
    public void ShowFahrzeuge(System.Collections.Generic.IEnumerable<FireDB.Models.FahrzeugReadDto> fahrzeuge)
    {
        // The first section's collection is reused rather than replaced; because CurrentThumbnails
        // returns this same instance for index 0, bound views update through its change
        // notifications.
        var thumbs = Sections[0].Thumbnails;
        thumbs.Clear();
        foreach (var f in fahrzeuge)
            thumbs.Add(new ThumbVm("btn_fahrzeug_anlegen.png", () => new InfoCardView
            {
                Title = f.fahrzeug_typ,
                Subtitle = f.fahrzeug_klarname,
                Items = new ObservableCollection<InfoRow>
                {
                    new("Kennung", f.fahrzeug_kennung),
                    new("Kennzeichen", f.fahrzeug_kennzeichen),
                    new("HU", f.fahrzeug_hu_ablauf?.ToString("dd.MM.yyyy") ?? "-"),
                    new("Status", f.fahrzeug_aktiv ? "einsatzbereit" : "außer Dienst")
                }
            }));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills n with the calling member's name, so the setter's bare call reports
    /// SelectedIndex.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}

public class SectionVm
{
    public string Title { get; }
    public ObservableCollection<ThumbVm> Thumbnails { get; }

    public SectionVm(string title, System.Collections.Generic.IEnumerable<ThumbVm> thumbs)
    {
        Title = title;
        // The given tiles are copied into a new collection, so later changes go to Thumbnails and
        // not to the source sequence.
        Thumbnails = new ObservableCollection<ThumbVm>(thumbs);
    }
}

public class ThumbVm
{
    public string Icon { get; }
    public Func<View> ContentFactory { get; }

    public ThumbVm(string icon, Func<View> factory)
    {
        Icon = icon;
        ContentFactory = factory;
    }
}

public static class ViewFactories
{
    public static View ImageCentered(string source) =>
        new Grid
        {
            Padding = 16,
            Children =
            {
                new Image
                {
                    Source = source,
                    Aspect = Aspect.AspectFit,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center
                }
            }
        };

    public static View TextCentered(string text) =>
        new Grid
        {
            Padding = 16,
            Children =
            {
                new Label
                {
                    Text = text,
                    FontSize = 28,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center
                }
            }
        };
}

static class GridUtil
{
    /// <summary>
    /// Column and row are attached properties stored on v, so setting them after Add still places v
    /// in that cell.
    /// </summary>
    public static void AddAt(this Grid g, View v, int col, int row)
    {
        g.Children.Add(v);
        Grid.SetColumn(v, col);
        Grid.SetRow(v, row);
    }
}
