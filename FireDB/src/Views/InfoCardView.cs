/*
 * Builds a fixed vertical stack of an image, a title, a subtitle and a row panel. The text and
 * image properties write straight to their controls. The row panel is rebuilt from Items whenever
 * that collection is replaced or raises a change.
 */
using System.Collections.ObjectModel;

namespace FireDB.Views;

/// <summary>
/// Detail card of a dashboard tile: image, title, subtitle and a key/value list.
/// </summary>
public class InfoCardView : ContentView
{
    private readonly Image _image = new() { Aspect = Aspect.AspectFit, HeightRequest = 160 };
    private readonly Label _title = new() { FontSize = 22, FontAttributes = FontAttributes.Bold };
    private readonly Label _subtitle = new() { FontSize = 16 };
    private readonly VerticalStackLayout _rows = new() { Spacing = 4 };
    private ObservableCollection<InfoRow> _items = new();

    public InfoCardView()
    {
        Content = new VerticalStackLayout { Padding = 16, Spacing = 8, Children = { _image, _title, _subtitle, _rows } };
    }

    public string Title { get => _title.Text; set => _title.Text = value; }
    public string Subtitle { get => _subtitle.Text; set => _subtitle.Text = value; }
    public ImageSource ImageSource { get => _image.Source; set => _image.Source = value; }

    public ObservableCollection<InfoRow> Items
    {
        get => _items;
        set
        {
            // Unhooking the old collection first stops its later changes from redrawing this card.
            _items.CollectionChanged -= ItemsChanged;
            _items = value ?? new();
            _items.CollectionChanged += ItemsChanged;
            // A null value became an empty collection above. The rows are drawn at once, since
            // assigning a collection raises no CollectionChanged.
            ItemsChanged(null, EventArgs.Empty);
        }
    }

    private void ItemsChanged(object? sender, EventArgs e)
    {
        // Every change, even a single add, clears and recreates all the row labels.
        _rows.Children.Clear();
        foreach (var row in _items)
            _rows.Children.Add(new Label { Text = $"{row.Key}: {row.Value}" });
    }
}
