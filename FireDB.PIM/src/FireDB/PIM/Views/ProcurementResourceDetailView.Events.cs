/*
 * Builds the click handlers for the procurement case detail view. Each factory captures a resource
 * DTO, and sometimes a requirement id, and returns an async EventHandler. The handlers prompt the
 * user through the owning page and call the operations service with the captured RowVersion and a
 * fresh Guid per request. They then reload the view or open another detail page. Several handlers
 * stop without a server call when a prompt is cancelled or blank, or when the DTO has no
 * RowVersion.
 */
using FireDB.Shared.DTOs.Procurement;
using System.Text.Json;

namespace FireDB.PIM.Views;

public sealed partial class ProcurementResourceDetailView : ProcurementViewBase
{
    /// <summary>
    /// The field lookup is used only to prefill the description prompt from the "description" key.
    /// </summary>
    private EventHandler EditCaseEvent(ProcurementResourceDto x, Func<string, string> field) => async (_, __) =>
    {
        var next = await Owner().DisplayPromptAsync("Vorgang bearbeiten", "Bezeichnung:", "Weiter", "Abbrechen", initialValue: x.Title);
        // A missing RowVersion is checked here, before the description prompt, so the handler
        // returns before asking a second question it could never save.
        if (string.IsNullOrWhiteSpace(next) || x.RowVersion is null)
        {
            return;
        }

        var description = await Owner().DisplayPromptAsync("Vorgang bearbeiten", "Beschreibung:", "Speichern", "Abbrechen", initialValue: field("description"));
        if (string.IsNullOrWhiteSpace(description))
        {
            return;
        }

        try
        {
            await operations.UpdateCaseAsync(x.ResourceId, new OperationalCaseUpdateDto(x.RowVersion.Value, next.Trim(), description.Trim()), Guid.NewGuid());
        }
        catch (Exception ex)
        {
            // Any failure shows only the exception message and skips the reload, so the view keeps
            // the data it had before the attempt.
            await Owner().DisplayAlert("Speichern fehlgeschlagen", ex.Message, "OK");
            return;
        }
        await ReloadAsync();
    };

    private EventHandler EditProcessEvent(ProcurementResourceDto x) => async (_, __) => await EditCaseControls(x);

    private EventHandler DeclareExceptionEvent(ProcurementResourceDto x) => async (_, __) => await DeclareCaseException(x);

    private EventHandler AddRequirementEvent(ProcurementResourceDto x) => async (_, __) =>
    {
        var page = await operations.EligibleRequirementsAsync(x.ResourceId, "");
        if (page.Items.Count == 0)
            await Owner().DisplayAlert("Keine geeigneten Bedarfe", "Es gibt keinen freigegebenen, noch nicht zugeordneten Bedarf desselben Rechtsträgers.", "OK");
        else
        {
            var labels = page.Items.Select(i => $"{i.Number} · {i.Title}").ToArray();
            var selected = await Owner().DisplayActionSheet("Bedarf hinzufügen", "Abbrechen", null, labels);
            // Cancelling yields a value not in labels, so IndexOf returns -1 and nothing is
            // attached. With duplicate labels, IndexOf picks the first match, so two requirements
            // sharing number and title both resolve to the earlier item.
            var index = Array.IndexOf(labels, selected);
            if (index >= 0 && x.RowVersion is not null)
            {
                await operations.AttachRequirementAsync(x.ResourceId, new CaseRequirementMutationDto(x.RowVersion.Value, page.Items[index].ResourceId), Guid.NewGuid());
                await ReloadAsync();
            }
        }
    };

    private EventHandler OpenRequirementEvent(Guid id) => (_, __) => Navigation.OpenProcurementDetail("requirements", id, null);

    private EventHandler RemoveRequirementEvent(ProcurementResourceDto x, Guid id, string number) => async (_, __) =>
    {
        // Short-circuiting means the confirmation dialog appears only when the id is non-empty and
        // a RowVersion exists.
        if (id == Guid.Empty || x.RowVersion is null ||
            !await Owner().DisplayAlert("Bedarf entfernen", $"{number} aus diesem Vorgang entfernen?", "Entfernen", "Abbrechen")) return;
        await operations.DetachRequirementAsync(x.ResourceId, new CaseRequirementMutationDto(x.RowVersion.Value, id), Guid.NewGuid());
        await ReloadAsync();
    };

    private EventHandler UploadSpecificationEvent(ProcurementResourceDto x) => async (_, __) => await UploadCaseSpecificationDocument(x);

    private EventHandler SpecificationEvent(ProcurementResourceDto x) => async (_, __) =>
    {
        var name = await Owner().DisplayPromptAsync("Spezifikation erstellen", "Bezeichnung:", "Weiter", "Abbrechen", initialValue: $"Spezifikation – {x.Title}");
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        var purpose = await Owner().DisplayPromptAsync("Spezifikation erstellen", "Zweck und Leistungsziel:", "OK", "Cancel", initialValue: "");
        if (string.IsNullOrWhiteSpace(purpose))
        {
            return;
        }

        Guid? requirementId = null;
        // Only the first linked requirement is used. A non-array value, an empty array, a missing
        // "requirementId" or an unparseable string all leave requirementId null.
        if (x.Fields.TryGetValue("requirements", out var linked) && linked.ValueKind == JsonValueKind.Array && linked.GetArrayLength() > 0 &&
            linked[0].TryGetProperty("requirementId", out var id) && Guid.TryParse(id.GetString(), out var parsed))
        {
            requirementId = parsed;
        }

        var created = await operations.CreateSpecificationAsync(new SpecificationCreateDto(x.ResourceId, name.Trim(), purpose.Trim(), requirementId,
            null, null, new Dictionary<string, object> { ["source"] = "PIM Process Workspace" }), Guid.NewGuid());
        // Navigates to the newly created specification instead of reloading this view.
        Navigation.OpenProcurementDetail("specifications", created.ResourceId, null);
    };
}
