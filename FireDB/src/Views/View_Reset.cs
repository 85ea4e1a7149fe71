/*
 * Drives an administrative screen for emptying database tables, deleting chosen records or
 * resetting the whole database through DatabaseResetApiClient. A table catalog is loaded when the
 * view appears and filtered locally as the user types. Selecting a table loads its records, and
 * ticking their checkboxes fills a shared key set. Each destructive action asks for an audit
 * reason, then for an exact typed confirmation, then calls the server, shows the result and
 * reloads the catalog and records.
 */
using FireDB.Client.Api;
using FireDB.Shared.DTOs.Platform;
using FireDB.Views.Popups;
using Microsoft.Maui.Controls;

namespace FireDB.Views;

/// <summary>
/// Administrative reset and targeted cleanup workspace.
/// </summary>
public partial class View_Reset : ContentView
{
    private readonly MainPage _mainPage;
    private readonly DatabaseResetApiClient _api;
    /// <summary>
    /// Null until the first catalog load succeeds; the table filter treats null as an empty list.
    /// </summary>
    private DatabaseResetCatalogDto? _catalog;
    private DatabaseResetTableDto? _selectedTable;
    /// <summary>
    /// Holds the pending debounce delay for the record search so the next keystroke can cancel it.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// Keys of ticked records, compared case-sensitively; cleared only on table selection and after
    /// a successful delete or clear.
    /// </summary>
    private readonly HashSet<string> _selectedKeys = new(StringComparer.Ordinal);

    public View_Reset(MainPage mainPage, DatabaseResetApiClient api)
    {
        InitializeComponent();
        _mainPage = mainPage;
        _api = api;
        // The catalog is fetched each time the view raises Loaded, not in the constructor.
        Loaded += async (_, _) => await LoadCatalogAsync();
    }

    private async Task LoadCatalogAsync()
    {
        try
        {
            StatusLabel.Text = "Tabellenkatalog wird geladen …";
            _catalog = await _api.GetCatalogAsync();
            ApplyTableFilter();
            // For example, 40 cataloged of 42 schema tables with 2 unknown reads "40/42 Tabellen
            // katalogisiert – 2 unbekannte Tabellen; Reset gesperrt.", which is status text only.
            StatusLabel.Text = $"{_catalog.CatalogTableCount}/{_catalog.SchemaTableCount} Tabellen katalogisiert" + (_catalog.UnknownTables.Count == 0 ? "." : $" – {_catalog.UnknownTables.Count} unbekannte Tabellen; Reset gesperrt.");
        }
        catch (Exception ex)
        {
            // A failed load keeps the previous catalog and the list as it was.
            await _mainPage.DisplayAlert("Datenbankbereinigung", "Katalog konnte nicht geladen werden: " + ex.Message, "OK");
        }
    }

    private void ApplyTableFilter()
    {
        // The search text is trimmed, so whitespace alone counts as empty and shows every table.
        var q = TableSearch.Text?.Trim() ?? "";
        // A table matches if its display name, table name or domain contains the query, ignoring
        // case.
        TablesList.ItemsSource = (_catalog?.Tables ?? Array.Empty<DatabaseResetTableDto>())
            .Where(x => q.Length == 0 || x.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase)
                || x.TableName.Contains(q, StringComparison.OrdinalIgnoreCase) || x.Domain.Contains(q, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    private void TableSearch_TextChanged(object sender, TextChangedEventArgs e) => ApplyTableFilter();
    private async void Reload_Clicked(object sender, EventArgs e) => await LoadCatalogAsync();

    private async void Table_Selected(object sender, SelectionChangedEventArgs e)
    {
        // A deselection gives null; the keys are cleared first so no stale marks outlive the old
        // table.
        _selectedTable = e.CurrentSelection.FirstOrDefault() as DatabaseResetTableDto;
        _selectedKeys.Clear();
        if (_selectedTable == null) return;
        SelectedTableTitle.Text = _selectedTable.DisplayName;
        SelectedTableInfo.Text = $"{_selectedTable.TableName} · {_selectedTable.Domain} · {_selectedTable.Classification}\n"
            + $"PK: {string.Join(", ", _selectedTable.PrimaryKey)} · Verweist auf: {string.Join(", ", _selectedTable.ForeignKeys.DefaultIfEmpty("–"))}\n"
            + $"{_selectedTable.Purpose}" + (_selectedTable.Warning == null ? "" : "\n⚠ " + _selectedTable.Warning);
        // Record search and table clearing follow the per-table flags from the catalog; record
        // deletion starts disabled until a box is ticked.
        RecordSearch.IsEnabled = _selectedTable.RecordOperationsAllowed;
        ClearTableButton.IsEnabled = _selectedTable.TableClearAllowed;
        DeleteRecordsButton.IsEnabled = false;
        await LoadRecordsAsync();
    }

    private async Task LoadRecordsAsync()
    {
        // Tables that forbid record operations show an empty list instead of querying the server.
        if (_selectedTable == null || !_selectedTable.RecordOperationsAllowed)
        {
            RecordsList.ItemsSource = null;
            return;
        }
        try
        {
            // Only one request is made with 0 and 100 as paging values, so at most one page is
            // shown, e.g. "100 von 2350 Datensätzen angezeigt."
            var page = await _api.GetRecordsAsync(_selectedTable.TableName, (RecordSearch.Text ?? "").Trim(), 0, 100);
            RecordsList.ItemsSource = page.Items;
            StatusLabel.Text = $"{page.Items.Count} von {page.Total} Datensätzen angezeigt.";
        }
        catch (Exception ex) { await _mainPage.DisplayAlert("Datensätze", ex.Message, "OK"); }
    }

    private async void RecordSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Each keystroke cancels the previous delay, so only text left unchanged for 350 ms
        // triggers a load; the cancelled wait is swallowed.
        _searchCts?.Cancel();
        _searchCts = new CancellationTokenSource();
        try { await Task.Delay(350, _searchCts.Token); await LoadRecordsAsync(); } catch (OperationCanceledException) { }
    }

    private void Record_CheckedChanged(object sender, CheckedChangedEventArgs e)
    {
        // Ignores events whose sender is not a checkbox bound to a record row.
        if (sender is not CheckBox { BindingContext: DatabaseResetRecordDto row }) return;
        var key = row.Key;
        if (e.Value) _selectedKeys.Add(key); else _selectedKeys.Remove(key);
        // The button needs both an allowed table and at least one ticked key.
        DeleteRecordsButton.IsEnabled = _selectedTable?.RecordOperationsAllowed == true && _selectedKeys.Count > 0;
    }

    /// <summary>
    /// The prompt yields null when cancelled, which callers treat like a blank reason and stop.
    /// </summary>
    private async Task<string?> AskReasonAsync() => await _mainPage.DisplayPromptAsync(
        "Begründung", "Geben Sie einen nachvollziehbaren Grund für den Audit-Eintrag an:", "Weiter", "Abbrechen", maxLength: 500, keyboard: Keyboard.Text);

    private async void DeleteRecords_Clicked(object sender, EventArgs e)
    {
        // Both a selected table and ticked keys are required before any prompt opens.
        if (_selectedTable == null || _selectedKeys.Count == 0) return;
        var reason = await AskReasonAsync();
        if (string.IsNullOrWhiteSpace(reason)) return;
        var confirmation = await _mainPage.DisplayPromptAsync(
            "Datensätze löschen", $"Zum Löschen von {_selectedKeys.Count} Datensätzen exakt den Tabellennamen eingeben:", "Löschen", "Abbrechen");
        // Exact, case-sensitive match against the table name; a cancelled prompt returns null and
        // also fails.
        if (confirmation != _selectedTable.TableName)
        {
            await _mainPage.DisplayAlert("Abgebrochen", "Bestätigung stimmt nicht überein.", "OK");
            return;
        }
        try
        {
            // The keys are copied to a list at call time. After a successful delete the set is
            // cleared, so keys of deleted rows are not sent again.
            var result = await _api.DeleteRecordsAsync(_selectedTable.TableName, _selectedKeys.ToList(), confirmation, reason!);
            // After the server accepts, the selection state is reset before the views refresh.
            _selectedKeys.Clear();
            DeleteRecordsButton.IsEnabled = false;
            await ShowResultAsync(result);
            // The catalog is reloaded first so its counts are current, then the record list for
            // the same table.
            await LoadCatalogAsync();
            await LoadRecordsAsync();
        }
        catch (Exception ex) { await _mainPage.DisplayAlert("Löschen abgewiesen", ex.Message, "OK"); }
    }

    private async void ClearTable_Clicked(object sender, EventArgs e)
    {
        // Clearing needs only a selected table, not ticked records.
        if (_selectedTable == null) return;
        var reason = await AskReasonAsync();
        if (string.IsNullOrWhiteSpace(reason)) return;
        var confirmation = await _mainPage.DisplayPromptAsync(
            "Tabelle leeren", $"Alle Datensätze aus {_selectedTable.DisplayName} entfernen? Exakt eingeben: {_selectedTable.TableName}", "Leeren", "Abbrechen");
        if (confirmation != _selectedTable.TableName)
        {
            await _mainPage.DisplayAlert("Abgebrochen", "Bestätigung stimmt nicht überein.", "OK");
            return;
        }
        try
        {
            // The typed confirmation and the audit reason are sent along with the table name.
            var result = await _api.ClearTableAsync(_selectedTable.TableName, confirmation, reason!);
            _selectedKeys.Clear();
            DeleteRecordsButton.IsEnabled = false;
            await ShowResultAsync(result);
            await LoadCatalogAsync();
            await LoadRecordsAsync();
        }
        catch (Exception ex) { await _mainPage.DisplayAlert("Leeren abgewiesen", ex.Message, "OK"); }
    }

    private async void FullReset_Clicked(object sender, EventArgs e)
    {
        var reason = await AskReasonAsync();
        if (string.IsNullOrWhiteSpace(reason)) return;
        try
        {
            // A dry run with the fixed phrase fetches the planned per-table row counts before the
            // user is asked to commit.
            var preview = await _api.FullResetAsync("FIREDB RESET", reason, dryRun: true);
            // For example, counts of 3 and 7 in two tables give "Geplant: 10 Datensätze in 2
            // Tabellen".
            var total = preview.AffectedRows.Values.Sum();
            var proceed = await _mainPage.DisplayAlert(
                "Reset-Vorschau", $"Geplant: {total} Datensätze in {preview.AffectedRows.Count} Tabellen. Geschützte Infrastruktur, Admin-Anmeldung, Ortswehren, Audit und Alembic bleiben erhalten. Fortfahren?", "Bestätigung eingeben", "Abbrechen");
            if (!proceed) return;
            var confirmation = await _mainPage.DisplayPromptAsync("Vollständiger Reset", "Exakt FIREDB RESET eingeben:", "Reset ausführen", "Abbrechen");
            // The real run only proceeds when the exact phrase is typed again; the same reason is
            // reused.
            if (confirmation != "FIREDB RESET")
            {
                await _mainPage.DisplayAlert("Abgebrochen", "Bestätigung stimmt nicht überein.", "OK");
                return;
            }
            var result = await _api.FullResetAsync(confirmation, reason!, dryRun: false);
            await ShowResultAsync(result);
            // Records are not reloaded here; only the catalog is refreshed.
            await LoadCatalogAsync();
        }
        catch (Exception ex) { await _mainPage.DisplayAlert("Reset abgewiesen", ex.Message, "OK"); }
    }

    /// <summary>
    /// The summed row count and the server's correlation id are shown once the call returns.
    /// </summary>
    private Task ShowResultAsync(DatabaseResetResultDto result) => _mainPage.DisplayAlert(
        "Bereinigung abgeschlossen", $"Betroffene Datensätze: {result.AffectedRows.Values.Sum()}\nKorrelation: {result.CorrelationId}", "OK");

    private async void Help_Clicked(object sender, EventArgs e)
    {
        await _mainPage.DisplayAlert("Hilfe: Datenbankbereinigung", "Links wählen Sie eine serverseitig katalogisierte Tabelle. Rechts können Sie Datensätze suchen und markieren. Einzellöschung und Tabellenleerung erfordern den exakten Tabellennamen. Der vollständige Reset zeigt zuerst eine Vorschau und verlangt danach FIREDB RESET. InstallationBaseline und NeverReset sind nicht löschbar. Der Vollreset stellt den Datenbestand einer abgeschlossenen Neuinstallation wieder her. Fremdschlüsselkonflikte führen zu einem vollständigen Transaktionsrollback.", "OK");
    }
}
