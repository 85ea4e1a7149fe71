using System.Text.Json;
using FireDB.Client.Procurement.Errors;
using FireDB.Client.Procurement.ViewModels;
using FireDB.PIM.Controls;
using FireDB.PIM.Navigation;
using FireDB.Shared.DTOs.Procurement;

namespace FireDB.PIM.Views;

/// <summary>
/// The members the two halves of the detail view call and neither holds: JSON readers for the
/// solicitation workspace, error and command helpers, and the document, case requirement and case
/// specification sections.
/// </summary>
public sealed partial class ProcurementResourceDetailView
{
    /// <summary>A property of a JSON object as text; a missing, null or non-object node gives the fallback.</summary>
    private static string String(JsonElement node, string key, string fallback) =>
        node.ValueKind == JsonValueKind.Object && node.TryGetProperty(key, out var value) && value.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined)
            ? value.ValueKind == JsonValueKind.String ? value.GetString() ?? fallback : value.GetRawText()
            : fallback;

    private static string S(JsonElement node, string key, string fallback) => String(node, key, fallback);

    /// <summary>A whole number; missing, non-numeric or out-of-range values read as 0.</summary>
    private static int I(JsonElement node, string key) =>
        node.ValueKind == JsonValueKind.Object && node.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) ? number : 0;

    /// <summary>A property of a JSON node with the display rules of ProcurementUi.Value.</summary>
    private static string Value(JsonElement node, string key, string fallback = "–") =>
        node.ValueKind == JsonValueKind.Object && node.TryGetProperty(key, out var value) ? ProcurementUi.Value(value) : fallback;

    /// <summary>A value of the formal draft package; missing or null gives default.</summary>
    private static T? Package<T>(JsonElement package, string key) =>
        package.ValueKind == JsonValueKind.Object && package.TryGetProperty(key, out var value) && value.ValueKind != JsonValueKind.Null ? value.Deserialize<T>() : default;

    /// <summary>A formal draft value: the draft package's entry when it has one, otherwise the workspace's.</summary>
    private static string FormalState(JsonElement workspace, JsonElement? state, string key, string fallback) =>
        state is { ValueKind: JsonValueKind.Object } root && root.TryGetProperty("package", out var package) && package.ValueKind == JsonValueKind.Object && package.TryGetProperty(key, out _)
            ? String(package, key, fallback)
            : String(workspace, key, fallback);

    /// <summary>Client errors show the server's reason code (or the friendly text), others their message.</summary>
    private Task ShowErrorAsync(Exception exception) =>
        Owner().DisplayAlert("Aktion nicht möglich", exception is ProcurementClientException client ? client.Error.ReasonCode ?? FriendlyError(client.Error) : exception.Message, "OK");

    /// <summary>Runs one solicitation step, then refreshes tasks and the view and confirms it; failures go to the caller.</summary>
    private async Task RunSolicitationActionAsync(Func<Task> action, string done)
    {
        await action();
        await Navigation.Workspace.RefreshTasksAsync();
        await ReloadAsync();
        await Owner().DisplayAlert("Angebotsanfrage", done, "OK");
    }

    /// <summary>The document families of this resource (resourceDocuments) with upload, versions and their workflow steps.</summary>
    private void RenderResourceDocuments(ProcurementResourceDto resource)
    {
        var section = new InventorySection("Dokumente", "Sichere Ablage mit unveränderlichen Versionen, Prüfung und Freigabe.");
        var upload = InventoryVisual.Action("Dokument hinzufügen", true);
        upload.IsEnabled = resource.LegalEntityId is not null;
        upload.Clicked += async (_, _) => await UploadResourceDocument(resource);
        section.Actions.Add(upload);
        if (kind == "orders")
        {
            var preview = InventoryVisual.Action("Vorschau Bestelldokument");
            preview.IsEnabled = orderTemplateReadiness?.Ready == true;
            preview.Clicked += async (_, _) => await OpenOrderDocumentPreview(preview);
            section.Actions.Add(preview);
        }
        if (resourceDocuments?.Items.Count is not > 0)
            section.Fields.Add(new InventoryEmptyState("Keine Dokumente", "Zu diesem Datensatz wurden noch keine Dokumente abgelegt."));
        else
            foreach (var family in resourceDocuments.Items)
            {
                var card = new VerticalStackLayout { Spacing = 5 };
                card.Add(Text(family.Title, true));
                card.Add(Text($"{DocumentTypeLabel(family.DocumentType)} · Version {family.LatestVersion?.ToString() ?? "–"} · {DocumentState(family.LatestState)}"));
                foreach (var version in family.Versions)
                {
                    var line = new HorizontalStackLayout { Spacing = 8 };
                    line.Add(Text($"V{version.VersionNumber} · {version.OriginalFilename} · {DocumentState(version.WorkflowState)} · {SecurityState(version.SecurityScanStatus)}"));
                    var open = InventoryVisual.Action("Öffnen");
                    open.Clicked += async (_, _) => await OpenResourceDocument(version);
                    line.Add(open);
                    if (version.Current)
                        foreach (var action in DocumentActions(version.WorkflowState))
                        {
                            var step = InventoryVisual.Action(DocumentActionLabel(action), action is "submit" or "review" or "approve");
                            step.Clicked += async (_, _) => await ExecuteRequirementDocumentAction(version, action);
                            line.Add(step);
                        }
                    card.Add(line);
                }
                var next = InventoryVisual.Action("Neue Version");
                next.Clicked += async (_, _) => await UploadResourceDocument(resource, family);
                card.Add(next);
                section.Fields.Add(Card(card));
            }
        Body.Add(section);
    }

    /// <summary>The requirements linked to a case, each openable and removable, and adding an eligible one.</summary>
    private void RenderCaseRequirements(ProcurementResourceDto x)
    {
        var section = new InventorySection("Bedarfe", "Dem Beschaffungsvorgang zugeordnete, freigegebene Bedarfe.");
        foreach (var requirement in ListItems(x, "requirements"))
        {
            var requirementId = requirement.TryGetProperty("requirementId", out var value) && Guid.TryParse(value.GetString(), out var parsed) ? parsed : Guid.Empty;
            var number = Value(requirement, "number");
            var line = new HorizontalStackLayout { Spacing = 8 };
            line.Add(Text($"{number} · {Value(requirement, "title")}", true));
            if (requirementId != Guid.Empty) { var open = InventoryVisual.Action("Öffnen"); open.Clicked += OpenRequirementEvent(requirementId); line.Add(open); }
            var remove = InventoryVisual.Action("Entfernen", false, true);
            remove.Clicked += RemoveRequirementEvent(x, requirementId, number);
            line.Add(remove);
            section.Fields.Add(Card(line));
        }
        if (section.Fields.Count == 0) section.Fields.Add(new InventoryEmptyState("Keine Bedarfe", "Diesem Beschaffungsvorgang ist noch kein Bedarf zugeordnet."));
        var add = InventoryVisual.Action("Bedarf hinzufügen", true);
        add.Clicked += AddRequirementEvent(x);
        section.Actions.Add(add);
        Body.Add(section);
    }

    /// <summary>The case's specification documents (resourceDocuments), creating a structured one and uploading another.</summary>
    private void RenderCaseSpecification(ProcurementResourceDto x)
    {
        var section = new InventorySection("Spezifikationen", "Verbindliche Spezifikation des Beschaffungsvorgangs.");
        foreach (var family in resourceDocuments?.Items ?? [])
        {
            var latest = family.Versions.OrderByDescending(v => v.VersionNumber).FirstOrDefault();
            var line = new HorizontalStackLayout { Spacing = 8 };
            line.Add(Text($"{family.Title} · {DocumentState(family.LatestState)}", true));
            if (latest is not null) { var open = InventoryVisual.Action("Öffnen"); open.Clicked += async (_, _) => await OpenResourceDocument(latest); line.Add(open); }
            section.Fields.Add(Card(line));
        }
        if (section.Fields.Count == 0) section.Fields.Add(new InventoryEmptyState("Keine Spezifikation", "Für diesen Beschaffungsvorgang wurde noch keine Spezifikation hinterlegt."));
        var structured = InventoryVisual.Action("Strukturierte Spezifikation öffnen");
        structured.IsVisible = ListItems(x, "specification_ids").Any();
        structured.Clicked += (_, _) => OpenSingleCaseSpecification(x);
        var create = InventoryVisual.Action("Spezifikation erstellen", true);
        create.Clicked += SpecificationEvent(x);
        var upload = InventoryVisual.Action("Weitere Spezifikation hochladen");
        upload.Clicked += UploadSpecificationEvent(x);
        section.Actions.Add(structured); section.Actions.Add(create); section.Actions.Add(upload);
        Body.Add(section);
    }
}

/// <summary>Opens the process phase that covers a blocker's resolution.</summary>
internal static class CaseProcessWorkspace
{
    /// <summary>
    /// The stage of the loaded case process that lists the resolution opens its primary resource;
    /// without such a stage the resolution itself opens.
    /// </summary>
    public static void OpenCoveringPhase(IPimNavigationService navigation, ProcurementDetailViewModel vm, ProcurementProcessResourceDto resolution)
    {
        var stage = (vm as ProcurementCaseDetailViewModel)?.Process?.Stages.FirstOrDefault(s => s.PrimaryResource is not null && (s.PrimaryResource == resolution || s.RelatedResources.Contains(resolution)));
        var target = stage?.PrimaryResource ?? resolution;
        navigation.OpenProcurementDetail(target.ResourceKind, target.ResourceId);
    }
}

internal static class ViewExtensions
{
    /// <summary>Lets an initializer fill a control in place: the callback gets the control and returns it.</summary>
    public static T With<T>(this T view, Func<T, T> fill) where T : View => fill(view);
}
