using System.Text.Json;
using FireDB.Client.Procurement.Api;
using FireDB.Shared.DTOs.Procurement;
using FireDB.Client.Procurement.Repositories;
namespace FireDB.PIM.Views;

public sealed partial class ProcurementResourceDetailView : ProcurementViewBase
{
    /// <summary>
    /// Non-string values, such as numbers or objects, read as null.
    /// </summary>
    private static string? StringValue(ProcurementResourceDto item, string key) =>
        item.Fields.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    /// <summary>
    /// A missing, non-string or unparsable value gives null.
    /// </summary>
    private static Guid? GuidValue(ProcurementResourceDto item, string key) =>
        Guid.TryParse(StringValue(item, key), out var value) ? value : null;

    /// <summary>
    /// Tab captions per record kind; captions feed MatchesTab, so renaming one changes which fields
    /// it shows. Kinds not listed get a history tab only if they are timeline kinds.
    /// </summary>
    private static IReadOnlyList<string> Tabs(string k, JsonElement? solicitationWorkspace = default) =>
        k switch
        {
            "cases" => ["Prozess", "Grunddaten", "Bedarfe", "Spezifikationen", "Dokumente", "Geltende Vorgaben", "Historie"],
            "requirements" => ["Übersicht", "Positionen", "Beschaffungsvorgang", "Dokumente", "Geltende Vorgaben", "Historie"],
            "procedures" => ["Übersicht", "Verfahrensgrundlagen", "Ausschreibung", "Dokumente", "Geltende Vorgaben", "Historie"],
            "specifications" => ["Übersicht", "Dokumente", "Historie"],
            "tenders" => ["Übersicht", "Ausschreibungsunterlagen", "Mindestanforderungen", "Standardtexte", "Veröffentlichung", "Dokumente", "Geltende Vorgaben", "Historie"],
            "solicitations" => ["Übersicht", "Anbieter", "Anfrageinhalt", "Dokumente", "Geltende Vorgaben", "Historie"],
            "evaluations" => ["Übersicht", "Dokumente"],
            "awards" => ["Übersicht", "Umfang", "Ergebnisse", "Bestellungen", "Dokumente", "Historie"],
            "orders" => ["Übersicht", "Positionen", "Bedarfszuordnung", "Wareneingang", "Dokumente", "Historie"],
            "receipts" => ["Übersicht", "Positionen", "Inventarbuchung", "Dokumente", "Historie"],
            "documents" => ["Übersicht", "Anforderungen", "Prüfung", "Historie"],
            "regulatory-profile-versions" => ["Übersicht", "Rules", "Sources", "Precedence", "Simulation", "History"],
            "regulatory-rule-versions" => ["Übersicht", "Predicate", "Outputs", "Sources", "History"],
            "regulatory-decisions" => ["Übersicht", "Ausgaben", "Konflikte", "Erklärung", "Historie"],
            _ when !ProcurementRoutes.TimelineKinds.Contains(k) => ["Übersicht"],
            _ => ["Übersicht", "Historie"],
        };

    /// <summary>
    /// Decides whether a field key belongs under a tab by case-insensitive substring match, e.g.
    /// key "orderLines" shows under both "Positionen" and "Bestellungen". Tabs without an arm, such
    /// as "Übersicht", show every key.
    /// </summary>
    private static bool MatchesTab(string key, string selected)
    {
        var s = selected.ToLowerInvariant();
        var k = key.ToLowerInvariant();
        return s switch
        {
            "positionen" => k.Contains("line") || k.Contains("item"),
            "dokumente" or "anforderungen" => k.Contains("document") || k.Contains("requirement"),
            "konflikte" or "erklärung" or "regulatorik" or "ausgaben" => k.Contains("regulatory") || k.Contains("output") || k.Contains("conflict") || k.Contains("explain"),
            "bestellungen" => k.Contains("order"),
            "wareneingang" => k.Contains("receipt"),
            "angebote" => k.Contains("bid"),
            "bewertung" => k.Contains("evaluation"),
            "zuschlag" => k.Contains("award"),
            _ => true,
        };
    }

    /// <summary>
    /// Lists the workflow actions allowed for a kind in a given status. Status is compared
    /// lower-cased, so "ReturnedForRevision" matches "returnedforrevision". Arms are tried top to
    /// bottom: a "cases" record in "open" or "draft" gets start and cancel, any other status only
    /// cancel. Awards and orders match any status containing "pending". Unknown kinds or statuses
    /// give no actions.
    /// </summary>
    private static IEnumerable<string> Actions(string k, string status)
    {
        // A null status is treated as empty and so matches no status-specific arm.
        var s = (status ?? "").ToLowerInvariant();
        return k switch
        {
            "cases" when s is "open" or "draft" => ["start", "cancel"],
            "cases" => ["cancel"],
            "requirements" when s == "submitted" => ["approve", "reject", "return"],
            "requirements" when s is "draft" or "returnedforrevision" => ["submit"],
            "awards" when s.Contains("pending") => ["approve", "reject", "return"],
            "awards" when s == "approved" => ["issue"],
            "awards" when s is "draft" or "returnedforrevision" => ["submit"],
            "orders" when s.Contains("pending") => ["approve", "reject", "return"],
            "orders" when s == "approved" => ["place"],
            "orders" when s is "draft" or "returnedforrevision" => ["submit"],
            "receipts" when s == "draft" => ["prepare"],
            "receipts" when s == "prepared" => ["finalize"],
            "regulatory-profile-versions" or "regulatory-rule-versions" when s is "draft" or "returnedforrevision" => ["submit-for-review"],
            "regulatory-profile-versions" or "regulatory-rule-versions" when s == "inreview" => ["approve", "reject", "return-for-revision"],
            "regulatory-profile-versions" or "regulatory-rule-versions" when s == "approved" => ["publish"],
            _ => [],
        };
    }

    /// <summary>
    /// Unknown action codes are shown as the raw code.
    /// </summary>
    private static string ActionLabel(string a) => a switch
    {
        "start" => "Starten",
        "cancel" => "Abbrechen",
        "submit" => "Einreichen",
        "submit-for-review" => "Zur Prüfung einreichen",
        "approve" => "Genehmigen",
        "reject" => "Ablehnen",
        "return" or "return-for-revision" => "Zur Überarbeitung",
        "publish" => "Veröffentlichen",
        "place" => "Bestellung auslösen",
        "prepare" => "Vorbereiten",
        "finalize" => "Finalisieren",
        "issue" => "Erteilen",
        _ => a,
    };

    /// <summary>
    /// Only a missing property uses the fallback; a present JSON null is formatted by
    /// ProcurementUi.Value.
    /// </summary>
    internal static string Row(JsonElement row, string key, string fallback = "–") =>
        !row.TryGetProperty(key, out var v) ? fallback : ProcurementUi.Value(v);

    private static string RequirementRow(string key, JsonElement requirement) =>
        !requirement.TryGetProperty(key, out var v) ? "–" : ProcurementUi.Value(v);
    private static string ProcurementItemRow(string key, JsonElement line) =>
        !line.TryGetProperty(key, out var v) ? "–" : ProcurementUi.Value(v);
    private static string GoodsItemRow(string key, JsonElement item) =>
        !item.TryGetProperty(key, out var v) ? "–" : ProcurementUi.Value(v);
    /// <summary>
    /// A present JSON null also returns the fallback.
    /// </summary>
    internal static string Text(JsonElement node, string key, string fallback = "") =>
        node.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? fallback
            : fallback;
    private static string BidRow(string key, JsonElement row) =>
        !row.TryGetProperty(key, out var v) ? "–" : ProcurementUi.Value(v);

#if SECOND_COPY // second copies of publication evidence and new version: RenderFormalPublicationActions (ProcurementResourceDetailView.Solicitation.cs) wires its own handlers
    /// <summary>
    /// Records proof of publication in three steps: channel, then a required reference, then an
    /// optional comment. Cancelling the sheet or leaving the reference blank ends the flow without
    /// a call.
    /// </summary>
    private async void SubmitPublicationEvidence(object? sender, EventArgs e)
    {
        var action = await Owner().DisplayActionSheet("Ausgabekanal", "Abbrechen", null,
            "Lokaler Export", "Externe Plattform", "Manuell dokumentiert");
        // Maps the German sheet labels to channel codes; the cancel button and a dismissed sheet
        // both yield null.
        var channel = action switch
        {
            "Lokaler Export" => "LocalExport",
            "Externe Plattform" => "ExternalPlatform",
            "Manuell dokumentiert" => "Manual",
            _ => null,
        };
        if (channel is null) return;
        var reference = await Owner().DisplayPromptAsync("Nachweis erfassen", "Nachweis, Veröffentlichungsreferenz oder Aktenzeichen:");
        if (string.IsNullOrWhiteSpace(reference)) return;
        var comment = await Owner().DisplayPromptAsync("Nachweis erfassen", "Kommentar (optional):");
        // A fresh Guid per submission is passed with the request; the page reloads only when the
        // command reports success, so a failed attempt leaves the shown state as it was.
        if (await RunCommandAsync("Nachweis konnte nicht erfasst werden",
            () => operations.RecordSolicitationPublicationAsync(id, new(channel, reference.Trim(), string.IsNullOrWhiteSpace(comment) ? null : comment.Trim()), Guid.NewGuid())))
            await ReloadAsync();
    }

    /// <summary>
    /// Unlike publication evidence this does not go through RunCommandAsync, so failures are caught
    /// and shown here.
    /// </summary>
    private async void CreateNextVersion(object? sender, EventArgs e)
    {
        var reason = await Owner().DisplayPromptAsync("Neue Fassung", "Änderungsgrund:");
        if (string.IsNullOrWhiteSpace(reason)) return;
        try
        {
            await operations.CreateSolicitationVersionAsync(id, new(reason.Trim()), Guid.NewGuid());
            await ReloadAsync();
        }
        catch (Exception exception)
        {
            // Client errors show their reason code when one is set, otherwise the message; any
            // other exception shows its own message.
            await Owner().DisplayAlert("Neue Fassung konnte nicht erstellt werden",
                exception is FireDB.Client.Procurement.Errors.ProcurementClientException p
                    ? p.Error.ReasonCode ?? p.Message : exception.Message, "OK");
        }
    }
#endif

    private static string ProcurementItemColumn(string key, JsonElement line) =>
        !line.TryGetProperty(key, out var v) ? "–" : ProcurementUi.Value(v);
    private static string AllocationRow(string key, JsonElement allocation) =>
        !allocation.TryGetProperty(key, out var v) ? "–" : ProcurementUi.Value(v);
    /// <summary>
    /// Guid.Empty stands for "no usable id" when the property is missing or does not parse; callers
    /// must check for it. GetString throws if the property exists but is not a string or null.
    /// </summary>
    private static Guid AllocationIdValue(string key, JsonElement allocation) =>
        allocation.TryGetProperty(key, out var v) && Guid.TryParse(v.GetString(), out var g) ? g : Guid.Empty;
    private static string Value(string key, ProcurementResourceDto x) =>
        !x.Fields.TryGetValue(key, out var v) ? "–" : ProcurementUi.Value(v);
    /// <summary>
    /// Returns null, not a fallback, when the property is absent or not a JSON string, so callers
    /// can tell missing from empty.
    /// </summary>
    private static string? Text(string name, JsonElement value) =>
        !value.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String ? null : v.GetString();
}
