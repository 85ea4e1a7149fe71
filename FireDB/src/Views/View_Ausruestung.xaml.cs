/*
 * Shows the six protective-gear items assigned to the session user as barcode labels with images,
 * and swaps an item's image to a washing-machine picture when its barcode is in the washing list.
 * LoadAssignedAsync runs on Loaded and on three messenger messages: it fetches the six items
 * concurrently into _items, writes the labels, then fills _waescheBarcodes and refreshes the
 * images, so both collections must be filled before the images are set.
 * EnsureLayoutAndMaybeAnimate runs on every size change, positions the rows relative to Wires, and
 * starts a staggered intro animation once. Tap handlers read the same two collections to build
 * info popups.
 */
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Mvvm.Messaging;
using FireDB.Models.SchutzkleidungModels;
using FireDB.Views.Popups;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace FireDB.Views
{
    public partial class View_Ausruestung : ContentView
    {
        /// <summary>
        /// Supplies the HTTP client through CreateApiClient and is handed on to FunkmelderPopup.
        /// </summary>
        private readonly MainPage _mainPage;

        /// <summary>
        /// Stays false until the intro animation starts. While false, each layout pass hides
        /// frames, type labels and images (opacity 0) and collapses lines to width 0 so the
        /// animation can reveal them. Once true, layout passes set line widths directly and leave
        /// opacity alone.
        /// </summary>
        private bool _animatedOnce;

        private const double LabelWidth = 160;
        /// <summary>
        /// Lifts each type label 12 units above its row.
        /// </summary>
        private const double TypeOffsetY = -12;

        /// <summary>
        /// Keyed by the API type strings ("helm", "jacke", …). UpdateWaschImageFor and the tap
        /// handler look items up with the same keys, and a missing key is treated as an empty item.
        /// </summary>
        private readonly Dictionary<string, ItemInfo> _items =
            new Dictionary<string, ItemInfo>();

        /// <summary>
        /// Case-insensitive, so a washing-list barcode "ab12" matches an item barcode "AB12".
        /// </summary>
        private readonly HashSet<string> _waescheBarcodes =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public View_Ausruestung(MainPage mainPage)
        {
            InitializeComponent();

            _mainPage = mainPage;

            // Both handlers are needed because the layout uses this view's width and the Wires
            // width. Whichever is measured last triggers a complete pass.
            SizeChanged += (_, __) => EnsureLayoutAndMaybeAnimate();
            Wires.SizeChanged += (_, __) => EnsureLayoutAndMaybeAnimate();

            // WeakReferenceMessenger holds the recipient weakly, so the view needs no explicit
            // unregister to be collected.
            CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Register<WaschmaschineChangedMessage>(
                this,
                async (_, _) =>
                {
                    await LoadAssignedAsync();
                });

            CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Register<FunkmelderChangedMessage>(
                this,
                async (_, _) =>
                {
                    await LoadAssignedAsync();
                });

            CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Register<AusruestungActionMessage>(
                this,
                async (_, message) =>
                {
                    // Other actions are ignored; only a washing action can change which items are
                    // in the wash.
                    if (message.Value.Aktion == AusruestungAktion.Waesche)
                    {
                        await LoadAssignedAsync();
                    }
                });
        }

        /// <summary>
        /// async void event handler. Data loads first, then layout runs in case the size events
        /// fired before the view was measured.
        /// </summary>
        private async void ContentView_Loaded(object sender, EventArgs e)
        {
            await LoadAssignedAsync();
            EnsureLayoutAndMaybeAnimate();
        }

        private void EnsureLayoutAndMaybeAnimate()
        {
            // Skips the pass until both widths are measured; the next SizeChanged retries.
            if (Width <= 0 || Wires.Width <= 0)
                return;

            var rightEdgeOfWires = Wires.X + Wires.Width;
            var containerCenterX = X + (Width / 2.0);
            // Example: Wires at X=100 with width 200 gives a right edge of 300. This view at X=0
            // with width 800 gives a center of 400, so deltaX=100: rows shift by 50, type labels
            // by 25, and lines target 60.
            var deltaX = containerCenterX - rightEdgeOfWires;
            var absDeltaX = Math.Abs(deltaX);

            var rows = new Grid[]
            {
                RowHelmContainer,
                RowJackeContainer,
                RowHTHContainer,
                RowHPAContainer,
                RowHoseContainer,
                RowStiefelContainer
            };

            foreach (var r in rows)
            {
                r.TranslationX = deltaX * 0.5;
                r.IsVisible = true;
            }

            var frames = new Border[]
            {
                FrmHelm, FrmJacke, FrmHTH, FrmHPA, FrmHose, FrmStiefel
            };

            foreach (var f in frames)
            {
                f.WidthRequest = LabelWidth;
                if (!_animatedOnce)
                    f.Opacity = 0;
            }

            var types = new Label[]
            {
                TypeHelm, TypeJacke, TypeHTH, TypeHPA, TypeHose, TypeStiefel
            };

            foreach (var t in types)
            {
                t.TranslationX = deltaX * 0.25;
                t.TranslationY = TypeOffsetY;
                if (!_animatedOnce)
                    t.Opacity = 0;
                t.IsVisible = true;
            }

            var lines = new BoxView[]
            {
                LineHelm, LineJacke, LineHTH, LineHPA, LineHose, LineStiefel
            };

            var targetLen = absDeltaX * 0.6;

            foreach (var ln in lines)
            {
                if (!_animatedOnce)
                    ln.WidthRequest = 0;
                else
                    ln.WidthRequest = targetLen;
                ln.IsVisible = true;
            }

            var pngs = new Image[]
            {
                PngHelm, PngJacke, PngHTH, PngHPA, PngHose, PngStiefel
            };

            foreach (var p in pngs)
            {
                if (!_animatedOnce)
                    p.Opacity = 0;
                p.IsVisible = true;
            }

            // The flag is set before the animation starts, so later size changes that arrive while
            // it runs cannot start a second one. The task is discarded on purpose. No animation
            // starts while Wires' right edge is within one unit of the center.
            if (!_animatedOnce && absDeltaX > 1.0)
            {
                _animatedOnce = true;
                _ = AnimateAllAsync(targetLen);
            }
        }

        private async Task AnimateAllAsync(double lineTargetWidth)
        {
            // One third of a second per row. lineMs = round(233.33) = 233 and labelMs = round(100)
            // = 100, so the six rows take roughly two seconds together.
            double totalMs = 1000.0 / 3.0;
            uint lineMs = (uint)Math.Round(totalMs * 0.7);
            uint labelMs = (uint)Math.Round(totalMs * 0.3);

            var sets = new (BoxView Line, Label Type, Border Frame, Image Png)[]
            {
                (LineHelm, TypeHelm, FrmHelm, PngHelm),
                (LineJacke, TypeJacke, FrmJacke, PngJacke),
                (LineHTH, TypeHTH, FrmHTH, PngHTH),
                (LineHPA, TypeHPA, FrmHPA, PngHPA),
                (LineHose, TypeHose, FrmHose, PngHose),
                (LineStiefel, TypeStiefel, FrmStiefel, PngStiefel)
            };

            foreach (var set in sets)
            {
                var line = set.Line;
                var type = set.Type;
                var frame = set.Frame;
                var png = set.Png;

                // Each row's line grows fully before its label, frame and image fade in together.
                // Only then does the next row start, which gives the top-to-bottom stagger.
                await AnimateWidthAsync(
                    element: line,
                    from: 0,
                    to: lineTargetWidth,
                    length: lineMs,
                    easing: Easing.CubicOut);

                await Task.WhenAll(
                    type.FadeTo(1, labelMs, Easing.CubicOut),
                    frame.FadeTo(1, labelMs, Easing.CubicOut),
                    png.FadeTo(1, labelMs, Easing.CubicOut)
                );
            }
        }

        /// <summary>
        /// Turns a callback-based MAUI Animation on WidthRequest into an awaitable Task. Eased
        /// progress p runs from 0 to 1, at about one frame every 16 ms, for the given length. The
        /// task completes in the finished callback.
        /// </summary>
        private static Task AnimateWidthAsync(
            VisualElement element,
            double from,
            double to,
            uint length,
            Easing? easing = null,
            string? name = null)
        {
            var tcs = new TaskCompletionSource<bool>();

            easing ??= Easing.Linear;
            name ??= "WidthAnim";

            new Animation(p =>
            {
                // Linear interpolation: from 0 to 60 at p=0.5 sets WidthRequest to 30.
                var v = from + (to - from) * p;
                element.WidthRequest = v;
            }, 0.0, 1.0, easing)
                .Commit(
                    element,
                    name,
                    rate: 16,
                    length: length,
                    finished: (_, _) =>
                    {
                        // Guards against a second finished call, since the task can only be
                        // completed once.
                        if (!tcs.Task.IsCompleted)
                            tcs.TrySetResult(true);
                    });

            return tcs.Task;
        }

        private async Task LoadAssignedAsync()
        {
            try
            {
                var userId = SessionState.UserUuid;
                // Without a signed-in user, all labels show the dash placeholder and both
                // collections are emptied, so every image falls back to its normal picture.
                if (string.IsNullOrWhiteSpace(userId))
                {
                    SetAllBarcodes("—", "—", "—", "—", "—", "—");
                    _items.Clear();
                    _waescheBarcodes.Clear();
                    UpdateAllWaschImages();
                    return;
                }

                var http = _mainPage.CreateApiClient();

                // All six requests start before any is awaited, so they run concurrently on one
                // client. TryGetAssignedItemAsync swallows its own errors and returns null, so
                // WhenAll does not throw because of them.
                var tHelm = TryGetAssignedItemAsync<SchutzHelmReadDto>(http, "helm", userId);
                var tJacke = TryGetAssignedItemAsync<SchutzJackeReadDto>(http, "jacke", userId);
                var tHTH = TryGetAssignedItemAsync<SchutzHandschuheTHReadDto>(http, "handschuhe_th", userId);
                var tHPA = TryGetAssignedItemAsync<SchutzHandschuhePAReadDto>(http, "handschuhe_pa", userId);
                var tHose = TryGetAssignedItemAsync<SchutzHoseReadDto>(http, "hose", userId);
                var tStiefel = TryGetAssignedItemAsync<SchutzStiefelReadDto>(http, "stiefel", userId);

                await Task.WhenAll(tHelm, tJacke, tHTH, tHPA, tHose, tStiefel);

                // A null result becomes an empty item whose Barcode is the "—" placeholder.
                _items["helm"] = tHelm.Result ?? ItemInfo.Empty;
                _items["jacke"] = tJacke.Result ?? ItemInfo.Empty;
                _items["handschuhe_th"] = tHTH.Result ?? ItemInfo.Empty;
                _items["handschuhe_pa"] = tHPA.Result ?? ItemInfo.Empty;
                _items["hose"] = tHose.Result ?? ItemInfo.Empty;
                _items["stiefel"] = tStiefel.Result ?? ItemInfo.Empty;

                SetAllBarcodes(
                    _items["helm"].Barcode,
                    _items["jacke"].Barcode,
                    _items["handschuhe_th"].Barcode,
                    _items["handschuhe_pa"].Barcode,
                    _items["hose"].Barcode,
                    _items["stiefel"].Barcode);

                // The washing list is loaded after _items, because UpdateAllWaschImages compares
                // item barcodes against it.
                await LoadWaschmaschineAsync(http);
                UpdateAllWaschImages();
            }
            catch
            {
                // Any other failure, for example while creating the client, resets the view to the
                // same placeholder state used when no user is signed in.
                _items.Clear();
                _waescheBarcodes.Clear();
                SetAllBarcodes("—", "—", "—", "—", "—", "—");
                UpdateAllWaschImages();
            }
        }

        private async Task LoadWaschmaschineAsync(HttpClient http)
        {
            // Cleared up front, so a failed or null response leaves an empty set and every item
            // shows its normal image.
            _waescheBarcodes.Clear();

            try
            {
                var entries = await http.GetFromJsonAsync<List<WaschmaschineEntry>>("waschmaschine");
                if (entries != null)
                {
                    foreach (var e in entries)
                    {
                        var code = e.barcode?.Trim();
                        if (!string.IsNullOrWhiteSpace(code))
                            _waescheBarcodes.Add(code);
                    }
                    return;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// JSON shape of a washing-list entry, with property names matching the snake_case payload.
        /// Only barcode is read here.
        /// </summary>
        private sealed class WaschmaschineEntry
        {
            public string? waesche_id { get; set; }
            public string? kleidung_typ { get; set; }
            public string? barcode { get; set; }
            public string? mitglied_id { get; set; }
        }

        private void UpdateAllWaschImages()
        {
            UpdateWaschImageFor("helm", PngHelm, "helm.png");
            UpdateWaschImageFor("jacke", PngJacke, "jacke.png");
            UpdateWaschImageFor("handschuhe_th", PngHTH, "handschuhe_th.png");
            UpdateWaschImageFor("handschuhe_pa", PngHPA, "handschuhe_pa.png");
            UpdateWaschImageFor("hose", PngHose, "hose.png");
            UpdateWaschImageFor("stiefel", PngStiefel, "stiefel.png");
        }

        /// <summary>
        /// Chooses an item's image. No entry, or a blank or "—" barcode, gives the normal picture.
        /// A barcode found in the washing set gives waschmaschine.png. Example: item barcode " AB12
        /// " is trimmed to "AB12", and a set containing "ab12" matches.
        /// </summary>
        private void UpdateWaschImageFor(string key, Image image, string normalSource)
        {
            if (!_items.TryGetValue(key, out var info) || info is null)
            {
                image.Source = normalSource;
                return;
            }

            var barcode = info.Barcode?.Trim();
            if (string.IsNullOrWhiteSpace(barcode) || barcode == "—")
            {
                image.Source = normalSource;
                return;
            }

            if (_waescheBarcodes.Contains(barcode))
            {
                image.Source = "waschmaschine.png";
                image.BackgroundColor = Colors.Transparent;
            }
            else
            {
                image.Source = normalSource;
                image.BackgroundColor = Colors.Transparent;
            }
        }

        private sealed class ItemInfo
        {
            /// <summary>
            /// Returns a fresh instance on each access, with Barcode "—" and the other fields
            /// empty.
            /// </summary>
            public static ItemInfo Empty => new ItemInfo();

            public string Barcode { get; init; } = "—";
            public string Hersteller { get; init; } = "";
            public string Modell { get; init; } = "";
            public string Groesse { get; init; } = "";

            /// <summary>
            /// Reads barcode, hersteller, modell and groesse through dynamic binding, so any DTO
            /// type can be passed. If a member is absent or is not convertible to string, the
            /// runtime binder throws and Empty is returned. A blank barcode becomes "—".
            /// </summary>
            public static ItemInfo FromDynamic(object dto)
            {
                try
                {
                    dynamic? d = dto;

                    string barcode = d?.barcode ?? "";
                    string hersteller = d?.hersteller ?? "";
                    string modell = d?.modell ?? "";
                    string groesse = d?.groesse ?? "";

                    return new ItemInfo
                    {
                        Barcode = string.IsNullOrWhiteSpace(barcode) ? "—" : barcode.Trim(),
                        Hersteller = hersteller ?? "",
                        Modell = modell ?? "",
                        Groesse = groesse ?? ""
                    };
                }
                catch
                {
                    return Empty;
                }
            }
        }

        /// <summary>
        /// Finds the first item of this type assigned to the member. It first asks the server to
        /// filter by zugewiesen_zu, with the id URL-escaped. If that throws or returns nothing, it
        /// fetches the whole list and matches zugewiesen_zu locally, ignoring case. It returns null
        /// when both attempts fail.
        /// </summary>
        private static async Task<ItemInfo?> TryGetAssignedItemAsync<TDto>(HttpClient http, string apiTyp, string mitgliedId)
            where TDto : class
        {
            try
            {
                var list = await http.GetFromJsonAsync<List<TDto>>($"schutz/{apiTyp}?zugewiesen_zu={Uri.EscapeDataString(mitgliedId)}");
                var first = list?.FirstOrDefault();
                if (first != null)
                    return ItemInfo.FromDynamic(first);
            }
            catch
            {
            }

            try
            {
                var all = await http.GetFromJsonAsync<List<TDto>>($"schutz/{apiTyp}");
                // A non-string zugewiesen_zu becomes "" through the as cast. A DTO without that
                // member makes the binder throw, which ends the fallback with null.
                var first = all?.FirstOrDefault(x =>
                    string.Equals((((dynamic?)x)?.zugewiesen_zu as string) ?? "", mitgliedId, StringComparison.OrdinalIgnoreCase));
                if (first != null)
                    return ItemInfo.FromDynamic(first);
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Each blank value is shown as the "—" placeholder rather than an empty label.
        /// </summary>
        private void SetAllBarcodes(
            string helm,
            string jacke,
            string hth,
            string hpa,
            string hose,
            string stiefel)
        {
            LblHelm.Text = string.IsNullOrWhiteSpace(helm) ? "—" : helm;
            LblJacke.Text = string.IsNullOrWhiteSpace(jacke) ? "—" : jacke;
            LblHTH.Text = string.IsNullOrWhiteSpace(hth) ? "—" : hth;
            LblHPA.Text = string.IsNullOrWhiteSpace(hpa) ? "—" : hpa;
            LblHose.Text = string.IsNullOrWhiteSpace(hose) ? "—" : hose;
            LblStiefel.Text = string.IsNullOrWhiteSpace(stiefel) ? "—" : stiefel;
        }

        private async void OnLabelTapped(object sender, TappedEventArgs e)
        {
            try
            {
                // The gesture's parameter carries the _items key. An unknown or missing key shows
                // an empty item under the generic title "Ausrüstung".
                var key = e.Parameter as string ?? "";
                if (!_items.TryGetValue(key, out var info))
                    info = ItemInfo.Empty;

                var titel = key switch
                {
                    "helm" => "Helm",
                    "jacke" => "Jacke",
                    "handschuhe_th" => "Handschuhe (TH)",
                    "handschuhe_pa" => "Handschuhe (PA)",
                    "hose" => "Hose",
                    "stiefel" => "Stiefel",
                    _ => "Ausrüstung"
                };

                var barcode = string.IsNullOrWhiteSpace(info.Barcode) ? "—" : info.Barcode;
                var hersteller = string.IsNullOrWhiteSpace(info.Hersteller) ? "—" : info.Hersteller;
                var modell = string.IsNullOrWhiteSpace(info.Modell) ? "—" : info.Modell;
                var groesse = string.IsNullOrWhiteSpace(info.Groesse) ? "—" : info.Groesse;

                // Uses the same test as UpdateWaschImageFor, so the popup's washing flag agrees
                // with the image. The barcode is trimmed because the set holds trimmed codes.
                var inWaesche = !string.IsNullOrWhiteSpace(barcode)
                                && barcode != "—"
                                && _waescheBarcodes.Contains(barcode.Trim());

                var page = UiHost.GetHostPage(this);
                // Without a host page there is nowhere to show the popup, so the tap does nothing.
                if (page is null)
                    return;

                var popup = new AusruestungInfoPopup(new AusruestungInfoVM(key, titel, barcode, hersteller, modell, groesse)
                {
                    IsInWaesche = inWaesche
                });

                await page.ShowPopupAsync(popup);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Opens the pager popup with the main page. As in the tap handler, the catch keeps
        /// exceptions from escaping an async void method, where they would be rethrown on the UI
        /// context.
        /// </summary>
        private async void OnFunkmelderClicked(object sender, EventArgs e)
        {
            try
            {
                var page = UiHost.GetHostPage(this);
                if (page is null)
                    return;

                var popup = new FunkmelderPopup(_mainPage);
                await page.ShowPopupAsync(popup);
            }
            catch
            {
            }
        }
    }
}
