/*
 * Uploads, opens, mails and moves through review the documents shown on a procurement detail view,
 * along two separate paths. Resource documents go through documentWorkspace and are cached in
 * resourceDocuments, while procurement-case documents go through the case view model. Both upload
 * paths pick a file, cap it at 25 MB, buffer it, prompt for a title and, for a new version, a
 * change reason, derive a content type, send one upload DTO and re-render. Opening and mailing
 * download the file into the app cache directory before handing it to the OS. RenderCaseDocuments
 * builds one card per family, and ExecuteDocumentAction applies the workflow step offered by
 * DocumentActions.
 */
using FireDB.PIM.Controls;
using FireDB.Client.Procurement.ViewModels;
using FireDB.Client.Procurement.Repositories;
using FireDB.Shared.DTOs.Procurement;

namespace FireDB.PIM.Views;

public sealed partial class ProcurementResourceDetailView : ProcurementViewBase
{
    /// <summary>
    /// A null family means a new document, and a given family means a new version of it. Any
    /// cancelled picker or prompt returns silently with nothing sent. After a successful upload the
    /// resource list is reloaded for the target derived from kind before re-rendering, so the new
    /// version appears.
    /// </summary>
    private async Task UploadResourceDocument(ProcurementResourceDto resource, ProcurementDocumentFamilyDto? family = null)
    {
        try
        {
            var picked = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = family is null ? "Dokument auswählen" : "Neue Dokumentversion auswählen" });
            if (picked is null) return;
            await using var stream = await picked.OpenReadAsync();
            // 25 * 1024 * 1024 = 26,214,400 bytes; the size is checked before copying, so an
            // oversized file is never buffered.
            if (stream.Length > 25 * 1024 * 1024) { await Owner().DisplayAlert("Datei zu groß", "Maximal 25 MB sind zulässig.", "OK"); return; }
            using var memory = new MemoryStream();
            await stream.CopyToAsync(memory);
            // A new version reuses the family title without asking. Otherwise the prompt is
            // prefilled with the file name minus extension, e.g. "Angebot.pdf" gives "Angebot".
            var title = family?.Title ?? await Owner().DisplayPromptAsync("Dokument hinzufügen", "Bezeichnung:", "Weiter", "Abbrechen", keyboard: Keyboard.Default, initialValue: Path.GetFileNameWithoutExtension(picked.FileName));
            if (string.IsNullOrWhiteSpace(title)) return;
            var types = DocumentTypes(kind);
            var labels = types.Select(DocumentTypeLabel).ToArray();
            var selected = family is null ? await Owner().DisplayActionSheet("Dokumentart", "Abbrechen", null, labels) : null;
            // Labels are built from types in the same order, so the chosen label's index picks its
            // type. A cancelled sheet returns a value not in labels, IndexOf gives -1, type
            // becomes null and the method returns.
            var index = Array.IndexOf(labels, selected);
            var type = family?.DocumentType ?? (index >= 0 ? types[index] : null);
            if (type is null) return;
            string? reason = null;
            if (family is not null)
            {
                // Only new versions need a reason; an empty or cancelled reason aborts the upload.
                reason = await Owner().DisplayPromptAsync("Neue Version", "Änderungsgrund:", accept: "OK", cancel: "Cancel");
                if (string.IsNullOrWhiteSpace(reason)) return;
            }
            // The picker's content type wins; only when it is null does the lower-cased extension
            // decide, e.g. "Plan.PDF" gives "application/pdf". An unknown extension falls back to
            // application/octet-stream.
            var contentType = picked.ContentType ?? Path.GetExtension(picked.FileName).ToLowerInvariant() switch
            {
                ".pdf" => "application/pdf",
                ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".txt" => "text/plain",
                ".csv" => "text/csv",
                ".xml" => "application/xml",
                _ => "application/octet-stream"
            };
            // For a new document the family id and reason are null. If LegalEntityId is null,
            // .Value throws and the catch below shows the alert. A new Guid is generated on every
            // call.
            await documentWorkspace.UploadAsync(new ProcurementDocumentUploadDto(
                title, null, type, DocumentTarget(kind), resource.ResourceId, resource.LegalEntityId!.Value,
                picked.FileName, contentType, memory.ToArray(), family?.DocumentFamilyId, reason), Guid.NewGuid());
            resourceDocuments = await documentWorkspace.ForResourceAsync(DocumentTarget(kind), resource.ResourceId);
            Render();
        }
        catch (Exception error)
        {
            // A ProcurementClientException shows the server's ReasonCode, or a generic text when
            // that is null; any other exception shows its own message.
            await Owner().DisplayAlert("Upload fehlgeschlagen", error is FireDB.Client.Procurement.Errors.ProcurementClientException clientError ? clientError.Error.ReasonCode ?? "Serverseitige Prüfung fehlgeschlagen." : error.Message, "OK");
        }
    }
    private async Task OpenResourceDocument(ProcurementDocumentVersionDto version)
    {
        try
        {
            var file = await documentWorkspace.DownloadAsync(version.DocumentId);
            // Each character invalid in a file name becomes '_', e.g. "a/b.pdf" becomes "a_b.pdf",
            // so the name is usable as one path segment.
            var safe = string.Concat(file.Filename.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            // The document id prefix keeps same-named files of different documents apart;
            // reopening the same document overwrites its earlier cached copy.
            var path = Path.Combine(FileSystem.CacheDirectory, $"{version.DocumentId:D}-{safe}");
            await File.WriteAllBytesAsync(path, file.Content);
            await Launcher.Default.OpenAsync(new OpenFileRequest("Dokument öffnen", new ReadOnlyFile(path, file.MimeType)));
        }
        catch (Exception error) { await Owner().DisplayAlert("Dokument konnte nicht geöffnet werden", error.Message, "OK"); }
    }

    /// <summary>
    /// Downloads like OpenResourceDocument, but under a "mail-" prefix, then opens a mail draft
    /// with the file attached. Nothing is sent by this code; the user sends it from the mail
    /// client.
    /// </summary>
    private async Task PrepareOrderEmail(ProcurementDocumentVersionDto version, ProcurementResourceDto resource)
    {
        try
        {
            var file = await documentWorkspace.DownloadAsync(version.DocumentId);
            var safe = string.Concat(file.Filename.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            var path = Path.Combine(FileSystem.CacheDirectory, $"mail-{version.DocumentId:D}-{safe}");
            await File.WriteAllBytesAsync(path, file.Content);
            // A null number gives the subject "Bestellung Bestellung".
            var number = resource.Number ?? "Bestellung";
            var message = new EmailMessage
            {
                Subject = $"Bestellung {number}",
                Body = $"Guten Tag,\n\nanbei erhalten Sie unsere Bestellung {number}.\n\nMit freundlichen Grüßen",
                Attachments = [new EmailAttachment(path)]
            };
            await Email.Default.ComposeAsync(message);
        }
        catch (FeatureNotSupportedException)
        {
            // FeatureNotSupportedException means no mail client could be opened, so it gets its
            // own hint before the general handler.
            await Owner().DisplayAlert("Kein Standard-Mailprogramm", "Es konnte kein Standard-Mailprogramm geöffnet werden. Sie können das Dokument öffnen oder lokal speichern.", "OK");
        }
        catch (Exception error)
        {
            await Owner().DisplayAlert("E-Mail konnte nicht vorbereitet werden", $"Es wurde keine Nachricht versendet. {error.Message}", "OK");
        }
    }

    /// <summary>
    /// Flattens the versions of every family whose type is an order type and returns the one with
    /// the highest VersionNumber across all of them. It returns null when resource documents are
    /// not loaded or no such version exists.
    /// </summary>
    private ProcurementDocumentVersionDto? LatestOrderDocument()
    {
        var page = resourceDocuments;
        return page is null
            ? null
            : page.Items.Where(x => IsOrderDocumentType(x.DocumentType)).SelectMany(x => x.Versions).OrderByDescending(x => x.VersionNumber).FirstOrDefault();
    }

    /// <summary>
    /// Both the type key and its German label count as an order document.
    /// </summary>
    private static bool IsOrderDocumentType(string? value) => value is "PurchaseOrder" or "Bestellung";

    /// <summary>
    /// The comparison is case-insensitive, and null is never eligible.
    /// </summary>
    private static bool IsFinalOrderDocumentEligible(string? status) => status is not null
        && (status.Equals("Approved", StringComparison.OrdinalIgnoreCase) || status.Equals("Placed", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Maps the view's kind to the target entity name sent with uploads and lookups.
    /// "solicitations" and "tenders" share one target, and unlisted kinds give null.
    /// </summary>
    private static string? DocumentTarget(string kind) => kind switch
    {
        "requirements" => "Requirement",
        "cases" => "ProcurementCase",
        "specifications" => "Specification",
        "procedures" => "Procedure",
        "solicitations" or "tenders" => "Solicitation",
        "evaluations" => "EvaluationSnapshot",
        "awards" => "Award",
        "orders" => "PurchaseOrder",
        "receipts" => "GoodsReceipt",
        _ => null
    };

    /// <summary>
    /// Offers document types per kind, and every list ends with "Other". Kinds not listed get the
    /// general list.
    /// </summary>
    private static string[] DocumentTypes(string kind) => kind switch
    {
        "requirements" => ["RequirementJustification", "TechnicalMaterial", "MarketOffer", "Photo", "Other"],
        "orders" => ["PurchaseOrder", "OrderConfirmation", "Other"],
        "receipts" => ["DeliveryNote", "InspectionReport", "Invoice", "Photo", "Other"],
        _ => ["TechnicalMaterial", "Protocol", "Correspondence", "Other"]
    };
    /// <summary>
    /// Unknown type keys are shown unchanged.
    /// </summary>
    private static string DocumentTypeLabel(string type) => type switch
    {
        "RequirementJustification" => "Bedarfsbegründung",
        "TechnicalMaterial" => "Technische Unterlage",
        "MarketOffer" => "Angebot zur Markterkundung",
        "Photo" => "Foto / Anlage",
        "PurchaseOrder" => "Bestellung",
        "OrderConfirmation" => "Auftragsbestätigung",
        "DeliveryNote" => "Lieferschein",
        "InspectionReport" => "Prüfprotokoll",
        "Invoice" => "Rechnung",
        "Protocol" => "Protokoll",
        "Correspondence" => "Schriftverkehr",
        "Other" => "Sonstiges",
        _ => type
    };
    /// <summary>
    /// Two spellings of each scan state map to the same text; null shows "–" and unknown states
    /// show raw.
    /// </summary>
    private static string SecurityState(string? state) => state switch
    {
        "Pending" or "Scanning" => "Wird geprüft",
        "Promoted" or "Clean" => "Sicherheitsprüfung bestanden",
        "Rejected" => "Aus Sicherheitsgründen abgelehnt",
        "Failed" or "ScanFailed" => "Prüfung fehlgeschlagen",
        _ => state ?? "–"
    };

    /// <summary>
    /// Appends the case document section to Body. Upload is disabled without a legal entity, which
    /// the upload dereferences, or while the view model is busy.
    /// </summary>
    private void RenderCaseDocuments(ProcurementCaseDetailViewModel caseVm, ProcurementResourceDto resource)
    {
        var section = new InventorySection("Dokumentenarbeitsbereich", "Sichere Ablage mit unveränderlichen Versionen, Prüfung und Freigabe.");
        var upload = InventoryVisual.Action("Dokument hochladen", primary: true);
        upload.IsEnabled = resource.LegalEntityId is not null && !caseVm.IsBusy;
        upload.Clicked += async (_, _) => await UploadDocument(caseVm, resource);
        section.Fields.Add(upload);

        // The null-conditional yields a null count when DocumentFamilies is null, and "is not > 0"
        // matches null as well as zero.
        if (caseVm.DocumentFamilies?.Items.Count is not > 0)
        {
            section.Fields.Add(new InventoryEmptyState("Keine Dokumente", "Für diese Beschaffungsakte wurden noch keine Dokumente abgelegt."));
        }
        else
        {
            foreach (var family in caseVm.DocumentFamilies.Items)
            {
                var card = new VerticalStackLayout { Spacing = 5 };
                card.Add(Text(family.Title, true));
                card.Add(Text($"{family.DocumentType} · Version {family.LatestVersion?.ToString() ?? "–"} · {DocumentState(family.LatestState)}"));
                card.Add(Text($"Freigegebene Version: {family.LatestApprovedVersion?.ToString() ?? "keine"} · Vertraulichkeit: {family.Confidentiality}"));
                foreach (var version in family.Versions)
                {
                    var line = new HorizontalStackLayout { Spacing = 8 };
                    line.Add(Text($"V{version.VersionNumber} · {version.OriginalFilename} · {DocumentState(version.WorkflowState)}{(version.CurrentApproved ? " · aktuell freigegeben" : "")}"));
                    var open = InventoryVisual.Action("Öffnen");
                    open.Clicked += async (_, _) => await OpenDocument(caseVm, version);
                    line.Add(open);
                        // Only the current version gets workflow buttons; older versions can only
                        // be opened.
                        if (version.Current)
                        {
                            foreach (var action in DocumentActions(version.WorkflowState))
                            {
                                // submit, review and approve are drawn as primary buttons, while
                                // return and reject are not.
                                var button = InventoryVisual.Action(DocumentActionLabel(action), action is "submit" or "review" or "approve");
                                // Each foreach iteration has its own version and action variables,
                                // so every button's handler acts on its own pair.
                                button.Clicked += async (_, _) => await ExecuteDocumentAction(caseVm, version, action);
                                line.Add(button);
                            }
                        }
                    card.Add(line);
                }
                var add = InventoryVisual.Action("Neue Version");
                // Passing the family makes the upload reuse its title and type and ask for a
                // change reason.
                add.Clicked += async (_, _) => await UploadDocument(caseVm, resource, family);
                card.Add(add);
                section.Fields.Add(Card(card));
            }
        }
        Body.Add(section);
    }

    /// <summary>
    /// Unlike the resource path, there is no type prompt: a new document is always "Other", and the
    /// target is always "ProcurementCase". After upload the view only re-renders and does not
    /// reload here.
    /// </summary>
    private async Task UploadDocument(ProcurementCaseDetailViewModel caseVm, ProcurementResourceDto resource, ProcurementDocumentFamilyDto? family = null)
    {
        try
        {
            var picked = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = family is null ? "Dokument auswählen" : "Neue Dokumentversion auswählen" });
            if (picked is null) return;
            await using var stream = await picked.OpenReadAsync();
            if (stream.Length > 25 * 1024 * 1024) { await Owner().DisplayAlert("Datei zu groß", "Maximal 25 MB sind zulässig.", "OK"); return; }
            using var memory = new MemoryStream();
            await stream.CopyToAsync(memory);
            var title = family?.Title ?? await Owner().DisplayPromptAsync("Dokument", "Fachliche Bezeichnung:", "OK", "Cancel", initialValue: Path.GetFileNameWithoutExtension(picked.FileName));
            if (string.IsNullOrWhiteSpace(title)) return;
            string? reason = null;
            if (family is not null)
            {
                reason = await Owner().DisplayPromptAsync("Neue Version", "Änderungsgrund:", accept: "OK", cancel: "Cancel");
                if (string.IsNullOrWhiteSpace(reason)) return;
            }
            var contentType = picked.ContentType ?? Path.GetExtension(picked.FileName).ToLowerInvariant() switch
            {
                ".pdf" => "application/pdf",
                ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".txt" => "text/plain",
                ".csv" => "text/csv",
                ".xml" => "application/xml",
                _ => "application/octet-stream"
            };
            // A new version keeps its family's type, and a new document falls back to "Other".
            await caseVm.UploadAsync(new ProcurementDocumentUploadDto(
                title, null, family?.DocumentType ?? "Other", "ProcurementCase", resource.ResourceId,
                resource.LegalEntityId!.Value, picked.FileName, contentType, memory.ToArray(), family?.DocumentFamilyId, reason));
            Render();
        }
        catch (Exception error) { await Owner().DisplayAlert("Upload fehlgeschlagen", error.Message, "OK"); }
    }

    /// <summary>
    /// Same cache-and-launch steps as OpenResourceDocument, but downloads through the case view
    /// model.
    /// </summary>
    private async Task OpenDocument(ProcurementCaseDetailViewModel caseVm, ProcurementDocumentVersionDto version)
    {
        try
        {
            var file = await caseVm.DownloadAsync(version.DocumentId);
            var safe = string.Concat(file.Filename.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            var path = Path.Combine(FileSystem.CacheDirectory, $"{version.DocumentId:D}-{safe}");
            await File.WriteAllBytesAsync(path, file.Content);
            await Launcher.Default.OpenAsync(new OpenFileRequest("Dokument öffnen", new ReadOnlyFile(path, file.MimeType)));
        }
        catch (Exception error) { await Owner().DisplayAlert("Dokument konnte nicht geöffnet werden", error.Message, "OK"); }
    }

    /// <summary>
    /// Runs one workflow step on a version after optional reason and confirmation prompts. On
    /// success the task list is refreshed and the view re-rendered; any failure shows an alert and
    /// skips both.
    /// </summary>
    private async Task ExecuteDocumentAction(ProcurementCaseDetailViewModel caseVm, ProcurementDocumentVersionDto version, string action)
    {
        string? reason = null;
        if (action is "return" or "reject")
            reason = await Owner().DisplayPromptAsync(DocumentActionLabel(action), "Begründung:", "OK", "Cancel");
        // This reads as (action is "return" or "reject") && reason empty, so only those two
        // actions require a reason; the rest pass null.
        if (action is "return" or "reject" && string.IsNullOrWhiteSpace(reason)) return;
        // Returns when the user picks "Abbrechen", since the alert then yields false.
        if (!await Owner().DisplayAlert(DocumentActionLabel(action), $"Version {version.VersionNumber} verbindlich bearbeiten?", "Ausführen", "Abbrechen")) return;
        try
        {
            await caseVm.DocumentActionAsync(version.DocumentId, action, reason);
            await Navigation.Workspace.RefreshTasksAsync();
            Render();
        }
        catch (Exception error) { await Owner().DisplayAlert("Aktion fehlgeschlagen", error.Message, "OK"); }
    }

    /// <summary>
    /// Draft or ReturnedForRevision allow submit; InReview allows review or return; Reviewed allows
    /// approve or reject. Every other state, including Approved, Rejected and null (coalesced to
    /// ""), offers nothing.
    /// </summary>
    private static IEnumerable<string> DocumentActions(string? state) => (state ?? "") switch
    {
        "Draft" or "ReturnedForRevision" => ["submit"],
        "InReview" => ["review", "return"],
        "Reviewed" => ["approve", "reject"],
        _ => []
    };

    /// <summary>
    /// Unknown actions show their raw key.
    /// </summary>
    private static string DocumentActionLabel(string action) => action switch
    {
        "submit" => "Zur Prüfung",
        "review" => "Prüfung abschließen",
        "return" => "Überarbeiten",
        "approve" => "Freigeben",
        "reject" => "Ablehnen",
        _ => action
    };

    /// <summary>
    /// Null shows "–", and unknown states are shown unchanged.
    /// </summary>
    private static string DocumentState(string? state) => state switch
    {
        "Draft" => "Entwurf",
        "InReview" => "In Prüfung",
        "Reviewed" => "Geprüft",
        "Approved" => "Freigegeben",
        "Rejected" => "Abgelehnt",
        "ReturnedForRevision" => "Zur Überarbeitung",
        null => "–",
        _ => state
    };
}
