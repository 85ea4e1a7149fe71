/*
 * Edits a regulatory rule through a chain of dialogs, and lists source documents whose versions
 * can be opened, as part of the procurement resource detail view. EditRegulatoryRule loads the
 * rule builder catalog and prompts for each field of the rule's type in a way that suits the field
 * type. It then builds a guided request, shows the server preview, asks for a reason, creates a
 * new rule version and reloads. JsonObject turns stored JSON values into plain values so that
 * untouched fields keep their type. RenderSourceDocuments adds one card per document, and its
 * buttons download a version into the cache directory and hand it to the platform launcher.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using FireDB.Client.Procurement.Repositories;
using FireDB.PIM.Controls;
using FireDB.Shared.DTOs.Procurement;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace FireDB.PIM.Views;

public sealed partial class ProcurementResourceDetailView : ProcurementViewBase
{
    private async Task EditRegulatoryRule()
    {
        // ruleDetail is dereferenced with the null-forgiving operator, so it must be loaded before
        // this runs.
        var d = ruleDetail!;
        try
        {
            var catalog = await regulatoryAdmin.RuleBuilderCatalogAsync();
            // Rules whose type key is not in the catalog cannot be edited here, so the user gets a
            // read-only notice and nothing is saved.
            var type = catalog.RuleTypes.FirstOrDefault(x => x.Key == d.RuleTypeKey);
            if (type is null) { await Owner().DisplayAlert("Bearbeitung nicht möglich", "Diese technische Bestandsregel kann nur gelesen werden.", "OK"); return; }

            // A cancelled or blank name ends the edit without saving.
            var name = await Owner().DisplayPromptAsync(d.Immutable ? "Neue Version erstellen" : "Regel bearbeiten", "Bezeichnung:", "Weiter", "Abbrechen", initialValue: d.Name);
            if (string.IsNullOrWhiteSpace(name)) return;
            var description = await Owner().DisplayPromptAsync("Beschreibung", "Fachliche Beschreibung:", "Weiter", "Abbrechen", initialValue: d.Description ?? "");
            // Existing values are converted first, so keys that the type no longer lists are still
            // sent back unchanged.
            var values = d.Values.ToDictionary(x => x.Key, x => JsonObject(x.Value));
            foreach (var field in type.Fields)
            {
                // When the key is missing, v is null, so value starts as null.
                var current = values.TryGetValue(field.Key, out var v) ? v?.ToString() : null;
                object? value = v;
                if (field.FieldType == "currency")
                {
                    // Currency fields are always set to "EUR", whatever was stored before.
                    value = "EUR";
                    await Owner().DisplayAlert("Währung", "€ – Euro ist typisiert vorausgewählt.", "Weiter");
                }
                else if (field.FieldType == "choice")
                {
                    var options = (field.Options ?? []).ToArray(); var labels = options.Select(ProcurementUi.DisplayValue).ToArray();
                    var selected = await Owner().DisplayActionSheet(field.Label + " · bisher: " + ProcurementUi.DisplayValue(current), "Beibehalten", null, labels);
                    // Cancelling with "Beibehalten" gives index -1 and keeps the old value; with
                    // duplicate labels the first matching option wins.
                    var selectedIndex = Array.IndexOf(labels, selected); if (selectedIndex >= 0) value = options[selectedIndex];
                }
                else if (field.FieldType == "role")
                {
                    var roles = catalog.Roles.Where(x => x.Active).ToArray();
                    var selected = await Owner().DisplayActionSheet(field.Label + " · bisherige Auswahl kann beibehalten werden", "Beibehalten", null, roles.Select(x => x.PickerLabel).ToArray());
                    // Only active roles are offered, matched back by label, and the RoleId is
                    // stored.
                    var role = roles.FirstOrDefault(x => x.PickerLabel == selected); if (role is not null) value = role.RoleId;
                }
                else if (field.FieldType == "boolean")
                {
                    // Booleans have no keep option: the answer always overwrites the stored value.
                    var selected = await Owner().DisplayAlert(field.Label, "Bisher: " + (string.Equals(current, bool.TrueString, StringComparison.OrdinalIgnoreCase) ? "Ja" : "Nein"), "Ja", "Nein"); value = selected;
                }
                else
                {
                    var prompt = await Owner().DisplayPromptAsync(type.Name, field.Label, "Weiter", "Beibehalten", keyboard: field.FieldType is "money" or "integer" ? Keyboard.Numeric : Keyboard.Default, initialValue: current);
                    // For an integer field "42" becomes int 42, but "4x" stays a string; a
                    // cancelled prompt returns null and keeps the previous value.
                    if (prompt is not null) value = field.FieldType == "integer" && int.TryParse(prompt, out var number) ? number : field.FieldType == "money" && decimal.TryParse(prompt, out var amount) ? amount : prompt;
                }
                // A field with no stored value and no input is left out of the dictionary.
                if (value is not null) values[field.Key] = value;
            }
            var scope = d.Scope.ToDictionary(x => x.Key, x => JsonObject(x.Value));

            // Stable key, authority class, scope, effective dates and source ids (as strings) are
            // carried over unchanged from the loaded rule.
            var request = new GuidedRegulatoryRuleDto(type.Key, d.StableKey, name, description, d.AuthorityClass, scope, d.EffectiveFrom, d.EffectiveTo, d.Sources.Select(x => x.SourceId.ToString()).ToArray(), values);
            var preview = await regulatoryAdmin.PreviewRuleAsync(request);
            // Declining the preview ends the edit without saving.
            if (!await Owner().DisplayAlert("Änderungen prüfen", preview.Summary + "\n\nGeltungsbereich: " + d.ScopeDisplayName + "\nDie bestehende Version bleibt unverändert erhalten.", "Neue Version speichern", "Abbrechen")) return;
            var reason = await Owner().DisplayPromptAsync("Änderungsgrund", "Warum wird eine neue Version erstellt?", "OK", "Cancel", initialValue: "Fachliche Überarbeitung");
            if (string.IsNullOrWhiteSpace(reason)) return;
            // A new Guid is generated for every save attempt.
            await regulatoryAdmin.CreateGuidedRuleVersionAsync(id, request, reason, Guid.NewGuid());
            await ReloadAsync();
        }
        catch { await Owner().DisplayAlert("Regel konnte nicht gespeichert werden", "Bitte prüfen Sie die Eingaben und versuchen Sie es erneut.", "OK"); }
    }

    /// <summary>
    /// A number that fits an int becomes int, so 12 gives 12; 12.5 or 3000000000 fail TryGetInt32
    /// and become decimal. Arrays, objects and null fall through to raw JSON text, so null becomes
    /// the string "null".
    /// </summary>
    private static object? JsonObject(JsonElement value) => value.ValueKind switch { JsonValueKind.String => value.GetString(), JsonValueKind.Number when value.TryGetInt32(out var i) => i, JsonValueKind.Number when value.TryGetDecimal(out var m) => m, JsonValueKind.True => true, JsonValueKind.False => false, _ => value.GetRawText() };

    private void RenderSourceDocuments()
    {
        var section = new InventorySection("Quelldokumente", "Geprüfte Nachweise mit unveränderlicher Versionshistorie.");
        // A null list and an empty list both show the empty state.
        if (sourceDocuments?.Items.Count is not > 0) section.Fields.Add(new InventoryEmptyState("Kein Nachweis hinterlegt", "Über 'Neue Quelle hinzufügen' kann beim Anlegen direkt eine Datei hochgeladen werden."));
        else foreach (var item in sourceDocuments.Items)
        {
            var layout = new VerticalStackLayout { Spacing = 5 };
            layout.Add(Text($"{item.Title} · Version {item.LatestVersion}", true));
            foreach (var version in item.Versions)
            {
                var row = new HorizontalStackLayout { Spacing = 8 };
                row.Add(Text($"V{version.VersionNumber} · {version.OriginalFilename} · {DocumentState(version.WorkflowState)}"));
                var open = InventoryVisual.Action("Öffnen");
                // A foreach variable is fresh on each iteration, so each button opens its own
                // version.
                open.Clicked += async (_, _) => await OpenSourceDocument(version);
                row.Add(open);
                layout.Add(row);
            }
            section.Fields.Add(Card(layout));
        }
        Body.Add(section);
    }

    private async Task OpenSourceDocument(ProcurementDocumentVersionDto version)
    {
        try
        {
            var file = await documentWorkspace.DownloadAsync(version.DocumentId);
            // Characters that are invalid in file names are replaced with underscores before the
            // name is used on disk.
            var safeName = string.Concat(file.Filename.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            // The document id prefix keeps equal file names from different documents apart;
            // opening the same document again overwrites its cached copy.
            var path = Path.Combine(FileSystem.CacheDirectory, $"{version.DocumentId:D}-{safeName}");
            await File.WriteAllBytesAsync(path, file.Content);
            await Launcher.Default.OpenAsync(new OpenFileRequest("Quelldokument öffnen", new ReadOnlyFile(path, file.MimeType)));
        }
        catch { await Owner().DisplayAlert("Dokument konnte nicht geöffnet werden", "Der Nachweis konnte nicht geladen werden. Bitte prüfen Sie Ihre Berechtigung und versuchen Sie es erneut.", "OK"); }
    }
}
