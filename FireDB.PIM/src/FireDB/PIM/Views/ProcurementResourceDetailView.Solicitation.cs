/*
 * Builds the detail view's solicitation sections and the handlers behind their buttons. Formal
 * lists for eligibility, exclusions, award criteria and contract terms are drawn from the
 * workspace state and saved back as a whole list. Draft editing, publication evidence, new
 * versions and bid receipt each send one command through `operations` and then call ReloadAsync,
 * so the page is rebuilt from server data instead of being patched locally. Solicitation e-mails
 * go to the device's mail client, and order lines are shown as read-only cards.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using FireDB.PIM.Controls;
using FireDB.Client.Procurement.Repositories;
using FireDB.Shared.DTOs.Procurement;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace FireDB.PIM.Views;

public sealed partial class ProcurementResourceDetailView : ProcurementViewBase
{
    /// <summary>
    /// Renders one editable formal list in one of three modes: award criteria (award wins if both
    /// flags are set), contract terms, or the default evidence and exclusion mode. The mode picks
    /// the hint text, the category picker values and whether weight and method inputs are shown.
    /// Every change saves the full list through SaveFormalList and then reloads the page.
    /// </summary>
    private void RenderFormalList(JsonElement workspace, JsonElement? state, string title, string key, bool award = false, bool contract = false)
    {
        // `items` is shared by every delete handler built below, so a removal changes the list
        // that later saves are built from.
        var items = FormalItems(state, key);
        var section = new InventorySection(title, award
            ? "Kriterium, Gewichtung und Wertungsmethode werden strukturiert gespeichert; die Summe der Gewichtungen muss 100 % ergeben."
            : contract
                ? "Vertragsbedingungen werden als einzeln prüfbare Bestandteile der Ausschreibungsfassung gespeichert."
                : "Beliebig viele einzeln prüfbare Einträge; jeder Eintrag wird strukturiert und versioniert gespeichert.");
        // Loops over a copied array, so the rows shown are a snapshot of the list at render time.
        foreach (var item in items.ToArray())
        {
            var name = item.GetValueOrDefault("name")?.ToString() ?? "Eintrag";
            // Award rows show weight and method, for example "30 % · Preisformel". Other rows show
            // the description, or an empty string when it is missing.
            var subtitle = award ? $"{item.GetValueOrDefault("weight")} % · {item.GetValueOrDefault("method")}" : item.GetValueOrDefault("description")?.ToString() ?? "";
            var delete = InventoryVisual.Action("Entfernen", false);
            delete.Clicked += async (_, _) =>
            {
                // Removes the entry from the shared list before saving; the saved list is whatever
                // remains.
                items.Remove(item);
                if (await RunCommandAsync("Eintrag konnte nicht entfernt werden", () => SaveFormalList(workspace, state, key, items)))
                    await ReloadAsync();
            };
            section.Fields.Add(Card(new VerticalStackLayout { Spacing = 4, Children = { Text(name, true), Text(subtitle), delete } }));
        }
        var categories = award
            ? new[] { "Preis oder Kosten", "Qualität und technischer Wert", "Funktion und Leistung", "Umwelt und Nachhaltigkeit", "Soziale Aspekte", "Organisation, Qualifikation und Erfahrung", "Service und Support", "Lieferfrist und Ausführungsdauer", "Lebenszykluskosten" }
            : contract
                ? new[] { "Leistungsumfang", "Preis und Zahlung", "Lieferung und Ausführung", "Abnahme", "Mängel und Gewährleistung", "Haftung und Versicherung", "Vertragsstrafe", "Unterauftragnehmer", "Vertraulichkeit und Datenschutz", "Nutzungsrechte", "Informationssicherheit", "Nachhaltigkeit und Soziales", "Compliance", "Änderungen und Optionen", "Kündigung", "Höhere Gewalt", "Prüf- und Dokumentationsrechte", "Aufbewahrung", "Recht und Gerichtsstand" }
                : new[] { "Berufsbefähigung", "Wirtschaftliche und finanzielle Leistungsfähigkeit", "Technische und berufliche Leistungsfähigkeit", "Nachweis", "Ausschlussgrund", "Selbsterklärung", "Referenz" };
        // Holds only the category suggestions for the selected mode; its selection is not read by
        // the add handler below.
        var type = new Picker { Title = "Kategorie auswählen", ItemsSource = categories, BackgroundColor = Colors.White };
        var nameEntry = new Entry { Placeholder = award ? "Kriterium" : "Bezeichnung", BackgroundColor = Colors.White };
        var description = new Editor { Placeholder = "Beschreibung / geforderter Nachweis / konkrete Bedingung", BackgroundColor = Colors.White, AutoSize = EditorAutoSizeOption.TextChanges };
        section.Fields.Add(type); section.Fields.Add(nameEntry); section.Fields.Add(description);
        // These stay null outside award mode; the add handler only dereferences them when `award`
        // is true.
        Entry? weight = null; Picker? method = null;
        if (award)
        {
            weight = new Entry { Placeholder = "Gewichtung in %", Keyboard = Keyboard.Numeric, BackgroundColor = Colors.White };
            method = new Picker { Title = "Wertungsmethode", ItemsSource = new[] { "Punkteskala", "Nutzwertanalyse", "Preisformel", "Kosten-Wirksamkeits-Verhältnis", "Mindestschwelle", "Ja/Nein-Prüfung" }, BackgroundColor = Colors.White };
            section.Fields.Add(weight); section.Fields.Add(method);
        }
        var add = InventoryVisual.Action("Eintrag hinzufügen", true);
        add.Clicked += async (_, _) =>
        {
            // A new entry has only name and description; award mode adds weight and method further
            // down. Empty inputs are stored as null.
            var entry = new Dictionary<string, object?>
            {
                ["name"] = nameEntry!.Text,
                ["description"] = description!.Text
            };
            if (award)
            {
                // A comma is changed to a dot and the text is parsed with the invariant culture,
                // so "12,5" becomes 12.5m. Text that does not parse shows an alert and stops
                // without saving.
                if (!decimal.TryParse((weight!.Text ?? "").Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var value)) { await Owner().DisplayAlert("Gewichtung ungültig", "Bitte geben Sie eine Zahl ein.", "OK"); return; }
                // An unselected method is stored as null.
                entry["weight"] = value; entry["method"] = method!.SelectedItem?.ToString();
            }
            // Adds to a copy, so the shared list is left unchanged if the save fails.
            var updated = items.ToList();
            updated.Add(entry);
            if (await RunCommandAsync("Eintrag konnte nicht gespeichert werden", () => SaveFormalList(workspace, state, key, updated))) await ReloadAsync();
        };
        section.Fields.Add(add);
        Body.Add(section);
    }
    /// <summary>
    /// Turns the dictionaries into read-only views and passes them as the one named list argument
    /// of FormalUpdate that matches `key`. Any key other than the three named ones, including the
    /// contract key, is saved as terms.
    /// </summary>
    private Task<bool> SaveFormalList(JsonElement workspace, JsonElement? state, string key, List<Dictionary<string, object?>> items)
    {
        var array = items.Select(x => (IReadOnlyDictionary<string, object?>)x).ToArray();
        var update = key switch
        {
            "eligibilityItems" => FormalUpdate(workspace, state, eligibility: array),
            "exclusionItems" => FormalUpdate(workspace, state, exclusions: array),
            "awardCriteriaItems" => FormalUpdate(workspace, state, awards: array),
            _ => FormalUpdate(workspace, state, terms: array)
        };
        return SaveFormal(workspace, update);
    }

    /// <summary>
    /// Asks for each draft value in turn. Cancelling or leaving any required prompt blank ends the
    /// method without saving.
    /// </summary>
    private async Task EditSolicitationDraft(JsonElement workspace)
    {
        // Uses `default` instead of a state element, so the old values come from the workspace
        // itself.
        var oldTitle = FormalState(workspace, default, "title", "");
        var oldDescription = FormalState(workspace, default, "description", "");
        var oldDeadline = FormalState(workspace, default, "deadline", "");
        // Only the participation model "OpenPublic" turns on the extra formal prompts below.
        var formal = FormalState(workspace, default, "participationModel", "") == "OpenPublic";
        string? title = await Owner().DisplayPromptAsync("Ausschreibungsentwurf bearbeiten", "Bezeichnung:", "Weiter", "Abbrechen", initialValue: oldTitle);
        if (string.IsNullOrWhiteSpace(title)) return;
        string? description = await Owner().DisplayPromptAsync("Ausschreibungsentwurf bearbeiten", "Beschreibung / Leistungsgegenstand:", "Weiter", "Abbrechen", initialValue: oldDescription);
        if (string.IsNullOrWhiteSpace(description)) return;
        DateTimeOffset parsedDeadline;
        // A stored deadline that cannot be parsed, or is empty, becomes null, and the dialog opens
        // without a preset date.
        DateTimeOffset? currentDeadline = DateTimeOffset.TryParse(oldDeadline, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out parsedDeadline)
            ? parsedDeadline
            : null;
        // The catalog is loaded only to supply the contact members offered by the deadline dialog.
        var catalog = await operations.CatalogAsync();
        var contactSelection = await SolicitationDeadlineDialog.ShowAsync(Owner(), currentDeadline, catalog.Members);
        if (contactSelection is null) return;
        var deadline = contactSelection.Deadline;
        var contactId = contactSelection.Contact;
        // Outside the formal model all of these stay null, so the update sends no formal details.
        string? submission = null, publication = null, eligibility = null, award = null, terms = null, standardTexts = null, additional = null;
        if (formal)
        {
            // These formal prompts open empty rather than with earlier values, so every formal
            // field is entered again on each edit.
            submission = await Owner().DisplayPromptAsync("Form der Angebotsabgabe", "Zulässiger elektronischer Übermittlungsweg und formale Abgabeanforderungen:", "Weiter", "Abbrechen");
            if (string.IsNullOrWhiteSpace(submission)) return;
            publication = await Owner().DisplayPromptAsync("Bekanntmachung / Übermittlung", "Vergabeplattform, Veröffentlichungsstelle oder vorgesehener Empfängerkreis:", "Weiter", "Abbrechen");
            if (string.IsNullOrWhiteSpace(publication)) return;
            eligibility = await Owner().DisplayPromptAsync("Eignung und Ausschluss", "Geforderte Eignungsnachweise und anwendbare Ausschlussgründe:", "Weiter", "Abbrechen");
            if (string.IsNullOrWhiteSpace(eligibility)) return;
            award = await Owner().DisplayPromptAsync("Zuschlagskriterien", "Kriterien, Gewichtung und Wertungsmethode:", "Weiter", "Abbrechen");
            if (string.IsNullOrWhiteSpace(award)) return;
            terms = await Owner().DisplayPromptAsync("Vertragsbedingungen", "Vertrags-, Liefer- und Ausführungsbedingungen; Verweise auf lokale AGB:", "Weiter", "Abbrechen");
            if (string.IsNullOrWhiteSpace(terms)) return;
            standardTexts = await Owner().DisplayPromptAsync("Standardtexte und Quellen", "Titel, Herausgeber, Fassung/Datum und Text bzw. Referenz – ein Eintrag pro Zeile:", "Weiter", "Abbrechen");
            if (string.IsNullOrWhiteSpace(standardTexts)) return;
            // This prompt is optional. Its cancel button, "Ohne Angabe", returns null, and null is
            // saved as no additional text.
            additional = await Owner().DisplayPromptAsync("Weitere Hinweise", "Zusätzliche Verfahrens- oder Bieterinformationen (optional):", "Speichern", "Ohne Angabe");
        }
        // The row version the workspace was loaded with goes with the update.
        if (await RunCommandAsync("Ausschreibungsentwurf konnte nicht gespeichert werden", () => operations.UpdateSolicitationDraftAsync(id, new SolicitationDraftUpdateDto(I(workspace, "rowVersion"), title.Trim(), description.Trim(), deadline, contactId?.Name, null, contactId?.Id, contactId?.Phone, contactId?.Email, submission?.Trim(), publication?.Trim(), eligibility?.Trim(), award?.Trim(), terms?.Trim(), standardTexts?.Trim(), additional?.Trim()), Guid.NewGuid()))) await ReloadAsync();
    }
    /// <summary>
    /// Lists the recorded publication evidence and adds two buttons: one records new evidence, the
    /// other creates a new solicitation version.
    /// </summary>
    private void RenderFormalPublicationActions(JsonElement workspace)
    {
        var section = new InventorySection("Ausgabe- und Veröffentlichungsnachweise", "Ausgabe und Veröffentlichung werden getrennt vom unveränderlichen Ausschreibungsstand append-only dokumentiert.");
        // A missing or non-array evidence property leaves the section empty, and the placeholder
        // below is shown instead.
        if (workspace.TryGetProperty("publicationEvidence", out var evidence) && evidence.ValueKind == JsonValueKind.Array)
            foreach (var row in evidence.EnumerateArray())
            {
                // A missing property shows as "–", so a row always shows channel, time and
                // reference.
                string Prop(string key) => row.TryGetProperty(key, out var v) ? ProcurementUi.Value(v) : "–";
                section.Fields.Add(new InventoryFieldDisplay(ProcurementUi.DisplayValue(Prop("channel")), Prop("recordedAt") + " · " + Prop("reference")));
            }
        if (section.Fields.Count == 0) section.Fields.Add(new InventoryEmptyState("Noch kein Nachweis erfasst", "Vorschau und lokaler Export ändern den Status nicht. Erfassen Sie erst die tatsächliche Veröffentlichung oder externe Ausgabe."));
        Body.Add(section);
        var record = InventoryVisual.Action("Veröffentlichung / Ausgabe nachweisen");
        record.Clicked += async (_, _) =>
        {
            // Maps the German labels to the channel keys that are sent. Cancel or any other result
            // gives null and ends the handler.
            var key = await Owner().DisplayActionSheet("Ausgabekanal", "Abbrechen", null, "Lokaler Export", "Externe Plattform", "Manuell dokumentiert") switch
            {
                "Lokaler Export" => "LocalExport",
                "Externe Plattform" => "ExternalPlatform",
                "Manuell dokumentiert" => "Manual",
                _ => null
            };
            if (key is null) return;
            // A reference is required; the comment after it is optional and sent as null when
            // blank.
            var reference = await Owner().DisplayPromptAsync("Nachweis erfassen", "Nachweis, Veröffentlichungsreferenz oder Aktenzeichen:");
            if (string.IsNullOrWhiteSpace(reference)) return;
            var comment = await Owner().DisplayPromptAsync("Nachweis erfassen", "Kommentar (optional):");
            if (await RunCommandAsync("Nachweis konnte nicht erfasst werden", () => operations.RecordSolicitationPublicationAsync(id, new SolicitationPublicationEvidenceDto(key, reference.Trim(), string.IsNullOrWhiteSpace(comment) ? null : comment.Trim()), Guid.NewGuid()))) await ReloadAsync();
        };
        Body.Add(record);
        var amend = InventoryVisual.Action("Neue Ausschreibungsfassung erstellen", false);
        amend.Clicked += async (_, _) =>
        {
            var reason = await Owner().DisplayPromptAsync("Neue Fassung", "Änderungsgrund:");
            if (string.IsNullOrWhiteSpace(reason)) return;
            // Reloads only after the version is created. On failure it shows the server's reason
            // code if there is one, and otherwise the exception message.
            try { await operations.CreateSolicitationVersionAsync(id, new SolicitationAmendmentDto(reason.Trim()), Guid.NewGuid()); await ReloadAsync(); }
            catch (Exception exception) { await Owner().DisplayAlert("Neue Fassung konnte nicht erstellt werden", (exception as FireDB.Client.Procurement.Errors.ProcurementClientException)?.Error.ReasonCode ?? exception.Message, "OK"); }
        };
        Body.Add(amend);
    }

    /// <summary>
    /// Receives a bid from a participant in two steps. The chosen file is first uploaded as an
    /// internal "BidSubmission" document linked to the solicitation, and then its latest version id
    /// is recorded as the bid's document.
    /// </summary>
    private async Task ReceiveSolicitationBid(ProcurementResourceDto resource, Guid participantId, String participantName)
    {
        try
        {
            // A null result means the user cancelled the picker, and nothing is sent.
            var picked = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = "Angebot von " + participantName + " auswählen" });
            if (picked is null) return;
            await using var stream = await picked.OpenReadAsync();
            // 26,214,400 bytes is 25 × 1024 × 1024, the 25 MB limit named in the alert.
            if (stream.Length > 26_214_400) { await Owner().DisplayAlert("Datei zu groß", "Maximal 25 MB sind zulässig.", "OK"); return; }
            // The whole file is read into memory, because the upload takes the content as a byte
            // array.
            using var memory = new MemoryStream(); await stream.CopyToAsync(memory);
            var contentType = picked.ContentType ?? "application/octet-stream";
            // LegalEntityId must be set: if it is null, `.Value` throws, and the catch below shows
            // the error.
            var documentId = (await this.documentWorkspace.UploadAsync(new ProcurementDocumentUploadDto(
                "Angebot " + participantName, "Eingegangenes Angebot zur Angebotsanfrage",
                "BidSubmission", "Solicitation", resource.ResourceId, resource.LegalEntityId!.Value,
                picked.FileName, contentType, memory.ToArray(), null, null, null, "Internal", null), Guid.NewGuid())).LatestVersionId
                ?? throw new InvalidOperationException("Das hochgeladene Dokument besitzt keine aktuelle Version.");
            // The bid is sent in euros, with the other optional receipt fields left null.
            var result = await operations.ReceiveSolicitationBidAsync(id,
                new SolicitationBidReceiptDto(participantId, documentId, null, "EUR", null), Guid.NewGuid());
            // A missing or unparsable bidId becomes Guid.Empty.
            var bidId = result.TryGetProperty("bidId", out var bidIdElement)
                && Guid.TryParse(bidIdElement.GetString(), out var parsed)
                    ? parsed
                    : Guid.Empty;
            await ReloadAsync();
            // Reloads even without a bid id, but only opens the new bid's detail page when an id
            // came back.
            if (bidId != Guid.Empty) Navigation.OpenProcurementDetail("bids", bidId);
        }
        catch (Exception exception)
        {
            // For procurement client errors this shows the reason code, or a generic server-check
            // message when there is none.
            await Owner().DisplayAlert("Angebot konnte nicht erfasst werden", exception is FireDB.Client.Procurement.Errors.ProcurementClientException procurementException ? procurementException.Error.ReasonCode ?? "Serverseitige Prüfung fehlgeschlagen." : exception.Message, "OK");
        }
    }

    /// <summary>
    /// Fills the workspace's communication template and opens it in the platform's mail composer.
    /// Nothing is sent automatically.
    /// </summary>
    private async Task PrepareSolicitationEmail(JsonElement workspace, Guid participantId, string participantName, string address)
    {
        try
        {
            // GetProperty throws if "communication", "subject", "body" or "number" is missing, and
            // the last catch shows that error.
            var communication = workspace.GetProperty("communication");
            var subject = communication.GetProperty("subject").GetString() ?? "Angebotsanfrage";
            var body = communication.GetProperty("body").GetString() ?? "Guten Tag,";
            // Fills the two placeholders, so "{{participant_name}}" becomes the participant's
            // name. A null number becomes an empty string.
            body = body.Replace("{{participant_name}}", participantName).Replace("{{solicitation_number}}", workspace.GetProperty("number").GetString() ?? "");
            var message = new EmailMessage
            {
                To = string.IsNullOrWhiteSpace(address) ? [] : [address],
                Subject = subject,
                Body = body
            };
            await Email.Default.ComposeAsync(message);
        }
        catch (FeatureNotSupportedException)
        {
            // Thrown by the composer when the device has no mail client.
            await Owner().DisplayAlert("Kein Standard-Mailprogramm", "Die Anfrage wurde nicht versendet. Bitte konfigurieren Sie ein Standard-Mailprogramm.", "OK");
        }
        catch (Exception exception)
        {
            await Owner().DisplayAlert("E-Mail konnte nicht vorbereitet werden", exception.Message, "OK");
        }
    }
    /// <summary>
    /// Shows each order line as a card with number, description, quantity and gross prices, or an
    /// empty state when there are no lines.
    /// </summary>
    private void RenderOrderPositions(ProcurementResourceDto x)
    {
        var section = new InventorySection("Bestellpositionen", "Aus dem freigegebenen Bedarf in den Bestellentwurf übernommene Positionen.");
        if (x.Fields.TryGetValue("order_lines", out var lines) && lines.ValueKind == JsonValueKind.Array)
            foreach (var line in lines.EnumerateArray())
            {
                string Prop(string key) => line.TryGetProperty(key, out var p) ? ProcurementUi.Value(p) : "–";
                var lineNumber = line.TryGetProperty("lineNumber", out var number) ? ProcurementUi.Value(number) : "–";
                // A missing quantity shows as 0, formatted with four decimals.
                var quantity = line.TryGetProperty("quantity", out var quantityValue) ? DecimalValue(quantityValue) : 0m;
                var unit = line.TryGetProperty("unit", out var unitValue) ? ProcurementUi.Value(unitValue) : "";
                // The unit price uses four decimals and the line total two, so 3.5 shows as
                // "3.5000" and "3.50" (with the current culture's separators). Both use the
                // resource's currency field, or EUR when it is missing. A missing or null price
                // reads as not yet set; a missing total shows "–".
                var price = line.TryGetProperty("grossUnitPrice", out var unitPrice) && unitPrice.ValueKind != JsonValueKind.Null ? $"{DecimalValue(unitPrice):N4} {FieldValue(x, "currency_code", "EUR")}" : "noch nicht festgelegt";
                var total = line.TryGetProperty("grossLineTotal", out var lineTotal) && lineTotal.ValueKind != JsonValueKind.Null ? $"{DecimalValue(lineTotal):N2} {FieldValue(x, "currency_code", "EUR")}" : "–";
                section.Fields.Add(Card(new VerticalStackLayout
                {
                    Spacing = 3,
                    Children =
                    {
                        Text(lineNumber + ". " + Prop("description"), true),
                        Text($"Menge: {quantity:N4} {unit}"),
                        Text($"Brutto-Einzelpreis: {price} · Positionssumme: {total}")
                    }
                }));
            }
        // Also covers a missing or non-array "order_lines" field, since then no card is added.
        if (section.Fields.Count == 0) section.Fields.Add(new InventoryEmptyState("Keine Bestellpositionen", "Dem Bestellentwurf wurden noch keine Positionen zugeordnet."));
        Body.Add(section);
    }
}
