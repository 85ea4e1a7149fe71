/*
 * Lists and maintains DOCX order templates for one selected legal entity, in either an
 * upload-and-list layout or, when mode is "mapping", a placeholder-mapping layout. LoadAsync
 * fetches the operational catalog once, fills the entity picker on the first load, and then
 * fetches the template page for the selected entity. Render rebuilds the body from that page.
 * Picker changes, successful uploads and saved mappings all call ReloadAsync. The mapping flow
 * asks for one field per detected placeholder and only sends the result after a confirmation.
 * Server rejections of an upload are turned into readable messages by TemplateError.
 */
using System.Text.Json;
using System.IO;
using FireDB.Client.Http;
using FireDB.Client.Procurement.Api;
using FireDB.Client.Procurement.Repositories;
using FireDB.PIM.Controls;
using FireDB.PIM.Navigation;
using FireDB.Shared.DTOs.Procurement;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace FireDB.PIM.Views;
public sealed class ProcurementTemplateView : ProcurementViewBase
{
    /// <summary>
    /// Compared by exact string: "mapping" selects the mapping layout and any other value gives the
    /// upload and list layout.
    /// </summary>
    private readonly string mode;
    private readonly IProcurementApiClient api;
    private readonly IProcurementOperationalRepository operations;
    /// <summary>
    /// Cached across reloads, because LoadAsync only assigns it while it is still null.
    /// </summary>
    private ProcurementOperationalCatalogDto? catalog;
    /// <summary>
    /// Null before the first load; Render treats null the same as an empty page.
    /// </summary>
    private ProcurementOrderTemplatePageDto? page;
    /// <summary>
    /// The picker items are the entity names in the same order as catalog.LegalEntities, so
    /// SelectedIndex is used directly as an index into that list.
    /// </summary>
    private readonly Picker legalEntity = new() { Title = "Beschaffenden Rechtsträger auswählen", BackgroundColor = Microsoft.Maui.Graphics.Colors.White };
    private readonly InventoryManagementHeader header;
    public ProcurementTemplateView(IPimNavigationService navigation, IProcurementApiClient api, IProcurementClientFacade facade, string mode) : base(navigation)
    {
        this.api = api; operations = facade.Operations; this.mode = mode;
        var upload = InventoryVisual.HeaderAction("Neue Vorlage hochladen", true);
        upload.Clicked += async (_, _) => await UploadAsync();
        var title = mode == "mapping" ? "Vorlagen-Mapping" : "Vorlagen";
        var subtitle = mode == "mapping" ? "Platzhalter fachlichen Bestelldaten zuordnen" : "Geprüfte DOCX-Bestellvorlagen verwalten";
        // In mapping mode the upload button is left out, so only refresh remains; the search entry
        // is disabled in both modes.
        header = new InventoryManagementHeader(title, subtitle, new Entry { Placeholder = "Vorlagen durchsuchen", IsEnabled = false, BackgroundColor = Microsoft.Maui.Graphics.Colors.White }, mode == "mapping" ? [RefreshButton()] : [upload, RefreshButton()]);
        legalEntity.Style = InventoryVisual.Resource<Style>("PimFieldPicker");
        // Changing the entity reloads its templates.
        legalEntity.SelectedIndexChanged += async (_, _) => await ReloadAsync();
    }
    /// <summary>
    /// The picker is filled only while ItemsSource is null, and the first entity is preselected if
    /// one exists. With no selection, an empty page with count 0 is used, so Render shows the empty
    /// state.
    /// </summary>
    protected override async Task LoadAsync(CancellationToken ct) { catalog ??= await operations.CatalogAsync(ct); if (legalEntity.ItemsSource is null) { legalEntity.ItemsSource = catalog.LegalEntities.Select(x => x.Name).ToList(); if (legalEntity.Items.Count > 0) legalEntity.SelectedIndex = 0; } page = legalEntity.SelectedIndex >= 0 ? await api.GetOrderTemplatesAsync(catalog.LegalEntities[legalEntity.SelectedIndex].Id, ct) : new ProcurementOrderTemplatePageDto(Array.Empty<ProcurementOrderTemplateVersionDto>(), 0); }
    protected override void Render()
    {
        // Marks the workspace entry "templates:" plus the mode, for example "templates:mapping".
        Navigation.Workspace.SelectProcurement("templates:" + mode);
        Navigation.Workspace.SetHeader(header); InventoryVisual.Clear(Body); StateLabel.IsVisible = false;
        var context = new InventorySection("Geltungsbereich", "Der beschaffende Rechtsträger bleibt rechtlicher Aussteller; Vorlagen überschreiben diese Identität nicht."); context.Fields.Add(legalEntity); Body.Add(context);
        Body.Add(new InventorySection(mode == "mapping" ? "Feldzuordnung" : "Vorlagenbestand", mode == "mapping" ? "Ordnen Sie die in einer hochgeladenen Vorlage erkannten Platzhalter einmalig den freigegebenen PIM-Bestelldaten zu. Hier werden keine Dateien hochgeladen." : "Laden Sie hier eine fertig formatierte, makrofreie DOCX-Datei hoch. Die Datei muss mindestens einen Platzhalter wie {{bestellnummer}} enthalten; die fachliche Zuordnung erfolgt anschließend unter Mapping."));
        // A missing page or zero items shows the empty state and returns before any version
        // sections are built.
        if ((page?.Items.Count ?? 0) == 0) { Body.Add(new InventoryEmptyState("Keine Bestellvorlage", "Laden Sie eine geprüfte DOCX-Vorlage für diesen Rechtsträger hoch.")); return; }
        foreach (var item in page!.Items)
        {
            var section = new InventorySection($"Bestellung · Version {item.Version}", item.Active ? "Aktiv verwendete Version" : "Historische unveränderliche Version");
            // Only the status "Clean" is translated; any other scan status is shown as the raw
            // server value.
            section.Fields.Add(new InventoryFieldDisplay("Status", item.ScanStatus == "Clean" ? "Sicherheitsprüfung bestanden" : item.ScanStatus));
            // Validation is a JsonElement; the file name is shown only when it is an object with
            // "filename", and a JSON null there shows a dash.
            if (item.Validation.ValueKind == JsonValueKind.Object && item.Validation.TryGetProperty("filename", out var name)) section.Fields.Add(new InventoryFieldDisplay("Dateiname", name.GetString() ?? "–"));
            if (mode == "mapping")
            {
                // Joins a placeholder array such as ["bestellnummer","datum"] into "bestellnummer,
                // datum". A missing or non-array value gives the fallback text.
                string placeholders = item.Validation.ValueKind == JsonValueKind.Object && item.Validation.TryGetProperty("placeholders", out var values) && values.ValueKind == JsonValueKind.Array ? string.Join(", ", values.EnumerateArray().Select(x => x.GetString())) : "Keine erkannten Platzhalter";
                section.Fields.Add(new InventoryFieldDisplay("Erkannte Platzhalter", placeholders));
                section.Fields.Add(new InventoryFieldDisplay("Mapping-Vertrag", "Zuordnung erfolgt ausschließlich gegen den erlaubten PIM-Dokumentfeld-Katalog; technische DB- oder Script-Ausdrücke sind ausgeschlossen."));
                var action = InventoryVisual.Action("Mapping bearbeiten", true, false);
                // Enabled only for the active version whose validation object has a "placeholders"
                // property. Its array kind is checked again in ConfigureMappingAsync.
                action.IsEnabled = item.Active && item.Validation.ValueKind == JsonValueKind.Object && item.Validation.TryGetProperty("placeholders", out _);
                action.Clicked += async (_, _) => await ConfigureMappingAsync(item);
                section.Fields.Add(action);
            }
            Body.Add(section);
        }
    }
    /// <summary>
    /// Needs a loaded catalog and a selected entity, and returns quietly if the file dialog is
    /// cancelled. The extension check ignores case, so ".DOCX" passes. The file is buffered fully
    /// in memory before the call. Failures of the upload or the following reload are shown through
    /// TemplateError.
    /// </summary>
    private async Task UploadAsync() { if (catalog is null || legalEntity.SelectedIndex < 0) return; var picked = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = "Fertig formatierte DOCX-Bestellvorlage auswählen" }); if (picked is null) return; if (!string.Equals(Path.GetExtension(picked.FileName), ".docx", StringComparison.OrdinalIgnoreCase)) { await Owner().DisplayAlert("Dateityp nicht zulässig", "Es sind ausschließlich makrofreie DOCX-Vorlagen zulässig.", "OK"); return; } await using var stream = await picked.OpenReadAsync(); using var memory = new MemoryStream(); await stream.CopyToAsync(memory); try { await api.UploadOrderTemplateAsync(catalog.LegalEntities[legalEntity.SelectedIndex].Id, false, picked.FileName, memory.ToArray()); await ReloadAsync(); } catch (Exception exception) { await Owner().DisplayAlert("Vorlage konnte nicht hochgeladen werden", TemplateError(exception), "OK"); } }
    private async Task ConfigureMappingAsync(ProcurementOrderTemplateVersionDto template)
    {
        // Returns without a message when the version has no placeholder array.
        if (!(template.Validation.TryGetProperty("placeholders", out var placeholders) && placeholders.ValueKind == JsonValueKind.Array)) return;
        try
        {
            var fieldCatalog = await api.GetDocumentFieldCatalogAsync();
            var items = fieldCatalog.GetProperty("items");
            // Each label is "group → name". The chosen label is mapped back to its key with First,
            // so if two fields share a label the first one's key wins.
            var fields = items.EnumerateArray().Select(x => new { Key = x.GetProperty("key").GetString(), Label = x.GetProperty("group").GetString() + " → " + x.GetProperty("name").GetString() }).ToList();
            var mappings = new Dictionary<string, string>();
            foreach (var placeholderElement in placeholders.EnumerateArray())
            {
                var placeholder = placeholderElement.GetString()!;
                // One action sheet per placeholder, in the order the array lists them.
                var selected = await Owner().DisplayActionSheet("{{" + placeholder + "}} zuordnen", "Abbrechen", null, fields.Select(x => x.Label).ToArray());
                // Cancelling any sheet drops all choices made so far, and nothing is sent.
                if (selected is null or "Abbrechen") return;
                // A repeated placeholder overwrites its earlier choice, so the count shown in the
                // confirmation counts distinct placeholders.
                mappings[placeholder] = fields.First(x => x.Label == selected).Key!;
            }
            // Declining the confirmation returns without saving.
            if (!await Owner().DisplayAlert("Mapping aktivieren", $"{mappings.Count} Platzhalter sind vollständig typisierten PIM-Feldern zugeordnet. Es wird eine neue unveränderliche Mapping- und Vorlagenversion erstellt.", "Aktivieren", "Abbrechen")) return;
            // Sends the collected mappings for this version's id, then reloads so the new version
            // appears.
            await api.ConfigureOrderTemplateMappingAsync(template.TemplateVersionId, mappings);
            await ReloadAsync();
        }
        catch (Exception exception) { await Owner().DisplayAlert("Mapping konnte nicht gespeichert werden", exception.Message, "OK"); }
    }
    private static string TemplateError(Exception error)
    {
        // Anything other than an ApiException with a non-blank body falls back to the plain
        // exception message.
        if (error is not ApiException api || string.IsNullOrWhiteSpace(api.ResponseBody)) return error.Message;
        try
        {
            using var document = JsonDocument.Parse(api.ResponseBody);
            var root = document.RootElement;
            // Uses the "detail" property when present; otherwise the whole root is read for the
            // reason.
            var detail = root.TryGetProperty("detail", out var value) ? value : root;
            // The error detail may be a bare string or an object carrying the reason under either
            // "reasonCode" or "reason_code"; if it is any other kind (number, array)
            // TryGetProperty throws InvalidOperationException, which falls back to the exception
            // message.
            var reason = detail.ValueKind == JsonValueKind.String ? detail.GetString() : detail.TryGetProperty("reasonCode", out var camel) ? camel.GetString() : detail.TryGetProperty("reason_code", out var snake) ? snake.GetString() : null;
            // Known reason codes map to fixed German texts. A null reason returns the exception
            // message, and an unknown code is shown in parentheses, for example
            // "(order_template_too_large)".
            return reason switch
            {
                "order_template_placeholders_missing" => "Die DOCX-Datei enthält keine erkennbaren Platzhalter. Verwenden Sie mindestens einen Platzhalter wie {{bestellnummer}}; die Zuordnung erfolgt anschließend im Bereich Mapping.",
                "order_template_invalid_docx" => "Die gewählte Datei ist keine gültige, lesbare DOCX-Datei.",
                "order_template_macros_forbidden" => "Makrohaltige Vorlagen sind aus Sicherheitsgründen nicht zulässig.",
                "order_template_scan_failed" => "Die Sicherheitsprüfung der Vorlage ist fehlgeschlagen.",
                "order_template_upload_forbidden" => "Für das Hochladen von Bestellvorlagen fehlt die erforderliche Berechtigung.",
                null => error.Message,
                _ => "Die serverseitige Prüfung hat die Vorlage abgelehnt (" + reason + ")."
            };
        }
        catch (Exception parseError) when (parseError is JsonException or InvalidOperationException) { return error.Message; }
    }
}
