/*
 * Three pool classes, PaPool, MaskPool and FlPool, each keep one observable list of items the
 * server reports as aktiv with zugewiesen_zu "pool". Each list is fetched once and then edited
 * locally as items are taken out and put back. AssignedReader queries the same three endpoints for
 * the items assigned to one fahrzeugId and returns plain lists without keeping any state. Every
 * list holds PickerItem values sorted by Id, labelled with the barcode or a "#id" fallback. The
 * pools read their collections on the calling thread but post each change to the main thread.
 * CardUi builds the small bordered cards, slots and wrapping flex layout that show such items.
 */
using System.Linq;
using System.Collections.ObjectModel;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Maui.ApplicationModel;

namespace FireDB;

internal static class PaPool
{
    /// <summary>
    /// Kept in ascending Id order. Every change made in this class is posted through
    /// MainThread.BeginInvokeOnMainThread, so the collection is only modified on the UI thread.
    /// </summary>
    public static readonly ObservableCollection<PickerItem> Available = new();
    private static readonly object _lock = new();
    /// <summary>
    /// Guarded by _lock. It is set before the request starts and cleared again only when that
    /// request fails.
    /// </summary>
    private static bool _loaded;

    /// <summary>
    /// Without force, only the first call fetches; later calls return at once, unless that fetch failed.
    /// </summary>
    public static async Task LoadAsync(bool force = false)
    {
        lock (_lock)
        {
            if (_loaded && !force) return;
            // Checking and setting the flag inside one lock makes the claim atomic. A second
            // caller that arrives while this fetch is still in flight returns at once, before
            // Available has been filled.
            _loaded = true;
        }

        // Any exception clears _loaded so the next call fetches again; this includes a non-success
        // status, which makes GetFromJsonAsync throw, and malformed JSON. Available keeps its
        // previous contents.
        try
        {
            // A null JSON body becomes an empty list, which then clears Available.
            var list = await HttpCommon.Http
                .GetFromJsonAsync<List<PaDto>>("pa_geraet?aktiv=true&zugewiesen_zu=pool", HttpCommon.Json)
                ?? new List<PaDto>();

            // The query string already asks for aktiv and pool; this filter keeps only the rows
            // that really match, comparing "pool" without regard to case. Example: id 7 with a
            // null or blank barcode gets the label "Gerät #7".
            var items = list
                .Where(p => p.Aktiv && string.Equals(p.ZugewiesenZu, "pool", StringComparison.OrdinalIgnoreCase))
                .Select(p => new PickerItem(
                    p.Id,
                    string.IsNullOrWhiteSpace(p.Barcode) ? $"Gerät #{p.Id}" : p.Barcode!))
                .OrderBy(p => p.Id)
                .ToList();

            // The replacement is posted and not awaited, so LoadAsync can finish before Available
            // shows the new items.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                Available.Clear();
                foreach (var p in items)
                    Available.Add(p);
            });
        }
        catch
        {
            // ignore – UI kann weiterarbeiten
            lock (_lock) _loaded = false;
        }
    }

    public static void RemoveFromPool(int id)
    {
        // The lookup runs on the calling thread, while the removal is posted to the main thread.
        // An id that is not in the pool does nothing.
        var hit = Available.FirstOrDefault(x => x.Id == id);
        if (hit is not null)
            MainThread.BeginInvokeOnMainThread(() => Available.Remove(hit));
    }

    public static void AddBackToPool(PickerItem item)
    {
        // An Id already present in Available makes the call a no-op.
        if (Available.Any(x => x.Id == item.Id)) return;

        MainThread.BeginInvokeOnMainThread(() =>
        {
            // The linear scan stops at the first entry whose Id is not smaller, which keeps the
            // order ascending. Example: with Ids 2, 5, 9, item 6 stops at idx 2 and gives 2, 5, 6,
            // 9, while item 12 reaches Count and is appended.
            int idx = 0;
            while (idx < Available.Count && Available[idx].Id < item.Id)
                idx++;
            Available.Insert(idx, item);
        });
    }

    /// <summary>
    /// Shape of one JSON row from pa_geraet, with names set by the attributes. Because of the
    /// shared options, a quoted number such as "7" still binds to Id.
    /// </summary>
    private sealed class PaDto
    {
        [JsonPropertyName("pageraet_id")] public int Id { get; set; }
        [JsonPropertyName("pageraetbarcode")] public string? Barcode { get; set; }
        [JsonPropertyName("aktiv")] public bool Aktiv { get; set; }
        [JsonPropertyName("zugewiesen_zu")] public string? ZugewiesenZu { get; set; }
    }
}

/// <summary>
/// Same load-once, post-to-main-thread pattern as PaPool, against the pamaske endpoint, with its
/// own flag and lock, so the two pools load independently.
/// </summary>
internal static class MaskPool
{
    public static readonly ObservableCollection<PickerItem> Available = new();
    private static readonly object _lock = new();
    private static bool _loaded;

    /// <summary>
    /// Without force, only the first call fetches; the flag is set before the request and cleared if it fails.
    /// </summary>
    public static async Task LoadAsync(bool force = false)
    {
        lock (_lock)
        {
            // With force true, a new fetch starts even while another is running. Whichever posted
            // replacement runs last decides the contents.
            if (_loaded && !force) return;
            _loaded = true;
        }

        try
        {
            var list = await HttpCommon.Http
                .GetFromJsonAsync<List<MaskDto>>("pamaske?aktiv=true&zugewiesen_zu=pool", HttpCommon.Json)
                ?? new List<MaskDto>();

            // Example: a row with aktiv true, zugewiesen_zu "POOL" and barcode "  " passes the
            // case-insensitive check and is labelled "Maske #12" when its id is 12.
            var items = list
                .Where(p => p.Aktiv && string.Equals(p.ZugewiesenZu, "pool", StringComparison.OrdinalIgnoreCase))
                .Select(p => new PickerItem(
                    p.Id,
                    string.IsNullOrWhiteSpace(p.Barcode) ? $"Maske #{p.Id}" : p.Barcode!))
                .OrderBy(p => p.Id)
                .ToList();

            MainThread.BeginInvokeOnMainThread(() =>
            {
                Available.Clear();
                foreach (var p in items)
                    Available.Add(p);
            });
        }
        catch
        {
            // ignore – UI kann weiterarbeiten
            lock (_lock) _loaded = false;
        }
    }

    public static void RemoveFromPool(int id)
    {
        // When the id is absent, nothing is posted.
        var hit = Available.FirstOrDefault(x => x.Id == id);
        if (hit is not null)
            MainThread.BeginInvokeOnMainThread(() => Available.Remove(hit));
    }

    public static void AddBackToPool(PickerItem item)
    {
        if (Available.Any(x => x.Id == item.Id)) return;

        MainThread.BeginInvokeOnMainThread(() =>
        {
            int idx = 0;
            // Same ordered insert as PaPool. An empty pool gives idx 0.
            while (idx < Available.Count && Available[idx].Id < item.Id)
                idx++;
            Available.Insert(idx, item);
        });
    }

    private sealed class MaskDto
    {
        /// <summary>
        /// JSON keys for masks differ from the device keys, so each pool needs its own DTO.
        /// </summary>
        [JsonPropertyName("pa_maske_id")] public int Id { get; set; }
        [JsonPropertyName("pa_maskebarcode")] public string? Barcode { get; set; }
        [JsonPropertyName("aktiv")] public bool Aktiv { get; set; }
        [JsonPropertyName("zugewiesen_zu")] public string? ZugewiesenZu { get; set; }
    }
}

/// <summary>
/// Same pattern again, for the flasche endpoint, with the fallback label "Flasche #id".
/// </summary>
internal static class FlPool
{
    public static readonly ObservableCollection<PickerItem> Available = new();
    private static readonly object _lock = new();
    private static bool _loaded;

    /// <summary>
    /// Without force, only the first call fetches; the flag is set before the request and cleared if it fails.
    /// </summary>
    public static async Task LoadAsync(bool force = false)
    {
        lock (_lock)
        {
            if (_loaded && !force) return;
            _loaded = true;
        }

        try
        {
            var list = await HttpCommon.Http
                .GetFromJsonAsync<List<FlDto>>("flasche?aktiv=true&zugewiesen_zu=pool", HttpCommon.Json)
                ?? new List<FlDto>();

            // Rows failing the aktiv or pool check are dropped before sorting, so Available never
            // holds them.
            var items = list
                .Where(p => p.Aktiv && string.Equals(p.ZugewiesenZu, "pool", StringComparison.OrdinalIgnoreCase))
                .Select(p => new PickerItem(
                    p.Id,
                    string.IsNullOrWhiteSpace(p.Barcode) ? $"Flasche #{p.Id}" : p.Barcode!))
                .OrderBy(p => p.Id)
                .ToList();

            MainThread.BeginInvokeOnMainThread(() =>
            {
                Available.Clear();
                foreach (var p in items)
                    Available.Add(p);
            });
        }
        catch
        {
            // ignore – UI kann weiterarbeiten
            lock (_lock) _loaded = false;
        }
    }

    public static void RemoveFromPool(int id)
    {
        // Items are matched by Id alone, so any instance with the same Id finds the stored one.
        var hit = Available.FirstOrDefault(x => x.Id == id);
        if (hit is not null)
            MainThread.BeginInvokeOnMainThread(() => Available.Remove(hit));
    }

    public static void AddBackToPool(PickerItem item)
    {
        if (Available.Any(x => x.Id == item.Id)) return;

        MainThread.BeginInvokeOnMainThread(() =>
        {
            int idx = 0;
            // Only Ids are compared. Labels play no part in where an item lands.
            while (idx < Available.Count && Available[idx].Id < item.Id)
                idx++;
            Available.Insert(idx, item);
        });
    }

    private sealed class FlDto
    {
        /// <summary>
        /// The id key must match the server's JSON name exactly apart from letter case, which the
        /// web defaults ignore; otherwise Id stays 0.
        /// </summary>
        [JsonPropertyName("flasche_id")] public int Id { get; set; }
        [JsonPropertyName("flaschebarcode")] public string? Barcode { get; set; }
        [JsonPropertyName("aktiv")] public bool Aktiv { get; set; }
        [JsonPropertyName("zugewiesen_zu")] public string? ZugewiesenZu { get; set; }
    }
}

/// <summary>
/// Unlike the pools, this class keeps no state and does not check aktiv or zugewiesen_zu on the
/// client, so it returns every row the server sends for the query.
/// </summary>
internal static class AssignedReader
{
    public static async Task<List<PickerItem>> GetAssignedPaAsync(string fahrzeugId)
    {
        // A null, empty or whitespace id returns an empty list without sending any request.
        if (string.IsNullOrWhiteSpace(fahrzeugId)) return new();
        // Escaping keeps the id inside the zugewiesen_zu value: "A 1&B" becomes "A%201%26B".
        // Request and JSON exceptions are not caught here and reach the caller.
        var list = await HttpCommon.Http
            .GetFromJsonAsync<List<PaDto>>($"pa_geraet?aktiv=true&zugewiesen_zu={Uri.EscapeDataString(fahrzeugId)}", HttpCommon.Json)
            ?? new List<PaDto>();

        return list
            .Select(p => new PickerItem(
                p.Id,
                string.IsNullOrWhiteSpace(p.Barcode) ? $"Gerät #{p.Id}" : p.Barcode!))
            .OrderBy(p => p.Id)
            .ToList();
    }

    public static async Task<List<PickerItem>> GetAssignedMaskAsync(string fahrzeugId)
    {
        if (string.IsNullOrWhiteSpace(fahrzeugId)) return new();
        // Same query shape as the device lookup, but against pamaske.
        var list = await HttpCommon.Http
            .GetFromJsonAsync<List<MaskDto>>($"pamaske?aktiv=true&zugewiesen_zu={Uri.EscapeDataString(fahrzeugId)}", HttpCommon.Json)
            ?? new List<MaskDto>();

        return list
            .Select(p => new PickerItem(
                p.Id,
                string.IsNullOrWhiteSpace(p.Barcode) ? $"Maske #{p.Id}" : p.Barcode!))
            .OrderBy(p => p.Id)
            .ToList();
    }

    public static async Task<List<PickerItem>> GetAssignedFlascheAsync(string fahrzeugId)
    {
        if (string.IsNullOrWhiteSpace(fahrzeugId)) return new();
        // Same query shape again, against flasche.
        var list = await HttpCommon.Http
            .GetFromJsonAsync<List<FlDto>>($"flasche?aktiv=true&zugewiesen_zu={Uri.EscapeDataString(fahrzeugId)}", HttpCommon.Json)
            ?? new List<FlDto>();

        return list
            .Select(p => new PickerItem(
                p.Id,
                string.IsNullOrWhiteSpace(p.Barcode) ? $"Flasche #{p.Id}" : p.Barcode!))
            .OrderBy(p => p.Id)
            .ToList();
    }

    /// <summary>
    /// Only Id and barcode are read. Other JSON fields, such as aktiv, are ignored because these
    /// DTOs have no properties for them.
    /// </summary>
    private sealed class PaDto
    {
        [JsonPropertyName("pageraet_id")] public int Id { get; set; }
        [JsonPropertyName("pageraetbarcode")] public string? Barcode { get; set; }
    }

    private sealed class MaskDto
    {
        [JsonPropertyName("pa_maske_id")] public int Id { get; set; }
        [JsonPropertyName("pa_maskebarcode")] public string? Barcode { get; set; }
    }

    private sealed class FlDto
    {
        [JsonPropertyName("flasche_id")] public int Id { get; set; }
        [JsonPropertyName("flaschebarcode")] public string? Barcode { get; set; }
    }
}

/// <summary>
/// Builds MAUI views in code. Nothing is cached, so each call returns new view instances.
/// </summary>
internal static class CardUi
{
    /// <summary>
    /// File names passed to BuildMiniCard as iconFile and loaded with ImageSource.FromFile.
    /// </summary>
    public const string IconPaGeraet = "card_pa_geraet.png";
    public const string IconMaske = "card_pa_maske.png";
    public const string IconFlasche = "card_pa_flasche.png";

    /// <summary>
    /// Lays out an 18 by 18 icon and a 13-point label side by side inside a rounded white border.
    /// Text that is too long is cut at the end.
    /// </summary>
    public static View BuildMiniCard(string iconFile, string text, bool isInPlaceholder)
    {
        var icon = new Image
        {
            Source = ImageSource.FromFile(iconFile),
            HeightRequest = 18,
            WidthRequest = 18,
            VerticalOptions = LayoutOptions.Center
        };

        var label = new Label
        {
            Text = text,
            FontSize = 13,
            VerticalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.TailTruncation
        };

        var row = new HorizontalStackLayout
        {
            Spacing = 8,
            Children = { icon, label }
        };

        return new Border
        {
            Padding = new Thickness(10, 6),
            BackgroundColor = Colors.White,
            Stroke = Colors.LightGray,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            Content = row
        };
    }

    /// <summary>
    /// Empty slots get a grey fill and a lighter stroke, and filled slots are white. HeightRequest
    /// fixes the height at 38, while MinimumWidthRequest only sets a floor of 120, so slots can
    /// grow wider but not taller.
    /// </summary>
    public static Border BuildSlotFrame(View content, bool isEmpty)
    {
        return new Border
        {
            Padding = new Thickness(4),
            BackgroundColor = isEmpty ? Color.FromArgb("#F3F3F3") : Colors.White,
            Stroke = isEmpty ? Color.FromArgb("#D8D8D8") : Color.FromArgb("#D0D0D0"),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
            MinimumWidthRequest = 120,
            HeightRequest = 38,
            Content = content
        };
    }

    /// <summary>
    /// Dimmed to 0.65 opacity and centred both ways. The default text is "frei".
    /// </summary>
    public static View BuildEmptySlotContent(string text = "frei")
    {
        return new Label
        {
            Text = text,
            FontSize = 11,
            Opacity = 0.65,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center
        };
    }

    /// <summary>
    /// Children run top to bottom and wrap into a new column when height runs out. Every alignment
    /// is End, so items and columns pack toward the bottom and the trailing side.
    /// </summary>
    public static FlexLayout BuildPoolFlexLayout()
    {
        return new FlexLayout
        {
            Direction = Microsoft.Maui.Layouts.FlexDirection.Column,
            Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap,
            AlignItems = Microsoft.Maui.Layouts.FlexAlignItems.End,
            AlignContent = Microsoft.Maui.Layouts.FlexAlignContent.End,
            JustifyContent = Microsoft.Maui.Layouts.FlexJustify.End
        };
    }
}
