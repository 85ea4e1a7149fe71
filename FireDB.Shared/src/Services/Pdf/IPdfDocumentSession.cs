/*
 * An open PDF document exposes its info and renders one page at a time by index and zoom. It is
 * released through asynchronous disposal.
 */
namespace FireDB.Shared.Services.Pdf;

public interface IPdfDocumentSession : IAsyncDisposable
{
    PdfDocumentInfo Info { get; }

    Task<PdfRenderedPage> RenderPageAsync(
        int pageIndex,
        double zoom,
        CancellationToken cancellationToken = default);
}
