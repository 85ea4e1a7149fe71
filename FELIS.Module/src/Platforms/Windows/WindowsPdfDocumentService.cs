/*
 * Windows PDF service: finds the file by its path as a StorageFile, loads it as a WinRT
 * PdfDocument and wraps both in a WindowsPdfDocumentSession that renders the pages.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using FireDB.Shared.Services.Pdf;
using WinPdf = Windows.Data.Pdf;
using WinStorage = Windows.Storage;
using WinStreams = Windows.Storage.Streams;

namespace FELIS.Module.Platforms.Windows;

public sealed class WindowsPdfDocumentService : IPdfDocumentService
{
    public async Task<IPdfDocumentSession> OpenAsync(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        // The token is checked only here, before the two loads, which are awaited without it.
        cancellationToken.ThrowIfCancellationRequested();

        WinStorage.StorageFile file =
            await WinStorage.StorageFile.GetFileFromPathAsync(filePath);

        WinPdf.PdfDocument document =
            await WinPdf.PdfDocument.LoadFromFileAsync(file);

        return new WindowsPdfDocumentSession(filePath, document);
    }
}
