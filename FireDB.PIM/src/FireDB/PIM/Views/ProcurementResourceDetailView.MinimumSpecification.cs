using FireDB.Client.Procurement.Errors;
using FireDB.Shared.DTOs.Procurement;
using System.IO;
#if WINDOWS
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
#endif

namespace FireDB.PIM.Views;

public sealed partial class ProcurementResourceDetailView : ProcurementViewBase
{
    /// <summary>
    /// Uploads a picked file as the minimum specification of the requirement's linked target, then
    /// refreshes tasks and navigates. Every failure, including a rejected upload, ends in an alert
    /// rather than propagating.
    /// </summary>
    private async Task UploadMinimumSpecificationAsync(ProcurementResourceDto requirement)
    {
        try
        {
            var result = await Microsoft.Maui.Storage.FilePicker.Default.PickAsync(new()
            {
                PickerTitle = "Mindest-Spezifikation auswählen"
            });
            // A cancelled picker returns null; nothing is uploaded and no alert is shown.
            if (result is null) return;

            await using var source = await result.OpenReadAsync();
            // Limit is 25 × 1024 × 1024 = 26,214,400 bytes; a file of exactly that size is still
            // accepted.
            if (source.Length > 25L * 1024L * 1024L)
            {
                await Owner().DisplayAlert(
                    "Datei zu groß",
                    "Maximal 25 MB sind zulässig.",
                    "OK");
                return;
            }

            // The whole file is buffered in memory because the upload request takes a byte array.
            using var buffer = new MemoryStream();
            await source.CopyToAsync(buffer);

            var targetId = GuidValue(requirement, "target_id");
            // Both ids are required before anything is sent; the thrown message reaches the user
            // through the catch below.
            if (targetId is null || requirement.LegalEntityId is null)
                throw new InvalidOperationException("Der Vorgangsbezug ist unvollständig.");
            var targetType = StringValue(requirement, "target_type") ?? "ProcurementCase";
            var documentType = StringValue(requirement, "document_type") ?? "Specification";
            // The picker's content type wins; the extension map is only a fallback, and unknown
            // extensions go up as generic binary.
            var contentType = result.ContentType
                ?? Path.GetExtension(result.FileName).ToLowerInvariant() switch
                {
                    ".pdf" => "application/pdf",
                    ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                    ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                    ".png" => "image/png",
                    ".jpg" or ".jpeg" => "image/jpeg",
                    ".txt" => "text/plain",
                    _ => "application/octet-stream"
                };

            await documentWorkspace.UploadAsync(new(
                "Mindest-Spezifikation",
                "Fachlicher Mindestnachweis für den Beschaffungsvorgang",
                documentType,
                targetType,
                targetId.Value,
                requirement.LegalEntityId.Value,
                result.FileName,
                contentType,
                buffer.ToArray(),
                null,
                null,
                id,
                "Internal",
                null),
                Guid.NewGuid());
            await Navigation.Workspace.RefreshTasksAsync();

            // Case targets open the case detail so the new document is visible there; other
            // targets reload this view instead.
            if (targetType is "ProcurementCase" or "Case")
                Navigation.OpenProcurementDetail("cases", targetId.Value, null);
            else
                await ReloadAsync();
        }
        catch (Exception exception)
        {
            await Owner().DisplayAlert(
                "Dokument konnte nicht hinterlegt werden",
                exception is ProcurementClientException client
                    ? client.Error.ReasonCode ?? "Die serverseitige Prüfung hat den Upload abgelehnt."
                    : exception.Message,
                "OK");
        }
    }

#if SECOND_COPY // a second OpenResourceDocument (save a copy); its callers open the file: the copy in ProcurementResourceDetailView.Documents.cs is built
    private async Task OpenResourceDocument(ProcurementDocumentVersionDto version)
    {
        try
        {
            var document = await documentWorkspace.DownloadAsync(version.DocumentId);
            var picker = new FileSavePicker();
            // WinUI pickers need the owning window handle in a desktop app; this throws if the
            // page has no window or handler yet.
            var handle = WindowNative.GetWindowHandle(Owner().Window!.Handler!.PlatformView);
            InitializeWithWindow.Initialize(picker, handle);

            picker.SuggestedFileName = Path.GetFileNameWithoutExtension(document.Filename);
            // Only the stored file's own extension is offered, so the saved copy keeps its type.
            picker.FileTypeChoices.Add(
                "Dokument",
                new List<string> { Path.GetExtension(document.Filename) });

            var selected = await picker.PickSaveFileAsync();
            if (selected is not null)
                await FileIO.WriteBytesAsync(selected, document.Content);
        }
        catch (Exception exception)
        {
            await Owner().DisplayAlert(
                "Dokument konnte nicht gespeichert werden",
                exception.Message,
                "OK");
        }
    }
#endif
}
