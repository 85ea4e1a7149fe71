/*
 * Implements the PDF service for platforms without the embedded viewer. OpenAsync throws
 * PlatformNotSupportedException as soon as it is called, before any task is returned.
 */
using FireDB.Shared.Services.Pdf;

namespace FELIS.Module.Services;

public sealed class UnavailablePdfDocumentService : IPdfDocumentService
{
    public Task<IPdfDocumentSession> OpenAsync(string filePath, CancellationToken cancellationToken = default)
    {
        throw new PlatformNotSupportedException("Der eingebettete FELIS-PDF-Viewer ist auf dieser Plattform nicht verfuegbar.");
    }
}
