using FireDB.Models;
using FireDB.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using SkiaSharp;
using Svg.Skia;
using System.Data;
using System.Text;
using System.Text.Json;

namespace FireDB.Views;

public partial class View_TaktikZeichen : ContentView
{
    private readonly MainPage _mainPage;
    private readonly TaktikZeichenStore _store;
    private readonly FahrzeugMiniStore _storeFahrzeugMini;

    private bool _isLoadedOnce;

    // WebView/JS readiness & overlay control
    private bool _previewReady = false;
    private readonly SemaphoreSlim _jsLock = new(1, 1);

    private TaskCompletionSource<bool> _navTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private string _currentStateJson = "{}";

    // UI state
    private bool _suppressStateEvents = false;
    private Guid? _currentId = null;

    // Lists
    private List<TaktikZeichenListItemDto> _saved = new();

    // ObservableCollection for CollectionView
    private readonly System.Collections.ObjectModel.ObservableCollection<TaktikZeichenListItemDto> _savedVm = new();

    private List<FahrzeugMiniDto> _fahrzeuge = new();

    private List<TaktikOptionItem> _optGrundzeichen = new();
    private List<TaktikOptionItem> _optOrganisation = new();
    private List<TaktikOptionItem> _optEinheit = new();
    private List<TaktikOptionItem> _optVerwaltungsstufe = new();
    private List<TaktikOptionItem> _optFunktion = new();
    private List<TaktikOptionItem> _optFachaufgabe = new();

    // Debounce
    private CancellationTokenSource? _debounceCts;

    // Search debounce (optional)
    private CancellationTokenSource? _savedSearchCts;

    // PNG cache
    private byte[]? _cachedPngBytes = null;
    private string _cachedPngStateJson = "";

    public View_TaktikZeichen(MainPage mainPage, TaktikZeichenStore store, FahrzeugMiniStore storeFahrzeugMini)
    {
        InitializeComponent();

        _mainPage = mainPage;
        _store = store;
        _storeFahrzeugMini = storeFahrzeugMini;

        Loaded += View_TaktikZeichen_Loaded;
        SizeChanged += View_TaktikZeichen_SizeChanged;

        CvSaved.ItemsSource = _savedVm;
    }

    private void View_TaktikZeichen_SizeChanged(object sender, EventArgs e)
    {
        // Wir halten es simpel: Preview = 75% der verfuegbaren Hoehe (Ende der Seite).
        // Das ist ein "Soft-Fix", solange wir nicht sicher ein HeightRequest im XAML setzen koennen.
        var h = this.Height;
        if (h <= 0) return;

        var target = h * 0.75;
        // Schutz: nicht unter 240px
        if (target < 240) target = 240;

        WvPreview.HeightRequest = target;
    }

    private async Task<string?> EvalJsSafeAsync(string js)
    {
        try
        {
            return await MainThread.InvokeOnMainThreadAsync(() => WvPreview.EvaluateJavaScriptAsync(js));
        }
        catch
        {
            return null;
        }
    }

    private async Task SetPreviewHtmlSafeAsync(string html)
    {
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            _navTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            WvPreview.Source = new HtmlWebViewSource
            {
                Html = html,
                BaseUrl = "ms-appx-web:///TaktikZeichen/" // passt zu Resources/Raw/TaktikZeichen
            };
        });
    }

    private async void View_TaktikZeichen_Loaded(object sender, EventArgs e)
    {
        if (_isLoadedOnce) return;
        _isLoadedOnce = true;

        try
        {
            await InitAsync();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }

    private async Task InitAsync()
    {
        // Pickers (offline Repo)
        await LoadPickerDataOfflineAsync();

        // Fahrzeuge
        await LoadFahrzeugeAsync();

        // Saved list
        await RefreshSavedAsync();

        NewState();

        // Preview laden
        try
        {
            _previewReady = false;

            _navTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            await LoadPreviewHtmlWithInlineJsAsync();

            await WaitForPreviewReadyAsync();
            await PushStateToPreviewDebouncedAsync();
        }
        catch (Exception ex)
        {
            _previewReady = false;
            await _mainPage.DisplayAlert("Preview-Fehler", ex.Message, "OK");
        }
    }

    private async Task LoadPreviewHtmlWithInlineJsAsync()
    {
        // 1) Bundle JS/HTML aus Resources/Raw laden
        var previewHtml = await TryReadAssetAsync(new[]
        {
            "TaktikZeichen/preview.html",
            "taktik/preview.html",
            "preview.html"
        });

        var js = await TryReadAssetAsync(new[]
        {
            "TaktikZeichen/taktische-zeichen-generator.iife.js",
            "TaktikZeichen/lib/taktische-zeichen-generator.iife.js",
            "taktik/lib/taktische-zeichen-generator.iife.js",
            "taktik/taktische-zeichen-generator.iife.js",
            "lib/taktische-zeichen-generator.iife.js",
            "taktische-zeichen-generator.iife.js"
        });

        if (string.IsNullOrWhiteSpace(previewHtml))
            throw new Exception("preview.html konnte nicht aus den App-Ressourcen geladen werden (Resources/Raw/...).");

        if (string.IsNullOrWhiteSpace(js))
            throw new Exception("taktische-zeichen-generator.iife.js konnte nicht aus den App-Ressourcen geladen werden (Resources/Raw/TaktikZeichen/...).");

        // 2) externen script-Tag entfernen + JS inline einsetzen
        string finalHtml = System.Text.RegularExpressions.Regex.Replace(
            previewHtml,
            @"<script[^>]+src\s*=\s*[""'][^""']*taktische-zeichen-generator\.iife\.js[""'][^>]*>\s*</script>",
            "",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase
        );

        var inlineScript = "<script>\n" + js + "\n</script>\n";

        int headClose = finalHtml.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
        if (headClose >= 0)
            finalHtml = finalHtml.Insert(headClose, inlineScript);
        else
            finalHtml = inlineScript + finalHtml;

        await SetPreviewHtmlSafeAsync(finalHtml);

        var completed = await Task.WhenAny(_navTcs.Task, Task.Delay(8000));
        if (completed != _navTcs.Task)
            throw new Exception("Preview konnte nicht geladen werden (WebView Navigation Timeout).");
    }

    private async Task<string?> TryReadAssetAsync(IEnumerable<string> candidates)
    {
        foreach (var p in candidates)
        {
            try
            {
                using var stream = await FileSystem.OpenAppPackageFileAsync(p);
                using var reader = new StreamReader(stream, Encoding.UTF8);
                return await reader.ReadToEndAsync();
            }
            catch { }
        }
        return null;
    }

    private void WvPreview_Navigated(object sender, WebNavigatedEventArgs e)
    {
        try { _navTcs.TrySetResult(true); } catch { }
    }

    private async Task WaitForPreviewReadyAsync()
    {
        for (int i = 0; i < 160; i++)
        {
            var t = await EvalJsSafeAsync("typeof window.setStateJson");
            if (string.Equals((t ?? "").Trim().Trim('"'), "function", StringComparison.OrdinalIgnoreCase))
            {
                _previewReady = true;
                return;
            }
            await Task.Delay(50);
        }
        throw new Exception("Preview ist nicht bereit: window.setStateJson wurde nicht verfuegbar.");
    }

    // ---------------------------
    // Offline Daten laden (Repo JSON)
    // ---------------------------
    private async Task LoadPickerDataOfflineAsync()
    {
        _optGrundzeichen = await TryLoadOptionsAsync("taktik/data/grundzeichen.ts");
        _optOrganisation = await TryLoadOptionsAsync("taktik/data/organisationen.ts");
        _optEinheit = await TryLoadOptionsAsync("taktik/data/einheiten.ts");
        _optVerwaltungsstufe = await TryLoadOptionsAsync("taktik/data/verwaltungsstufen.ts");
        _optFunktion = await TryLoadOptionsAsync("taktik/data/funktionen.ts");
        _optFachaufgabe = await TryLoadOptionsAsync("taktik/data/fachaufgaben.ts");

        PkGrundzeichen.ItemsSource = _optGrundzeichen.Select(x => x.Label).ToList();
        PkOrganisation.ItemsSource = _optOrganisation.Select(x => x.Label).ToList();
        PkEinheit.ItemsSource = _optEinheit.Select(x => x.Label).ToList();
        PkVerwaltungsstufe.ItemsSource = _optVerwaltungsstufe.Select(x => x.Label).ToList();
        PkFunktion.ItemsSource = _optFunktion.Select(x => x.Label).ToList();
        PkFachaufgabe.ItemsSource = _optFachaufgabe.Select(x => x.Label).ToList();

        ResetPickersToNone();
    }

    private async Task<List<TaktikOptionItem>> TryLoadOptionsAsync(string path)
    {
        try { return await TaktikRepoOptionsLoader.LoadIdLabelListAsync(path); }
        catch { return new List<TaktikOptionItem>(); }
    }

    private static string? GetSelectedOptionId(Picker pk, List<TaktikOptionItem> src)
    {
        var sel = pk.SelectedIndex;
        if (sel < 0 || sel >= src.Count) return null;
        return src[sel].Id;
    }

    private void ResetPickersToNone()
    {
        PkGrundzeichen.SelectedIndex = -1;
        PkOrganisation.SelectedIndex = -1;
        PkEinheit.SelectedIndex = -1;
        PkVerwaltungsstufe.SelectedIndex = -1;
        PkFunktion.SelectedIndex = -1;
        PkFachaufgabe.SelectedIndex = -1;

        PkFahrzeug.SelectedIndex = -1; // moeglichst "kein" fuer Save im linken Bereich
    }

    private async Task LoadFahrzeugeAsync()
    {
        _fahrzeuge = await _storeFahrzeugMini.ListAsync();
        PkFahrzeug.ItemsSource = _fahrzeuge.Select(f => f.Display).ToList();
        PkFahrzeug.SelectedIndex = -1;

        // Overlay-Picker
        if (PkBindFahrzeug != null)
        {
            PkBindFahrzeug.ItemsSource = _fahrzeuge.Select(f => f.Display).ToList();
            PkBindFahrzeug.SelectedIndex = -1;
        }
    }

    // ---------------------------
    // Saved List (Search optional)
    // ---------------------------
    private async Task RefreshSavedAsync(string? q = null)
    {
        _saved = await _store.ListAsync(q);

        // UI update im Main Thread ist wichtig
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            _savedVm.Clear();
            foreach (var it in _saved) _savedVm.Add(it);
            CvSaved.SelectedItem = null;
        });
    }

    private void SbSaved_TextChanged(object sender, TextChangedEventArgs e)
    {
        _savedSearchCts?.Cancel();
        _savedSearchCts = new CancellationTokenSource();
        var ct = _savedSearchCts.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(250, ct);
                if (ct.IsCancellationRequested) return;

                var q = SbSaved.Text?.Trim();
                await RefreshSavedAsync(string.IsNullOrWhiteSpace(q) ? null : q);
            }
            catch { }
        });
    }

    private async void CvSaved_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var item = (e.CurrentSelection?.FirstOrDefault()) as TaktikZeichenListItemDto;
        if (item == null) return;

        try
        {
            var action = await _mainPage.DisplayActionSheet(item.name ?? "Zeichen", "Abbrechen", "Löschen", "Öffnen");
            if (string.Equals(action, "Öffnen", StringComparison.OrdinalIgnoreCase))
            {
                await OpenSavedAsync(item);
                return;
            }
            if (string.Equals(action, "Löschen", StringComparison.OrdinalIgnoreCase))
            {
                await DeleteSavedAsync(item);
                return;
            }
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
        finally
        {
            CvSaved.SelectedItem = null;
        }
    }

    private async Task OpenSavedAsync(TaktikZeichenListItemDto item)
    {
        var detail = await _store.GetAsync(item.taktik_zeichen_id);

        FillUiFromStateJson(detail.state_json);

        _suppressStateEvents = true;
        _currentId = detail.taktik_zeichen_id;
        EntName.Text = detail.name;
        _suppressStateEvents = false;

        if (detail.fahrzeug_id.HasValue)
            SetFahrzeugByGuid(detail.fahrzeug_id.Value);

        _currentStateJson = BuildStateJson();

        // Cache invalidieren
        _cachedPngBytes = null;
        _cachedPngStateJson = "";

        await PushStateToPreviewAsync();
    }

    private async Task DeleteSavedAsync(TaktikZeichenListItemDto item)
    {
        var ok = await _mainPage.DisplayAlert("Loeschen", $"\"{item.name}\" wirklich loeschen?", "Ja", "Nein");
        if (!ok) return;

        await _store.DeleteAsync(item.taktik_zeichen_id);

        if (_currentId.HasValue && _currentId.Value == item.taktik_zeichen_id)
        {
            NewState();
            await PushStateToPreviewDebouncedAsync();
        }

        var q = SbSaved.Text?.Trim();
        await RefreshSavedAsync(string.IsNullOrWhiteSpace(q) ? null : q);
    }

    // ---------------------------
    // State -> UI / UI -> State
    // ---------------------------
    private void NewState()
    {
        _suppressStateEvents = true;

        _currentId = null;
        EntName.Text = "";
        EntZusatztext.Text = "";
        ResetPickersToNone();

        _currentStateJson = BuildStateJson();

        _cachedPngBytes = null;
        _cachedPngStateJson = "";

        _suppressStateEvents = false;
    }

    private string BuildStateJson()
    {
        var state = new
        {
            name = (EntName.Text ?? "").Trim(),
            zusatztext = (EntZusatztext.Text ?? "").Trim(),

            grundzeichen = GetSelectedOptionId(PkGrundzeichen, _optGrundzeichen),
            organisation = GetSelectedOptionId(PkOrganisation, _optOrganisation),
            einheit = GetSelectedOptionId(PkEinheit, _optEinheit),
            verwaltungsstufe = GetSelectedOptionId(PkVerwaltungsstufe, _optVerwaltungsstufe),
            funktion = GetSelectedOptionId(PkFunktion, _optFunktion),
            fachaufgabe = GetSelectedOptionId(PkFachaufgabe, _optFachaufgabe),

            fahrzeug_id = GetSelectedFahrzeugId()
        };

        return JsonSerializer.Serialize(state);
    }

    private Guid? GetSelectedFahrzeugId()
    {
        var sel = PkFahrzeug.SelectedIndex;
        if (sel < 0 || sel >= _fahrzeuge.Count) return null;
        return _fahrzeuge[sel].fahrzeug_id;
    }

    private Guid? GetOverlaySelectedFahrzeugId()
    {
        var sel = PkBindFahrzeug.SelectedIndex;
        if (sel < 0 || sel >= _fahrzeuge.Count) return null;
        return _fahrzeuge[sel].fahrzeug_id;
    }

    private async Task PushStateToPreviewAsync()
    {
        if (!_previewReady) return;

        await _jsLock.WaitAsync();
        try
        {
            var json = string.IsNullOrWhiteSpace(_currentStateJson) ? "{}" : _currentStateJson;
            var js = "window.setStateJson(" + json + ");";
            await EvalJsSafeAsync(js);
        }
        finally
        {
            _jsLock.Release();
        }
    }

    private async Task PushStateToPreviewDebouncedAsync()
    {
        _debounceCts?.Cancel();
        _debounceCts = new CancellationTokenSource();
        var ct = _debounceCts.Token;

        await Task.Delay(150);
        if (ct.IsCancellationRequested) return;

        await PushStateToPreviewAsync();
    }

    private void FillUiFromStateJson(string stateJson)
    {
        _suppressStateEvents = true;
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(stateJson) ? "{}" : stateJson);
            var root = doc.RootElement;

            EntName.Text = ReadString(root, "name") ?? EntName.Text ?? "";
            EntZusatztext.Text = ReadString(root, "zusatztext") ?? "";

            SetPickerById(PkGrundzeichen, _optGrundzeichen, ReadString(root, "grundzeichen"));
            SetPickerById(PkOrganisation, _optOrganisation, ReadString(root, "organisation"));
            SetPickerById(PkEinheit, _optEinheit, ReadString(root, "einheit"));
            SetPickerById(PkVerwaltungsstufe, _optVerwaltungsstufe, ReadString(root, "verwaltungsstufe"));
            SetPickerById(PkFunktion, _optFunktion, ReadString(root, "funktion"));
            SetPickerById(PkFachaufgabe, _optFachaufgabe, ReadString(root, "fachaufgabe"));

            var fidStr = ReadString(root, "fahrzeug_id");
            if (Guid.TryParse(fidStr, out var fid))
                SetFahrzeugByGuid(fid);
            else
                PkFahrzeug.SelectedIndex = -1;
        }
        catch
        {
            // silent
        }
        finally
        {
            _suppressStateEvents = false;
        }
    }

    private static string? ReadString(JsonElement root, string propName)
    {
        try
        {
            if (!root.TryGetProperty(propName, out var v)) return null;
            return v.ValueKind == JsonValueKind.String ? v.GetString() :
                   v.ValueKind == JsonValueKind.Number ? v.GetRawText() :
                   v.ValueKind == JsonValueKind.True ? "true" :
                   v.ValueKind == JsonValueKind.False ? "false" :
                   v.GetRawText();
        }
        catch
        {
            return null;
        }
    }

    private static void SetPickerById(Picker pk, List<TaktikOptionItem> src, string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            pk.SelectedIndex = -1;
            return;
        }

        var idx = src.FindIndex(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
        pk.SelectedIndex = idx; // -1 wenn nicht gefunden
    }

    private void SetFahrzeugByGuid(Guid fid)
    {
        int i = _fahrzeuge.FindIndex(x => x.fahrzeug_id == fid);
        PkFahrzeug.SelectedIndex = i;
    }

    private async void AnyPickerChanged(object sender, EventArgs e)
    {
        if (_suppressStateEvents) return;
        _currentStateJson = BuildStateJson();

        // Cache invalidieren
        _cachedPngBytes = null;
        _cachedPngStateJson = "";

        await PushStateToPreviewDebouncedAsync();
    }

    private async void AnyStateChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressStateEvents) return;
        _currentStateJson = BuildStateJson();

        _cachedPngBytes = null;
        _cachedPngStateJson = "";

        await PushStateToPreviewDebouncedAsync();
    }

    private async void BtnNeu_Clicked(object sender, EventArgs e)
    {
        NewState();
        await PushStateToPreviewDebouncedAsync();
    }

    private async void BtnSave_Clicked(object sender, EventArgs e)
    {
        try
        {
            var name = (EntName.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                await _mainPage.DisplayAlert("Hinweis", "Bitte einen Namen eingeben.", "OK");
                return;
            }

            var fid = GetSelectedFahrzeugId();
            _currentStateJson = BuildStateJson();

            if (_currentId == null)
            {
                var created = await _store.CreateAsync(new TaktikZeichenCreateDto
                {
                    name = name,
                    state_json = _currentStateJson,
                    fahrzeug_id = fid
                });

                _currentId = created.taktik_zeichen_id;
            }
            else
            {
                await _store.UpdateAsync(_currentId.Value, new TaktikZeichenUpdateDto
                {
                    name = name,
                    state_json = _currentStateJson,
                    fahrzeug_id = fid
                });
            }

            // Cache invalidieren (Name/State geaendert)
            _cachedPngBytes = null;
            _cachedPngStateJson = "";

            var q = SbSaved.Text?.Trim();
            await RefreshSavedAsync(string.IsNullOrWhiteSpace(q) ? null : q);

            await _mainPage.DisplayAlert("OK", "Gespeichert.", "OK");
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler (Speichern)", ex.Message, "OK");
        }
    }

    private async Task<byte[]> GetOrGeneratePngBytesAsync()
    {
        _currentStateJson = BuildStateJson();

        if (_cachedPngBytes != null && string.Equals(_cachedPngStateJson, _currentStateJson, StringComparison.Ordinal))
            return _cachedPngBytes;

        var bytes = await GeneratePngBytesAsync();
        _cachedPngBytes = bytes;
        _cachedPngStateJson = _currentStateJson;
        return bytes;
    }

    // ---------------------------
    // PNG Erzeugung (JS -> SVG -> Skia -> PNG)
    // ---------------------------
    private async Task<byte[]> GeneratePngBytesAsync()
    {
        if (!_previewReady)
            throw new InvalidOperationException("Preview ist noch nicht bereit.");

        _currentStateJson = BuildStateJson();

        // WICHTIG: im Export muss der neueste State sicher in der WebView stehen
        await PushStateToPreviewAsync();

        string raw;
        await _jsLock.WaitAsync();
        try
        {
            // Liefert Base64, dann Bytes, dann in .NET wieder als UTF-8 String dekodieren.
            // Dadurch ist der String im .NET-Runtime Unicode (kein Windows-1252 Mojibake).
            raw = await EvalJsSafeAsync("window.getSvgOuterHtmlB64Json ? window.getSvgOuterHtmlB64Json() : ''") ?? "";
        }
        finally
        {
            _jsLock.Release();
        }

        string diag;
        var b64 = NormalizeBase64FromWebView(raw, out diag);

        if (string.IsNullOrWhiteSpace(b64))
        {
            // Diagnose: Falls JS evtl. anders antwortet (null/undefined), zusaetzlich out.innerHTML als Fallback
            var fallback = SafeDecodeJsonLikeString(await EvalJsSafeAsync("window.getOutInnerHtmlJson ? window.getOutInnerHtmlJson() : ''"));
            if (fallback.Length > 220) fallback = fallback.Substring(0, 220) + "...";

            throw new Exception("Kein gueltiges Base64 aus dem Preview erhalten.\n" + diag + "\n\nDiagnose (out.innerHTML Anfang):\n" + fallback);
        }

        string svgText;
        try
        {
            var bytes = Convert.FromBase64String(b64);
            svgText = Encoding.UTF8.GetString(bytes);
        }
        catch (FormatException fex)
        {
            // Wir zeigen dann wenigstens, was wir verarbeitet haben.
            var preview = b64.Length > 120 ? b64.Substring(0, 120) + "..." : b64;
            throw new Exception("Base64 ist ungueltig.\n" + fex.Message + "\nAnfang:\n" + preview);
        }

        if (string.IsNullOrWhiteSpace(svgText) || svgText.IndexOf("<svg", StringComparison.OrdinalIgnoreCase) < 0)
        {
            var preview = (svgText.Length > 240 ? svgText.Substring(0, 240) + "..." : svgText);
            throw new Exception("SVG ist leer oder ungueltig.\nAnfang:\n" + preview);
        }

        return ConvertSvgToTransparentPng(svgText, scale: 2f);
    }

    private static byte[] ConvertSvgToTransparentPng(string svgText, float scale)
    {
        var svg = new SKSvg();
        svg.FromSvg(svgText);

        if (svg.Picture == null)
            throw new Exception("SVG konnte nicht geparsed werden (Picture ist null).");

        var cullRect = svg.Picture.CullRect;

        int wBase = (int)Math.Ceiling(cullRect.Width);
        int hBase = (int)Math.Ceiling(cullRect.Height);

        if (wBase <= 0) wBase = 512;
        if (hBase <= 0) hBase = 512;

        int w = Math.Max(1, (int)Math.Ceiling(wBase * scale));
        int h = Math.Max(1, (int)Math.Ceiling(hBase * scale));

        var info = new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var surface = SKSurface.Create(info);
        if (surface == null) throw new Exception("SKSurface.Create failed.");

        var canvas = surface.Canvas;

        // IMPORTANT: transparent
        canvas.Clear(SKColors.Transparent);
        canvas.Scale(scale);

        canvas.DrawPicture(svg.Picture);
        canvas.Flush();

        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Png, quality: 100);
        return data.ToArray();
    }

    // ---------------------------
    // PNG speichern lokal (SaveFileDialog)
    // ---------------------------
    private async void BtnSavePng_Clicked(object sender, EventArgs e)
    {
        try
        {
            var pngBytes = await GetOrGeneratePngBytesAsync();

            var suggested = BuildSuggestedPngFileName();
#if WINDOWS
            var file = await PickSaveFileWindowsAsync(suggested);
            if (file == null) return; // abgebrochen

            await SaveBytesToStorageFileAsync(file, pngBytes);
            await _mainPage.DisplayAlert("OK", $"PNG gespeichert:\n{file.Path}", "OK");
#else
            var file = await CommunityToolkit.Maui.Storage.FileSaver.Default.SaveAsync(suggested, new MemoryStream(pngBytes));
            file.EnsureSuccess();
            await _mainPage.DisplayAlert("OK", $"PNG gespeichert:\n{file.FilePath}", "OK");
#endif
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler (PNG speichern)", ex.Message, "OK");
        }
    }

    private async void BtnUploadPng_Clicked(object sender, EventArgs e)
    {
        try
        {
            if (_currentId == null)
            {
                await _mainPage.DisplayAlert("Hinweis", "Bitte zuerst speichern (damit eine ID existiert).", "OK");
                return;
            }

            // Fahrzeugliste bereit ?
            if (_fahrzeuge.Count == 0)
                await LoadFahrzeugeAsync();

            if (PkBindFahrzeug != null && PkBindFahrzeug.SelectedIndex < 0 && _fahrzeuge.Count > 0)
                PkBindFahrzeug.SelectedIndex = -1; // bewusst leer lassen

            ShowPngSystemOverlay();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler (PNG ins System)", ex.Message, "OK");
        }
    }

    private void ShowPngSystemOverlay()
    {
        WvPreview.IsVisible = false;
        AiPngOverlayBusy.IsVisible = false;
        AiPngOverlayBusy.IsRunning = false;

        BtnSaveToFelis.IsEnabled = true;
        BtnBindToVehicle.IsEnabled = true;
        if (PkBindFahrzeug != null)
            PkBindFahrzeug.IsEnabled = true;

        PngSystemOverlay.IsVisible = true;
    }

    private void HidePngSystemOverlay()
    {
        PngSystemOverlay.IsVisible = false;
        AiPngOverlayBusy.IsVisible = false;
        AiPngOverlayBusy.IsRunning = false;
        WvPreview.IsVisible = true;
    }

    private void SetPngOverlayBusy(bool busy)
    {
        AiPngOverlayBusy.IsVisible = busy;
        AiPngOverlayBusy.IsRunning = busy;

        BtnSaveToFelis.IsEnabled = !busy;
        BtnBindToVehicle.IsEnabled = !busy;
        if (PkBindFahrzeug != null)
            PkBindFahrzeug.IsEnabled = !busy;
    }

    private void BtnPngOverlayClose_Clicked(object sender, EventArgs e)
    {
        HidePngSystemOverlay();
    }

    private async void BtnSaveToFelis_Clicked(object sender, EventArgs e)
    {
        try
        {
            if (_currentId == null) return;

            SetPngOverlayBusy(true);

            var pngBytes = await GetOrGeneratePngBytesAsync();

            await _store.UploadPngAsync(_currentId.Value, pngBytes, null);

            HidePngSystemOverlay();
            await _mainPage.DisplayAlert("OK", "In Felis gespeichert.", "OK");
        }
        catch (Exception ex)
        {
            SetPngOverlayBusy(false);
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }

    private async void BtnBindToVehicle_Clicked(object sender, EventArgs e)
    {
        try
        {
            if (_currentId == null) return;

            var fid = GetOverlaySelectedFahrzeugId();
            if (fid == null)
            {
                await _mainPage.DisplayAlert("Hinweis", "Bitte ein Fahrzeug auswählen.", "OK");
                return;
            }

            SetPngOverlayBusy(true);

            var pngBytes = await GetOrGeneratePngBytesAsync();
            await _store.UploadPngAsync(_currentId.Value, pngBytes, fid.Value);

            HidePngSystemOverlay();
            await _mainPage.DisplayAlert("OK", "An Fahrzeug gebunden.", "OK");
        }
        catch (Exception ex)
        {
            SetPngOverlayBusy(false);
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }

    // ---------------------------
    // Helpers: File naming
    // ---------------------------
    private string BuildSuggestedPngFileName()
    {
        var name = (EntName.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(name))
            name = "Taktikzeichen";

        var safeName = SanitizeFileName(name);
        var ts = DateTime.Now.ToString("yyyyMMdd_HHmmss");

        return $"{safeName}_{ts}.png";
    }

    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(name.Length);

        foreach (var ch in name)
            sb.Append(invalid.Contains(ch) ? '_' : ch);

        var s = sb.ToString().Trim();
        if (string.IsNullOrWhiteSpace(s)) s = "Taktikzeichen";
        return s;
    }

    // ---------------------------
    // Base64 cleanup
    // ---------------------------
    private static string NormalizeBase64FromWebView(string? raw, out string diag)
    {
        var start = raw ?? "";
        var s = start.Trim();

        // Falls unerwartet JSON-String rückgegeben wird: sicher dekodieren
        s = SafeDecodeJsonLikeString(s);

        // Müll entfernen: Quotes, Leerzeichen, Zeilenumbrüche etc.
        var sb = new StringBuilder(s.Length);
        int removed = 0;

        foreach (var ch in s)
        {
            if ((ch >= 'A' && ch <= 'Z') ||
                (ch >= 'a' && ch <= 'z') ||
                (ch >= '0' && ch <= '9') ||
                ch == '+' || ch == '/' || ch == '=')
            {
                sb.Append(ch);
            }
            else
            {
                removed++;
            }
        }

        var cleaned = sb.ToString();

        var first24 = cleaned.Length > 24 ? cleaned.Substring(0, 24) : cleaned;

        diag =
            $"rawLen={start.Length}, afterDecodeLen={s.Length}, cleanedLen={cleaned.Length}, removed={removed}, " +
            $"startsWith={first24}";

        return cleaned;
    }

    private static string SafeDecodeJsonLikeString(string? raw)
    {
        var s = (raw ?? "").Trim();
        if (string.IsNullOrWhiteSpace(s)) return "";

        if (String.Equals(s, "null", StringComparison.OrdinalIgnoreCase)) return "";
        if (String.Equals(s, "undefined", StringComparison.OrdinalIgnoreCase)) return "";

        // Normale JSON-Quote am Anfang/Ende vorhanden
        try
        {
            if (s.StartsWith("\"") && s.EndsWith("\"") && s.Length >= 2)
            {
                return JsonSerializer.Deserialize<string>(s) ?? "";
            }
        }
        catch { }

        // Backslash-escaped Quote am Anfang (oft bei EvaluateJavaScriptAsync)
        if (s.StartsWith("\\\""))
        {
            // Beginn abschneiden
            if (s.EndsWith("\\\"") && s.Length >= 4) s = s.Substring(2, s.Length - 4);
            else s = s.Substring(2);

            // wichtige Escapes zurückbauen
            s = s.Replace("\\\\", "\\").Replace("\\\"", "\"").Replace("\\n", "\n").Replace("\\r", "\r").Replace("\\t", "\t");
            return s;
        }

        return s;
    }

#if WINDOWS
    // ---------------------------
    // Windows: SaveFileDialog + Save
    // ---------------------------
    private static async Task<Windows.Storage.StorageFile?> PickSaveFileWindowsAsync(string suggestedFileName)
    {
        var p = new Windows.Storage.Pickers.FileSavePicker();
        p.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.PicturesLibrary;

        var baseName = Path.GetFileNameWithoutExtension(suggestedFileName);
        p.SuggestedFileName = baseName;
        p.FileTypeChoices.Add("PNG", new List<string> { ".png" });

        var hwnd = GetMainWindowHandle();
        if (hwnd == IntPtr.Zero)
            throw new Exception("Kein Window-Handle gefunden. SaveFilePicker kann nicht initialisiert werden.");

        WinRT.Interop.InitializeWithWindow.Initialize(p, hwnd);

        return await p.PickSaveFileAsync();
    }

    private static IntPtr GetMainWindowHandle()
    {
        try
        {
            var w = Application.Current?.Windows?.FirstOrDefault();
            var platformWindow = w?.Handler?.PlatformView;

            if (platformWindow is Microsoft.Maui.MauiWinUIWindow mw)
                return WinRT.Interop.WindowNative.GetWindowHandle(mw);
        }
        catch { }

        return IntPtr.Zero;
    }

    private static async Task SaveBytesToStorageFileAsync(Windows.Storage.StorageFile file, byte[] bytes)
    {
        using var ras = await file.OpenAsync(Windows.Storage.FileAccessMode.ReadWrite);
        using var s = ras.AsStreamForWrite();

        s.SetLength(0);
        await s.WriteAsync(bytes, 0, bytes.Length);
        await s.FlushAsync();
    }
#endif
}
