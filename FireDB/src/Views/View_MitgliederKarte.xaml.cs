/*
 * Shows member map points in a WebView by loading a bundled HTML page and passing JSON into its
 * JavaScript. On the first Loaded event the page is read from the app package and set as the
 * WebView source. The Navigated handler then polls the page until JavaScript answers, sets
 * _navReady and runs RefreshAsync. RefreshAsync fetches the points from the API, checks that they
 * form a JSON array and hands them to window.setMarkers, retrying if needed. _navReady gates every
 * refresh, including the ones started by the button.
 */
using FireDB.Services;
using Microsoft.Maui.Dispatching;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FireDB.Views;

public partial class View_MitgliederKarte : ContentView
{
    private readonly MainPage _mainPage;
    private readonly MitgliedMapStore _storeMitgliedMap;
    /// <summary>
    /// Ensures the page is loaded only once, even if Loaded fires again later.
    /// </summary>
    private bool _htmlSet;
    private bool _navReady; // <- JS-Ready

    public View_MitgliederKarte(MainPage mainPage, MitgliedMapStore mitgliedMapStore)
    {
        InitializeComponent();

        _mainPage = mainPage;
        _storeMitgliedMap = mitgliedMapStore;

        // These handlers are removed again in OnParentSet once the view is detached.
        MapWebView.Navigated += MapWebView_Navigated;
        MapWebView.Navigating += MapWebView_Navigating;
        Loaded += View_Loaded;
    }

    private async void View_Loaded(object? sender, EventArgs e)
    {
        // The flag is set before the first await, so a second Loaded event during loading also
        // returns here.
        if (_htmlSet) return;
        _htmlSet = true;

        try
        {
            LblStatus.Text = "Karte lädt…";

            using var s = await FileSystem.OpenAppPackageFileAsync("mitglied_map.html");
            using var r = new StreamReader(s);
            var html = await r.ReadToEndAsync();

            // ✅ zurücksetzen, bevor geladen wird
            _navReady = false;

            MapWebView.Source = new HtmlWebViewSource
            {
                Html = html,
                BaseUrl = "ms-appx-web:///"
            };

            // Initial=false, wir warten auf Navigated
        }
        catch (Exception ex)
        {
            LblStatus.Text = "Fehler: " + ex.Message;
        }
    }

    private void MapWebView_Navigating(object? sender, WebNavigatingEventArgs e)
    {
        var url = e.Url ?? "";
        const string prefix = "#log=";

        // Everything after the first "#log=" (matched case-insensitively) is percent-decoded; a
        // malformed escape throws and is ignored, and navigation goes on either way.
        var idx = url.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
        if (idx >= 0)
        {
            try
            {
                var encoded = url[(idx + prefix.Length)..];
                var msg = Uri.UnescapeDataString(encoded);
            }
            catch { }
        }
    }

    private async void MapWebView_Navigated(object? sender, WebNavigatedEventArgs e)
    {
        // Once JavaScript has answered, later Navigated events neither poll again nor refresh
        // automatically.
        if (_navReady) return;

        // ✅ wichtig: auf JS warten, nicht blind
        for (int i = 0; i < 8; i++)
        {
            try
            {
                // Up to 8 tries of 80 ms each, so about 640 ms plus evaluation time. A blank
                // result or an exception counts as not ready.
                await Task.Delay(80);

                // Teste eine harmlose JS-ausführung
                var res = await MapWebView.EvaluateJavaScriptAsync("1+1");
                if (!string.IsNullOrWhiteSpace(res))
                {
                    _navReady = true;
                    break;
                }
            }
            catch
            {
                // weiter warten
            }
        }

        // If every try fails, refreshes stay blocked until a later Navigated event succeeds.
        if (!_navReady)
        {
            LblStatus.Text = "Karte noch nicht bereit (JS)…";
            return;
        }

        await RefreshAsync();
    }

    private async void Refresh_Clicked(object? sender, EventArgs e)
    {
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        try
        {
            // Button clicks before the page is ready end here without calling the API.
            if (!_navReady)
            {
                LblStatus.Text = "Karte noch nicht bereit…";
                return;
            }

            // Optional: prüfen ob setMarkers existiert
            var hasFunc = await MapWebView.EvaluateJavaScriptAsync("typeof window.setMarkers");
            LblStatus.Text = "Lade Punkte…";

            using var http = _mainPage.CreateApiClient();
            // The relative path is resolved against the base address of the client from
            // CreateApiClient.
            var json = await http.GetStringAsync("mitglied-quavivel/map-points");

            // Parsing only validates the JSON and is disposed at once. The unchanged string is
            // then inserted into the script, because a JSON array is also a valid JavaScript
            // literal.
            using (var doc = JsonDocument.Parse(json))
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Array)
                    throw new InvalidOperationException("map-points liefert kein JSON-Array.");
            }

            // ✅ Retry, falls gerade eine JS-Operation läuft
            await TryEvalAsync($"window.setMarkers({json});", retries: 5);

            LblStatus.Text = $"OK";
        }
        catch (Exception ex)
        {
            LblStatus.Text = "Fehler: " + ex.Message;
        }
    }

    /// <summary>
    /// Each attempt waits 80 ms and returns on the first call that doesn't throw. After all
    /// attempts fail, the last error goes to RefreshAsync, which shows it. With retries set to 0,
    /// no attempt runs and the fallback exception is thrown.
    /// </summary>
    private async Task TryEvalAsync(string script, int retries)
    {
        Exception? last = null;

        for (int i = 0; i < retries; i++)
        {
            try
            {
                await Task.Delay(80);
                await MapWebView.EvaluateJavaScriptAsync(script);
                return;
            }
            catch (Exception ex)
            {
                last = ex;
            }
        }

        throw last ?? new InvalidOperationException("ExecuteScriptAsync fehlgeschlagen (unbekannt).");
    }

    private async void Back_Clicked(object? sender, EventArgs e)
    {
        await _mainPage.NavigateBackAsync();
    }
    /// <summary>
    /// A null Parent means the view was removed, so its handlers are unhooked and the WebView no
    /// longer calls into this instance.
    /// </summary>
    protected override void OnParentSet()
    {
        base.OnParentSet();

        if (Parent is null)
        {
            try { MapWebView.Navigated -= MapWebView_Navigated; } catch { }
            try { MapWebView.Navigating -= MapWebView_Navigating; } catch { }
            try { Loaded -= View_Loaded; } catch { }
        }
    }
}
