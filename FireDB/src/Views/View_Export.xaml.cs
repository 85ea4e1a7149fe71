/*
 * Lists the server's tables in a picker, exports the selected table as an XLSX download through a
 * save dialog, and imports a picked XLSX file into the selected table. Every request goes through
 * a client obtained from the main page. The constructor sets the export button's visibility from a
 * permission check and leaves it disabled. It becomes enabled only once tables have loaded and one
 * is selected. Import results come back as JSON and are condensed into an alert; if that JSON
 * cannot be read, the raw response is shown instead.
 */
using FireDB.Views.Popups;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace FireDB.Views {
    public partial class View_Export : ContentView {
        private readonly MainPage _main;
        /// <summary>
        /// Evaluated on every access, so each use asks the main page for a fresh client.
        /// </summary>
        private HttpClient Api => _main.CreateApiClient();

        public View_Export(MainPage main) {
            InitializeComponent();
            _main = main;


            // Only visibility depends on the permission; the enabled state is handled separately
            // below.
            bool cspermis = _main.CanAccessTarget("firedb.documents");
            BtnExport.IsVisible = cspermis;

            // Stays disabled until the selection handler wired in LoadTablesAsync sees a selected
            // index.
            BtnExport.IsEnabled = false;

            // Not awaited, so the constructor returns immediately; failures are caught inside and
            // only shown in LblStatus.
            _ = LoadTablesAsync(); // lädt Tabellen
        }

        private async Task LoadTablesAsync() {
            try {
                LblStatus.Text = "Lade Tabellen…";
                // A non-success status throws and lands in the catch; a null JSON body yields an
                // empty list.
                var tables = await Api.GetFromJsonAsync<string[]>("export/tables");
                TablesPicker.ItemsSource = tables?.ToList() ?? new List<string>();
                // Wired only after a successful fetch, so if loading fails the export button stays
                // disabled.
                TablesPicker.SelectedIndexChanged += (_, __) => BtnExport.IsEnabled = TablesPicker.SelectedIndex >= 0;
                LblStatus.Text = (tables?.Length ?? 0) > 0 ? "Bereit." : "Keine Tabellen gefunden.";
            } catch (Exception ex) {
                LblStatus.Text = "Fehler beim Laden der Tabellen: " + ex.Message;
            }
        }

        /// <summary>
        /// Async void event handler, so the outer try keeps exceptions from escaping the UI
        /// callback.
        /// </summary>
        private async void BtnImport_Clicked(object sender, EventArgs e) {



            try {
                // The type pattern also rejects a null selection.
                if (TablesPicker.SelectedItem is not string table) {
                    await UiHost.DisplayAlertAsync("Hinweis", "Bitte zuerst eine Tabelle im Picker wählen.", "OK");
                    return;
                }

                // 1) Datei wählen (XLSX)
                var fileType = new Microsoft.Maui.Storage.FilePickerFileType(
                    new Dictionary<Microsoft.Maui.Devices.DevicePlatform, IEnumerable<string>> {
            { Microsoft.Maui.Devices.DevicePlatform.WinUI, new[] { ".xlsx" } }
                    });

                var pickOpts = new Microsoft.Maui.Storage.PickOptions {
                    PickerTitle = "Excel-Datei wählen",
                    FileTypes = fileType
                };

                // Only WinUI file types are registered; cancelling returns null and leaves the
                // status unchanged.
                var picked = await Microsoft.Maui.Storage.FilePicker.Default.PickAsync(pickOpts);
                if (picked is null)
                    return;

                LblStatus.Text = $"Importiere in {table}…";

                // The stream and the multipart content stay open until the post completes and the
                // method ends.
                using var stream = await picked.OpenReadAsync();
                using var content = new MultipartFormDataContent();

                var fileContent = new StreamContent(stream);
                fileContent.Headers.ContentType =
                    new MediaTypeHeaderValue("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");

                // With no FullPath, the upload is named import.xlsx.
                var fileName = Path.GetFileName(picked.FullPath ?? "import.xlsx");
                content.Add(fileContent, "file", fileName);

                // The table name is escaped, so "my table" becomes export/import/xlsx/my%20table;
                // the query fixes upsert mode with dry_run off.
                var url = $"export/import/xlsx/{Uri.EscapeDataString(table)}?mode=upsert&dry_run=false";

                using var resp = await Api.PostAsync(url, content);
                var body = await resp.Content.ReadAsStringAsync();

                if (!resp.IsSuccessStatusCode) {
                    await UiHost.DisplayAlertAsync("Import fehlgeschlagen", body, "OK");
                    LblStatus.Text = "Import fehlgeschlagen.";
                    return;
                }

                // Kurzes Feedback aus der Server-Antwort ziehen
                try {
                    // A non-JSON body or a missing inserted, updated or table property throws into
                    // the inner catch, which still reports the import as completed and shows the
                    // raw body.
                    using var doc = JsonDocument.Parse(body);
                    var root = doc.RootElement;

                    var inserted = root.GetProperty("inserted").GetInt32();
                    var updated = root.GetProperty("updated").GetInt32();

                    string summary =
                        $"Import abgeschlossen.\n\n" +
                        $"Tabelle: {root.GetProperty("table").GetString()}\n" +
                        $"Inserted: {inserted}\n" +
                        $"Updated:  {updated}\n";

                    if (root.TryGetProperty("errors", out var errs) &&
                        errs.ValueKind == JsonValueKind.Array &&
                        errs.GetArrayLength() > 0) {
                        // Shows at most the first three errors; an entry without a row shows "?",
                        // and one without an error field shows its whole JSON text.
                        var firstFew = string.Join("\n",
                            errs.EnumerateArray().Take(3).Select(i => {
                                var row = i.TryGetProperty("row", out var r) ? r.ToString() : "?";
                                var msg = i.TryGetProperty("error", out var e2) ? e2.ToString() : i.ToString();
                                return $"Zeile {row}: {msg}";
                            }));
                        summary += $"\nFehler (Auszug):\n{firstFew}";
                    }

                    await UiHost.DisplayAlertAsync("Import", summary, "OK");
                } catch {
                    await UiHost.DisplayAlertAsync("Import",
                        "Import abgeschlossen.\n\nServerantwort:\n" + body,
                        "OK");
                }

                LblStatus.Text = "Import abgeschlossen.";
            } catch (Exception ex) {
                await UiHost.DisplayAlertAsync("Fehler", ex.Message, "OK");
                LblStatus.Text = "Fehler: " + ex.Message;
            }
        }

        private async void BtnExport_Clicked(object sender, EventArgs e) {


            // Without a selection the handler returns silently, before the button is disabled.
            if (TablesPicker.SelectedItem is not string table) return;

            try {
                // Disabled during the export to block repeat clicks; the finally block re-enables
                // it.
                BtnExport.IsEnabled = false;
                LblStatus.Text = $"Exportiere {table}…";

                var url = $"export/xlsx/{Uri.EscapeDataString(table)}";
                // Returns once headers arrive; the body is then read fully into memory below.
                using var resp = await Api.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                if (!resp.IsSuccessStatusCode) {
                    var body = await resp.Content.ReadAsStringAsync();
                    await UiHost.DisplayAlertAsync("Export fehlgeschlagen", body, "OK");
                    return;
                }

                var bytes = await resp.Content.ReadAsByteArrayAsync();

                // Vorschlagsname: export_<Table>_YYYYMMDD-HHmm.xlsx
                var suggested = $"export_{table}_{DateTime.Now:yyyyMMdd-HHmm}.xlsx";

                // Auf WinUI kommt der Speichern-Dialog:
                var result = await CommunityToolkit.Maui.Storage.FileSaver.Default.SaveAsync(
                    suggested, new MemoryStream(bytes));

                // On failure, a null Exception is treated as a cancelled dialog.
                if (result.IsSuccessful) {
                    LblStatus.Text = $"Gespeichert: {result.FilePath}";
                    await UiHost.DisplayAlertAsync("Export", $"Datei gespeichert:\n{result.FilePath}", "OK");
                } else {
                    LblStatus.Text = result.Exception?.Message ?? "Speichern abgebrochen.";
                }
            } catch (Exception ex) {
                await UiHost.DisplayAlertAsync("Fehler", ex.Message, "OK");
                LblStatus.Text = "Fehler: " + ex.Message;
            } finally {
                // Also runs after the early return on a failed response, so the button is always
                // restored from the current selection.
                BtnExport.IsEnabled = TablesPicker.SelectedIndex >= 0;
            }
        }
    }
}
