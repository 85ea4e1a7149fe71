/*
 * Runs prompt-driven dialog flows that create a procurement case, an order draft or, through a
 * separate editor dialog, a requirement, and then open the new resource's detail view. The case
 * and order flows load the catalog first. They take the legal entity from an upstream requirement
 * when it carries one and otherwise let the user pick it. They then collect fields through
 * prompts, show a confirmation, and only after that call the repository's create method with a
 * fresh Guid. Cancelling or blanking a required prompt ends the flow without creating anything,
 * and any exception is caught and shown through Friendly.
 */
using System.Globalization;
using System.Text.Json;
using FireDB.Client.Procurement.Errors;
using FireDB.Client.Procurement.Repositories;
using FireDB.PIM.Navigation;
using FireDB.Shared.DTOs.Procurement;

namespace FireDB.PIM.Views;

internal static class ProcurementOperationalWizard
{
    public static Task CreateRequirementAsync(Page owner, IProcurementOperationalRepository operations, IProcurementDocumentWorkspaceRepository documents, IPimNavigationService navigation) => RequirementEditorDialog.ShowAsync(owner, operations, documents, navigation);

    public static async Task CreateCaseAsync(Page owner, IProcurementOperationalRepository operations, IPimNavigationService navigation, ProcurementResourceDto? requirement = null)
    {
        try
        {
            var catalog = await operations.CatalogAsync();
            // A requirement's legal entity is looked up in the catalog without asking the user; if
            // that id is not in the catalog, the result is null and the flow stops at the next
            // line without any message.
            var preferredLegal = requirement?.LegalEntityId is { } legalId
                ? catalog.LegalEntities.FirstOrDefault(x => x.Id == legalId)
                : await Choose(owner, "Beschaffender Rechtsträger", catalog.LegalEntities, x => x.Name);
            if (preferredLegal is null) return;
            var title = await owner.DisplayPromptAsync("Beschaffungsvorgang starten", "Titel des Vorgangs:", "Weiter", "Abbrechen", initialValue: requirement?.Title);
            if (string.IsNullOrWhiteSpace(title)) return;
            var description = await owner.DisplayPromptAsync("Grunddaten", "Beschreibung:", "Prüfen", "Abbrechen", initialValue: requirement?.Title);
            if (string.IsNullOrWhiteSpace(description)) return;
            if (!await owner.DisplayAlert("Beschaffungsvorgang prüfen", $"{title}\n\n{description}\n\nRechtsträger: {preferredLegal.Name}\nBedarf: {requirement?.Number ?? "kein vorgelagerter Bedarf"}", "Vorgang anlegen", "Abbrechen")) return;
            // Title and description are trimmed, and the requirement is linked by its ResourceId
            // as a one-element list, or the list is empty when no requirement was given.
            var created = await operations.CreateCaseAsync(new(preferredLegal.Id, title.Trim(), description.Trim(), requirement == null ? [] : [requirement.ResourceId]), Guid.NewGuid());
            navigation.OpenProcurementDetail("cases", created.ResourceId);
        }
        catch (Exception ex) { await owner.DisplayAlert("Beschaffungsvorgang konnte nicht angelegt werden", Friendly(ex), "OK"); }
    }

    public static async Task CreateOrderAsync(Page owner, IProcurementOperationalRepository operations, IPimNavigationService navigation, ProcurementResourceDto? requirement = null)
    {
        try
        {
            // This alert has only one button, so it informs the user but cannot cancel the flow.
            await owner.DisplayAlert("Neue Bestellung", "Bestellungen werden als bearbeitbarer Entwurf angelegt. Formale Vorgänge mit Zuschlag verwenden weiterhin den Zuschlag→Bestellung-Vertrag.", "Weiter");
            var catalog = await operations.CatalogAsync();
            var legalId = requirement?.LegalEntityId;
            var preferredLegal = legalId is { } id ? catalog.LegalEntities.FirstOrDefault(x => x.Id == id) : await Choose(owner, "Beschaffender Rechtsträger", catalog.LegalEntities, x => x.Name);
            if (preferredLegal is null) return;
            // Choosing "new supplier" creates the supplier on the server right away, so cancelling
            // later in this flow keeps that supplier.
            var supplier = await ChooseSupplier(owner, operations, catalog.Suppliers, preferredLegal.Id);
            if (supplier is null) return;
            var lines = new List<OperationalOrderLineDto>();
            // Each element of a requirement's "lines" array becomes an order line, and only the
            // price is asked for. For example, {"title":"Schlauch","quantity":"2,5"} gives the
            // description "Schlauch", the unit "Stück" and, under a German current culture, the
            // quantity 2.5.
            if (requirement?.Fields.TryGetValue("lines", out var requirementLines) == true && requirementLines.ValueKind == JsonValueKind.Array)
                foreach (var line in requirementLines.EnumerateArray())
                {
                    var description = Property(line, "description") ?? Property(line, "title") ?? "Bedarfsposition";
                    var quantity = DecimalField(line, "quantity");
                    var unit = Property(line, "unit") ?? "Stück";
                    var requirementLineId = GuidField(line, "requirementLineId");
                    var priceText = await owner.DisplayPromptAsync("Bestellposition", $"Brutto-Stückpreis für „{description}“ in Euro:", "Übernehmen", "Abbrechen", keyboard: Keyboard.Numeric, initialValue: "");
                    // An unparsable or negative price aborts the whole order and discards the
                    // lines gathered so far; zero is accepted.
                    if (!ProcurementUi.TryParseDecimal(priceText, out var price) || price < 0) return;
                    // Quantities taken from the requirement are not checked here, so a missing or
                    // unparsable quantity goes in as 0.
                    lines.Add(new(null, description, quantity, unit, price, requirementLineId));
                }
            while (true)
            {
                // The question is asked only once lines exist, so an order without requirement
                // lines always gets at least one manual line.
                if (lines.Count > 0 && !await owner.DisplayAlert("Bestellpositionen", "Weitere Bestellposition hinzufügen?", "Hinzufügen", "Weiter")) break;
                var description = await owner.DisplayPromptAsync("Bestellposition", "Bezeichnung:", "Weiter", "Abbrechen", initialValue: "");
                if (string.IsNullOrWhiteSpace(description)) return;
                var quantityText = await owner.DisplayPromptAsync("Bestellposition", "Menge:", "Weiter", "Abbrechen", keyboard: Keyboard.Numeric, initialValue: "");
                var priceText = await owner.DisplayPromptAsync("Bestellposition", "Brutto-Stückpreis in Euro:", "Weiter", "Abbrechen", keyboard: Keyboard.Numeric, initialValue: "");
                // Both values are checked only after both prompts: the quantity must be above zero
                // and the price at least zero, and any failure ends the flow after the alert.
                if (!ProcurementUi.TryParseDecimal(quantityText, out var quantity) || quantity <= 0 ||
                    !ProcurementUi.TryParseDecimal(priceText, out var price) || price < 0)
                {
                    await owner.DisplayAlert("Ungültige Position", "Menge und Preis konnten nicht übernommen werden.", "OK");
                    return;
                }
                var unit = await owner.DisplayPromptAsync("Bestellposition", "Einheit:", "Weiter", "Abbrechen", initialValue: "Stück");
                if (string.IsNullOrWhiteSpace(unit)) return;
                lines.Add(new(null, description.Trim(), quantity, unit.Trim(), price, null));
                if (!await owner.DisplayAlert("Weitere Position", "Weitere Bestellposition hinzufügen?", "Hinzufügen", "Weiter")) break;
            }
            // The total is the sum of quantity × gross unit price; for example 2 × 12.50 + 1 × 3
            // gives 28.00, formatted with N2 in the current culture.
            if (!await owner.DisplayAlert("Bestellung prüfen", $"Lieferant: {supplier.Name}\nBruttosumme: {lines.Sum(x => x.Quantity * x.GrossUnitPrice):N2} €\n\nDie Bestellung wird als Entwurf gespeichert und noch nicht ausgelöst.", "Entwurf speichern", "Abbrechen")) return;
            // The currency is always sent as "EUR".
            var created = await operations.CreateOrderAsync(new(preferredLegal.Id, supplier.Id, "EUR", lines), Guid.NewGuid());
            navigation.OpenProcurementDetail("orders", created.ResourceId);
        }
        catch (Exception ex) { await owner.DisplayAlert("Bestellung konnte nicht angelegt werden", Friendly(ex), "OK"); }
    }
    /// <summary>
    /// Returns text only for a string-valued property of a JSON object; numbers, nulls, missing
    /// properties and non-object elements give null.
    /// </summary>
    private static string? Property(JsonElement value, string name) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String ? property.GetString() : null;
    /// <summary>
    /// Gives null when the property is missing, is not a string or is not a parsable Guid.
    /// </summary>
    private static Guid? GuidField(JsonElement value, string name) => Guid.TryParse(Property(value, name), out var id) ? id : null;
    /// <summary>
    /// Reads a JSON number directly, or parses a string first with the invariant culture and then
    /// with the current culture, and falls back to 0. "1.5" parses as invariant 1.5. "1.234,5"
    /// fails the invariant Float parse because thousands separators are not allowed there, then
    /// gives 1234.5 under a German culture.
    /// </summary>
    private static decimal DecimalField(JsonElement value, string name)
    {
        if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(name, out var property)) return 0;
        if (property.ValueKind == JsonValueKind.Number && property.TryGetDecimal(out var number)) return number;
        if (property.ValueKind == JsonValueKind.String)
        {
            var text = property.GetString();
            if (decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var invariant)) return invariant;
            if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out var current)) return current;
        }
        return 0;
    }
    /// <summary>
    /// An empty list shows an alert and returns null. The selection is matched back by label, so
    /// when two items share a label the first one wins.
    /// </summary>
    private static async Task<T?> Choose<T>(Page owner, string title, IReadOnlyList<T> values, Func<T, string> label) where T : class
    {
        if (values.Count == 0) { await owner.DisplayAlert(title, "Keine zulässigen Einträge vorhanden.", "OK"); return null; }
        var selected = await owner.DisplayActionSheet(title, "Abbrechen", null, values.Select(label).ToArray());
        return selected is null or "Abbrechen" ? null : values.FirstOrDefault(x => label(x) == selected);
    }

    private static async Task<ProcurementCatalogItemDto?> ChooseSupplier(Page owner, IProcurementOperationalRepository operations, IReadOnlyList<ProcurementCatalogItemDto> values, Guid legalEntityId)
    {
        // "Neuen Lieferanten anlegen" is always offered first; an existing supplier is matched by
        // name, and the first match wins on duplicates.
        var selected = await owner.DisplayActionSheet("Lieferant auswählen", "Abbrechen", null, new List<string> { "Neuen Lieferanten anlegen" }.Concat(values.Select(x => x.Name)).ToArray());
        if (selected is null or "Abbrechen") return null;
        if (selected != "Neuen Lieferanten anlegen") return values.FirstOrDefault(x => x.Name == selected);
        var displayName = await owner.DisplayPromptAsync("Neuer Lieferant", "Anzeigename:", "Weiter", "Abbrechen", initialValue: "");
        if (string.IsNullOrWhiteSpace(displayName)) return null;
        // The legal name starts as the display name; a blank or cancelled answer sends null, and
        // the flow still goes on.
        var legalName = await owner.DisplayPromptAsync("Neuer Lieferant", "Rechtlicher Name (optional):", "Weiter", "Abbrechen", initialValue: displayName.Trim());
        var externalNumber = await owner.DisplayPromptAsync("Neuer Lieferant", "Kundennummer / externe Referenz (optional):", "Anlegen", "Abbrechen", initialValue: "");
        // The new supplier is bound to the legal entity chosen earlier, and the created record is
        // returned as the selection.
        return await operations.CreateSupplierAsync(new(legalEntityId, displayName.Trim(), string.IsNullOrWhiteSpace(legalName) ? null : legalName.Trim(), string.IsNullOrWhiteSpace(externalNumber) ? null : externalNumber.Trim()), Guid.NewGuid());
    }
    /// <summary>
    /// Adds a "Nicht festlegen" entry that yields null, the same result as cancelling, so a caller
    /// cannot tell the two apart.
    /// </summary>
    private static async Task<T?> ChooseOptional<T>(Page owner, string title, IReadOnlyList<T> values, Func<T, string> label) where T : class
    {
        const string none = "Nicht festlegen";
        var selected = await owner.DisplayActionSheet(title, "Abbrechen", null, new List<string> { none }.Concat(values.Select(label)).ToArray());
        return selected is null or "Abbrechen" or none ? null : values.FirstOrDefault(x => label(x) == selected);
    }
    /// <summary>
    /// For a ProcurementClientException this shows the server's ReasonCode, or a fixed German text
    /// when that code is null; any other exception shows its Message.
    /// </summary>
    private static string Friendly(Exception ex) => ex is ProcurementClientException failure ? failure.Error.ReasonCode ?? "Die serverseitige Prüfung hat die Eingabe abgelehnt." : ex.Message;
}
