using System;
using System.Linq;
using System.Text.Json;
using FireDB.Client.Procurement.Errors;
using FireDB.Shared.DTOs.Procurement;
using Microsoft.Maui.Controls;

namespace FireDB.PIM.Views;

public sealed partial class ProcurementResourceDetailView : ProcurementViewBase
{
#if SECOND_COPY // a second procedure cancel: the button in RenderProcedureWorkspace (ProcurementResourceDetailView.Procedure.cs) is wired to its own handler
    private sealed partial class ProcedureCancelAction
    {
        public async void Cancel(object? sender, EventArgs eventArguments)
        {
            // A dismissed prompt yields null, so cancelling the dialog and entering only
            // whitespace both abort without calling the server.
            var reason = await page.view.Owner().DisplayPromptAsync("Vergabeverfahren abbrechen", "Begründung:");
            if (string.IsNullOrWhiteSpace(reason)) return;
            // The view reloads only when RunCommandAsync reports success; on failure the current
            // state stays on screen.
            if (await page.view.RunCommandAsync("Verfahren konnte nicht abgebrochen werden",
                () => page.view.operations.CancelProcedureAsync(page.view.id,
                    new ProcedureCancelDto(version, reason.Trim()), Guid.NewGuid())))
                await page.view.ReloadAsync();
        }
    }

#endif

    private sealed class ResourceDetailPage
    {
        public JsonElement workspace;
        public bool formal;
        public string? selected;
        public ProcurementResourceDetailView view = null!;
        public ProcurementResourceDto resource = null!;
        public EventHandler? handler;

        /// <summary>
        /// The fallback covers a missing key, a non-string value and a JSON null string.
        /// </summary>
        public string FormattedText(string key, string fallback = "–")
            => workspace.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? fallback
                : fallback;

        /// <summary>
        /// Missing keys, non-numbers and values outside the Int32 range all read as 0.
        /// </summary>
        public int Number(string key)
            => workspace.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Number
               && value.TryGetInt32(out var parsed)
                ? parsed
                : 0;

        public async void EditDetails(object? sender, EventArgs eventArguments)
        {
            // In formal mode editing does not open the draft editor but switches to the formal
            // sections and re-renders.
            if (formal)
            {
                selected = "Mindestanforderungen";
                view.formalSection = "Frist & Kontakt";
                view.Render();
                return;
            }

            await view.EditSolicitationDraft(workspace);
        }

        public async void EditDocuments(object? sender, EventArgs eventArguments)
        {
            // The tab is set before the await, so the documents tab shows while the page loads.
            view.tab = "Dokumente";
            var page = await view.documentWorkspace.ForResourceAsync("Solicitation", view.id);
            view.resourceDocuments = page;
            view.Render();
        }

        public async void AddSupplier(object? sender, EventArgs eventArguments)
        {
            // A missing, non-string or unparsable legalEntityId leaves null, so only catalog
            // suppliers whose LegalEntityId is also null match below.
            var legalEntityId = workspace.TryGetProperty("legalEntityId", out var value)
                && value.ValueKind == JsonValueKind.String
                && Guid.TryParse(value.GetString(), out var parsedLegalEntityId)
                    ? (Guid?)parsedLegalEntityId
                    : null;
            var suppliers = (await view.operations.CatalogAsync())
                .Suppliers
                .Where(supplier => supplier.LegalEntityId == legalEntityId)
                .ToArray();
            if (suppliers.Length == 0)
            {
                await view.Owner().DisplayAlert(
                    "Kein Lieferant verfügbar",
                    "Für den Rechtsträger dieser Angebotsanfrage ist kein aktiver Lieferant hinterlegt. Erfassen Sie den Anbieter direkt oder legen Sie zunächst einen passenden Lieferanten an.",
                    "OK");
                return;
            }

            var choices = suppliers.Select(supplier => supplier.Name).ToArray();
            var choice = await view.Owner().DisplayActionSheet("Lieferant auswählen", "Abbrechen", null, choices);
            // The pick is matched back by name, so with duplicate names the first supplier of that
            // name is used; "Abbrechen" or dismissal matches none and returns.
            var supplier = suppliers.FirstOrDefault(supplier => supplier.Name == choice);
            if (supplier is null) return;
            // A null or whitespace answer is sent as no email rather than an empty string.
            var email = await view.Owner().DisplayPromptAsync("Kontaktdaten", "E-Mail-Adresse (optional):");
            if (await view.RunCommandAsync("Anbieter konnte nicht hinzugefügt werden",
                () => view.operations.AddSolicitationParticipantAsync(view.id,
                    new SolicitationParticipantCreateDto(supplier.Name, null,
                        string.IsNullOrWhiteSpace(email) ? null : email.Trim(), null, supplier.Id),
                    Guid.NewGuid(), default)))
                await view.ReloadAsync();
        }

        public async void AddSearchSupplier(object? sender, EventArgs eventArguments)
        {
            var name = await view.Owner().DisplayPromptAsync("Anbieter erfassen", "Anzeigename:");
            if (string.IsNullOrWhiteSpace(name)) return;
            // The company prompt starts with the display name; a dismissed prompt passes null for
            // the organization.
            var organization = await view.Owner().DisplayPromptAsync("Anbieter erfassen", "Unternehmen:", initialValue: name);
            var email = await view.Owner().DisplayPromptAsync("Anbieter erfassen", "E-Mail-Adresse (optional):");
            var address = await view.Owner().DisplayPromptAsync("Anbieter erfassen", "Anschrift (optional):");
            if (await view.RunCommandAsync("Anbieter konnte nicht erfasst werden",
                () => view.operations.AddSolicitationParticipantAsync(view.id,
                    new SolicitationParticipantCreateDto(name.Trim(), organization?.Trim(),
                        string.IsNullOrWhiteSpace(email) ? null : email.Trim(), address?.Trim()),
                    Guid.NewGuid(), default)))
                await view.ReloadAsync();
        }
    }

#if SECOND_COPY // a second issue action: the issue button in RenderSolicitationWorkspace (ProcurementResourceDetailView.Rendering.cs) is wired to its own handler
    private sealed class SolicitationIssueAction
    {
        /// <summary>
        /// This row version goes with the issue request, so issuing is tied to the state the screen
        /// was built from.
        /// </summary>
        public int solicitationRowVersion;
        public ResourceDetailPage page = null!;

        public async void Issue(object? sender, EventArgs eventArguments)
        {
            // Issuing is irreversible, so it only proceeds after the user confirms with
            // "Ausgeben".
            if (!await page.view.Owner().DisplayAlert(page.formal ? "Ausschreibung ausgeben" : "Angebotsanfrage ausgeben",
                "Der aktuelle Inhalt wird unveränderlich ausgegeben. Export oder Vorschau allein gelten nicht als Veröffentlichung.",
                "Ausgeben", "Abbrechen")) return;
            try
            {
                // A fresh Guid per attempt, so a repeated click after a failure sends a new
                // request rather than reusing the previous one.
                await page.view.operations.IssueSolicitationAsync(page.view.id, solicitationRowVersion, Guid.NewGuid());
                await page.view.ReloadAsync();
            }
            catch (ProcurementClientException exception)
            {
                await page.view.Owner().DisplayAlert("Ausgabe nicht möglich", exception.Message, "OK");
            }
        }
    }

#endif

    private sealed partial class ParticipantAction
    {
        public Guid participantId;
        public string name = null!;
        public ResourceDetailPage page = null!;
    }
}
