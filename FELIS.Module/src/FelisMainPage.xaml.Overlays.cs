using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using FELIS.Module.Services;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;
using Button = Microsoft.Maui.Controls.Button;

namespace FELIS.Module;

public partial class FelisMainPage
{
    private static readonly JsonSerializerOptions OverlayJson = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private async Task LoadAndApplyOverlaysAsync(bool applyToSmallToo = true, bool forceReload = false)
    {
        try
        {
            var einsatznummer = (_vm.Einsatznummer ?? "").Trim();
            if (einsatznummer.Length == 0) return;

            if (!forceReload && _overlaysLoadedForCurrentEinsatz &&
                string.Equals(_overlaysEinsatzKey, einsatznummer, StringComparison.OrdinalIgnoreCase))
                return;

            SetOverlayStatus("Lade Overlays");

            // BigMap zuerst versuchen (sonst bleibt nach Reload der Zustand nur in SmallMap)
            if (!_navReadyBig && _vm.IsMapOverlayVisible)
                _navReadyBig = await WaitForJsReadyAsync(EinsatzMapWebViewBig);

            if (!_navReadySmall)
                _navReadySmall = await WaitForJsReadyAsync(EinsatzMapWebView);
            
            var overlays = await _mapStore.GetOverlaysAsync(einsatznummer) ?? new List<FelisEinsatzMapStore.FelisMapOverlayDto>();

            NormalizeOverlayListInPlace(overlays);

            var jsonArray = JsonSerializer.Serialize(overlays, OverlayJson);

            // BigMap anwenden (falls sichtbar / ready)
            if (_navReadyBig)
            {
                await EvalJsAsync(EinsatzMapWebViewBig, $"window.setOverlays({jsonArray});", retries: 3, swallow: true);
                await EvalJsAsync(EinsatzMapWebViewBig, "window.invalidateMapSize && window.invalidateMapSize();", retries: 2, swallow: true);
                await EvalJsAsync(EinsatzMapWebViewBig, "window.fitToContent && window.fitToContent();", retries: 2, swallow: true);
            }

            // SmallMap optional mitziehen
            if (applyToSmallToo && _navReadySmall)
            {
                await EvalJsAsync(EinsatzMapWebView, $"window.setOverlays({jsonArray});", retries: 3, swallow: true);
                await EvalJsAsync(EinsatzMapWebView, "window.invalidateMapSize && window.invalidateMapSize();", retries: 2, swallow: true);
                await EvalJsAsync(EinsatzMapWebView, "window.fitToContent && window.fitToContent();", retries: 2, swallow: true);
            }

            if (!_navReadyBig && !(applyToSmallToo && _navReadySmall))
            {
                SetOverlayStatus("Karte nicht bereit");
                return;
            }

            _overlaysLoadedForCurrentEinsatz = true;
            _overlaysEinsatzKey = einsatznummer;
            
            SetOverlayStatus($"Overlays geladen {overlays.Count}");
        }
        catch (Exception ex)
        {
            SetOverlayStatus("Fehler beim Laden der Overlays");
            System.Diagnostics.Debug.WriteLine("LoadAndApplyOverlaysAsync failed: " + ex);
        }
    }

    private async Task SaveOverlaysFromBigMapAsync()
    {
        var einsatznummer = (_vm.Einsatznummer ?? "").Trim();
        if (einsatznummer.Length == 0) return;
        if (_isSavingOverlays) return;
        _isSavingOverlays = true;

        try
        {
            SetOverlayStatus("Speichere Overlays");

            if (!_navReadyBig)
                _navReadyBig = await WaitForJsReadyAsync(EinsatzMapWebViewBig);

            if (!_navReadyBig)
            {
                SetOverlayStatus("Karte nicht bereit");
                return;
            }

            var json = await EvalJsReturnAsync(EinsatzMapWebViewBig, "window.getOverlaysJson && window.getOverlaysJson();");
            json = NormalizeJsJsonArray(json);

            // Falls WebView doch mal Müll liefert, wirft das Lesen: nicht speichern, damit vorhandene Overlays erhalten bleiben
            var overlays = JsonSerializer.Deserialize<List<FelisEinsatzMapStore.FelisMapOverlayDto>>(json, OverlayJson)
                           ?? new List<FelisEinsatzMapStore.FelisMapOverlayDto>();

            NormalizeOverlayListInPlace(overlays);

            await _mapStore.PutOverlaysAsync(einsatznummer, overlays);

            // 1:1 Snapshot sofort rendern lassen (kein Warten auf MQTT)
            try { await _mapStore.TriggerSnapshotRenderAsync(einsatznummer); } catch { }

            // SmallMap direkt mitziehen (UI-nah)
            if (_navReadySmall)
            {
                var compactArray = JsonSerializer.Serialize(overlays, OverlayJson);
                await EvalJsAsync(EinsatzMapWebView, $"window.setOverlays({compactArray});", retries: 2, swallow: true);
                await EvalJsAsync(EinsatzMapWebView, "window.invalidateMapSize && window.invalidateMapSize();", retries: 2, swallow: true);
                await EvalJsAsync(EinsatzMapWebView, "window.fitToContent && window.fitToContent();", retries: 2, swallow: true);
            }

            SetOverlayStatus($"Gespeichert {overlays.Count}");
        }
        catch (Exception ex)
        {
            SetOverlayStatus("Fehler beim Speichern");
            System.Diagnostics.Debug.WriteLine("SaveOverlaysFromBigMapAsync failed: " + ex);
        }
        finally
        {
            _isSavingOverlays = false;
        }
    }

    private static void NormalizeOverlayListInPlace(List<FelisEinsatzMapStore.FelisMapOverlayDto> list)
    {
        foreach (var d in list)
        {
            d.Id = (d.Id ?? "").Trim();
            d.Kind = (d.Kind ?? "").Trim();

            // Für Taktikzeichen-Icons: IconKey sauber machen + servertauglich
            if (string.Equals(d.Kind, "icon", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(d.IconKey))
                    d.IconKey = NormalizeIconKeyForMap(d.IconKey);
            }
        }
    }

    private static string NormalizeIconKeyForMap(string raw)
    {
        var v = (raw ?? "").Trim();
        if (v.Length == 0) return "";

        // Wenn es versehentlich als JSON-String in Quotes kommt
        if ((v.StartsWith("\"") && v.EndsWith("\"")) || (v.StartsWith("'") && v.EndsWith("'")))
            v = v.Substring(1, v.Length - 2).Trim();

        // Backslashes -> Slash (falls Windows-Pfade irgendwo durchrutschen)
        v = v.Replace("\\", "/");

        // Falls komplette URL mitkommt, nur den Pfad ab /static nehmen
        var idx = v.IndexOf("/static/", StringComparison.OrdinalIgnoreCase);
        if (idx >= 0)
            v = v.Substring(idx);

        // Doppelte Slashes raus
        while (v.Contains("//", StringComparison.Ordinal))
            v = v.Replace("//", "/", StringComparison.Ordinal);

        // .png.png -> .png
        if (v.EndsWith(".png.png", StringComparison.OrdinalIgnoreCase))
            v = v.Substring(0, v.Length - 4);

        // "static/icons/..." -> "/static/icons/..." (domain-relativ)
        if (v.StartsWith("static/", StringComparison.OrdinalIgnoreCase))
            v = "/" + v;

        return v;
    }

    private static async Task<bool> WaitForJsReadyAsync(WebView wv)
    {
        for (int i = 0; i < 14; i++)
        {
            try
            {
                await Task.Delay(90);
                var r = await wv.EvaluateJavaScriptAsync("1+1");
                if (!string.IsNullOrWhiteSpace(r)) return true;
            }
            catch
            {
                // Ignore
            }
        }

        return false;
    }

    private static string JsonEscape(string? s)
    {
        return (s ?? "")
            .Replace("\\", "\\\\")
            .Replace("\"", "\\\"")
            .Replace("\r", "")
            .Replace("\n", " ");
    }

    private async Task EvalJsAsync(WebView wv, string script, int retries, bool swallow)
    {
        Exception? last = null;

        for (int i = 0; i < retries; i++)
        {
            try
            {
                await _jsLock.WaitAsync();
                try
                {
                    await Task.Delay(40);
                    await wv.EvaluateJavaScriptAsync(script);
                    return;
                }
                finally
                {
                    _jsLock.Release();
                }
            }
            catch (Exception ex)
            {
                last = ex;
                await Task.Delay(80);
            }
        }

        if (!swallow)
            throw last ?? new InvalidOperationException("EvaluateJavaScriptAsync fehlgeschlagen");
    }

    private Task EvalJsAsync(WebView wv, string script, int tries) => EvalJsAsync(wv, script, tries, swallow: true);

    private async Task<string?> EvalJsReturnAsync(WebView wv, string script)
    {
        await _jsLock.WaitAsync();
        try
        {
            return await wv.EvaluateJavaScriptAsync(script);
        }
        finally
        {
            _jsLock.Release();
        }
    }

    private static string NormalizeJsJsonArray(string? jsResult)
    {
        var v = (jsResult ?? "").Trim();

        if (string.Equals(v, "null", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(v, "undefined", StringComparison.OrdinalIgnoreCase))
            return "[]";

        // WebView liefert das Ergebnis teils als JSON-String in Quotes
        v = UnwrapJsString(v);

        if (string.IsNullOrWhiteSpace(v))
            return "[]";

        if (!v.TrimStart().StartsWith("[", StringComparison.Ordinal))
            return "[]";

        return v;
    }

    private static string UnwrapJsString(string? s)
    {
        s = (s ?? "").Trim();

        if (s.Length >= 2)
        {
            if ((s.StartsWith("\"") && s.EndsWith("\"")) || (s.StartsWith("'") && s.EndsWith("'")))
                s = s.Substring(1, s.Length - 2);
        }

        s = s.Replace("\\\"", "\"").Replace("\\\\", "\\");
        return s.Trim();
    }

    private void SetOverlayStatus(string text)
    {
        try
        {
            Dispatcher.Dispatch(() =>
            {
                if (LblOverlayStatus != null)
                    LblOverlayStatus.Text = text ?? "";
            });
        }
        catch { }
    }

    private void EntryToolSearch_TextChanged(object? sender, TextChangedEventArgs e)
    {
        ApplyToolFilter();
    }

    private void BtnCatAll_Clicked(object? sender, EventArgs e)
    {
        _activeCat = ToolCategory.All;
        UpdateCategoryButtonStyles();

        // WICHTIG: Beim Wechsel auf "Alle" MUSS das Taktikzeichen-Katalog neu staged-geladen werden.
        // Sonst bleibt _allTools leer (weil "Alle" früher nicht geladen hat) -> Tab ist leer.
        _ = RefreshTaktikzeichenCatalogAsync(false);
        ApplyToolFilter();
    }

    private void BtnCatVehicles_Clicked(object? sender, EventArgs e)
    {
        _activeCat = ToolCategory.Vehicles;
        UpdateCategoryButtonStyles();
        RebuildVehicleToolsFromVm();
        ApplyToolFilter();
    }

    private void BtnCatDv102_Clicked(object? sender, EventArgs e)
    {
        _activeCat = ToolCategory.Dv102;
        UpdateCategoryButtonStyles();

        // gleiche Logik wie bei Alle: Katalog muss ggf. nachgeladen werden
        _ = RefreshTaktikzeichenCatalogAsync(false);
        ApplyToolFilter();
    }

    private async void CvMapTools_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        try
        {
            if (e.CurrentSelection?.FirstOrDefault() is not MapToolItem item)
                return;

            await SetActiveToolAsync("icon", item.IconKey, null, item.Size);

            SetOverlayStatus($"Tool {item.Title}");

            // Selection resetten, sonst triggert jedes Setzen erneut SelectionChanged bei gleichem Item
            CvMapTools.SelectedItem = null;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine("CvMapTools_SelectionChanged failed: " + ex);
        }
    }

    private async void BtnToolNone_Clicked(object? sender, EventArgs e)
    {
        await SetActiveToolAsync("none", null, null, null);
        SetOverlayStatus("Tool None");
    }

    private async void BtnToolDelete_Clicked(object? sender, EventArgs e)
    {
        await SetActiveToolAsync("delete", null, null, null);
        SetOverlayStatus("Tool Delete");
    }

    private async void BtnToolText_Clicked(object? sender, EventArgs e)
    {
        var t = "";
        try { t = (EntryToolText?.Text ?? "").Trim(); } catch { }

        if (string.IsNullOrWhiteSpace(t))
            t = "Tag";

        await SetActiveToolAsync("text", null, t, null);
        SetOverlayStatus("Tool Tag");
    }

    private async void BtnLoadOverlays_Clicked(object? sender, EventArgs e)
    {
        // The user's load reads the overlays again, also when they were loaded for this Einsatz.
        await LoadAndApplyOverlaysAsync(applyToSmallToo: true, forceReload: true);
    }

    private async void BtnSaveOverlays_Clicked(object? sender, EventArgs e)
    {
        await SaveOverlaysFromBigMapAsync();
    }

    private async void BtnClearOverlays_Clicked(object? sender, EventArgs e)
    {
        try
        {
            var einsatznummer = (_vm.Einsatznummer ?? "").Trim();
            if (einsatznummer.Length == 0) return;

            if (!_navReadyBig)
                _navReadyBig = await WaitForJsReadyAsync(EinsatzMapWebViewBig);

            if (_navReadyBig)
                await EvalJsAsync(EinsatzMapWebViewBig, "window.clearOverlays && window.clearOverlays();", retries: 2, swallow: true);

            await _mapStore.PutOverlaysAsync(einsatznummer, new List<FelisEinsatzMapStore.FelisMapOverlayDto>());

            if (_navReadySmall)
            {
                await EvalJsAsync(EinsatzMapWebView, "window.clearOverlays && window.clearOverlays();", retries: 2, swallow: true);
                await EvalJsAsync(EinsatzMapWebView, "window.invalidateMapSize && window.invalidateMapSize();", retries: 2, swallow: true);
                await EvalJsAsync(EinsatzMapWebView, "window.fitToContent && window.fitToContent();", retries: 2, swallow: true);
            }

            SetOverlayStatus("Overlays gelöscht");
        }
        catch (Exception ex)
        {
            SetOverlayStatus("Fehler beim Löschen");
            System.Diagnostics.Debug.WriteLine("BtnClearOverlays_Clicked failed: " + ex);
        }
    }

    private async Task SetActiveToolAsync(string kind, string? iconKey, string? text, double? size)
    {
        try
        {
            var safeIconKey = iconKey ?? "";
            if (!string.IsNullOrWhiteSpace(safeIconKey))
                safeIconKey = NormalizeIconKeyForMap(safeIconKey);

            var opts =
                $"{{ kind: {JsString(kind ?? "none")}, iconKey: {JsString(safeIconKey)}, text: {JsString(text ?? "")}, size: {(size.HasValue ? size.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "null")} }}";

            var script = $"window.setActiveTool({opts});";

            if (_navReadyBig)
                await EvalJsAsync(EinsatzMapWebViewBig, script, retries: 2, swallow: true);

            if (_navReadySmall)
                await EvalJsAsync(EinsatzMapWebView, script, retries: 2, swallow: true);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine("SetActiveToolAsync failed: " + ex);
        }
    }

    private static string JsString(string s)
    {
        var v = (s ?? "")
            .Replace("\\", "\\\\")
            .Replace("\"", "\\\"")
            .Replace("\r", "")
            .Replace("\n", " ");
        return $"\"{v}\"";
    }

    protected override void OnParentSet()
    {
        base.OnParentSet();

        // Seite wurde entfernt: Handler abhängen und Ressourcen freigeben
        if (Parent == null)
        {
            try { EinsatzMapWebView.Navigated -= SmallWebView_Navigated; } catch { }
            try { EinsatzMapWebView.Navigating -= WebView_Navigating; } catch { }
            try { EinsatzMapWebViewBig.Navigated -= BigWebView_Navigated; } catch { }
            try { EinsatzMapWebViewBig.Navigating -= WebView_Navigating; } catch { }
            try { Loaded -= Page_Loaded; } catch { }

            _vm.PropertyChanged -= VmOnPropertyChanged;
            _vm.PropertyChanged -= VmOnOverlayChanged;

            if (_vm.Fahrzeuge is INotifyCollectionChanged fahrzeuge)
                fahrzeuge.CollectionChanged -= Fahrzeuge_CollectionChanged;

            try { CloseAufnahmenOverlay(); } catch { }
            try { _jsLock.Dispose(); } catch { }
        }
    }

    private static void SetCatButtonStyle(Button b, bool on)
    {
        if (b == null) return;

        b.BackgroundColor = on ? Color.FromArgb("#FFF200") : Color.FromArgb("#2A2A2A");
        b.TextColor = on ? Colors.Black : Colors.White;
    }
}
