// Part of the host stand-in: what a user sees on the page on top, as text (one line per visible
// control with its x:Name or text and its value; pickers with their items; lists with each item
// rendered through its ItemTemplate), and what a user does to those controls (click, type, pick,
// check, select). Runs on the UI thread.
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Maui.Controls.Internals;

namespace FireDB.Host;

internal sealed class HostException(string message) : Exception(message);

internal sealed class Screen
{
    private sealed record Node(Element Element, string? Name, string? Text, string Kind);
    private sealed record ItemRef(Element List, int Index, object? Item);

    // Views rendered for list items, kept per list so an item keeps its view between commands.
    private static readonly ConditionalWeakTable<Element, Dictionary<object, Element>> s_itemViews = new();
    private static readonly ConditionalWeakTable<object, Element> s_watchedSources = new();
    private static readonly MethodInfo? s_sendTapped =
        typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic);

    private readonly List<Node> _nodes = new();
    private readonly Dictionary<Element, ItemRef> _itemRoots = new();
    private readonly Dictionary<Element, List<(object? Item, Element? View)>> _lists = new();
    private readonly StringBuilder _text = new();

    private Screen() { }

    public string Text => _text.ToString();

    public static Screen Of(Page page, string header)
    {
        var s = new Screen();
        s._text.AppendLine(header);
        foreach (var item in page.ToolbarItems)
            s.Add(item, 0, "ToolbarItem", item.Text, null, item.IsEnabled ? "" : " (disabled)");
        s.Visit(page, 0);
        return s;
    }

    // ---- rendering ----

    private void Visit(Element e, int indent)
    {
        if (e is VisualElement { IsVisible: false }) return;
        string off = e is VisualElement { IsEnabled: false } ? " (disabled)" : "";
        switch (e)
        {
            case Label l:
                string text = l.FormattedText?.ToString() ?? l.Text ?? "";
                if (text.Length > 0 || Name(l) != null) Add(l, indent, "Label", text);
                return;
            case Button b:
                Add(b, indent, "Button", b.Text, null, off);
                return;
            case ImageButton ib:
                Add(ib, indent, "ImageButton", (ib.Source as FileImageSource)?.File, null, off); // found by its image file
                return;
            case RadioButton rb:
                Add(rb, indent, "RadioButton", rb.Content?.ToString(), (rb.IsChecked ? "(o) " : "( ) ") + rb.Content, off);
                return;
            case Entry en:
                Add(en, indent, "Entry", en.Placeholder, Quote(en.IsPassword ? new string('*', en.Text?.Length ?? 0) : en.Text, en.Placeholder), off);
                return;
            case InputView iv:   // Editor, SearchBar
                Add(iv, indent, iv is SearchBar ? "SearchBar" : "Editor", iv.Placeholder, Quote(iv.Text, iv.Placeholder), off);
                return;
            case Picker p:
                string items = string.Join(" | ", p.Items);
                Add(p, indent, "Picker", null, $"{(p.SelectedIndex >= 0 && p.SelectedIndex < p.Items.Count ? p.Items[p.SelectedIndex] : "(none)")}  items: {items}", off);
                return;
            case DatePicker dp:
                Add(dp, indent, "DatePicker", null, dp.Date?.ToString(string.IsNullOrEmpty(dp.Format) ? "d" : dp.Format) ?? "(none)", off);
                return;
            case TimePicker tp:
                Add(tp, indent, "TimePicker", null, tp.Time?.ToString(@"hh\:mm") ?? "(none)", off);
                return;
            case CheckBox cb:
                Add(cb, indent, "CheckBox", null, cb.IsChecked ? "[x]" : "[ ]", off);
                return;
            case Switch sw:
                Add(sw, indent, "Switch", null, sw.IsToggled ? "on" : "off", off);
                return;
            case Slider sl:
                Add(sl, indent, "Slider", null, sl.Value.ToString(CultureInfo.InvariantCulture), off);
                return;
            case Stepper st:
                Add(st, indent, "Stepper", null, st.Value.ToString(CultureInfo.InvariantCulture), off);
                return;
            case ProgressBar pb:
                Add(pb, indent, "ProgressBar", null, pb.Progress.ToString("P0", CultureInfo.InvariantCulture));
                return;
            case ActivityIndicator ai:
                if (ai.IsRunning) Add(ai, indent, "ActivityIndicator", null, "busy");
                return;
            case Image img:
                if (Name(img) != null) Add(img, indent, "Image", null, (img.Source as FileImageSource)?.File);
                return;
            case WebView wv:
                // An HTML page shows as its text, as a browser renders it (markup, styles and scripts left out).
                Add(wv, indent, "WebView", null, (wv.Source as UrlWebViewSource)?.Url ?? (wv.Source is HtmlWebViewSource { Html: { } html }
                    ? System.Net.WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, @"<(style|script|head)\b.*?</\1>|<[^>]+>", " ", RegexOptions.Singleline), @"\s+", " ")).Trim() : null));
                return;
            case ItemsView or ListView:
                VisitList(e, indent);
                return;
            case Layout layout when BindableLayout.GetItemsSource(layout) != null:
                VisitBindableLayout(layout, indent);
                return;
        }
        if (e is View v && Taps(v).Any() && Name(v) != null) Add(v, indent, "Tap", null, null, off);
        foreach (var child in ((IVisualTreeElement)e).GetVisualChildren().OfType<Element>())
            Visit(child, indent);
        if (e is SwipeView swipe)
            foreach (var item in new[] { swipe.LeftItems, swipe.RightItems, swipe.TopItems, swipe.BottomItems }.SelectMany(i => i).OfType<SwipeItem>())
                Add(item, indent, "SwipeItem", item.Text);
    }

    private void VisitList(Element list, int indent)
    {
        var (rows, empty, header, footer) = ListItems(list);
        var entries = _lists[list];
        int selected = SelectedIndex(list, entries);
        Add(list, indent, "List", null, $"{entries.Count} items");
        VisitExtra(header, indent + 2);
        for (int row = 0, i = -1; row < rows.Count; row++)
        {
            var (item, view, isGroup) = rows[row];
            if (isGroup) { VisitExtra((object?)view ?? item, indent + 2); continue; }
            i++;
            _text.Append(' ', indent + 2).AppendLine(i == selected ? $"[{i}] (selected)" : $"[{i}]");
            if (view == null) { _text.Append(' ', indent + 4).AppendLine(item?.ToString()); continue; }
            _itemRoots[view] = new ItemRef(list, i, item);
            if (view is TextCell tc) Add(tc, indent + 4, "Label", tc.Text, tc.Text + (string.IsNullOrEmpty(tc.Detail) ? "" : " / " + tc.Detail));
            else Visit(view, indent + 4);
        }
        if (entries.Count == 0) VisitExtra(empty, indent + 2);
        VisitExtra(footer, indent + 2);
    }

    private void VisitBindableLayout(Layout layout, int indent)
    {
        var children = layout.Children.OfType<Element>().ToList();
        Add(layout, indent, "List", null, $"{children.Count} items");
        _lists[layout] = children.Select(c => ((object?)c.BindingContext, (Element?)c)).ToList();
        for (int i = 0; i < children.Count; i++)
        {
            _text.Append(' ', indent + 2).AppendLine($"[{i}]");
            _itemRoots[children[i]] = new ItemRef(layout, i, children[i].BindingContext);
            Visit(children[i], indent + 4);
        }
    }

    private void VisitExtra(object? extra, int indent)
    {
        if (extra is Element view) Visit(view, indent);
        else if (extra != null) _text.Append(' ', indent).AppendLine(extra.ToString());
    }

    private (List<(object? Item, Element? View, bool IsGroup)> Rows, object? Empty, object? Header, object? Footer) ListItems(Element list)
    {
        DataTemplate? template, groupTemplate = null;
        IEnumerable? source;
        bool grouped;
        object? empty = null, header = null, footer = null;
        if (list is ListView lv)
        {
            (source, template, grouped, header, footer) = (lv.ItemsSource, lv.ItemTemplate, lv.IsGroupingEnabled, lv.Header, lv.Footer);
            if (grouped) groupTemplate = lv.GroupHeaderTemplate;
        }
        else
        {
            var iv = (ItemsView)list;
            (source, template, empty) = (iv.ItemsSource, iv.ItemTemplate, iv.EmptyView);
            grouped = iv is GroupableItemsView { IsGrouped: true };
            if (grouped) groupTemplate = ((GroupableItemsView)iv).GroupHeaderTemplate;
            if (iv is StructuredItemsView sv) (header, footer) = (sv.Header, sv.Footer);
        }
        // A reset (cleared) item source gets new item views, bound afresh, as the platform's list makes them.
        if (source is System.Collections.Specialized.INotifyCollectionChanged changes && !s_watchedSources.TryGetValue(changes, out _))
        {
            s_watchedSources.Add(changes, list);
            changes.CollectionChanged += (_, e) =>
            {
                if (e.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Reset || !s_itemViews.TryGetValue(list, out var views)) return;
                foreach (var view in views.Values) view.Parent = null;
                s_itemViews.Remove(list);
            };
        }
        var old = s_itemViews.TryGetValue(list, out var cached) ? cached : new Dictionary<object, Element>();
        var kept = new Dictionary<object, Element>();
        var rows = new List<(object?, Element?, bool)>();
        foreach (var item in source ?? Array.Empty<object>())
        {
            if (grouped)
            {
                rows.Add((item, ItemView(list, groupTemplate, item, old, kept), true));
                foreach (var inner in (item as IEnumerable) ?? Array.Empty<object>())
                    rows.Add((inner, ItemView(list, template, inner, old, kept), false));
            }
            else rows.Add((item, ItemView(list, template, item, old, kept), false));
        }
        foreach (var (key, view) in old)
            if (!kept.ContainsKey(key)) view.Parent = null;
        s_itemViews.AddOrUpdate(list, kept);
        _lists[list] = rows.Where(r => !r.Item3).Select(r => (r.Item1, r.Item2)).ToList();
        return (rows, empty, header, footer);
    }

    private static Element? ItemView(Element list, DataTemplate? template, object? item, Dictionary<object, Element> old, Dictionary<object, Element> kept)
    {
        if (template == null || item == null) return null;
        if (kept.TryGetValue(item, out var view) || old.TryGetValue(item, out view))
        {
            kept[item] = view;
            return view;
        }
        var chosen = template is DataTemplateSelector selector ? selector.SelectTemplate(item, list) : template;
        view = chosen?.CreateContent() switch
        {
            ViewCell cell => cell.View,
            Element e => e,
            _ => null,
        };
        if (view == null) return null;
        view.Parent = list;
        view.BindingContext = item;
        kept[item] = view;
        return view;
    }

    private static int SelectedIndex(Element list, List<(object? Item, Element? View)> entries)
    {
        object? selected = list switch
        {
            ListView lv => lv.SelectedItem,
            SelectableItemsView sv => sv.SelectedItem,
            CarouselView cv => cv.CurrentItem,
            _ => null,
        };
        return selected == null ? -1 : entries.FindIndex(e => Equals(e.Item, selected));
    }

    private void Add(Element e, int indent, string kind, string? text, string? value = null, string flags = "")
    {
        string? name = Name(e);
        _nodes.Add(new Node(e, name, text, kind));
        _text.Append(' ', indent).Append(kind);
        if (name != null) _text.Append(' ').Append(name);
        string shown = value ?? text ?? "";
        if (shown.Length > 0) _text.Append(": ").Append(shown.ReplaceLineEndings(" / "));
        _text.AppendLine(flags);
    }

    private static string Quote(string? text, string? placeholder) =>
        $"\"{text}\"" + (string.IsNullOrEmpty(placeholder) ? "" : $" ({placeholder})");

    /// <summary>The element's x:Name (XAML registers it in the name scope of the XAML root it belongs to).</summary>
    public static string? Name(Element e)
    {
        if (!string.IsNullOrEmpty(e.StyleId)) return e.StyleId;
        for (Element? owner = e; owner != null; owner = owner.Parent)
            if (NameScope.GetNameScope(owner) is NameScope scope
                && s_names?.GetValue(scope) is Dictionary<object, string> names && names.TryGetValue(e, out var name))
                return name;
        return string.IsNullOrEmpty(e.AutomationId) ? null : e.AutomationId;
    }

    private static readonly FieldInfo? s_names = typeof(NameScope).GetField("_values", BindingFlags.Instance | BindingFlags.NonPublic);

    private static IEnumerable<TapGestureRecognizer> Taps(View v) => v.GestureRecognizers.OfType<TapGestureRecognizer>();

    // ---- actions ----

    /// <summary>
    /// The control by its x:Name, else by its text (an entry's placeholder, a picker's title), else the one unnamed
    /// control of that kind ("CheckBox"); among those <paramref name="accept"/> takes, when given.
    /// </summary>
    public Element Find(string key, Func<Element, bool>? accept = null) =>
        TryFind(key, accept) ?? throw new HostException($"no control '{key.Trim()}' on this page");

    private Element? TryFind(string key, Func<Element, bool>? accept = null)
    {
        key = key.Trim();
        var nodes = _nodes.Where(n => accept == null || accept(n.Element)).ToList();
        var node = nodes.FirstOrDefault(n => string.Equals(n.Name, key, StringComparison.OrdinalIgnoreCase))
            ?? nodes.LastOrDefault(n => string.Equals(n.Text?.Trim(), key, StringComparison.OrdinalIgnoreCase))   // of several, the one drawn on top
            ?? nodes.FirstOrDefault(n => n.Element is Picker p && string.Equals(p.Title, key, StringComparison.OrdinalIgnoreCase));
        if (node != null) return node.Element;
        // A control without name or placeholder, by the label just before it (its caption).
        int caption = _nodes.FindIndex(n => n.Element is Label && string.Equals(n.Text?.Trim(), key, StringComparison.OrdinalIgnoreCase));
        if (caption >= 0 && caption + 1 < _nodes.Count && _nodes[caption + 1] is { Name: null } next && nodes.Contains(next)) return next.Element;
        // "Montieren#2": the second control of that text, where several share it; "Picker#2": the second unnamed one of that kind without text.
        if (key.LastIndexOf('#') is > 0 and var hash && int.TryParse(key[(hash + 1)..], out var nth) && nth > 0)
            return nodes.Where(n => string.Equals(n.Text?.Trim() ?? (n.Name == null ? n.Kind : null), key[..hash].Trim(), StringComparison.OrdinalIgnoreCase)).ElementAtOrDefault(nth - 1)?.Element;
        var ofKind = nodes.Where(n => n.Name == null && string.Equals(n.Kind, key, StringComparison.OrdinalIgnoreCase)).ToList();
        if (ofKind.Count > 1) throw new HostException($"{ofKind.Count} unnamed controls '{key}' on this page: name one by its text");
        return ofKind.FirstOrDefault()?.Element;
    }

    public void Click(string key)
    {
        var target = Find(key);
        if (target is MenuItem menu)
        {
            if (!menu.IsEnabled) throw new HostException($"'{key}' is disabled");
            if (menu is Microsoft.Maui.ISwipeItem swipe) swipe.OnInvoked(); else ((IMenuItemController)menu).Activate();
            return;
        }
        for (Element? e = target; e != null && e is not Page; e = e.Parent)
        {
            if (e is VisualElement { IsEnabled: false }) throw new HostException($"'{key}' is disabled");
            switch (e)
            {
                case Button b: b.SendPressed(); b.SendReleased(); b.SendClicked(); return;
                case ImageButton ib: ib.SendPressed(); ib.SendReleased(); ib.SendClicked(); return;
                case RadioButton or CheckBox or Switch: Check(e, key); return;
                case Entry en: en.SendCompleted(); return;   // Enter pressed in the field
                case SearchBar sb: ((ISearchBarController)sb).OnSearchButtonPressed(); return;
                case View v when Taps(v).Any():
                    var taps = Taps(v).ToList();
                    // When a view carries no recognizer that needs a single tap, one click here
                    // fires every recognizer it has, including those that need two or more taps;
                    // in MAUI such a recognizer fires only after that many taps.
                    foreach (var tap in taps.Any(t => t.NumberOfTapsRequired == 1) ? taps.Where(t => t.NumberOfTapsRequired == 1) : taps)
                        s_sendTapped?.Invoke(tap, new object?[] { v, null });
                    return;
            }
            if (_itemRoots.TryGetValue(e, out var item)) { SelectItem(item, key); return; }
        }
        throw new HostException($"'{key}' can't be clicked");
    }

    /// <summary>Types into the control named by the longest leading words of <paramref name="line"/> (a placeholder may have spaces) the rest.</summary>
    public void Type(string line)
    {
        var words = line.Split(' ');
        for (int n = words.Length; n > 0; n--)
        {
            string key = string.Join(' ', words[..n]);
            // Of several fields with one placeholder (a list's rows), the first empty one takes the text, as a user types into the blank row.
            if ((TryFind(key, e => e is InputView { Text: null or "" }) ?? TryFind(key, TakesText)) is { } target) { Type(target, key, string.Join(' ', words[n..])); return; }
        }
        throw new HostException($"no control '{words[0]}' on this page");
    }

    private static bool TakesText(Element e) => e is InputView or DatePicker or TimePicker or Slider or Stepper or Picker;

    private static void Type(Element target, string key, string text)
    {
        if (target is VisualElement { IsEnabled: false }) throw new HostException($"'{key}' is disabled");
        switch (target)
        {
            case InputView { IsReadOnly: true }: throw new HostException($"'{key}' is read-only");
            // The whole text is set in one assignment, so TextChanged is raised once with the
            // final text; a user typing into a MAUI field raises it once per keystroke.
            case InputView iv: iv.Text = text; return;
            case DatePicker dp: dp.Date = ParseDate(text); return;
            case TimePicker tp: tp.Time = TimeSpan.Parse(text, CultureInfo.InvariantCulture); return;
            case Slider sl: sl.Value = double.Parse(text, CultureInfo.InvariantCulture); return;
            case Stepper st: st.Value = double.Parse(text, CultureInfo.InvariantCulture); return;
            case Picker: Pick(target, key, text); return;
        }
        throw new HostException($"'{key}' takes no text");
    }

    // A date is typed as the workstation's culture writes it (the UI thread's, de-DE).
    private static DateTime ParseDate(string text) => DateTime.Parse(text, CultureInfo.CurrentCulture);

    public void Pick(string key, string item) => Pick(Find(key, e => e is Picker), key, item);

    private static void Pick(Element target, string key, string item)
    {
        if (target is not Picker picker) throw new HostException($"'{key}' is no picker");
        if (!picker.IsEnabled) throw new HostException($"'{key}' is disabled");
        int index = picker.Items.ToList().FindIndex(i => string.Equals(i?.Trim(), item.Trim(), StringComparison.OrdinalIgnoreCase));
        if (index < 0) throw new HostException($"'{key}' has no item '{item}'; items: {string.Join(" | ", picker.Items)}");
        picker.SelectedIndex = index;
    }

    public void Check(string key) => Check(Find(key), key);

    private static void Check(Element target, string key)
    {
        if (target is VisualElement { IsEnabled: false }) throw new HostException($"'{key}' is disabled");
        switch (target)
        {
            case CheckBox cb: cb.IsChecked = !cb.IsChecked; return;
            case Switch sw: sw.IsToggled = !sw.IsToggled; return;
            case RadioButton rb: rb.IsChecked = true; return;
        }
        throw new HostException($"'{key}' can't be checked");
    }

    public void Select(string key, string index)
    {
        var list = Find(key);
        if (!_lists.TryGetValue(list, out var entries)) throw new HostException($"'{key}' is no list");
        if (!int.TryParse(index, out int i) || i < 0 || i >= entries.Count)
            throw new HostException($"'{key}' has no item {index} ({entries.Count} items)");
        if (list is VisualElement { IsEnabled: false }) throw new HostException($"'{key}' is disabled");
        SelectItem(new ItemRef(list, i, entries[i].Item), key);
    }

    private void SelectItem(ItemRef r, string key)
    {
        var view = _lists[r.List][r.Index].View;
        switch (r.List)
        {
            case ListView lv:
                lv.NotifyRowTapped(r.Index, view as Cell);
                return;
            case SelectableItemsView { SelectionMode: SelectionMode.Single } sv:
                sv.SelectedItem = r.Item;
                return;
            case SelectableItemsView { SelectionMode: SelectionMode.Multiple } sv:
                if (!sv.SelectedItems.Remove(r.Item!)) sv.SelectedItems.Add(r.Item!);
                return;
            case CarouselView cv:
                cv.Position = r.Index;
                return;
        }
        // Lists without selection (and BindableLayout): a click on the item itself, or on the part of it that takes taps.
        if ((view as IVisualTreeElement)?.GetVisualTreeDescendants().OfType<View>().FirstOrDefault(d => Taps(d).Any() || d is Button or ImageButton) is { } v)
        {
            var name = $"#item{r.Index}";
            var nodes = new Screen();
            nodes._nodes.Add(new Node(v, name, null, "Item"));
            nodes.Click(name);
            return;
        }
        throw new HostException($"the items of '{key}' can't be selected");
    }
}
