/*
 * Builds a two-part view that moves cards between a shared pool and a fixed row of slots for one
 * fahrzeug id, with all data access and event wiring passed in as delegates. The constructor
 * creates the slot frames and the pool area and subscribes to pool changes and to the assigned and
 * returned events. It then starts LoadSlotsAndPoolAsync, which fills the slots and mirrors the
 * pool. Tapping a pool card sends an assign request and puts the card in the first empty slot;
 * tapping a filled slot sends a return request and puts the card back. _localPool is the shown
 * copy of the global pool minus this board's slotted cards, and each change to it is followed by a
 * pool redraw.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

internal sealed class CardAssignBoard
{
    private readonly string _fahrzeugId;
    /// <summary>
    /// _slots[i] holds the card in slot i, or null when the slot is free; its length is fixed at
    /// construction and matches _slotFrames one to one.
    /// </summary>
    private readonly PickerItem[] _slots;
    private readonly ObservableCollection<PickerItem> _globalPool;
    private readonly Func<Task> _ensurePoolLoadedAsync;
    private readonly Action<int> _globalRemove;
    private readonly Action<PickerItem> _globalAddBack;
    private readonly Func<string, Task<List<PickerItem>>> _getAssignedAsync;
    private readonly Func<int, string, Task<System.Net.Http.HttpResponseMessage>> _patchAssignToFahrzeugAsync;
    private readonly Func<int, Task<System.Net.Http.HttpResponseMessage>> _patchReturnToPoolAsync;
    private readonly Action<int> _raiseAssigned;
    private readonly Action<int> _raiseReturned;
    private readonly Action<Action<int>> _subscribeAssigned;
    private readonly Action<Action<int>> _unsubscribeAssigned;
    private readonly Action<Action<int>> _subscribeReturned;
    private readonly Action<Action<int>> _unsubscribeReturned;
    private readonly string _cardIconFile;
    /// <summary>
    /// The list the pool area shows. MirrorFromGlobal rebuilds it from _globalPool; the tap
    /// handlers and events otherwise change it item by item.
    /// </summary>
    private readonly ObservableCollection<PickerItem> _localPool 
             = new ObservableCollection<PickerItem>();
    /// <summary>
    /// Set while an assign or return request is running. Both tap handlers return at once while it
    /// is true, so a second tap cannot start a parallel request on this board.
    /// </summary>
    private bool _busy;
    private readonly List<Border> _slotFrames = new List<Border>();
    public View SlotsBar { get; }
    public View PoolArea { get; }
    public CardAssignBoard(
        string fahrzeugId,
        int slotCount,
        ObservableCollection<PickerItem> globalPool,
        Func<Task> ensurePoolLoadedAsync,
        Action<int> globalRemove,
        Action<PickerItem> globalAddBack,
        Func<string, Task<List<PickerItem>>> getAssignedAsync,
        Func<int, string, Task<System.Net.Http.HttpResponseMessage>> patchAssignToFahrzeugAsync,
        Func<int, Task<System.Net.Http.HttpResponseMessage>> patchReturnToPoolAsync,
        Action<int> raiseAssigned,
        Action<int> raiseReturned,
        Action<Action<int>> subscribeAssigned,
        Action<Action<int>> unsubscribeAssigned,
        Action<Action<int>> subscribeReturned,
        Action<Action<int>> unsubscribeReturned,
        string cardIconFile)
    {
        _fahrzeugId = fahrzeugId;
        // A negative slotCount yields zero slots: no frames are built and FindFirstEmptySlot
        // returns -1, so pool taps do nothing.
        _slots = new PickerItem[Math.Max(0, slotCount)];
        _globalPool = globalPool;
        _ensurePoolLoadedAsync = ensurePoolLoadedAsync;
        _globalRemove = globalRemove;
        _globalAddBack = globalAddBack;
        _getAssignedAsync = getAssignedAsync;
        _patchAssignToFahrzeugAsync = patchAssignToFahrzeugAsync;
        _patchReturnToPoolAsync = patchReturnToPoolAsync;
        _raiseAssigned = raiseAssigned;
        _raiseReturned = raiseReturned;
        _subscribeAssigned = subscribeAssigned;
        _unsubscribeAssigned = unsubscribeAssigned;
        _subscribeReturned = subscribeReturned;
        _unsubscribeReturned = unsubscribeReturned;
        _cardIconFile = cardIconFile;

        var row = new HorizontalStackLayout
        {
            Spacing = 8,
            Padding = new Thickness(0),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        for (int i = 0; i < _slots.Length; i++)
        {
            var frame = CardUi.BuildSlotFrame(CardUi.BuildEmptySlotContent("frei"), isEmpty: true);
            _slotFrames.Add(frame);
            // Per-iteration copy so each tap handler keeps its own slot index instead of the last
            // value of i.
            int idx = i;
            var tap = new TapGestureRecognizer();
            tap.Tapped += async (_, __) => await OnSlotTappedAsync(idx);
            frame.GestureRecognizers.Add(tap);
            row.Children.Add(frame);
        }
        SlotsBar = new ScrollView
        {
            Orientation = ScrollOrientation.Horizontal,
            Content = row,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };

        var poolHeader = new Label { Text = "Verfügbar", FontAttributes = FontAttributes.Bold, FontSize = 14, Opacity = 0.85 };
        var poolStatus = new Label { FontSize = 12, Opacity = 0.7, IsVisible = false };
        var poolFlex = CardUi.BuildPoolFlexLayout();

        var area = new VerticalStackLayout { Spacing = 8 };
        area.Children.Add(poolHeader);
        area.Children.Add(poolStatus);
        area.Children.Add(poolFlex);
        PoolArea = area;

        // Any change to the global pool reruns the full mirror. The mirror is deferred to the main
        // thread because it rebuilds views.
        NotifyCollectionChangedEventHandler onGlobalPoolChanged = (_, __) =>
            MainThread.BeginInvokeOnMainThread(MirrorFromGlobal);

        // Inside the constructor this local function is the one called. The tap handlers outside
        // the constructor call the private method of the same name, which finds these same views
        // by position.
        void RebuildPoolFromLocal()
        {
            poolFlex.Children.Clear();
            foreach (var it in _localPool)
            {
                var card = CardUi.BuildMiniCard(_cardIconFile, it.Display, false);
                card.Margin = new Thickness(4);
                var tap = new TapGestureRecognizer();
                tap.Tapped += async (_, __) => await OnPoolCardTappedAsync(it.Id);
                card.GestureRecognizers.Add(tap);
                poolFlex.Children.Add(card);
            }
            poolStatus.IsVisible = _localPool.Count == 0;
            poolStatus.Text = _localPool.Count == 0 ? "Nichts im Pool." : null;
        }

        // Resets _localPool to the global pool's items in their order, then drops each card held
        // in one of this board's slots. Example: global ids 1, 2, 3 with a slot holding 2 gives
        // local ids 1, 3.
        void MirrorFromGlobal()
        {
            _localPool.Clear();
            foreach (var it in _globalPool)
                _localPool.Add(it);
            for (int i = 0; i < _slots.Length; i++)
            {
                var s = _slots[i];
                if (s == null) continue;
                var inLocal = _localPool.FirstOrDefault(x => x.Id == s.Id);
                if (inLocal != null) _localPool.Remove(inLocal);
            }
            RebuildPoolFromLocal();
        }

        // The lookup runs on the calling thread. Only a card shown here is removed, and the redraw
        // happens on the main thread.
        Action<int> onAssigned = id =>
        {
            var hit = _localPool.FirstOrDefault(x => x.Id == id);
            if (hit != null)
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    _localPool.Remove(hit);
                    RebuildPoolFromLocal();
                });
        };
        Action<int> onReturned = id =>
        {
            // A card that sits in one of this board's slots stays out of its pool.
            if (_slots.Any(s => s != null && s.Id == id)) return;
            if (!_localPool.Any(x => x.Id == id) && _globalPool.Any(x => x.Id == id))
            {
                var item = _globalPool.First(x => x.Id == id);
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // Checked again on the main thread because another queued update may already
                    // have inserted the card.
                    if (_localPool.Any(x => x.Id == item.Id)) return;
                    // Inserts before the first item whose Id is equal or larger, which keeps
                    // ascending order when the list already has it. Example: local ids 2, 5, 9 and
                    // item 7 stop at index 2, giving 2, 5, 7, 9.
                    int idx = 0;
                    while (idx < _localPool.Count && _localPool[idx].Id < item.Id) idx++;
                    _localPool.Insert(idx, item);
                    RebuildPoolFromLocal();
                });
            }
        };

        _globalPool.CollectionChanged += onGlobalPoolChanged;
        _subscribeAssigned(onAssigned);
        _subscribeReturned(onReturned);
        // These are the only subscriptions and they are made once, so after Unloaded the board no
        // longer follows pool or event changes.
        PoolArea.Unloaded += (_, __) =>
        {
            _globalPool.CollectionChanged -= onGlobalPoolChanged;
            _unsubscribeAssigned(onAssigned);
            _unsubscribeReturned(onReturned);
        };

        // Not awaited, so the constructor returns with empty slots and an unfilled pool. The local
        // MirrorFromGlobal is passed in because the method cannot reach it otherwise.
        _ = LoadSlotsAndPoolAsync(MirrorFromGlobal);
    }
    private void RefreshAllSlotsUi()
    {
        for (int i = 0; i < _slots.Length; i++)
            RefreshSlotUi(i);
    }
    private void RefreshSlotUi(int slotIndex)
    {
        if (slotIndex < 0 || slotIndex >= _slotFrames.Count) return;
        var frame = _slotFrames[slotIndex];
        var item = _slots[slotIndex];
        if (item == null)
        {
            frame.BackgroundColor = Color.FromArgb("#F3F3F3");
            frame.Stroke = Color.FromArgb("#D8D8D8");
            frame.Content = CardUi.BuildEmptySlotContent("frei");
        }
        else
        {
            frame.BackgroundColor = Colors.White;
            frame.Stroke = Color.FromArgb("#D0D0D0");
            frame.Content = CardUi.BuildMiniCard(_cardIconFile, item.Display, true);
        }
    }
    private int FindFirstEmptySlot()
    {
        for (int i = 0; i < _slots.Length; i++)
            if (_slots[i] == null) return i;
        return -1;
    }
    /// <summary>
    /// Assigns a pool card to the first free slot. No request is sent when busy, when all slots are
    /// full or when the card is not shown locally. If the card has left the global pool, it is only
    /// dropped from the display.
    /// </summary>
    private async Task OnPoolCardTappedAsync(int id)
    {
        if (_busy) return;
        int empty = FindFirstEmptySlot();
        if (empty < 0) return;
        var item = _localPool.FirstOrDefault(x => x.Id == id);
        if (item == null) return;
        bool stale = !_globalPool.Any(x => x.Id == id);
        if (stale)
        {
            MainThread.BeginInvokeOnMainThread(() => { _localPool.Remove(item); RebuildPoolFromLocal(); });
            return;
        }
        _busy = true;
        try
        {
            var res = await _patchAssignToFahrzeugAsync(id, _fahrzeugId);
            // A failed status returns before any slot or pool changes; the finally block still
            // clears _busy.
            if (!res.IsSuccessStatusCode) return;
            // empty was found before the await, and _busy keeps other taps on this board from
            // filling that slot meanwhile.
            _slots[empty] = item;
            _globalRemove(id);
            _raiseAssigned(id);
            // The card may already be gone from _localPool, for example through onAssigned, so its
            // removal is conditional.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                var inLocal = _localPool.FirstOrDefault(x => x.Id == id);
                if (inLocal != null) _localPool.Remove(inLocal);
                RefreshSlotUi(empty);
                RebuildPoolFromLocal();
            });
        }
        catch { }
        finally { _busy = false; }
    }
    /// <summary>
    /// Returns the card in the tapped slot to the pool. Empty or out-of-range slots, and taps made
    /// while a request is running, are ignored.
    /// </summary>
    private async Task OnSlotTappedAsync(int slotIndex)
    {
        if (_busy) return;
        if (slotIndex < 0 || slotIndex >= _slots.Length) return;
        var item = _slots[slotIndex];
        if (item == null) return;
        _busy = true;
        try
        {
            var res = await _patchReturnToPoolAsync(item.Id);
            if (!res.IsSuccessStatusCode) return;
            // The slot is cleared before the returned event is raised. onReturned skips cards it
            // still finds in _slots, so it must not find this one.
            _slots[slotIndex] = null;
            _globalAddBack(item);
            _raiseReturned(item.Id);
            MainThread.BeginInvokeOnMainThread(() =>
            {
                RefreshSlotUi(slotIndex);
                // The card is reinserted only if it is in the global pool and not yet shown
                // locally, placed to keep ascending Id order.
                if (_globalPool.Any(x => x.Id == item.Id))
                {
                    if (!_localPool.Any(x => x.Id == item.Id))
                    {
                        int idx = 0;
                        while (idx < _localPool.Count && _localPool[idx].Id < item.Id) idx++;
                        _localPool.Insert(idx, _globalPool.First(x => x.Id == item.Id));
                    }
                }
                RebuildPoolFromLocal();
            });
        }
        catch { }
        finally { _busy = false; }
    }
    /// <summary>
    /// Finds the views by position: PoolArea's child 1 must be the status label and child 2 the
    /// FlexLayout, as the constructor builds them. Otherwise it redraws nothing. Each call
    /// recreates every card and its tap handler from _localPool.
    /// </summary>
    private void RebuildPoolFromLocal()
    {
        var area = PoolArea as VerticalStackLayout;
        if (area == null) return;
        if (area.Children.Count < 3) return;
        var poolFlex = area.Children[2] as FlexLayout;
        if (poolFlex == null) return;
        poolFlex.Children.Clear();
        foreach (var it in _localPool)
        {
            var card = CardUi.BuildMiniCard(_cardIconFile, it.Display, false);
            card.Margin = new Thickness(4);
            var tap = new TapGestureRecognizer();
            tap.Tapped += async (_, __) => await OnPoolCardTappedAsync(it.Id);
            card.GestureRecognizers.Add(tap);
            poolFlex.Children.Add(card);
        }
        if (area.Children[1] is Label poolStatus)
        {
            poolStatus.IsVisible = _localPool.Count == 0;
            poolStatus.Text = _localPool.Count == 0 ? "Nichts im Pool." : null;
        }
    }
    /// <summary>
    /// Awaits the pool load before reading this id's assigned cards, then fills the slots by
    /// position. Example: 4 slots and 2 cards give card, card, null, null; 6 cards keep only the
    /// first 4.
    /// </summary>
    private async Task LoadSlotsAndPoolAsync(Action mirror)
    {
        await _ensurePoolLoadedAsync();
        var assigned = await _getAssignedAsync(_fahrzeugId);
        for (int i = 0; i < _slots.Length; i++)
            _slots[i] = (i < assigned.Count && i >= 0) ? assigned[i] : null;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            RefreshAllSlotsUi();
            mirror();
        });
    }
}
