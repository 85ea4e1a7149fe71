/*
 * Opens a PDF file by path asynchronously and returns a session for that document.
 */
namespace FireDB.Shared.Services.Pdf;

public interface IPdfDocumentService
{
    Task<IPdfDocumentSession> OpenAsync(string filePath, CancellationToken cancellationToken = default);
}
