/*
 * Shows breathing-apparatus devices, masks and the latest usage records, all fetched as JSON from
 * the client returned by MainPage.CreateApiClient, and builds their cards in code. On Loaded a
 * fresh cancellation source is created, then the device and mask lists are loaded, then the
 * history. Unloaded cancels that source and empties all three stacks. The reload button and the
 * limit picker each swap in a new source and run the same two loads in order. Export downloads a
 * spreadsheet into the cache directory and offers to open it.
 */
using FireDB.Models;
using FireDB.Models.AtemschutzModels;
using FireDB.Services;
using System.Net.Http.Json;

namespace FireDB.Views;

public partial class View_PADoku : ContentView
{
    /// <summary>
    /// One row of the nutzung_pa_geraet response, read by GetFromJsonAsync, so the property names
    /// must match the JSON keys; the nullable ids are shown as "—" through Part.
    /// </summary>
    private sealed record NutzungRowDto(
            int nutzung_pa_geraet_id,
            Guid? einsatz_id,
            string einsatznummer,
            Guid? dienst_id,
            string dienstnummer,
            Guid mitglied_id,
            string mitgliedvorname,
            string mitgliednachname,
            int pageraet_id,
            int pa_maske_id,
            int? flaschen_id,
            int? lungenautomat_id,
            int? grundgeraet_id,
            DateTime created_at);

    private readonly MainPage _mainPage;
    private readonly IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto> _storeEinsatz;
    private readonly IDataStoreStringId<PAGeraeteReadDto, PAGeraeteCreateDto, PAGeraeteUpdateDto> _storePAGeraet;
    /// <summary>
    /// Shared by Loaded, Unloaded and both reload handlers; each new load replaces it, so a load
    /// still running on the old token sees cancellation and stops.
    /// </summary>
    private CancellationTokenSource? _lifecycleCts;

    private readonly double DeviceTitleFontSize = 10;
    private readonly double DeviceMetaFontSize = 8;
    private readonly double DeviceStatusFontSize = 9;

    private readonly double HistoryHeaderFontSize = 10;
    private readonly double HistoryDetailsFontSize = 9;
    /// <summary>
    /// Sent as the limit query parameter and shown in the title; it changes only when
    /// OnHistoryLimitChanged parses a picker entry.
    /// </summary>
    private int _historyLimit = 5;

    public View_PADoku(
        MainPage mainPage,
        IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto> storeEinsatz,
        IDataStoreStringId<PAGeraeteReadDto, PAGeraeteCreateDto, PAGeraeteUpdateDto> storePAGeraet)
    {
        InitializeComponent();
        _mainPage = mainPage;
        _storeEinsatz = storeEinsatz;
        _storePAGeraet = storePAGeraet;
        PickerHistoryLimit.SelectedIndex = 0;
        UpdateHistoryTitle();

        // Cancels and disposes any earlier source first, so a view that is loaded again after
        // unloading starts with a live token; the history is fetched only after the device and
        // mask lists finish.
        Loaded += async (_, __) =>
        {
            _lifecycleCts?.Cancel();
            _lifecycleCts?.Dispose();
            _lifecycleCts = new CancellationTokenSource();

            await ReloadTopAsync(_lifecycleCts.Token);
            await LoadHistoryAsync(_lifecycleCts.Token);
        };

        Unloaded += (_, __) =>
        {
            // Any exception from Cancel is swallowed so unloading always goes on to clear the
            // lists.
            try { _lifecycleCts?.Cancel(); } catch { }

            GeraeteStack.Children.Clear(); MaskenStack.Children.Clear(); HistoryStack.Children.Clear();
            // Placeholders are turned back on so a reloaded view shows the empty state until new
            // data arrives.
            GeraeteEmpty.IsVisible = MaskenEmpty.IsVisible = HistoryEmpty.IsVisible = true;
        };
    }
    private void UpdateHistoryTitle()
    {
        HistoryTitleLabel.Text = $"Dokumentation – letzte {_historyLimit} Nutzungen";
    }
    /// <summary>
    /// A null value, or one within a day of DateTime.MinValue such as default(DateTime), counts as
    /// missing and gives "—"; anything else is converted to local time and printed as
    /// day.month.year.
    /// </summary>
    private static string DateToText(DateTime? dt)
        => dt is null || dt.Value <= DateTime.MinValue.AddDays(1)
            ? "—"
            : dt.Value.ToLocalTime().ToString("dd.MM.yyyy");

    private static View MakeThinDivider() => new BoxView
    {
        HeightRequest = 1,
        BackgroundColor = Colors.Black,
        Opacity = 0.08,
        Margin = new Thickness(0, 6)
    };

    /// <summary>
    /// Title line holds id and barcode; below it a two-column grid holds the meta text and a green
    /// or red readiness label chosen by aktiv.
    /// </summary>
    private View MakeDeviceCard(string id, string barcode, string checker, string next, string ort, bool aktiv)
    {
        var card = new VerticalStackLayout { Spacing = 4, Padding = new Thickness(8) };
        card.Children.Add(new Label { Text = $"{id}  •  {barcode}", FontAttributes = FontAttributes.Bold, FontSize = DeviceTitleFontSize });

        // The star column takes the leftover width, so the meta text truncates while the status
        // label in the auto column stays whole.
        var bottom = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 8 };

        var meta = new Label { Text = $"{checker}  •  Nächster Check: {next}  •  Standort: {ort}", FontSize = DeviceMetaFontSize, Opacity = .7, LineBreakMode = LineBreakMode.TailTruncation, VerticalTextAlignment = TextAlignment.Center };
        Grid.SetColumn(meta, 0);
        
        var state = new Label { Text = aktiv ? "Einsatzbereit" : "nicht Einsatzbereit", FontAttributes = FontAttributes.Bold, TextColor = aktiv ? Colors.Green : Colors.Red, FontSize = DeviceStatusFontSize, HorizontalTextAlignment = TextAlignment.End, VerticalTextAlignment = TextAlignment.Center };
        Grid.SetColumn(state, 1);

        bottom.Children.Add(meta);
        bottom.Children.Add(state);
        card.Children.Add(bottom);
        return card;
    }

    /// <summary>
    /// Unlike the device cards, a history card carries its own divider, so the caller adds nothing
    /// between cards.
    /// </summary>
    private View MakeHistoryCard(string header, string details)
    {
        var card = new VerticalStackLayout { Padding = new Thickness(10, 7), Spacing = 2 };
        card.Children.Add(new Label { Text = header, FontAttributes = FontAttributes.Bold, FontSize = HistoryHeaderFontSize, LineBreakMode = LineBreakMode.TailTruncation });
        card.Children.Add(new Label { Text = details, LineBreakMode = LineBreakMode.TailTruncation, FontSize = HistoryDetailsFontSize });
        card.Children.Add(MakeThinDivider());
        return card;
    }

    /// <summary>
    /// Blank or whitespace values become a dash, e.g. Part("Dienst", null) gives "Dienst: —".
    /// </summary>
    private static string Part(string label, string? value)
        => $"{label}: {(string.IsNullOrWhiteSpace(value) ? "—" : value)}";

    /// <summary>
    /// Ids are strings, so both lists are sorted by their numeric value and then by the id text;
    /// ids that do not parse get int.MaxValue and land last, e.g. "10", "2", "A1" become 2, 10, A1.
    /// </summary>
    private async Task ReloadTopAsync(CancellationToken ct = default)
    {
        try
        {
            var http = _mainPage.CreateApiClient();

            // A null JSON body becomes an empty list, which later shows the empty placeholder.
            var geraete = await http.GetFromJsonAsync<List<PAGeraeteReadDto>>("pa_geraet", ct) ?? new();
            var masken = await http.GetFromJsonAsync<List<PAMaskenReadDto>>("pamaske", ct) ?? new();

            geraete = geraete
                .OrderBy(g => int.TryParse(g.pageraet_id, out var n) ? n : int.MaxValue)
                .ThenBy(g => g.pageraet_id)
                .ToList();

            masken = masken
                .OrderBy(m => int.TryParse(m.pa_maske_id, out var n) ? n : int.MaxValue)
                .ThenBy(m => m.pa_maske_id)
                .ToList();

            // The stack is cleared only after both requests and the sorting succeed, so a failed
            // fetch leaves the previous cards in place.
            GeraeteStack.Children.Clear();
            foreach (var g in geraete)
            {
                // Throws OperationCanceledException, which the catch below swallows without an
                // alert.
                ct.ThrowIfCancellationRequested();

                string checker = string.IsNullOrWhiteSpace(g.pag_lastchecker) ? "—" : g.pag_lastchecker;
                string next = DateToText(g.pag_nextcheck);
                string ort = string.IsNullOrWhiteSpace(g.ortswehr_name) ? "—" : g.ortswehr_name;

                bool aktiv = g.aktiv;

                GeraeteStack.Children.Add(MakeDeviceCard(g.pageraet_id, g.pageraetbarcode ?? "—", checker, next, ort, aktiv));
                GeraeteStack.Children.Add(MakeThinDivider());
            }
            GeraeteEmpty.IsVisible = geraete.Count == 0;

            MaskenStack.Children.Clear();
            foreach (var m in masken)
            {
                ct.ThrowIfCancellationRequested();

                string checker = string.IsNullOrWhiteSpace(m.pa_maske_lastchecker) ? "—" : m.pa_maske_lastchecker;

                string next = DateToText(m.pa_maske_nextcheck);
                string ort = string.IsNullOrWhiteSpace(m.ortswehr_name) ? "—" : m.ortswehr_name;

                bool aktiv = m.aktiv;

                MaskenStack.Children.Add(MakeDeviceCard(m.pa_maske_id, m.pa_maskebarcode ?? "—", checker, next, ort, aktiv));
                MaskenStack.Children.Add(MakeThinDivider());
            }
            MaskenEmpty.IsVisible = masken.Count == 0;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Any other error, e.g. an HTTP failure or bad JSON, is shown with its message; cards
            // already added stay.
            await UiHost.DisplayAlertAsync("Fehler", ex.Message, "OK");
        }
    }

    /// <summary>
    /// The server is asked for at most _historyLimit rows; they are then sorted newest first, with
    /// the higher record id first when timestamps are equal.
    /// </summary>
    private async Task LoadHistoryAsync(CancellationToken ct = default)
    {
        try
        {
            var http = _mainPage.CreateApiClient();

            var rows = await http.GetFromJsonAsync<List<NutzungRowDto>>($"nutzung_pa_geraet?limit={_historyLimit}", ct)
                   ?? new List<NutzungRowDto>();

            rows = rows.OrderByDescending(r => r.created_at)
                       .ThenByDescending(r => r.nutzung_pa_geraet_id)
                       .ToList();

            HistoryStack.Children.Clear();
            // The stack is already cleared, so an empty result shows only the placeholder.
            if (rows.Count == 0)
            {
                HistoryEmpty.IsVisible = true;
                return;
            }
            HistoryEmpty.IsVisible = false;

            foreach (var r in rows)
            {
                ct.ThrowIfCancellationRequested();

                // Converted to local time and shown to the second.
                string when = r.created_at.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss");

                // If both names are blank the member GUID is shown; otherwise "Nachname, Vorname"
                // is trimmed of spaces, commas and tabs so a missing part leaves no stray
                // separator, e.g. only a last name gives "Nachname, " trimmed to "Nachname".
                string mitglied = (string.IsNullOrWhiteSpace(r.mitgliednachname) && string.IsNullOrWhiteSpace(r.mitgliedvorname))
                    ? r.mitglied_id.ToString()
                    : $"{r.mitgliednachname}, {r.mitgliedvorname}".Trim(' ', ',', '\t');

                // Header: #ID • Zeit • Mitglied
                string header = $"#{r.nutzung_pa_geraet_id} • {when} • Mitglied: {mitglied}";

                // Details: alle vorhandenen Felder mit Label/Wert, fehlende als „—“
                string details = string.Join(" • ", new[]
                {
                    Part("PA-Gerät",      r.pageraet_id.ToString()),
                    Part("Maske",         r.pa_maske_id.ToString()),
                    Part("Einsatz",       r.einsatznummer),
                    Part("Dienst",        r.dienstnummer),
                    Part("Flasche",       r.flaschen_id?.ToString()),
                    Part("LA",            r.lungenautomat_id?.ToString()),
                    Part("Grundgerät",    r.grundgeraet_id?.ToString())
                });

                HistoryStack.Children.Add(MakeHistoryCard(header, details));
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // A separate title tells history failures apart from those of the device and mask
            // lists.
            await UiHost.DisplayAlertAsync("Fehler (Historie)", ex.Message, "OK");
        }
    }
    /// <summary>
    /// Cancels the current load and uses a new token, then reloads devices, masks and history in
    /// sequence; both loads catch their own errors.
    /// </summary>
    private async void OnHistoryReloadClicked(object? sender, EventArgs e)
    {
        _lifecycleCts?.Cancel();
        _lifecycleCts = new System.Threading.CancellationTokenSource();
        await ReloadTopAsync(_lifecycleCts.Token);
        await LoadHistoryAsync(_lifecycleCts.Token);
    }

    private async void OnHistoryLimitChanged(object? sender, EventArgs e)
    {
        // SelectedIndex is -1 when nothing is chosen; an entry that is not an integer is ignored
        // and the previous limit stays.
        if (PickerHistoryLimit.SelectedIndex < 0) return;
        if (!int.TryParse(PickerHistoryLimit.Items[PickerHistoryLimit.SelectedIndex], out var newLimit)) return;

        _historyLimit = newLimit;
        UpdateHistoryTitle();

        // Cancels any running load, so a slower response for the old limit cannot overwrite the
        // list for the new one. The device and mask lists are reloaded too, since a cancelled
        // load may have left them incomplete.
        _lifecycleCts?.Cancel();
        _lifecycleCts = new System.Threading.CancellationTokenSource();
        await ReloadTopAsync(_lifecycleCts.Token);
        await LoadHistoryAsync(_lifecycleCts.Token);
    }

    /// <summary>
    /// Downloads the usage export without a cancellation token; headers are read first, then the
    /// whole body is buffered in memory.
    /// </summary>
    private async void OnExportClicked(object? sender, EventArgs e)
    {
        try
        {
            var http = _mainPage.CreateApiClient();

            using HttpResponseMessage resp = await http.GetAsync("nutzung_pa_geraet/export.xlsx",
                      HttpCompletionOption.ResponseHeadersRead);
            // A non-success status throws here and ends up in the outer catch as "Export
            // fehlgeschlagen".
            resp.EnsureSuccessStatusCode();

            byte[] bytes = await resp.Content.ReadAsByteArrayAsync();

            // The name carries only the current day, so a second export on the same day overwrites
            // the earlier file in the cache directory.
            var fileName = $"nutzung_pa_geraet_{DateTime.Now:yyyy-MM-dd}.xlsx";
            var target = Path.Combine(FileSystem.CacheDirectory, fileName);
            await File.WriteAllBytesAsync(target, bytes);

            // The saved path is shown either way; opening is attempted only when the user picks
            // "Öffnen".
            var open = await UiHost.DisplayAlertAsync("Export erfolgreich", "Die Datei wurde gespeichert:\n" + target + "\n\nJetzt öffnen?", "Öffnen", "Schließen");

            if (open)
            {
                try
                {
                    // A failure to open is caught separately, so the export still counts as saved
                    // and only a hint is shown.
                    await Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(new Microsoft.Maui.ApplicationModel.OpenFileRequest
                    {
                        File = new Microsoft.Maui.Storage.ReadOnlyFile(target)
                    });
                }
                catch (Exception fx)
                {
                    await UiHost.DisplayAlertAsync("Hinweis", "Konnte die Datei nicht automatisch öffnen:\n" + fx.Message, "OK");
                }
            }
        }
        catch (Exception ex)
        {
            await UiHost.DisplayAlertAsync("Export fehlgeschlagen", ex.Message, "OK");
        }
    }
}
